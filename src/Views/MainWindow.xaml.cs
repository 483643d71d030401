/*
 * Main screen after login. Nav buttons pick one of six pages for the Content host. Each page is
 * created on its first visit, kept for later visits, and refreshed on every switch when it
 * implements IRefreshable. The header shows the session user's nickname, initial and role, and the
 * admin entry appears only for admins. A 30-second timer polls the unread notice count into a
 * badge. A one-shot timer 1.5 s after construction checks a remote version file and offers a
 * download.
 */
using System.Net.Http;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DeltaSquad.Controls;
using DeltaSquad.Net;
using DeltaSquad.Views.Admin;
using DeltaSquad.Views.Club;
using DeltaSquad.Views.Pages;
using DeltaSquad.Views.User;

namespace DeltaSquad.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Buttons are in index order, 0 (home) to 5 (mine), matching SwitchTo and each button's
    /// numeric Tag.
    /// </summary>
    private readonly Button[] _navs;
    private readonly DispatcherTimer _noticeTimer;
    /// <summary>
    /// Starts at -1 so the first SwitchTo(0) is not skipped by the same-index check.
    /// </summary>
    private int _current = -1;
    /// <summary>
    /// Cached pages keep their state when the user switches away and back.
    /// </summary>
    private HomePage? _home;
    private HallPage? _hall;
    private ForumPage? _forum;
    private MatchesPage? _matches;
    private ClubsPage? _clubs;
    private MinePage? _mine;

    public MainWindow()
    {
        InitializeComponent();
        _navs = new[] { NavHome, NavHall, NavForum, NavMatch, NavClub, NavMine };

        var nickname = J.Str(Session.User, "nickname");
        UserNickname.Text = nickname;
        // The avatar is the nickname's first character in upper case, for example "alpha" gives
        // "A". An empty nickname gives "?".
        AvatarText.Text = string.IsNullOrEmpty(nickname) ? "?" : nickname[..1].ToUpper();
        // Any role other than the three listed, including a missing one, shows the
        // ordinary-operator label.
        UserRole.Text = Session.Role switch
        {
            "admin" => "管理员", "manager" => "战队队长", "operator" => "赛事运营", _ => "普通干员",
        };
        if (Session.IsAdmin) NavAdmin.Visibility = Visibility.Visible;

        Loaded += (_, _) => SwitchTo(0);
        _noticeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        // The timer polls every 30 s. The extra Loaded refresh fills the badge right away instead
        // of after the first tick. The timer stops when the window closes.
        _noticeTimer.Tick += async (_, _) => await RefreshUnread();
        _noticeTimer.Start();
        Loaded += async (_, _) => await RefreshUnread();
        Closed += (_, _) => _noticeTimer.Stop();

        // 启动后静默检查新版本（延迟 1.5s，不影响主界面首屏）
        var updateTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
        // Stops on its first tick, so the update check runs only once.
        updateTimer.Tick += (_, _) =>
        {
            updateTimer.Stop();
            _ = CheckUpdate();
        };
        updateTimer.Start();
    }

    /// <summary>从服务器拉取 version.json，有新版本时提示下载。</summary>
    private async Task CheckUpdate()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            // The version file address comes from an environment variable when it is set,
            // otherwise from a fixed default. The request times out after 10 s.
            var txt = await http.GetStringAsync(Environment.GetEnvironmentVariable("DELTASQUAD_UPDATE_URL") ?? "https://app.taldatix.example/delta/version.json");
            JsonObject? root;
            // Content that does not parse, or whose root is not an object, ends the check quietly.
            try { root = JsonNode.Parse(txt) as JsonObject; }
            catch { return; }

            var latest = J.Str(root?["windows"], "version");
            var url = J.Str(root?["windows"], "url");
            var notes = J.Str(root?["windows"], "releaseNotes");
            // An empty version or url means there is nothing to offer, so no prompt appears.
            if (string.IsNullOrEmpty(latest) || string.IsNullOrEmpty(url)) return;

            var cur = Assembly.GetExecutingAssembly().GetName().Version;
            var current = $"{cur?.Major ?? 0}.{cur?.Minor ?? 0}.{cur?.Build ?? 0}";
            if (SemverGt(latest, current))
            {
                var res = MessageBox.Show($"发现新版本 v{latest}\n\n{notes}\n\n是否立即下载？",
                    "更新提示", MessageBoxButton.YesNo, MessageBoxImage.Information);
                // The address opens only after Yes, and only if it is an absolute http or https
                // URI.
                if (res == MessageBoxResult.Yes
                    && Uri.TryCreate(url, UriKind.Absolute, out var uri)
                    && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
                    Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            }
        }
        catch
        {
            /* 静默失败，不打扰用户 */
        }
    }

    /// <summary>
    /// 比较两个 "主.次.补丁" 格式版本号，a > b 时返回 true。
    /// </summary>
    private static bool SemverGt(string a, string b)
    {
        // Compares numerically part by part. The shorter version is padded with zeros and
        // non-numeric parts count as 0. For example, "1.10.0" vs "1.9.0" gives 10 > 9, so true;
        // "1.2" vs "1.2.0" is equal, so false.
        var pa = a.Split('.');
        var pb = b.Split('.');
        for (var i = 0; i < Math.Max(pa.Length, pb.Length); i++)
        {
            var na = i < pa.Length && int.TryParse(pa[i], out var x) ? x : 0;
            var nb = i < pb.Length && int.TryParse(pb[i], out var y) ? y : 0;
            if (na != nb) return na > nb;
        }
        return false;
    }

    private void Nav_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: { } tag } && int.TryParse(tag.ToString(), out var idx))
            SwitchTo(idx);
    }

    public void SwitchTo(int idx)
    {
        // Choosing the page already shown does nothing, so it is not refreshed again.
        if (idx == _current) return;
        _current = idx;
        for (var i = 0; i < _navs.Length; i++)
            _navs[i].Style = (Style)FindResource(i == idx ? "NavButtonActive" : "NavButton");
        Content.Content = idx switch
        {
            0 => _home ??= new HomePage(),
            1 => _hall ??= new HallPage(),
            2 => _forum ??= new ForumPage(),
            3 => _matches ??= new MatchesPage(),
            4 => _clubs ??= new ClubsPage(),
            5 => _mine ??= new MinePage(),
            _ => _home,
        };
        // The refresh is started without awaiting it.
        if (Content.Content is IRefreshable r) _ = r.RefreshAsync();
    }

    private async void NavAdmin_Click(object sender, RoutedEventArgs e)
        => new AdminWindow { Owner = this }.ShowDialog();

    private void Bell_Click(object sender, RoutedEventArgs e)
    {
        // ShowDialog blocks until the notice window closes, so the count fetched next includes
        // anything read there.
        new NoticeWindow { Owner = this }.ShowDialog();
        _ = RefreshUnread();
    }

    private async Task RefreshUnread()
    {
        try
        {
            var data = await Api.GetAsync("/api/notice/unread-count");
            var count = (int)J.Num(data, "count", J.Num(data, "unread"));
            // When the response body is itself a bare number, that number is used instead of the
            // field lookup above.
            if (data is System.Text.Json.Nodes.JsonValue) count = (int)data.GetValue<long>();
            UnreadBadge.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // The badge is hidden at zero, and counts above 99 are shown as "99".
            UnreadText.Text = count > 99 ? "99" : count.ToString();
        }
        catch { /* 轮询静默失败 */ }
    }
}
