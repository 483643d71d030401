// Team calls of the stand-in server (shared/api.md, Teams).
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc;
using static Store;

static class Teams
{
    public static void Map(WebApplication app, Store db)
    {
        void CheckNames(string name, string tag, long self)
        {
            Check(name.Length is >= 2 and <= 16, "战队名称需为 2~16 个字符");
            Check(tag.Length is >= 2 and <= 4, "战队简称需为 2~4 个字");
            Check(!db.Teams.Any(t => !t.Dissolved && t.Id != self && t.Name == name), "战队名称已被使用");
        }

        app.MapGet("/api/team/page", (HttpContext ctx, int page = 1, int size = 15, string? keyword = null) =>
        {
            db.Me(ctx);
            var kw = keyword?.Trim() ?? "";
            return Ok(Page(db.Teams.Where(t => !t.Dissolved && (t.Name.Contains(kw) || t.Tag.Contains(kw))), page, size, db.TeamJson));
        });

        app.MapGet("/api/team/my", (HttpContext ctx) =>
        {
            var mine = db.MemberOf(db.Me(ctx).Id);
            return Ok(mine == null ? new JsonObject() : new { team = db.TeamJson(db.LiveTeam(mine.TeamId)) });
        });

        app.MapPost("/api/team", (HttpContext ctx, [FromBody] JsonObject b) =>
        {
            var me = db.Me(ctx);
            CheckNames(Str(b, "name"), Str(b, "tag"), 0);
            Check(db.MemberOf(me.Id) == null, "你已加入战队");
            var team = new Team { Id = db.NextId(), LeaderId = me.Id, Name = Str(b, "name"), Tag = Str(b, "tag"), Intro = Str(b, "intro"), Logo = Str(b, "logo") };
            db.Teams.Add(team);
            db.Members.Add(new Member { TeamId = team.Id, UserId = me.Id, Role = "leader" });
            return Ok(new { id = team.Id });
        });

        app.MapGet("/api/team/{id}", (HttpContext ctx, long id) =>
        {
            db.Me(ctx);
            var team = JsonSerializer.SerializeToNode(db.TeamJson(db.LiveTeam(id)))!.AsObject();
            team["members"] = JsonSerializer.SerializeToNode(db.Members.Where(m => m.TeamId == id).Select(db.MemberJson).ToList());
            return Ok(team);
        });

        app.MapPut("/api/team/{id}", (HttpContext ctx, long id, [FromBody] JsonObject b) =>
        {
            var team = db.LiveTeam(id);
            db.RequireLeader(team, db.Me(ctx));
            CheckNames(Str(b, "name"), Str(b, "tag"), id);
            (team.Name, team.Tag, team.Intro, team.Logo) = (Str(b, "name"), Str(b, "tag"), Str(b, "intro"), Str(b, "logo"));
            return Ok();
        });

        app.MapDelete("/api/team/{id}", (HttpContext ctx, long id) =>
        {
            var team = db.LiveTeam(id);
            var me = db.Me(ctx);
            db.RequireLeader(team, me);
            team.Dissolved = true;
            foreach (var m in db.Members.Where(m => m.TeamId == id && m.UserId != me.Id))
                db.Notify(m.UserId, "战队已解散", $"你所在的战队「{team.Name}」已被队长解散。");
            db.Members.RemoveAll(m => m.TeamId == id);
            foreach (var a in db.TeamApps.Where(a => a.TeamId == id && a.Status == 0)) a.Status = 2;
            return Ok();
        });

        app.MapPost("/api/team/{id}/apply", (HttpContext ctx, long id, [FromBody] JsonObject b) =>
        {
            var me = db.Me(ctx);
            var team = db.LiveTeam(id);
            Check(db.MemberOf(me.Id) == null, "你已加入战队");
            Check(db.MemberCount(team) < db.MaxMembers, "战队已满员");
            Check(!db.TeamApps.Any(a => a.TeamId == id && a.UserId == me.Id && a.Status == 0), "你已提交过申请，请等待队长审核");
            db.TeamApps.Add(new TeamApp { Id = db.NextId(), TeamId = id, UserId = me.Id, Message = Str(b, "message") });
            return Ok();
        });

        app.MapGet("/api/team/{id}/applications", (HttpContext ctx, long id) =>
        {
            db.RequireLeader(db.LiveTeam(id), db.Me(ctx));
            return Ok(db.TeamApps.Where(a => a.TeamId == id && a.Status == 0).Select(a =>
            {
                var u = db.UserById(a.UserId);
                return new { id = a.Id, userId = u.Id, nickname = u.Nickname, avatar = u.Avatar, gameId = u.GameId, soldierClass = u.SoldierClass, message = a.Message, createdAt = a.CreatedAt };
            }));
        });

        app.MapPut("/api/team/application/{id}/audit", (HttpContext ctx, long id, [FromBody] JsonObject b) =>
        {
            var ta = db.TeamApps.FirstOrDefault(a => a.Id == id && a.Status == 0) ?? throw new Refusal(404, "申请不存在或已处理");
            var team = db.LiveTeam(ta.TeamId);
            db.RequireLeader(team, db.Me(ctx));
            var approve = Bool(b, "approve");
            if (approve)
            {
                Check(db.MemberCount(team) < db.MaxMembers, "战队已满员");
                Check(db.MemberOf(ta.UserId) == null, "该用户已加入其他战队");
                db.Members.Add(new Member { TeamId = team.Id, UserId = ta.UserId });
            }
            ta.Status = approve ? 1 : 2;
            db.Notify(ta.UserId, approve ? "入队申请已通过" : "入队申请未通过",
                approve ? $"你已加入战队「{team.Name}」。" : $"战队「{team.Name}」拒绝了你的入队申请。");
            return Ok();
        });

        app.MapPost("/api/team/{id}/leave", (HttpContext ctx, long id) =>
        {
            var me = db.Me(ctx);
            var role = db.RoleIn(db.LiveTeam(id), me);
            Check(role != null, "你不在该战队");
            Check(role != "leader", "队长不能退出战队，请先解散");
            db.Members.RemoveAll(m => m.TeamId == id && m.UserId == me.Id);
            return Ok();
        });

        app.MapDelete("/api/team/{id}/member/{userId}", (HttpContext ctx, long id, long userId) =>
        {
            var team = db.LiveTeam(id);
            var me = db.Me(ctx);
            db.RequireLeader(team, me);
            Check(userId != me.Id, "不能移除自己");
            Check(db.Members.RemoveAll(m => m.TeamId == id && m.UserId == userId) > 0, "该用户不在战队中");
            db.Notify(userId, "你已被移出战队", $"你已被队长移出战队「{team.Name}」。");
            return Ok();
        });

        app.MapPut("/api/team/{id}/member/{userId}/role", (HttpContext ctx, long id, long userId, [FromBody] JsonObject b) =>
        {
            var team = db.LiveTeam(id);
            db.RequireLeader(team, db.Me(ctx));
            var role = Str(b, "role");
            Check(role is "vice" or "member", "角色无效");
            var member = db.Members.FirstOrDefault(m => m.TeamId == id && m.UserId == userId && m.Role != "leader");
            Check(member != null, "该成员不存在");
            member!.Role = role;
            return Ok();
        });

        app.MapGet("/api/team/{id}/records", (HttpContext ctx, long id) =>
        {
            db.Me(ctx);
            db.LiveTeam(id);
            return Ok(db.Records.Where(r => r.TeamId == id).OrderByDescending(r => r.Id).Select(r => new
            {
                id = r.Id, matchDate = r.MatchDate, mapName = r.MapName, result = r.Result, kills = r.Kills, note = r.Note, createdBy = r.CreatedBy, createdAt = r.CreatedAt,
            }));
        });

        app.MapPost("/api/team/{id}/records", (HttpContext ctx, long id, [FromBody] JsonObject b) =>
        {
            var me = db.Me(ctx);
            db.RequireManager(db.LiveTeam(id), me);
            db.Records.Add(new TeamRecord
            {
                Id = db.NextId(), TeamId = id, MatchDate = Str(b, "matchDate"), MapName = Str(b, "mapName"), Result = Str(b, "result"),
                Kills = Num(b, "kills"), Note = Str(b, "note"), CreatedBy = me.Nickname,
            });
            return Ok();
        });

        app.MapDelete("/api/team/{id}/records/{recordId}", (HttpContext ctx, long id, long recordId) =>
        {
            db.RequireManager(db.LiveTeam(id), db.Me(ctx));
            Check(db.Records.RemoveAll(r => r.TeamId == id && r.Id == recordId) > 0, "战绩不存在", 404);
            return Ok();
        });

        app.MapGet("/api/team/{id}/group/list", (HttpContext ctx, long id) =>
        {
            db.RequireManager(db.LiveTeam(id), db.Me(ctx));
            return Ok(db.Groups.Where(g => g.TeamId == id).Select(g => new
            {
                id = g.Id, name = g.Name, memberCount = db.Members.Count(m => m.TeamId == id && m.GroupId == g.Id),
            }));
        });

        app.MapPost("/api/team/{id}/group", (HttpContext ctx, long id, [FromBody] JsonObject b) =>
        {
            db.RequireManager(db.LiveTeam(id), db.Me(ctx));
            Check(Str(b, "name") != "", "分组名称不能为空");
            db.Groups.Add(new Group { Id = db.NextId(), TeamId = id, Name = Str(b, "name") });
            return Ok();
        });

        app.MapDelete("/api/team/{id}/group/member/{userId}", (HttpContext ctx, long id, long userId) =>
        {
            db.RequireManager(db.LiveTeam(id), db.Me(ctx));
            var member = db.Members.FirstOrDefault(m => m.TeamId == id && m.UserId == userId);
            Check(member != null, "该成员不存在");
            member!.GroupId = 0;
            return Ok();
        });
    }
}
