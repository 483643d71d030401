/*
 * Profile page that shows the signed-in user's name, avatar, role and team, and opens the related
 * dialogs. RefreshAsync reads Session, then asks /api/team/my for the team. It stores the team id
 * in _myTeamId, which gates the team-detail button. A refresh follows the notice dialog, and the
 * profile dialog when it returns true. Logout clears Session and opens the login window in place
 * of this one.
 */
using System;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DeltaSquad.Controls;
using DeltaSquad.Net;
using DeltaSquad.Views.Admin;
using DeltaSquad.Views.Team;
using DeltaSquad.Views.User;

namespace DeltaSquad.Views.Pages {

    public partial class MinePage : UserControl, IRefreshable {
        public MinePage() {
            InitializeComponent();
            // The admin button is only ever shown here, from the session as it is at construction.
            if (Session.IsAdmin) BtnAdmin.Visibility = Visibility.Visible;
            // Loaded can fire again whenever the page is put back into the visual tree, so the
            // data refreshes then too.
            Loaded += async (s, e) => await RefreshAsync();
        }
        public async Task RefreshAsync() {
            var n = Session.Nickname;
            Nickname.Text = n;
            AvatarHolder.Content = AvatarUtil.Make(J.Str(Session.User, "avatar"), n, 64, true);
            // Any role not listed, including a missing one, gets the default label.
            string role = Session.Role switch {
                "admin" => "管理员", "manager" => "战队队长", "operator" => "赛事运营", _ => "普通干员"
            };
            var gid = J.Str(Session.User, "gameId");
            var cls = J.Str(Session.User, "soldierClass");
            // Game ID and class are appended only when they are not empty.
            UserMeta.Text = role + " · " + J.Str(Session.User, "username")
                + (string.IsNullOrEmpty(gid) ? "" : " · ID " + gid)
                + (string.IsNullOrEmpty(cls) ? "" : " · " + cls);
            try {
                var d = await Api.GetAsync("/api/team/my");
                var team = J.Obj(d, "team");
                // An empty team object means the user has no team, and _myTeamId then goes to 0.
                if (team.Count > 0) {
                    _myTeamId = J.Num(team, "id", 0);
                    TeamInfo.Text = $"{J.Str(team, "name")}（{J.Str(team, "tag")}）· {J.Num(team, "memberCount")}/{J.Num(team, "maxMembers")} 人";
                    BtnTeamDetail.Visibility = Visibility.Visible;
                } else {
                    TeamInfo.Text = "你还没有加入任何战队，去战队大厅看看吧～";
                    _myTeamId = 0;
                    BtnTeamDetail.Visibility = Visibility.Collapsed; // 没战队不需要「战队详情」按钮
                }
            } catch (Exception) { TeamInfo.Text = "加载战队信息失败"; }
        }
        long _myTeamId;
        private void TeamDetail_Click(object sender, RoutedEventArgs e) {
            if (_myTeamId > 0) new TeamDetailWindow(_myTeamId) { Owner = Window.GetWindow(this) }.ShowDialog();
        }
        private void Profile_Click(object sender, RoutedEventArgs e) {
            var w = new ProfileWindow { Owner = Window.GetWindow(this) };
            if (w.ShowDialog() == true) _ = RefreshAsync();
        }
        private void Theme_Click(object sender, RoutedEventArgs e) {
            new ThemeWindow { Owner = Window.GetWindow(this) }.ShowDialog();
        }
        private void Notice_Click(object sender, RoutedEventArgs e) {
            new NoticeWindow { Owner = Window.GetWindow(this) }.ShowDialog();
            _ = RefreshAsync();
        }
        private void Admin_Click(object sender, RoutedEventArgs e) {
            new AdminWindow { Owner = Window.GetWindow(this) }.ShowDialog();
        }
        private async void Logout_Click(object sender, RoutedEventArgs e) {
            if (MessageBox.Show("确定退出登录？", "提示", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            // A failed logout request is ignored, so the local session is still cleared.
            try { await Api.PostJsonAsync("/api/auth/logout", new JsonObject()); } catch { }
            Session.Clear();
            new LoginWindow().Show();
            Window.GetWindow(this).Close();
        }
    }
}
