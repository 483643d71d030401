// ApiServer: a stand-in for the DeltaSquad client's REST server, for runs on this machine. It keeps
// everything in memory and answers the calls of shared/api.md with the shapes and rules written
// there. It is not the real server.
//   dotnet run --project stubs/ApiServer --urls http://127.0.0.1:5080
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using static Store;

var builder = WebApplication.CreateBuilder(args);
// The client sets no upload size limit, so neither the web server nor the form reader caps a body.
builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = null);
builder.Services.Configure<FormOptions>(o => o.MultipartBodyLengthLimit = long.MaxValue);
var app = builder.Build();
var db = new Store(app.Configuration);
var uploads = app.Configuration["Uploads:Folder"] is { Length: > 0 } folder ? folder : Path.Combine(Path.GetTempPath(), "deltasquad-uploads");
Directory.CreateDirectory(uploads);
var gate = new SemaphoreSlim(1);

// One request at a time over the in-memory state; a Refusal becomes the envelope with its code.
app.Use(async (ctx, next) =>
{
    await gate.WaitAsync();
    try { await next(); }
    catch (Refusal r) { await ctx.Response.WriteAsJsonAsync(new { code = r.Code, msg = r.Message, data = (object?)null }); }
    finally { gate.Release(); }
});

// ---------- auth and user ----------
app.MapGet("/api/auth/captcha", () =>
{
    var id = Guid.NewGuid().ToString("N");
    var code = Captcha.NewCode();
    db.Captchas[id] = code;
    Console.WriteLine($"captcha {id} {code}");
    return Ok(new { captchaId = id, image = Captcha.Image(code) });
});

void UseCaptcha(JsonObject b)
{
    var id = Str(b, "captchaId");
    var ok = db.Captchas.Remove(id, out var code) && string.Equals(code, Str(b, "captchaCode"), StringComparison.OrdinalIgnoreCase);
    Check(ok, "图形验证码错误");
}

app.MapPost("/api/auth/register", ([FromBody] JsonObject b) =>
{
    UseCaptcha(b);
    var username = Str(b, "username");
    var password = b["password"]?.ToString() ?? "";
    Check(Regex.IsMatch(username, "^[A-Za-z0-9_]{4,16}$"), "用户名需为 4~16 位字母、数字或下划线");
    Check(db.Users.All(u => u.Username != username), "用户名已被注册");
    Check(Str(b, "nickname") != "", "昵称不能为空");
    Check(password.Length is >= 6 and <= 32, "密码长度需为 6~32 位");
    Check(password == (b["confirm"]?.ToString() ?? ""), "两次输入的密码不一致");
    var user = new User
    {
        Id = db.NextId(), Username = username, Nickname = Str(b, "nickname"), Password = password,
        GameId = Str(b, "gameId"), SoldierClass = Str(b, "soldierClass"),
    };
    db.Users.Add(user);
    return Ok(new { token = db.IssueToken(user), userInfo = UserInfo(user) });
});

app.MapPost("/api/auth/login", ([FromBody] JsonObject b) =>
{
    UseCaptcha(b);
    var user = db.Users.FirstOrDefault(u => u.Username == Str(b, "username") && u.Password == (b["password"]?.ToString() ?? ""));
    Check(user != null, "用户名或密码错误");
    Check(user!.Status != 1, "账号已被封禁", 403);
    Check(user.Status != 2, "账号已注销", 403);
    return Ok(new { token = db.IssueToken(user), userInfo = UserInfo(user) });
});

app.MapPost("/api/auth/logout", (HttpContext ctx) =>
{
    db.Me(ctx);
    db.Tokens.Remove(ctx.Request.Headers.Authorization.ToString()[7..]);
    return Ok();
});

app.MapGet("/api/auth/me", (HttpContext ctx) => Ok(new { userInfo = UserInfo(db.Me(ctx)) }));

app.MapPut("/api/user/profile", (HttpContext ctx, [FromBody] JsonObject b) =>
{
    var me = db.Me(ctx);
    Check(Str(b, "nickname") != "", "昵称不能为空");
    me.Nickname = Str(b, "nickname");
    me.GameId = Str(b, "gameId");
    me.SoldierClass = Str(b, "soldierClass");
    me.Avatar = Str(b, "avatar");
    return Ok(UserInfo(me));
});

app.MapPut("/api/user/password", (HttpContext ctx, [FromBody] JsonObject b) =>
{
    var me = db.Me(ctx);
    var next = b["newPassword"]?.ToString() ?? "";
    Check(me.Password == (b["oldPassword"]?.ToString() ?? ""), "原密码错误");
    Check(next.Length is >= 6 and <= 32, "新密码长度需为 6~32 位");
    me.Password = next;
    return Ok();
});

app.MapDelete("/api/user/deactivate", (HttpContext ctx, [FromBody] JsonObject b) =>
{
    var me = db.Me(ctx);
    Check(me.Password == (b["password"]?.ToString() ?? ""), "密码错误");
    Check(db.MemberOf(me.Id)?.Role != "leader", "你是战队队长，请先解散战队");
    me.Status = 2;
    db.RevokeTokens(me.Id);
    db.Members.RemoveAll(m => m.UserId == me.Id);
    return Ok();
});

// Saves the multipart field "file" under a new name that keeps its extension.
Func<HttpContext, Task<IResult>> Upload(params string[] allowed) => async ctx =>
{
    db.Me(ctx);
    var file = (await ctx.Request.ReadFormAsync()).Files["file"];
    var ext = Path.GetExtension(file?.FileName ?? "").ToLowerInvariant();
    Check(file != null && allowed.Contains(ext), "不支持的文件类型");
    var name = Guid.NewGuid().ToString("N") + ext;
    await using (var fs = File.Create(Path.Combine(uploads, name))) await file!.CopyToAsync(fs);
    return Ok(new { url = "/uploads/" + name });
};
app.MapPost("/api/upload/image", Upload(".png", ".jpg", ".jpeg", ".gif", ".webp"));
app.MapPost("/api/upload/video", Upload(".mp4", ".mov"));

