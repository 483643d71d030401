// Forum calls of the stand-in server (shared/api.md, Forum).
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc;
using static Store;

static class Forum
{
    public static void Map(WebApplication app, Store db)
    {
        Post FindPost(long id) => db.Posts.FirstOrDefault(p => p.Id == id) ?? throw new Refusal(404, "帖子不存在");
        Reply FindReply(long id) => db.Replies.FirstOrDefault(r => r.Id == id) ?? throw new Refusal(404, "回复不存在");
        IResult ToggleLike(HashSet<long> likes, long me)
        {
            if (!likes.Add(me)) likes.Remove(me);
            return Ok(new { liked = likes.Contains(me), likeCount = likes.Count });
        }

        app.MapGet("/api/forum/boards", (HttpContext ctx) =>
        {
            db.Me(ctx);
            return Ok(db.Boards.Select((name, i) => new { id = i + 1, name }));
        });

        app.MapGet("/api/forum/post/page", (HttpContext ctx, int page = 1, int size = 15, long boardId = 0, string? keyword = null) =>
        {
            var me = db.Me(ctx);
            var posts = db.Posts.Where(p => (boardId <= 0 || p.BoardId == boardId) && p.Title.Contains(keyword?.Trim() ?? ""));
            return Ok(Page(posts.OrderByDescending(p => p.Id), page, size, p => db.PostJson(p, me.Id)));
        });

        app.MapPost("/api/forum/post", (HttpContext ctx, [FromBody] JsonObject b) =>
        {
            var me = db.Me(ctx);
            var boardId = Num(b, "boardId");
            var title = Str(b, "title");
            var images = (b["images"] as JsonArray ?? new JsonArray()).Select(n => n?.ToString() ?? "").Where(s => s != "").ToList();
            var video = Str(b, "video");
            Check(boardId >= 1 && boardId <= db.Boards.Length, "板块不存在");
            Check(title.Length is >= 2 and <= 80, "标题需为 2~80 个字符");
            Check(Str(b, "content") != "" || images.Count > 0 || video != "", "正文、图片或视频至少填写一项");
            Check(images.Count <= 9, "最多上传 9 张图片");
            var post = new Post
            {
                Id = db.NextId(), BoardId = boardId, AuthorId = me.Id, Title = title, Content = Str(b, "content"),
                Images = images, Video = video == "" ? null : video,
            };
            db.Posts.Add(post);
            return Ok(new { id = post.Id });
        });

        app.MapGet("/api/forum/post/{id}", (HttpContext ctx, long id) =>
        {
            var me = db.Me(ctx);
            var post = FindPost(id);
            post.Views++;
            return Ok(db.PostJson(post, me.Id));
        });

        app.MapDelete("/api/forum/post/{id}", (HttpContext ctx, long id) =>
        {
            var me = db.Me(ctx);
            var post = FindPost(id);
            Check(post.AuthorId == me.Id || me.Role == "admin", "只有作者或管理员可以删除", 403);
            db.Posts.Remove(post);
            db.Replies.RemoveAll(r => r.PostId == id);
            return Ok();
        });

        app.MapPost("/api/forum/post/{id}/like", (HttpContext ctx, long id) =>
            ToggleLike(FindPost(id).Likes, db.Me(ctx).Id));

        app.MapGet("/api/forum/post/{id}/replies", (HttpContext ctx, long id) =>
        {
            var me = db.Me(ctx);
            FindPost(id);
            return Ok(db.Replies.Where(r => r.PostId == id).OrderBy(r => r.Id).Select(r => db.ReplyJson(r, me.Id)));
        });

        app.MapPost("/api/forum/post/{id}/reply", (HttpContext ctx, long id, [FromBody] JsonObject b) =>
        {
            var me = db.Me(ctx);
            FindPost(id);
            Check(Str(b, "content") != "", "回复内容不能为空");
            var reply = new Reply { Id = db.NextId(), PostId = id, AuthorId = me.Id, Content = Str(b, "content") };
            db.Replies.Add(reply);
            return Ok(db.ReplyJson(reply, me.Id));
        });

        app.MapPost("/api/forum/reply/{id}/like", (HttpContext ctx, long id) =>
            ToggleLike(FindReply(id).Likes, db.Me(ctx).Id));

        app.MapDelete("/api/forum/reply/{id}", (HttpContext ctx, long id) =>
        {
            var me = db.Me(ctx);
            var reply = FindReply(id);
            Check(reply.AuthorId == me.Id || me.Role == "admin", "只有作者或管理员可以删除", 403);
            db.Replies.Remove(reply);
            return Ok();
        });
    }
}
