/*
 * Sends every request to one server and unwraps its envelope. Each public call builds a request
 * against BASE. SendRawAsync then attaches the bearer token from Session, sends it through one
 * shared HttpClient and passes the response to UnpackAsync. UnpackAsync returns the data field of
 * a code-200 envelope and otherwise throws ApiException; on a 401 it also clears Session and
 * starts a forced login. Session keeps the token and user object in static fields and mirrors them
 * to a JSON file, so authenticated calls need Token set by Save or Load first.
 */
namespace DeltaSquad.Net;

using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

// 服务端统一响应包 { code, msg, data }；code == 200 成功。
public static class Api
{
    /// <summary>
    /// This is read once at type initialization, so changing the variable needs a restart. Paths
    /// are concatenated with no separator added, so callers pass paths that start with "/", as in
    /// BASE + "/teams".
    /// </summary>
    public static readonly string BASE = Environment.GetEnvironmentVariable("DELTASQUAD_API") ?? "https://api.deltasquad.example";

    /// <summary>
    /// One client is reused for all requests. The 30-second timeout surfaces as an exception from
    /// HTTP.SendAsync rather than as an ApiException.
    /// </summary>
    private static readonly HttpClient HTTP = new()
    {
        Timeout = TimeSpan.FromSeconds(30),
    };

    // ---------- 对外 API ----------------------------------------------------
    public static Task<JsonNode?> GetAsync(string path) => SendAsync(HttpMethod.Get, path, null);
    /// <summary>
    /// A null body becomes an empty JSON object, so POST, PUT and DELETE-with-body send at least
    /// "{}". GetAsync and DeleteAsync send no content at all.
    /// </summary>
    public static Task<JsonNode?> PostJsonAsync(string path, JsonObject? body) => SendAsync(HttpMethod.Post, path, body ?? new JsonObject());
    public static Task<JsonNode?> PutJsonAsync(string path, JsonObject? body) => SendAsync(HttpMethod.Put, path, body ?? new JsonObject());
    public static Task<JsonNode?> DeleteAsync(string path) => SendAsync(HttpMethod.Delete, path, null);
    public static Task<JsonNode?> DeleteJsonAsync(string path, JsonObject? body) => SendAsync(HttpMethod.Delete, path, body ?? new JsonObject());

    /// <summary>
    /// The form and file stream are disposed by using only at method exit, after the awaited send
    /// has read them. GetMime picks the part's Content-Type from the extension, so "clip.MOV" is
    /// sent as video/quicktime.
    /// </summary>
    public static async Task<JsonNode?> UploadAsync(string path, string field, string filePath)
    {
        using var form = new MultipartFormDataContent();
        using var fs = System.IO.File.OpenRead(filePath);
        var content = new StreamContent(fs);
        content.Headers.ContentType = MediaTypeHeaderValue.Parse(GetMime(filePath));
        form.Add(content, field, System.IO.Path.GetFileName(filePath));

        var req = new HttpRequestMessage(HttpMethod.Post, BASE + path) { Content = form };
        return await SendRawAsync(req);
    }

    // 表单接口用 x-www-form-urlencoded 而非 JSON。
    public static async Task<JsonNode?> PostFormAsync(string path, Dictionary<string, string> form)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, BASE + path)
        {
            Content = new FormUrlEncodedContent(form),
        };
        return await SendRawAsync(req);
    }

    // 把服务端返回的相对路径补成绝对地址；已是 http(s) 地址的原样返回。
    public static string Media(string? url)
    {
        // Null or empty input yields "" rather than BASE. "uploads/a.png" gains a slash and
        // becomes BASE + "/uploads/a.png", while "/a.png" keeps its own slash.
        if (string.IsNullOrEmpty(url)) return "";
        if (url.StartsWith("http://") || url.StartsWith("https://")) return url;
        return BASE + (url.StartsWith("/") ? url : "/" + url);
    }

    // ---------- 内部实现 ----------------------------------------------------
    private static async Task<JsonNode?> SendAsync(HttpMethod method, string path, JsonObject? body)
    {
        var req = new HttpRequestMessage(method, BASE + path);
        if (body != null)
            req.Content = JsonContent.Create(body);
        return await SendRawAsync(req);
    }

    private static async Task<JsonNode?> SendRawAsync(HttpRequestMessage req)
    {
        // Disposing the request also disposes its content, so a request must not be sent twice.
        using (req)
        {
            // Auth is added per request rather than as client defaults, so each send picks up the
            // current Token after a login or logout.
            AddAuth(req);
            using var resp = await HTTP.SendAsync(req);
            return await UnpackAsync(resp);
        }
    }

    private static void AddAuth(HttpRequestMessage req)
    {
        // 服务端以 Authorization: Bearer <token> 鉴权。
        if (!string.IsNullOrEmpty(Session.Token))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Session.Token);
    }

    private static async Task<JsonNode?> UnpackAsync(HttpResponseMessage resp)
    {
        // The body is read whatever the HTTP status is, because the envelope code drives the
        // outcome.
        string raw = await resp.Content.ReadAsStringAsync();
        JsonNode? root;
        // An unparsable body becomes an empty object, so code falls back to -1 and the request
        // fails through the generic path below.
        try { root = JsonNode.Parse(raw); }
        catch { root = new JsonObject(); }

        int code = root?["code"]?.GetValue<int>() ?? -1;
        // Success returns the data node, which is null if the envelope has no data field.
        if (code == 200) return root!["data"];

        // Either signal counts as a 401. For example, HTTP 401 with a non-JSON body gives code -1
        // but still logs the user out.
        if (code == 401 || resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            Session.Clear();
            // The forced login is started without being awaited, so the exception below is thrown
            // immediately while the login runs on its own.
            _ = System.Threading.Tasks.Task.Run(() => App.ForceLogin());
            throw new ApiException(401, "未登录或登录已过期");
        }

        // A missing msg falls back to a generic failure text, and the thrown code may be -1.
        string msg = root?["msg"]?.GetValue<string>() ?? "请求失败";
        throw new ApiException(code, msg);
    }

    /// <summary>
    /// Any unlisted extension, including ".jpg" or no extension at all, is sent as image/jpeg.
    /// </summary>
    private static string GetMime(string path) => System.IO.Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".mp4" => "video/mp4",
        ".mov" => "video/quicktime",
        _ => "image/jpeg",
    };

    // ---------- Base64 → BitmapImage ---------------------------------------
    // 支持 data URI 或裸 base64，统一转成可供 Image.Source 使用的 BitmapImage。
    public static System.Windows.Media.Imaging.BitmapImage? Base64ToImage(string? dataUri)
    {
        if (string.IsNullOrEmpty(dataUri)) return null;
        int comma = dataUri.IndexOf(',');
        // Everything after the first comma is taken as the payload, so
        // "data:image/png;base64,XXXX" yields "XXXX". A string with no comma is used whole.
        string payload = comma >= 0 ? dataUri[(comma + 1)..] : dataUri;

        try
        {
            byte[] bytes = Convert.FromBase64String(payload);
            var img = new System.Windows.Media.Imaging.BitmapImage();
            img.BeginInit();
            img.StreamSource = new System.IO.MemoryStream(bytes);
            // OnLoad decodes the whole stream during EndInit, and Freeze then lets the image be
            // used from any thread.
            img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            img.EndInit();
            img.Freeze();
            return img;
        }
        catch
        {
            // Invalid base64 or image data returns null, the same as empty input.
            return null;
        }
    }
}

