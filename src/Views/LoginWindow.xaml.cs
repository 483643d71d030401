/*
 * Handles sign-in and registration in one window, with two panels switched by tab buttons and one
 * image captcha shared by both. The captcha id is sent with every submission. Input is checked
 * locally before it is posted to the auth endpoints. On success the session is saved, a greeting
 * toast shows, and after half a second the main window replaces this one. A failed submission
 * shows the error and loads a new captcha, so the user has to type a fresh code.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Threading;
using DeltaSquad.Controls;
using DeltaSquad.Net;

namespace DeltaSquad.Views;

public partial class LoginWindow : Window
{
    /// <summary>
    /// Id of the captcha image now on screen. RefreshCaptcha replaces it, and both submit handlers
    /// send it as captchaId, so it has to belong to the image whose code the user typed.
    /// </summary>
    private string _captchaId = "";
    /// <summary>
    /// Records which panel is showing; set by SwitchTab.
    /// </summary>
    private bool _isLogin = true;

    public LoginWindow()
    {
        InitializeComponent();
        // The click handlers read these fields back through Placeholder.Value for text boxes and
        // Placeholder.ValuePwd for password boxes.
        Placeholder.Attach(LUsername, "用户名");
        Placeholder.AttachPwd(LPassword, "密码");
        Placeholder.Attach(LCaptcha, "图形验证码");
        Placeholder.Attach(RUsername, "用户名（4~16位字母/数字/下划线）");
        Placeholder.Attach(RNickname, "游戏昵称");
        Placeholder.AttachPwd(RPassword, "密码（6~32位）");
        Placeholder.AttachPwd(RConfirm, "确认密码");
        Placeholder.Attach(RGameId, "三角洲行动游戏ID（选填）");
        Placeholder.Attach(RCaptcha, "图形验证码");
        // The selected class is sent as soldierClass. An empty string is sent when nothing is
        // selected.
        RClass.ItemsSource = new[] { "突击", "支援", "工程", "侦察" };
        SwitchTab(true);
        // The first captcha is fetched after the window has loaded, not while the constructor
        // runs.
        Loaded += async (_, _) => await RefreshCaptcha();
    }

    /// <summary>
    /// Shows exactly one of the two panels. The active tab gets the BrandButton style and the other
    /// tab gets LineButton.
    /// </summary>
    private void SwitchTab(bool login)
    {
        _isLogin = login;
        LoginPanel.Visibility = login ? Visibility.Visible : Visibility.Collapsed;
        RegisterPanel.Visibility = login ? Visibility.Collapsed : Visibility.Visible;
        StyleTab(TabLogin, login);
        StyleTab(TabRegister, !login);
    }

    private static void StyleTab(Button btn, bool active)
        => btn.Style = (Style)Application.Current.FindResource(active ? "BrandButton" : "LineButton");

    /// <summary>
    /// Each tab switch fetches a new captcha without awaiting it. Errors are reported inside
    /// RefreshCaptcha.
    /// </summary>
    private void TabLogin_Click(object sender, RoutedEventArgs e) { SwitchTab(true); RefreshCaptcha(); }
    private void TabRegister_Click(object sender, RoutedEventArgs e) { SwitchTab(false); RefreshCaptcha(); }
    private void Captcha_Click(object sender, MouseButtonEventArgs e) => RefreshCaptcha();

    /// <summary>
    /// The decoded image goes into both panels, so login and register share one captchaId. If the
    /// request fails, the old id and image stay in place and an error toast is shown.
    /// </summary>
    private async Task RefreshCaptcha()
    {
        try
        {
            var data = await Api.GetAsync("/api/auth/captcha");
            _captchaId = J.Str(data, "captchaId");
            var img = Api.Base64ToImage(J.Str(data, "image"));
            LCaptchaImg.Source = img;
            RCaptchaImg.Source = img;
        }
        catch (Exception ex) { Toast.Error(this, ex); }
    }

    private async void BtnLogin_Click(object sender, RoutedEventArgs e)
    {
        var username = Placeholder.Value(LUsername);
        var password = Placeholder.ValuePwd(LPassword);
        var captcha = Placeholder.Value(LCaptcha);
        // Username and password are checked first, then the captcha. The first failure shows a
        // warning toast and returns before any request is sent.
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
        { Toast.Show(this, "请输入用户名和密码", true); return; }
        if (string.IsNullOrEmpty(captcha)) { Toast.Show(this, "请输入图形验证码", true); return; }
        // The button stays disabled during the request so it cannot be submitted twice; finally
        // turns it back on whether the call succeeds or throws.
        BtnLogin.IsEnabled = false;
        try
        {
            var data = await Api.PostJsonAsync("/api/auth/login", new JsonObject
            {
                ["username"] = username,
                ["password"] = password,
                ["captchaCode"] = captcha,
                ["captchaId"] = _captchaId,
            });
            Enter(data, "欢迎回来，干员 ");
        }
        catch (Exception ex)
        {
            Toast.Error(this, ex);
            RefreshCaptcha();
        }
        finally { BtnLogin.IsEnabled = true; }
    }

    private async void BtnRegister_Click(object sender, RoutedEventArgs e)
    {
        var username = Placeholder.Value(RUsername);
        var nickname = Placeholder.Value(RNickname);
        var password = Placeholder.ValuePwd(RPassword);
        var confirm = Placeholder.ValuePwd(RConfirm);
        var gameId = Placeholder.Value(RGameId);
        var captcha = Placeholder.Value(RCaptcha);
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(nickname))
        { Toast.Show(this, "请输入用户名和游戏昵称", true); return; }
        // Checks run in order: password at least 6 characters (for example, "abc12" with 5 is
        // rejected), confirm exactly equal to password, then a captcha is present.
        if (password.Length < 6) { Toast.Show(this, "密码至少 6 位", true); return; }
        if (password != confirm) { Toast.Show(this, "两次输入的密码不一致", true); return; }
        if (string.IsNullOrEmpty(captcha)) { Toast.Show(this, "请输入图形验证码", true); return; }
        BtnRegister.IsEnabled = false;
        try
        {
            // Confirm is sent together with password. GameId is sent even when empty, because that
            // field is optional.
            var data = await Api.PostJsonAsync("/api/auth/register", new JsonObject
            {
                ["username"] = username,
                ["nickname"] = nickname,
                ["password"] = password,
                ["confirm"] = confirm,
                ["gameId"] = gameId,
                ["soldierClass"] = RClass.SelectedItem?.ToString() ?? "",
                ["captchaCode"] = captcha,
                ["captchaId"] = _captchaId,
            });
            Enter(data, "注册成功，欢迎加入，干员 ");
        }
        catch (Exception ex)
        {
            Toast.Error(this, ex);
            RefreshCaptcha();
        }
        finally { BtnRegister.IsEnabled = true; }
    }

    /// <summary>
    /// Saves the token and user to Session before any window opens, then shows the greeting plus
    /// the nickname. A 500 ms timer lets the toast be seen before the main window opens and this
    /// one closes.
    /// </summary>
    private void Enter(JsonNode? data, string greet)
    {
        var token = J.Str(data, "token");
        var user = J.Obj(data, "userInfo")!;
        Session.Save(token, user);
        Toast.Show(this, greet + J.Str(user, "nickname"));
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        timer.Tick += (_, _) =>
        {
            // The timer is stopped first so it fires only once and opens only one main window.
            timer.Stop();
            new MainWindow().Show();
            Close();
        };
        timer.Start();
    }

    private void Beian_Click(object sender, RequestNavigateEventArgs e)
    {
        // UseShellExecute lets the shell open the link's address in its default handler.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
    }
}
