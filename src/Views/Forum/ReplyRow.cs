/*
 * Builds one forum comment or reply row from a JSON object, reducing its author, role, content,
 * images and like state to display values. Everything is set once in the constructor; only Liked
 * and LikeText can be changed afterwards.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Media.Imaging;
using DeltaSquad.Controls;
using DeltaSquad.Net;

namespace DeltaSquad.Views.Forum
{
    /// <summary>评论/回复行的数据。</summary>
    public class ReplyRow
    {
        public long Id { get; }
        public string Nickname { get; }
        public string Content { get; }
        public string CreatedAtText { get; }
        public string RoleText { get; }
        public string RoleBg { get; }
        public string RoleVis { get; }
        public List<BitmapImage> Images { get; }
        public bool Liked { get; set; }
        public string LikeText { get; set; }
        public Visibility ShowDel { get; }
        public FrameworkElement? Avatar { get; }

        public ReplyRow(JsonObject o, bool canDel)
        {
            Id = J.Num(o, "id");
            var au = J.Obj(o, "author");
            // An author object with no keys counts as absent, so the flat authorName and
            // authorAvatar fields are read instead.
            if (au.Count > 0)
            {
                Nickname = J.Str(au, "name");
                Avatar = AvatarUtil.Make(J.Str(au, "avatar"), Nickname, 28);
            }
            else
            {
                Nickname = J.Str(o, "authorName");
                Avatar = AvatarUtil.Make(J.Str(o, "authorAvatar"), Nickname, 28);
            }
            Content = J.Str(o, "content");
            CreatedAtText = J.FmtTime(J.Str(o, "createdAt"));
            // 角色：优先作者对象内的 role，其次 authorRole。管理员金色、战队管理绿色，普通成员不显示
            var role = au.Count > 0 ? J.Str(au, "role") : J.Str(o, "authorRole");
            if (role == "admin") { RoleText = "管理员"; RoleBg = "#E8A33D"; RoleVis = "Visible"; }
            else if (role == "manager") { RoleText = "战队管理"; RoleBg = "#2BA471"; RoleVis = "Visible"; }
            else { RoleText = ""; RoleBg = ""; RoleVis = "Collapsed"; }
            Images = new List<BitmapImage>();
            foreach (var im in J.Arr(o, "images"))
            {
                // Null or empty entries are skipped. Each remaining path goes through Api.Media
                // before it becomes an image.
                var url = im?.GetValue<string>();
                if (!string.IsNullOrEmpty(url)) Images.Add(new BitmapImage(new Uri(Api.Media(url))));
            }
            Liked = J.Bool(o, "liked");
            // For example, liked with likeCount 5 gives "♥ 5", and not liked gives "👍 5". Setting
            // Liked later does not rebuild this text.
            LikeText = (Liked ? "♥ " : "👍 ") + J.Num(o, "likeCount");
            // The caller decides whether deletion is allowed; this row only maps that choice to a
            // visibility.
            ShowDel = canDel ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
