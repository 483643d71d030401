/*
 * Tests the persisted login session. Saving writes a file under the user's application-data
 * folder, loading restores it, and clearing removes it. The role flags follow the stored user's
 * role. Every test shares that real file and the static session, so each one saves or clears
 * first.
 */
using System.Text.Json.Nodes;
using DeltaSquad.Net;
using Xunit;

namespace DeltaSquad.Tests;

public class SessionTests
{
    static readonly string File = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DeltaSquad", "session.json");

    [Fact]
    public void SaveThenLoadRestoresTokenAndUser()
    {
        Session.Save("tok-1", new JsonObject { ["id"] = 42, ["nickname"] = "爱丽丝", ["role"] = "manager" });
        // Token and user are wiped in memory, so the assertions can pass only if Load reads them
        // back from the file.
        Session.Token = null;
        Session.User = null;
        Session.Load();
        Assert.True(Session.IsLoggedIn);
        Assert.Equal(("tok-1", 42L, "爱丽丝", "manager"), (Session.Token, Session.UserId, Session.Nickname, Session.Role));
    }

    [Fact]
    public void AFileWithOnlyATokenLoadsAsLoggedOut()
    {
        Session.Clear();
        Directory.CreateDirectory(Path.GetDirectoryName(File)!);
        // A file holding a token but no user is expected to load as logged out, with the token
        // dropped too.
        System.IO.File.WriteAllText(File, "{\"token\":\"tok-2\"}");
        Session.Load();
        Assert.False(Session.IsLoggedIn);
        Assert.Null(Session.Token);
    }

    [Fact]
    public void ClearRemovesTheFile()
    {
        Session.Save("tok-3", new JsonObject { ["id"] = 1 });
        Assert.True(System.IO.File.Exists(File));
        Session.Clear();
        Assert.False(System.IO.File.Exists(File));
        Assert.False(Session.IsLoggedIn);
    }

    [Theory]
    [InlineData("user", false, false, false, false)]
    [InlineData(null, false, false, false, false)]
    [InlineData("manager", false, true, false, true)]
    [InlineData("operator", false, true, true, true)]
    [InlineData("admin", true, true, true, true)]
    public void RolesGrantWhatTheirNamesSay(string? role, bool admin, bool managerOrAbove, bool official, bool casual)
    {
        var user = new JsonObject { ["id"] = 1 };
        if (role != null) user["role"] = role;
        Session.User = user;
        Assert.Equal((admin, managerOrAbove, official, casual),
            (Session.IsAdmin, Session.IsManagerOrAbove, Session.CanCreateOfficialMatch, Session.CanCreateCasualMatch));
        Session.User = null;
    }
}
