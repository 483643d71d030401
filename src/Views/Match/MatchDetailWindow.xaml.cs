/*
 * Shows one match, fetched by id, with its signup list, and lets the user sign up, withdraw,
 * finish or cancel the match. Load runs when the window opens and again after each successful
 * action. It fills the header from the match JSON, picks the visible buttons from the status and
 * the session's role, then refills the shared signup collection bound to the grid. Each click
 * handler first confirms or asks for input, then calls the API, shows a toast and reloads. Errors
 * go to Toast.Error and are not thrown further.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using DeltaSquad.Controls;
using DeltaSquad.Net;
using System.Text.Json.Nodes;

namespace DeltaSquad.Views.Match;

/// <summary>比赛报名者行（报名者名单：别名/游戏ID/兵种/报名时间）。</summary>
public class SignupRow
{
    public int Idx { get; }
    public string Nickname { get; }
    public string GameId { get; }
    public string SoldierClass { get; }
    public string RoleText { get; }
    public string Remark { get; }
    public string CreatedAtText { get; }
    /// <summary>
    /// Turns one signup object into display text. An empty gameId, soldierClass or remark becomes a
    /// dash, and any role other than "admin" or "manager", including a missing one, is shown as an
    /// ordinary member. idx is the 1-based position that Load assigns.
    /// </summary>
    public SignupRow(JsonObject o, int idx)
    {
        Idx = idx;
        Nickname = J.Str(o, "nickname");
        GameId = string.IsNullOrEmpty(J.Str(o, "gameId")) ? "—" : J.Str(o, "gameId");
        SoldierClass = string.IsNullOrEmpty(J.Str(o, "soldierClass")) ? "—" : J.Str(o, "soldierClass");
        var role = J.Str(o, "role");
        RoleText = role == "admin" ? "管理员" : role == "manager" ? "战队管理" : "成员";
        Remark = string.IsNullOrEmpty(J.Str(o, "remark")) ? "—" : J.Str(o, "remark");
        CreatedAtText = J.FmtTime(J.Str(o, "createdAt"));
    }
}

public partial class MatchDetailWindow : Window
{
    private readonly long _id;
    private JsonObject? _match;
    /// <summary>
    /// The same collection instance is cleared and refilled on every load, so the grid keeps one
    /// source.
    /// </summary>
    private readonly ObservableCollection<SignupRow> _signups = new();

    public MatchDetailWindow(long id)
    {
        _id = id;
        InitializeComponent();
        // Loading waits for the Loaded event because a constructor cannot await. Load catches its
        // own exceptions, so the async lambda does not throw.
        Loaded += async (_, _) => await Load();
    }

    private async Task Load()
    {
        try
        {
            var node = await Api.GetAsync($"/api/match/{_id}");
            _match = node as JsonObject;
            // A response that is not a JSON object is treated as a missing match, and the method
            // returns before any field is filled.
            if (_match == null) { Toast.Error(this, new Exception("比赛不存在")); return; }

            // 0 means signups are open and 1 means finished. Any other value is shown as
            // cancelled, with the matching badge colour.
            int status = (int)J.Num(_match, "status");
            StatusText.Text = status == 1 ? "已结束" : status == 0 ? "报名中" : "已取消";
            StatusBadge.Background = new System.Windows.Media.SolidColorBrush(
                status == 1 ? System.Windows.Media.Color.FromRgb(154, 160, 166)
                : status == 0 ? System.Windows.Media.Color.FromRgb(43, 164, 113)
                : System.Windows.Media.Color.FromRgb(242, 93, 121));

            MTitle.Text = J.Str(_match, "title");

            string fm = J.Str(_match, "format");
            // An empty format falls back to BO1 in both the badge and the subtitle.
            FormatText.Text = string.IsNullOrEmpty(fm) ? "BO1" : fm;
            string sub = "发起人：" + J.Str(_match, "creatorName") + "  ·  赛制：" + (string.IsNullOrEmpty(fm) ? "BO1" : fm);
            string mt = J.Str(_match, "matchTime");
            if (!string.IsNullOrEmpty(mt)) sub += " · 比赛时间：" + J.FmtTime(mt);
            sub += " · 发布于 " + J.FmtTime(J.Str(_match, "createdAt"));
            MSub.Text = sub;

            string content = J.Str(_match, "content");
            MContent.Text = string.IsNullOrEmpty(content) ? "发起人未填写比赛说明" : content;

            string result = J.Str(_match, "result");
            // The result box shows only for finished matches with a non-empty result.
            ResultBox.Visibility = (status == 1 && !string.IsNullOrEmpty(result))
                ? Visibility.Visible : Visibility.Collapsed;
            ResultText.Text = result;

            long max = J.Num(_match, "maxPlayers");
            // For example, signupCount 5 with maxPlayers 10 shows "5 / 10", while maxPlayers 0
            // shows just "5".
            CountText.Text = max > 0
                ? $"{J.Num(_match, "signupCount")} / {max}"
                : J.Num(_match, "signupCount").ToString();

            bool signedUp = J.Bool(_match, "signedUp");
            bool full = J.Bool(_match, "full");
            SignedTag.Visibility = signedUp ? Visibility.Visible : Visibility.Collapsed;

            // 管理员，或作为发起人的战队管理 → 结束比赛 + 取消比赛
            bool createdByMe = J.Num(_match, "creatorId") == Session.UserId;
            // Admins can manage any match. A manager can manage only matches they created, and
            // everyone else never.
            bool canManage = Session.IsAdmin || (Session.Role == "manager" && createdByMe);

            // Action buttons exist only while signups are open. A full match keeps the signup
            // button visible but disabled, with a changed label.
            if (status == 0)
            {
                BtnSignup.Visibility = !signedUp ? Visibility.Visible : Visibility.Collapsed;
                BtnSignup.IsEnabled = !full;
                BtnSignup.Content = full ? "报名人数已满" : "我要报名";
                BtnCancelSignup.Visibility = signedUp ? Visibility.Visible : Visibility.Collapsed;
                BtnFinish.Visibility = canManage ? Visibility.Visible : Visibility.Collapsed;
                BtnCancel.Visibility = canManage ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                BtnSignup.Visibility = Visibility.Collapsed;
                BtnCancelSignup.Visibility = Visibility.Collapsed;
                BtnFinish.Visibility = Visibility.Collapsed;
                BtnCancel.Visibility = Visibility.Collapsed;
            }

            // 加载报名者名单（含昵称/游戏ID/兵种）
            var snode = await Api.GetAsync($"/api/match/{_id}/signups");
            _signups.Clear();
            int idx = 0;
            foreach (var x in J.Arr(snode))
                if (x is JsonObject o) _signups.Add(new SignupRow(o, ++idx));
            SignupGrid.ItemsSource = _signups;
        }
        catch (Exception ex) { Toast.Error(this, ex); }
    }

    private async void Signup_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new InputDialog("报名参加", "例如：主玩突击/工程，YY：xxxxx（选填）", true) { Owner = this };
        // Closing the dialog without confirming sends no request. The optional remark comes from
        // dlg.Result.
        if (dlg.ShowDialog() != true) return;
        try
        {
            await Api.PostJsonAsync($"/api/match/{_id}/signup", new JsonObject { ["remark"] = dlg.Result });
            Toast.Show(this, "报名成功", false);
            await Load();
        }
        catch (Exception ex) { Toast.Error(this, ex); }
    }

    private async void CancelSignup_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show("确定取消这场比赛的报名吗？", "提示",
            MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
        try
        {
            await Api.DeleteAsync($"/api/match/{_id}/signup");
            Toast.Show(this, "已取消报名", false);
            await Load();
        }
        catch (Exception ex) { Toast.Error(this, ex); }
    }

    private async void Finish_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new InputDialog("结束比赛", "请填写比赛结果（如：红方 2:1 蓝方），将展示在首页赛果；留空则不显示比分", true) { Owner = this };
        if (dlg.ShowDialog() != true) return;
        try
        {
            // A null result is sent as an empty string, which the prompt says leaves the score
            // hidden.
            await Api.PutJsonAsync($"/api/match/{_id}/finish", new JsonObject { ["result"] = dlg.Result ?? "" });
            Toast.Show(this, "比赛已结束", false);
            await Load();
        }
        catch (Exception ex) { Toast.Error(this, ex); }
    }

    private async void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show("取消后所有报名失效，确定取消这场比赛？", "取消比赛",
            MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
        try
        {
            // A DELETE on the match itself cancels it. After the reload, the non-zero status hides
            // every action button.
            await Api.DeleteAsync($"/api/match/{_id}");
            Toast.Show(this, "比赛已取消", false);
            await Load();
        }
        catch (Exception ex) { Toast.Error(this, ex); }
    }
}
