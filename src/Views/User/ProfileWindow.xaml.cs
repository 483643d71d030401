/*
 * Lets the user edit nickname, game ID, class and avatar, change the password, submit a role
 * application and deactivate the account. On load the form is filled from Session.User and the
 * user's applications are listed. Picking an avatar uploads the image and then saves the whole
 * profile, storing the returned user in the session. Saving the profile sends the same fields and
 * then refreshes the session from /api/auth/me. The avatar, save, password and apply actions each
 * disable their button until the call finishes, and errors are shown through Toast.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Windows;
using DeltaSquad.Controls;
using DeltaSquad.Net;

namespace DeltaSquad.Views.User;

public partial class ProfileWindow : Window
{
    /// <summary>
    /// URL of the current avatar; it is taken from the session on load, replaced after each
    /// successful upload, and sent with every profile save.
    /// </summary>
    private string _avatar = "";

    public ProfileWindow()
    {
        InitializeComponent();
        // The empty first entry lets the class be left unset.
        PClass.ItemsSource = new[] { "", "突击", "支援", "工程", "侦察" };
        ApplyRole.ItemsSource = new[] { "manager", "operator" };
        // Fields are filled only once the window has loaded, so RenderAvatar can use the nickname
        // already placed in PNickname.
        Loaded += async (_, _) =>
        {
            PNickname.Text = J.Str(Session.User, "nickname");
            PGameId.Text = J.Str(Session.User, "gameId");
            PClass.SelectedItem = J.Str(Session.User, "soldierClass");
            _avatar = J.Str(Session.User, "avatar");
            RenderAvatar();
            Placeholder.Attach(ApplyReason, "说明你申请的理由（如：已组建战队，需要管理权限）");
            await LoadApps();
        };
    }

    private void RenderAvatar()
    {
        AvatarBox.Content = AvatarUtil.Make(_avatar, PNickname.Text, 76, false);
    }

    private async void PickAvatar_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Title = "选择头像图片", Filter = "图片文件|*.jpg;*.jpeg;*.png;*.webp;*.gif" };
        if (dlg.ShowDialog() != true) return;
        BtnAvatar.IsEnabled = false;
        try
        {
            var up = await Api.UploadAsync("/api/upload/image", "file", dlg.FileName);
            // A missing or empty "url" in the upload reply aborts before the avatar or the profile
            // is touched.
            var url = up?["url"]?.GetValue<string>() ?? "";
            if (string.IsNullOrEmpty(url)) { Toast.Show(this, "上传失败", true); return; }
            _avatar = url;
            // The upload alone does not change the profile: the new URL is saved together with the
            // current form values, and a blank nickname is sent as "战士" instead of empty.
            var r = await Api.PutJsonAsync("/api/user/profile", new JsonObject
            {
                ["nickname"] = string.IsNullOrWhiteSpace(PNickname.Text) ? "战士" : PNickname.Text.Trim(),
                ["gameId"] = PGameId.Text.Trim(),
                ["soldierClass"] = PClass.SelectedItem?.ToString() ?? "",
                ["avatar"] = _avatar
            });
            // When the reply is a user object, it becomes both the saved session user and
            // Session.User so the new avatar is kept; otherwise the session is left as it was.
            if (r is JsonObject ui) { Session.Save(Session.Token, ui); Session.User = ui; }
            RenderAvatar();
            Toast.Show(this, "头像已更新");
        }
        catch (System.Exception ex) { Toast.Error(this, ex); }
        finally { BtnAvatar.IsEnabled = true; }
    }

    private async System.Threading.Tasks.Task LoadApps()
    {
        try
        {
            var d = await Api.GetAsync("/api/role/my");
            var panels = new System.Collections.Generic.List<System.Windows.Controls.StackPanel>();
            foreach (var it in J.Arr(d))
            {
                if (it is not JsonObject o) continue;
                var st = (int)J.Num(o, "status");
                // Status 1 shows as approved and 0 as pending; any other value, such as 2, shows
                // as rejected.
                var text = st switch { 1 => "已通过", 0 => "待审核", _ => "已拒绝" };
                var p = new System.Windows.Controls.StackPanel { Margin = new Thickness(0, 0, 0, 8) };
                p.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = $"{J.Str(o, "applyRole")} · {text} · {J.FmtTime(J.Str(o, "createdAt"))}",
                    Foreground = (System.Windows.Media.Brush)FindResource("SubTextBrush"),
                    FontSize = 12
                });
                panels.Add(p);
            }
            // Items are rebuilt on each load and replace the previous list; if the request fails,
            // the old list stays and no message appears.
            AppList.ItemsSource = panels;
        }
        catch { }
    }

    private async void SaveProfile_Click(object sender, RoutedEventArgs e)
    {
        BtnSaveProfile.IsEnabled = false;
        try
        {
            await Api.PutJsonAsync("/api/user/profile", new JsonObject
            {
                ["nickname"] = PNickname.Text.Trim(),
                ["gameId"] = PGameId.Text.Trim(),
                ["soldierClass"] = PClass.SelectedItem?.ToString() ?? "",
                ["avatar"] = _avatar
            });
            // The profile is already saved at this point, so a failure to re-read /api/auth/me is
            // ignored and the save still counts as successful.
            try
            {
                var me = await Api.GetAsync("/api/auth/me");
                if (me?["userInfo"] is JsonObject ui2) Session.Save(Session.Token, ui2);
            }
            catch { }
            Toast.Show(this, "资料已保存");
            // Setting DialogResult closes the window and makes the opener's ShowDialog return
            // true.
            DialogResult = true;
        }
        catch (System.Exception ex) { Toast.Error(this, ex); }
        finally { BtnSaveProfile.IsEnabled = true; }
    }

    private async void ChangePwd_Click(object sender, RoutedEventArgs e)
    {
        var o = OldPwd.Password; var n = NewPwd.Password; var c = ConfirmPwd.Password;
        // The checks run in order (both passwords present, new password at least 6 characters,
        // confirmation matching), and the first failure stops with its own message.
        if (string.IsNullOrEmpty(o) || string.IsNullOrEmpty(n)) { Toast.Show(this, "请输入密码", true); return; }
        if (n.Length < 6) { Toast.Show(this, "新密码至少 6 位", true); return; }
        if (n != c) { Toast.Show(this, "两次密码不一致", true); return; }
        BtnChangePwd.IsEnabled = false;
        try
        {
            await Api.PutJsonAsync("/api/user/password", new JsonObject { ["oldPassword"] = o, ["newPassword"] = n });
            Toast.Show(this, "密码已修改");
            // Fields are cleared only after the server accepts the change; on error they keep what
            // was typed.
            OldPwd.Password = NewPwd.Password = ConfirmPwd.Password = "";
        }
        catch (System.Exception ex) { Toast.Error(this, ex); }
        finally { BtnChangePwd.IsEnabled = true; }
    }

    private async void Apply_Click(object sender, RoutedEventArgs e)
    {
        var role = ApplyRole.SelectedItem?.ToString();
        // Nothing is sent until one of the two listed roles is chosen.
        if (string.IsNullOrEmpty(role)) { Toast.Show(this, "请选择申请等级", true); return; }
        BtnApply.IsEnabled = false;
        try
        {
            await Api.PostJsonAsync("/api/role/apply", new JsonObject
            {
                ["applyRole"] = role,
                ["reason"] = Placeholder.Value(ApplyReason)
            });
            Toast.Show(this, "申请已提交，等待管理员审批");
            // The list is reloaded so the new application appears.
            await LoadApps();
        }
        catch (System.Exception ex) { Toast.Error(this, ex); }
        finally { BtnApply.IsEnabled = true; }
    }

    private async void Deactivate_Click(object sender, RoutedEventArgs e)
    {
        var pwd = DeactPwd.Password;
        if (string.IsNullOrEmpty(pwd)) { Toast.Show(this, "请输入密码", true); return; }
        // A password is required first, then OK on the warning box; Cancel or closing the box
        // aborts with nothing sent.
        if (MessageBox.Show("注销后不可恢复！确定注销账号？", "危险操作", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
        try
        {
            await Api.DeleteJsonAsync("/api/user/deactivate", new JsonObject { ["password"] = pwd });
            Toast.Show(this, "账号已注销");
            // Session is cleared before the login window opens so it starts signed out; ForceLogin
            // also closes MainWindow and every other window.
            Session.Clear();
            App.ForceLogin();
        }
        catch (System.Exception ex) { Toast.Error(this, ex); }
    }
}