var types = new FileExtensionContentTypeProvider();
app.MapGet("/uploads/{name}", (string name) =>
{
    var path = Path.Combine(uploads, Path.GetFileName(name));
    if (!File.Exists(path)) return Results.NotFound();
    return Results.File(path, types.TryGetContentType(path, out var type) ? type : "application/octet-stream");
});

app.MapGet("/delta/version.json", () => Results.File(Path.Combine(app.Environment.ContentRootPath, "version.json"), "application/json"));

// ---------- roles and admin ----------
app.MapPost("/api/role/apply", (HttpContext ctx, [FromBody] JsonObject b) =>
{
    var me = db.Me(ctx);
    var role = Str(b, "applyRole");
    Check(role is "manager" or "operator", "申请的权限无效");
    Check(me.Role != role, "你已拥有该权限");
    Check(!db.RoleApps.Any(a => a.UserId == me.Id && a.Status == 0), "你已有待审核的申请");
    db.RoleApps.Add(new RoleApp { Id = db.NextId(), UserId = me.Id, ApplyRole = role, Reason = Str(b, "reason") });
    return Ok();
});

app.MapGet("/api/role/my", (HttpContext ctx) =>
{
    var me = db.Me(ctx);
    return Ok(db.RoleApps.Where(a => a.UserId == me.Id).OrderByDescending(a => a.Id)
        .Select(a => new { id = a.Id, applyRole = a.ApplyRole, reason = a.Reason, status = a.Status, createdAt = a.CreatedAt }));
});

app.MapGet("/api/admin/role-apps", (HttpContext ctx) =>
{
    db.Admin(ctx);
    return Ok(db.RoleApps.Where(a => a.Status == 0).Select(a => new
    {
        id = a.Id, userId = a.UserId, nickname = db.UserById(a.UserId).Nickname, applyRole = a.ApplyRole, reason = a.Reason, createdAt = a.CreatedAt,
    }));
});

app.MapPut("/api/admin/role-apps/{id}/audit", (HttpContext ctx, long id, [FromBody] JsonObject b) =>
{
    db.Admin(ctx);
    var ra = db.RoleApps.FirstOrDefault(a => a.Id == id && a.Status == 0) ?? throw new Refusal(404, "申请不存在或已处理");
    var approve = Bool(b, "approve");
    ra.Status = approve ? 1 : 2;
    if (approve) db.UserById(ra.UserId).Role = ra.ApplyRole;
    db.Notify(ra.UserId, approve ? "权限申请已通过" : "权限申请未通过",
        $"你申请的 {(ra.ApplyRole == "manager" ? "战队队长" : "赛事运营")} 权限{(approve ? "已通过审批" : "未通过审批")}。");
    return Ok();
});

app.MapGet("/api/admin/users", (HttpContext ctx, int page = 1, int size = 20, string? keyword = null) =>
{
    db.Admin(ctx);
    var kw = keyword?.Trim() ?? "";
    return Ok(Page(db.Users.Where(u => u.Username.Contains(kw) || u.Nickname.Contains(kw)), page, size, UserInfo));
});

app.MapPut("/api/admin/users/{id}/status", (HttpContext ctx, long id, [FromBody] JsonObject b) =>
{
    db.Admin(ctx);
    var user = db.UserById(id);
    var status = (int)Num(b, "status");
    Check(status is 0 or 1, "状态无效");
    Check(user.Role != "admin", "不能封禁管理员", 403);
    user.Status = status;
    if (status == 1) db.RevokeTokens(user.Id);
    return Ok();
});

app.MapPut("/api/admin/users/{id}/role", (HttpContext ctx, long id, [FromBody] JsonObject b) =>
{
    db.Admin(ctx);
    var role = Str(b, "role");
    Check(role is "manager" or "user", "角色无效");
    db.UserById(id).Role = role;
    return Ok();
});

app.MapGet("/api/admin/teams", (HttpContext ctx, int page = 1, int size = 20) =>
{
    db.Admin(ctx);
    return Ok(Page(db.Teams, page, size, db.TeamJson));
});

// ---------- notices ----------
app.MapGet("/api/notice", (HttpContext ctx, int page = 1, int size = 20) =>
{
    var me = db.Me(ctx);
    return Ok(Page(db.Notices.Where(n => n.UserId == me.Id).OrderByDescending(n => n.Id), page, size,
        n => new { id = n.Id, title = n.Title, content = n.Content, createdAt = n.CreatedAt, read = n.Read ? 1 : 0 }));
});

app.MapGet("/api/notice/unread-count", (HttpContext ctx) =>
{
    var me = db.Me(ctx);
    return Ok(new { count = db.Notices.Count(n => n.UserId == me.Id && !n.Read) });
});

app.MapPut("/api/notice/read/{id}", (HttpContext ctx, long id) =>
{
    var me = db.Me(ctx);
    foreach (var n in db.Notices.Where(n => n.UserId == me.Id && n.Id == id)) n.Read = true;
    return Ok();
});

app.MapPut("/api/notice/read-all", (HttpContext ctx) =>
{
    var me = db.Me(ctx);
    foreach (var n in db.Notices.Where(n => n.UserId == me.Id)) n.Read = true;
    return Ok();
});

Forum.Map(app, db);
Matches.Map(app, db);
Teams.Map(app, db);

app.Run();
