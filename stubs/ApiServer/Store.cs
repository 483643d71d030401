// In-memory state of the stand-in server, and the shapes it answers with (shared/api.md).
using System.Text.Json.Nodes;

class User
{
    public long Id; public string Username = "", Nickname = "", Password = "", Role = "user";
    public string GameId = "", SoldierClass = "", Avatar = "", CreatedAt = Store.Now(); public int Status;
}
class Team
{
    public long Id, LeaderId; public string Name = "", Tag = "", Logo = "", Intro = "", Region = "", CreatedAt = Store.Now();
    public bool Dissolved;
}
class Member { public long TeamId, UserId, GroupId; public string Role = "member", JoinedAt = Store.Now(); }
class Group { public long Id, TeamId; public string Name = ""; }
class TeamApp { public long Id, TeamId, UserId; public string Message = "", CreatedAt = Store.Now(); public int Status; }
class TeamRecord
{
    public long Id, TeamId, Kills; public string MatchDate = "", MapName = "", Result = "", Note = "", CreatedBy = "", CreatedAt = Store.Now();
}
class Match
{
    public long Id, CreatorId, MaxPlayers; public string Title = "", Content = "", MatchType = "", Format = "", Result = "", CreatedAt = Store.Now();
    public string? MatchTime; public int Status;
}
class Signup { public long MatchId, UserId; public string Remark = "", CreatedAt = Store.Now(); }
class Post
{
    public long Id, BoardId, AuthorId, Views; public string Title = "", Content = "", CreatedAt = Store.Now(); public string? Video;
    public List<string> Images = new(); public HashSet<long> Likes = new();
}
class Reply { public long Id, PostId, AuthorId; public string Content = "", CreatedAt = Store.Now(); public HashSet<long> Likes = new(); }
class RoleApp { public long Id, UserId; public string ApplyRole = "", Reason = "", CreatedAt = Store.Now(); public int Status; }
class Notice { public long Id, UserId; public string Title = "", Content = "", CreatedAt = Store.Now(); public bool Read; }

/// <summary>A refusal: answered as the envelope { code, msg, data: null }.</summary>
class Refusal(int code, string msg) : Exception(msg) { public int Code { get; } = code; }

class Store
{
    public readonly List<User> Users = new();
    public readonly List<Team> Teams = new();
    public readonly List<Member> Members = new();
    public readonly List<Group> Groups = new();
    public readonly List<TeamApp> TeamApps = new();
    public readonly List<TeamRecord> Records = new();
    public readonly List<Match> Matches = new();
    public readonly List<Signup> Signups = new();
    public readonly List<Post> Posts = new();
    public readonly List<Reply> Replies = new();
    public readonly List<RoleApp> RoleApps = new();
    public readonly List<Notice> Notices = new();
    public readonly Dictionary<string, long> Tokens = new();
    public readonly Dictionary<string, string> Captchas = new();
    public readonly string[] Boards;
    public readonly int MaxMembers;
    private long _seq;

    public Store(IConfiguration cfg)
    {
        Boards = cfg.GetSection("Forum:Boards").Get<string[]>() ?? Array.Empty<string>();
        MaxMembers = cfg.GetValue("Team:MaxMembers", 30);
        Users.Add(new User { Id = NextId(), Username = cfg["Admin:Username"] ?? "admin", Nickname = "管理员", Password = cfg["Admin:Password"] ?? "", Role = "admin" });
    }

    public static IResult Ok(object? data = null) => Results.Json(new { code = 200, msg = "ok", data });

    public static void Check(bool ok, string msg, int code = 400)
    {
        if (!ok) throw new Refusal(code, msg);
    }

    /// <summary>The caller, from "Authorization: Bearer &lt;token&gt;".</summary>
    public User Me(HttpContext ctx)
    {
        var auth = ctx.Request.Headers.Authorization.ToString();
        if (auth.StartsWith("Bearer ") && Tokens.TryGetValue(auth[7..], out var id)) return UserById(id);
        throw new Refusal(401, "未登录或登录已过期");
    }

    public User Admin(HttpContext ctx)
    {
        var me = Me(ctx);
        return me.Role == "admin" ? me : throw new Refusal(403, "需要管理员权限");
    }

    public static string Now() => DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
    public long NextId() => ++_seq;

    public string IssueToken(User u)
    {
        var token = Guid.NewGuid().ToString("N");
        Tokens[token] = u.Id;
        return token;
    }

    public void RevokeTokens(long userId)
    {
        foreach (var t in Tokens.Where(t => t.Value == userId).Select(t => t.Key).ToList()) Tokens.Remove(t);
    }

    public void Notify(long userId, string title, string content)
        => Notices.Add(new Notice { Id = NextId(), UserId = userId, Title = title, Content = content });

