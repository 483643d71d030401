// Match calls of the stand-in server (shared/api.md, Matches).
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc;
using static Store;

static class Matches
{
    public static void Map(WebApplication app, Store db)
    {
        Match Find(long id) => db.Matches.FirstOrDefault(m => m.Id == id) ?? throw new Refusal(404, "比赛不存在");
        Match Manage(Match m, User me)
        {
            Check(me.Role == "admin" || m.CreatorId == me.Id, "只有发起人或管理员可以操作", 403);
            Check(m.Status == 0, "比赛不在报名中");
            return m;
        }

        app.MapGet("/api/match/page", (HttpContext ctx, int page = 1, int size = 15, int? status = null, string? matchType = null) =>
        {
            var me = db.Me(ctx);
            var list = db.Matches.Where(m => (status == null || m.Status == status) && (string.IsNullOrEmpty(matchType) || m.MatchType == matchType));
            return Ok(Page(list.OrderByDescending(m => m.Id), page, size, m => db.MatchJson(m, me.Id)));
        });

        app.MapPost("/api/match", (HttpContext ctx, [FromBody] JsonObject b) =>
        {
            var me = db.Me(ctx);
            var type = Str(b, "matchType");
            Check(type is "official" or "casual", "比赛类型无效");
            Check(type == "official" ? me.Role is "operator" or "admin" : me.Role is "manager" or "operator" or "admin", "无权发起该类型的比赛", 403);
            Check(Str(b, "title").Length is >= 2 and <= 80, "标题需为 2~80 个字符");
            var match = new Match
            {
                Id = db.NextId(), CreatorId = me.Id, Title = Str(b, "title"), Content = Str(b, "content"), MatchType = type,
                Format = Str(b, "format"), MaxPlayers = Math.Max(0, Num(b, "maxPlayers")), MatchTime = Str(b, "matchTime") is { Length: > 0 } t ? t : null,
            };
            db.Matches.Add(match);
            return Ok(new { id = match.Id });
        });

        app.MapGet("/api/match/{id}", (HttpContext ctx, long id) => Ok(db.MatchJson(Find(id), db.Me(ctx).Id)));

        app.MapGet("/api/match/{id}/signups", (HttpContext ctx, long id) =>
        {
            db.Me(ctx);
            Find(id);
            return Ok(db.Signups.Where(s => s.MatchId == id).Select(s =>
            {
                var u = db.UserById(s.UserId);
                return new { userId = u.Id, nickname = u.Nickname, gameId = u.GameId, soldierClass = u.SoldierClass, role = u.Role, remark = s.Remark, createdAt = s.CreatedAt };
            }));
        });

        app.MapPost("/api/match/{id}/signup", (HttpContext ctx, long id, [FromBody] JsonObject b) =>
        {
            var me = db.Me(ctx);
            var m = Find(id);
            int count = db.Signups.Count(s => s.MatchId == id);
            Check(m.Status == 0, "比赛不在报名中");
            Check(!db.Signups.Any(s => s.MatchId == id && s.UserId == me.Id), "你已报名这场比赛");
            Check(m.MaxPlayers <= 0 || count < m.MaxPlayers, "报名人数已满");
            db.Signups.Add(new Signup { MatchId = id, UserId = me.Id, Remark = Str(b, "remark") });
            return Ok();
        });

        app.MapDelete("/api/match/{id}/signup", (HttpContext ctx, long id) =>
        {
            var me = db.Me(ctx);
            Check(Find(id).Status == 0, "比赛不在报名中");
            Check(db.Signups.RemoveAll(s => s.MatchId == id && s.UserId == me.Id) > 0, "你尚未报名这场比赛");
            return Ok();
        });

        app.MapPut("/api/match/{id}/finish", (HttpContext ctx, long id, [FromBody] JsonObject b) =>
        {
            var m = Manage(Find(id), db.Me(ctx));
            m.Status = 1;
            m.Result = Str(b, "result");
            return Ok();
        });

        app.MapDelete("/api/match/{id}", (HttpContext ctx, long id) =>
        {
            var m = Manage(Find(id), db.Me(ctx));
            m.Status = 2;
            foreach (var s in db.Signups.Where(s => s.MatchId == id))
                db.Notify(s.UserId, "比赛已取消", $"你报名的比赛「{m.Title}」已被取消。");
            return Ok();
        });
    }
}
