/*
 * Checks that the list-row view models turn server JSON into display text, colours and visibility
 * strings. Each test builds a row from a small object, either full or with most fields left out.
 * It compares the exposed properties as tuples, so blanks, unknown roles and every status code
 * have a fixed rendering.
 */
using System.Text.Json.Nodes;
using DeltaSquad.Views.Admin;
using DeltaSquad.Views.Match;
using DeltaSquad.Views.Pages;
using Xunit;

namespace DeltaSquad.Tests;

public class RowTests
{
    static JsonObject Obj(string json) => JsonNode.Parse(json)!.AsObject();

    [Fact]
    public void MatchRowShowsAnOpenFullMatch()
    {
        var row = new MatchRow(Obj("""
            { "id": 9, "title": "周六训练赛", "status": 0, "maxPlayers": 10, "signupCount": 10, "signedUp": true, "full": true,
              "creatorName": "爱丽丝", "matchTime": "2026-12-20T20:00:00", "createdAt": "2026-12-13T18:00:00", "result": "2:1" }
            """));
        // No format in the JSON gives BO1, and the count reads signups over maximum. The result
        // stays hidden although present because status 0 is not finished. Each time in the creator
        // line is cut to minutes.
        Assert.Equal(("报名中", "#2BA471", "BO1", "10/10"), (row.StatusText, row.StatusBg, row.Format, row.CountText));
        Assert.Equal(("Visible", "Visible", "Collapsed"), (row.SignedUpVis, row.FullVis, row.ResultVis));
        Assert.Equal("发起人：爱丽丝 · 时间：2026-12-20 20:00 · 发布于 2026-12-13 18:00", row.CreatorText);
    }

    [Theory]
    [InlineData(1, "2:1", "已结束", "#9AA0A6", "Visible")]
    [InlineData(1, "", "已结束", "#9AA0A6", "Collapsed")]
    [InlineData(2, "2:1", "已取消", "#F25D79", "Collapsed")]
    public void MatchRowShowsAResultOnlyOnceFinished(int status, string result, string text, string bg, string resultVis)
    {
        // With maxPlayers 0 the count shows only the signup number, and the full marker stays
        // hidden even though full is true. With no creator or times, the label keeps an empty
        // name, the match-time part is left out and the posting time shows a dash.
        var row = new MatchRow(new JsonObject { ["status"] = status, ["result"] = result, ["full"] = true, ["maxPlayers"] = 0, ["signupCount"] = 7, ["format"] = "BO3" });
        Assert.Equal((text, bg, resultVis), (row.StatusText, row.StatusBg, row.ResultVis));
        Assert.Equal(("Collapsed", "7", "BO3"), (row.FullVis, row.CountText, row.Format));
        Assert.Equal("发起人： · 发布于 —", row.CreatorText);
    }

    [Theory]
    [InlineData("admin", "管理员")]
    [InlineData("manager", "战队管理")]
    [InlineData("operator", "成员")]
    public void SignupRowFillsBlanksWithADash(string role, string roleText)
    {
        // An empty gameId and the missing soldierClass and remark are all expected as a dash. The
        // index passed in is shown as given, and operator falls back to the plain member text.
        var row = new SignupRow(new JsonObject { ["nickname"] = "鲍勃", ["role"] = role, ["gameId"] = "", ["createdAt"] = "2026-12-13T18:00:00" }, 3);
        Assert.Equal((3, "鲍勃", roleText), (row.Idx, row.Nickname, row.RoleText));
        Assert.Equal(("—", "—", "—", "2026-12-13 18:00"), (row.GameId, row.SoldierClass, row.Remark, row.CreatedAtText));
    }

    [Theory]
    [InlineData(0, "招募中")]
    [InlineData(1, "满员")]
    [InlineData(2, "已解散")]
    public void TeamRowShowsMembersOverCapacityAndItsStatus(int status, string text)
    {
        var row = new TeamRow(new JsonObject { ["name"] = "猎鹰小队", ["memberCount"] = 3, ["maxMembers"] = 5, ["status"] = status });
        Assert.Equal(("3/5", text), (row.MemberText, row.StatusText));
    }

    [Theory]
    [InlineData("manager", "战队队长")]
    [InlineData("operator", "赛事运营")]
    [InlineData("captain", "captain")]
    public void RoleAppRowNamesTheRequestedRole(string role, string text)
    {
        // A role name with no label, such as captain, is expected to be shown unchanged.
        var row = new RoleAppRow(new JsonObject { ["id"] = 4, ["applyRole"] = role, ["createdAt"] = "2026-12-13T18:00:00" });
        Assert.Equal((text, "2026-12-13 18:00"), (row.ApplyRoleText, row.CreatedAtText));
    }
}
