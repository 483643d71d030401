/*
 * Row models that turn JSON objects into bindable values: application rows with avatars, and
 * groups with their member counts.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using DeltaSquad.Controls;
using DeltaSquad.Net;
using Microsoft.Win32;

namespace DeltaSquad.Views.Team;

public class ApplyRow
{
    public long Id { get; }
    public string Nickname { get; }
    public string GameId { get; }
    public string SoldierClass { get; }
    public string Message { get; }
    public string CreatedAtText { get; }
    public FrameworkElement Avatar { get; }
    public ApplyRow(JsonObject o)
    {
        Id = J.Num(o, "id");
        Nickname = J.Str(o, "nickname");
        // An empty game id, class or message shows as a dash rather than a blank cell.
        GameId = string.IsNullOrEmpty(J.Str(o, "gameId")) ? "—" : J.Str(o, "gameId");
        SoldierClass = string.IsNullOrEmpty(J.Str(o, "soldierClass")) ? "—" : J.Str(o, "soldierClass");
        Message = string.IsNullOrEmpty(J.Str(o, "message")) ? "—" : J.Str(o, "message");
        CreatedAtText = J.FmtTime(J.Str(o, "createdAt"));
        Avatar = AvatarUtil.Make(J.Str(o, "avatar"), Nickname, 30);
    }
}

public class GroupRow
{
    public long Id { get; }
    public string Name { get; }
    public long MemberCount { get; }
    /// <summary>
    /// A group named Alpha with 4 members shows as Alpha (4).
    /// </summary>
    public string DisplayText => $"{Name} ({MemberCount})";
    public GroupRow(JsonObject o)
    {
        Id = J.Num(o, "id");
        Name = J.Str(o, "name");
        MemberCount = J.Num(o, "memberCount");
    }
}
