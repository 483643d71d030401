/*
 * Tests the client's request helper against a local test server. Each test primes the server
 * through Answers with a body and, optionally, an HTTP status. It then reads back the method,
 * path, headers and body that the server saw. The cases cover unwrapping the { code, msg, data }
 * envelope, turning failures into ApiException, ending the session on 401, sending the bearer
 * token and bodies, multipart uploads, and joining media paths to the base address.
 */
using System.Text.Json.Nodes;
using DeltaSquad.Net;
using Xunit;

namespace DeltaSquad.Tests;

public class ApiTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so this runs before each one. Without it, a
    /// token left by an earlier test, or by SessionTests through the saved file, would break the
    /// first assertion in TheTokenIsSentAsBearerOnlyWhenSet, which expects an empty Authorization
    /// header.
    /// </summary>
    public ApiTests() => Session.Clear();

    [Fact]
    public async Task Code200ReturnsTheDataMember()
    {
        // Only data is expected back: the caller reads count directly, with the code and msg
        // wrapper already removed.
        TestServer.Answers("{\"code\":200,\"msg\":\"ok\",\"data\":{\"count\":3}}");
        var data = await Api.GetAsync("/api/notice/unread-count");
        Assert.Equal(3, data!["count"]!.GetValue<int>());
        Assert.Equal(("GET", "/api/notice/unread-count"), (TestServer.Method, TestServer.Path));
    }

    [Fact]
    public async Task AnotherCodeThrowsTheServersCodeAndMessage()
    {
        // A code other than 200 in the envelope is expected to surface as the server's own code
        // and message, not as a generic failure.
        TestServer.Answers("{\"code\":403,\"msg\":\"只有队长可以操作\",\"data\":null}");
        var ex = await Assert.ThrowsAsync<ApiException>(() => Api.DeleteAsync("/api/team/1"));
        Assert.Equal((403, "只有队长可以操作"), (ex.Code, ex.Message));
    }

    [Fact]
    public async Task ANonJsonBodyFailsWithMinusOne()
    {
        // A body that is not JSON is expected to give code -1 and a fixed message rather than the
        // 502, so the gateway's HTML never reaches the caller.
        TestServer.Answers("<html>Bad Gateway</html>", 502);
        var ex = await Assert.ThrowsAsync<ApiException>(() => Api.GetAsync("/api/match/page"));
        Assert.Equal((-1, "请求失败"), (ex.Code, ex.Message));
    }

    /// <summary>
    /// The two cases are a 401 inside a normal envelope and a bare HTTP 401 with plain text. Both
    /// must give the same fixed expired-login message, whatever msg the server sent.
    /// </summary>
    [Theory]
    [InlineData("{\"code\":401,\"msg\":\"token 无效\",\"data\":null}", 200)]
    [InlineData("Unauthorized", 401)]
    public async Task Code401OrHttp401EndsTheSession(string body, int status)
    {
        // A session is saved first so the test can show it was ended. Reloading afterwards still
        // finds no token, so the stored copy was wiped as well as the in-memory one.
        Session.Save("tok", new JsonObject { ["id"] = 7 });
        TestServer.Answers(body, status);
        var ex = await Assert.ThrowsAsync<ApiException>(() => Api.GetAsync("/api/auth/me"));
        Assert.Equal((401, "未登录或登录已过期"), (ex.Code, ex.Message));
        Assert.False(Session.IsLoggedIn);
        Session.Load();
        Assert.Null(Session.Token);
    }

    [Fact]
    public async Task TheTokenIsSentAsBearerOnlyWhenSet()
    {
        TestServer.Answers("{\"code\":200,\"data\":null}");
        await Api.GetAsync("/api/auth/me");
        Assert.Equal("", TestServer.Authorization);
        Session.Save("abc123", new JsonObject { ["id"] = 1 });
        await Api.GetAsync("/api/auth/me");
        Assert.Equal("Bearer abc123", TestServer.Authorization);
    }

    [Fact]
    public async Task ANullBodyIsSentAsAnEmptyObject()
    {
        TestServer.Answers("{\"code\":200,\"data\":{\"liked\":true,\"likeCount\":1}}");
        await Api.PostJsonAsync("/api/forum/post/5/like", null);
        Assert.Equal(("POST", "{}"), (TestServer.Method, TestServer.Body));
        Assert.StartsWith("application/json", TestServer.ContentType);
    }

    [Fact]
    public async Task DeleteJsonSendsItsBody()
    {
        TestServer.Answers("{\"code\":200,\"data\":null}");
        // Unlike the plain DeleteAsync above, this call is expected to carry a JSON body on a
        // DELETE. The test parses the recorded body and reads the field back.
        await Api.DeleteJsonAsync("/api/user/deactivate", new JsonObject { ["password"] = "secret1" });
        Assert.Equal(("DELETE", "/api/user/deactivate"), (TestServer.Method, TestServer.Path));
        Assert.Equal("secret1", JsonNode.Parse(TestServer.Body)!["password"]!.GetValue<string>());
    }

    [Theory]
    [InlineData("logo.png", "image/png")]
    [InlineData("photo.jpg", "image/jpeg")]
    [InlineData("clip.mov", "video/quicktime")]
    public async Task UploadSendsTheFileAsMultipartWithItsMime(string name, string mime)
    {
        // Each case writes into its own new temporary folder. This keeps the file name exact and
        // stops cases from overwriting each other's file.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, name);
        File.WriteAllText(path, "FILEBYTES");
        TestServer.Answers("{\"code\":200,\"data\":{\"url\":\"/uploads/x\"}}");
        var data = await Api.UploadAsync("/api/upload/image", "file", path);
        Assert.Equal("/uploads/x", data!["url"]!.GetValue<string>());
        Assert.StartsWith("multipart/form-data", TestServer.ContentType);
        // The multipart body is checked as raw text. It must contain the form field name and the
        // file name, then a content type chosen from the extension (png, jpg and mov in the cases
        // above), then the file's bytes.
        Assert.Contains("name=file", TestServer.Body);
        Assert.Contains($"filename={name}", TestServer.Body);
        Assert.Contains($"Content-Type: {mime}", TestServer.Body);
        Assert.Contains("FILEBYTES", TestServer.Body);
    }

    [Fact]
    public void MediaJoinsRelativePathsAndKeepsAbsoluteOnes()
    {
        // A relative path gets BASE prefixed with exactly one slash, with or without a leading
        // slash. An absolute URL is kept as it is, and null gives an empty string.
        Assert.Equal(Api.BASE + "/uploads/a.png", Api.Media("uploads/a.png"));
        Assert.Equal(Api.BASE + "/uploads/a.png", Api.Media("/uploads/a.png"));
        Assert.Equal("https://cdn.example/a.png", Api.Media("https://cdn.example/a.png"));
        Assert.Equal("", Api.Media(null));
        // BASE is pinned to the test server's loopback port, which is how every other test here
        // reaches TestServer.
        Assert.Equal($"http://127.0.0.1:{TestServer.Port}", Api.BASE);
    }
}