/// <summary>
/// Code holds the envelope code: 401 for auth failures, or -1 when the response had no readable
/// code.
/// </summary>
public class ApiException : Exception
{
    public int Code { get; }
    public ApiException(int code, string msg) : base(msg) { Code = code; }
}

// 登录态持久化：token 与 user 均存本地 %AppData%\DeltaSquad\session.json，启动时还原，避免每次开机重新登录。
public static class Session
{
    public static string? Token;
    public static JsonObject? User;

    /// <summary>
    /// Both a token and a user object are required, so a token alone does not count as logged in.
    /// </summary>
    public static bool IsLoggedIn => !string.IsNullOrEmpty(Token) && User != null;

    /// <summary>
    /// A missing role is treated as "user", which grants none of the elevated checks below.
    /// </summary>
    public static string Role      => User?["role"]?.GetValue<string>() ?? "user";
    public static long   UserId    => User?["id"]?.GetValue<long>() ?? 0;
    public static string Nickname  => User?["nickname"]?.GetValue<string>() ?? "";
    public static bool IsAdmin    => Role == "admin";
    public static bool IsManagerOrAdmin => Role == "manager" || Role == "admin";
    public static bool IsOperatorOrAdmin => Role == "operator" || Role == "admin";
    /// <summary>
    /// Manager, admin and operator all pass this check and CanCreateCasualMatch.
    /// CanCreateOfficialMatch admits only operator and admin, so a manager can create casual
    /// matches but not official ones.
    /// </summary>
    public static bool IsManagerOrAbove => IsManagerOrAdmin || Role == "operator";
    public static bool CanCreateOfficialMatch => IsOperatorOrAdmin;
    public static bool CanCreateCasualMatch => IsManagerOrAdmin || Role == "operator";

    /// <summary>
    /// The fields are set before the write, so the session works in memory even if persisting fails
    /// silently.
    /// </summary>
    public static void Save(string token, JsonObject user)
    {
        Token = token;
        User = user;
        try
        {
            System.IO.Directory.CreateDirectory(Dir);
            // The user is cloned because a System.Text.Json node can belong to only one parent.
            var obj = new JsonObject { ["token"] = token, ["user"] = user?.DeepClone() };
            System.IO.File.WriteAllText(File, obj.ToJsonString());
        }
        catch { /* 忽略 */ }
    }

    /// <summary>
    /// With no file, the fields are left as they are. A parse error, or a file missing either the
    /// token or the user, resets both to null.
    /// </summary>
    public static void Load()
    {
        try
        {
            if (!System.IO.File.Exists(File)) return;
            var root = System.Text.Json.Nodes.JsonNode.Parse(System.IO.File.ReadAllText(File)) as JsonObject;
            Token = root?["token"]?.GetValue<string>();
            User = root?["user"] as JsonObject;
            if (string.IsNullOrEmpty(Token) || User == null) { Token = null; User = null; }
        }
        catch { Token = null; User = null; }
    }

    /// <summary>
    /// Memory is cleared first; any error while deleting the file is ignored.
    /// </summary>
    public static void Clear()
    {
        Token = null;
        User = null;
        try { if (System.IO.File.Exists(File)) System.IO.File.Delete(File); } catch { }
    }

    /// <summary>
    /// This is the roaming AppData folder, which theme.json shares.
    /// </summary>
    private static readonly string Dir = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DeltaSquad");
    private static readonly string File = System.IO.Path.Combine(Dir, "session.json");
}
