/*
 * Read-only row models for the admin tables. Each constructor turns one server JSON object into
 * ready-made display text and button visibilities. This lets list bindings show role, status and
 * member counts directly, with the mapping rules kept in one place.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using DeltaSquad.Controls;
using DeltaSquad.Net;

namespace DeltaSquad.Views.Admin;

public class UserRow
{
    public long Id { get; }
    public string Username { get; }
    public string Nickname { get; }
    public string RoleText { get; }
    public string GameId { get; }
    public string SoldierClass { get; }
    public string StatusText { get; }
    public Visibility BanVis { get; }
    public Visibility UnbanVis { get; }
    public Visibility SetMgrVis { get; }
    public Visibility SetUserVis { get; }

    public UserRow(JsonObject o)
    {
        Id = J.Num(o, "id");
        Username = J.Str(o, "username");
        Nickname = J.Str(o, "nickname");
        var role = J.Str(o, "role");
        // Any role outside admin, manager and operator, including an empty one, shows as "成员".
        RoleText = role == "admin" ? "管理员" : role == "manager" ? "队长" : role == "operator" ? "赛事运营" : "成员";
        // An empty game ID or soldier class is shown as "—" so the cell is not blank.
        GameId = string.IsNullOrEmpty(J.Str(o, "gameId")) ? "—" : J.Str(o, "gameId");
        SoldierClass = string.IsNullOrEmpty(J.Str(o, "soldierClass")) ? "—" : J.Str(o, "soldierClass");
        // Status 0 shows the ban button and status 1 shows the unban button. Status 2 shows
        // neither, and any other value reads "正常" but also gets no button.
        int st = (int)J.Num(o, "status");
        StatusText = st == 1 ? "封禁" : st == 2 ? "已注销" : "正常";
        BanVis = st == 0 ? Visibility.Visible : Visibility.Collapsed;
        UnbanVis = st == 1 ? Visibility.Visible : Visibility.Collapsed;
        // Promotion appears only for the exact role "user" and demotion only for "manager", so
        // admin and operator rows get neither button.
        SetMgrVis = role == "user" ? Visibility.Visible : Visibility.Collapsed;
        SetUserVis = role == "manager" ? Visibility.Visible : Visibility.Collapsed;
    }
}

public class TeamRow
{
    public long Id { get; }
    public string Name { get; }
    public string Tag { get; }
    public string Region { get; }
    public string LeaderName { get; }
    public string MemberText { get; }
    public string StatusText { get; }

    public TeamRow(JsonObject o)
    {
        Id = J.Num(o, "id");
        Name = J.Str(o, "name");
        Tag = J.Str(o, "tag");
        Region = J.Str(o, "region");
        LeaderName = J.Str(o, "leaderName");
        // Shown as a count over capacity, for example "3/5".
        MemberText = $"{J.Num(o, "memberCount")}/{J.Num(o, "maxMembers")}";
        int st = (int)J.Num(o, "status");
        // Every status other than 0 and 1 shows as disbanded.
        StatusText = st == 1 ? "满员" : st == 0 ? "招募中" : "已解散";
    }
}

public class RoleAppRow
{
    public long Id { get; }
    public string Nickname { get; }
    public string ApplyRoleText { get; }
    public string Reason { get; }
    public string CreatedAtText { get; }

    public RoleAppRow(JsonObject o)
    {
        Id = J.Num(o, "id");
        Nickname = J.Str(o, "nickname");
        var r = J.Str(o, "applyRole");
        // An unrecognized applyRole is shown as the raw value rather than hidden.
        ApplyRoleText = r == "manager" ? "战队队长" : r == "operator" ? "赛事运营" : r;
        Reason = J.Str(o, "reason");
        CreatedAtText = J.FmtTime(J.Str(o, "createdAt"));
    }
}