    public User UserById(long id) => Users.FirstOrDefault(u => u.Id == id) ?? throw new Refusal(404, "用户不存在");
    public Team LiveTeam(long id) => Teams.FirstOrDefault(t => t.Id == id && !t.Dissolved) ?? throw new Refusal(404, "战队不存在");
    public Member? MemberOf(long userId) => Members.FirstOrDefault(m => m.UserId == userId);
    public int MemberCount(Team t) => Members.Count(m => m.TeamId == t.Id);

    /// <summary>The caller's role in team t (leader, vice, member), or null.</summary>
    public string? RoleIn(Team t, User u) => Members.FirstOrDefault(m => m.TeamId == t.Id && m.UserId == u.Id)?.Role;

    public void RequireLeader(Team t, User u)
    {
        if (RoleIn(t, u) != "leader") throw new Refusal(403, "只有队长可以操作");
    }

    public void RequireManager(Team t, User u)
    {
        if (RoleIn(t, u) is not ("leader" or "vice")) throw new Refusal(403, "只有队长或副队长可以操作");
    }

    // ---------- shapes ----------
    public static object UserInfo(User u) => new
    {
        id = u.Id, username = u.Username, nickname = u.Nickname, role = u.Role, gameId = u.GameId,
        soldierClass = u.SoldierClass, avatar = u.Avatar, status = u.Status, createdAt = u.CreatedAt,
    };

    public object TeamJson(Team t)
    {
        int count = MemberCount(t);
        return new
        {
            id = t.Id, name = t.Name, tag = t.Tag, logo = t.Logo, intro = t.Intro, region = t.Region, leaderId = t.LeaderId,
            leaderName = UserById(t.LeaderId).Nickname, memberCount = count, maxMembers = MaxMembers,
            status = t.Dissolved ? 2 : count >= MaxMembers ? 1 : 0, createdAt = t.CreatedAt,
        };
    }

    public object MemberJson(Member m)
    {
        var u = UserById(m.UserId);
        return new
        {
            userId = u.Id, nickname = u.Nickname, avatar = u.Avatar, gameId = u.GameId, soldierClass = u.SoldierClass,
            memberRole = m.Role, joinedAt = m.JoinedAt, groupId = m.GroupId,
        };
    }

    public object PostJson(Post p, long me)
    {
        var a = UserById(p.AuthorId);
        return new
        {
            id = p.Id, boardId = p.BoardId, boardName = Boards[p.BoardId - 1], title = p.Title,
            snippet = p.Content.Length > 80 ? p.Content[..80] : p.Content, content = p.Content, images = p.Images,
            video = p.Video, hasVideo = !string.IsNullOrEmpty(p.Video), cover = p.Images.FirstOrDefault() ?? "",
            authorId = a.Id, authorName = a.Nickname, authorAvatar = a.Avatar, authorRole = a.Role, createdAt = p.CreatedAt,
            views = p.Views, likeCount = p.Likes.Count, replyCount = Replies.Count(r => r.PostId == p.Id), liked = p.Likes.Contains(me),
        };
    }

    public object ReplyJson(Reply r, long me)
    {
        var a = UserById(r.AuthorId);
        return new
        {
            id = r.Id, content = r.Content, images = Array.Empty<string>(), createdAt = r.CreatedAt, likeCount = r.Likes.Count,
            liked = r.Likes.Contains(me), author = new { id = a.Id, name = a.Nickname, avatar = a.Avatar, role = a.Role },
        };
    }

    public object MatchJson(Match m, long me)
    {
        int count = Signups.Count(s => s.MatchId == m.Id);
        return new
        {
            id = m.Id, title = m.Title, content = m.Content, matchType = m.MatchType, format = m.Format, maxPlayers = m.MaxPlayers,
            matchTime = m.MatchTime, status = m.Status, result = m.Result, creatorId = m.CreatorId,
            creatorName = UserById(m.CreatorId).Nickname, createdAt = m.CreatedAt, signupCount = count,
            signedUp = Signups.Any(s => s.MatchId == m.Id && s.UserId == me), full = m.MaxPlayers > 0 && count >= m.MaxPlayers,
        };
    }

    /// <summary>A 1-based page of items: { total, list }.</summary>
    public static object Page<T>(IEnumerable<T> items, int page, int size, Func<T, object> map)
    {
        var all = items.ToList();
        page = Math.Max(1, page);
        size = Math.Clamp(size, 1, 100);
        return new { total = all.Count, list = all.Skip((page - 1) * size).Take(size).Select(map).ToList() };
    }

    // ---------- request body ----------
    public static string Str(JsonObject b, string key) => b[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s.Trim() : "";
    public static long Num(JsonObject b, string key) => b[key] is JsonValue v && v.TryGetValue<long>(out var n) ? n : 0;
    public static bool Bool(JsonObject b, string key) => b[key] is JsonValue v && v.TryGetValue<bool>(out var x) && x;
}
