/*
 * Admin window that lists users and teams twenty to a page, plus pending role applications, and
 * lets an admin ban or unban users, change their role and approve or reject applications. When the
 * window loads, the three lists are filled one after another. Each action sends a PUT and then
 * reloads the lists it affects. The page numbers and totals in the fields are shared by the
 * loaders and the paging handlers, so reloads and Next checks use the page the user is on.
 */
using System.Text.Json.Nodes;
using System.Windows;
using DeltaSquad.Controls;
using DeltaSquad.Net;

namespace DeltaSquad.Views.Admin;

/// <summary>管理后台：用户、战队、权限审批</summary>
public partial class AdminWindow : Window
{
    /// <summary>
    /// Page size used three ways: in the query, in the page-count text and in the Next bounds
    /// check.
    /// </summary>
    private const int Size = 20;
    /// <summary>
    /// The current pages are kept so UpdateUser and Audit_Click can reload the page being viewed.
    /// The totals come from the last response and limit the Next buttons.
    /// </summary>
    private int _userPage = 1, _teamPage = 1;
    private long _userTotal, _teamTotal;

    public AdminWindow()
    {
        InitializeComponent();
        Placeholder.Attach(UserKeyword, "搜索用户名或昵称");
        // Each load is awaited before the next starts. Each one catches its own errors, so a
        // failed user load still lets the team and application loads run.
        Loaded += async (_, _) => { await LoadUsers(1); await LoadTeams(1); await LoadApps(); };
    }

    /// <summary>
    /// Rounds up to whole pages and shows at least one. Example: total 45 gives 45/20 = 2.25,
    /// rounded up to 3, so "第 1 / 3 页". A total of 0 still shows page 1 of 1.
    /// </summary>
    private static string PageText(int page, long total) => $"第 {page} / {Math.Max(1, (int)Math.Ceiling(total / (double)Size))} 页";

    private async Task LoadUsers(int page)
    {
        // Set before the request, so later reloads and the paging checks go to this page.
        _userPage = page;
        try
        {
            var kw = Placeholder.Value(UserKeyword);
            // The keyword is escaped so spaces or '&' stay inside the query value. It is sent even
            // when empty.
            var res = await Api.GetAsync($"/api/admin/users?page={page}&size={Size}&keyword={Uri.EscapeDataString(kw)}");
            _userTotal = J.Num(res, "total");
            // OfType keeps only object entries, so null or scalar items in the list are dropped
            // rather than turned into rows.
            UsersGrid.ItemsSource = J.Arr(res, "list").OfType<JsonObject>().Select(o => new UserRow(o)).ToList();
            UserPageText.Text = PageText(_userPage, _userTotal);
        }
        catch (Exception ex) { Toast.Error(this, ex); }
    }

    private async Task LoadTeams(int page)
    {
        _teamPage = page;
        try
        {
            var res = await Api.GetAsync($"/api/admin/teams?page={page}&size={Size}");
            _teamTotal = J.Num(res, "total");
            TeamsGrid.ItemsSource = J.Arr(res, "list").OfType<JsonObject>().Select(o => new TeamRow(o)).ToList();
            TeamPageText.Text = PageText(_teamPage, _teamTotal);
        }
        catch (Exception ex) { Toast.Error(this, ex); }
    }

    private async Task LoadApps()
    {
        try
        {
            AppsGrid.ItemsSource = J.Arr(await Api.GetAsync("/api/admin/role-apps")).OfType<JsonObject>().Select(o => new RoleAppRow(o)).ToList();
        }
        catch (Exception ex) { Toast.Error(this, ex); }
    }

    /// <summary>
    /// A new search starts again at page 1.
    /// </summary>
    private void UserSearch_Click(object sender, RoutedEventArgs e) => _ = LoadUsers(1);
    private void UserPrev_Click(object sender, RoutedEventArgs e) { if (_userPage > 1) _ = LoadUsers(_userPage - 1); }
    /// <summary>
    /// Moves on only if rows exist past this page. Example: page 2 with total 45 gives 40 &lt; 45,
    /// so page 3 loads. On page 3, 60 is not below 45, so the button does nothing.
    /// </summary>
    private void UserNext_Click(object sender, RoutedEventArgs e) { if (_userPage * Size < _userTotal) _ = LoadUsers(_userPage + 1); }
    private void TeamPrev_Click(object sender, RoutedEventArgs e) { if (_teamPage > 1) _ = LoadTeams(_teamPage - 1); }
    private void TeamNext_Click(object sender, RoutedEventArgs e) { if (_teamPage * Size < _teamTotal) _ = LoadTeams(_teamPage + 1); }

    // 封禁（Tag 1）/ 解封（Tag 0）
    private async void Status_Click(object sender, RoutedEventArgs e)
    {
        // Acts only when the button's DataContext is a UserRow and its Tag is a string. The Tag
        // text is parsed as the numeric status.
        if (sender is FrameworkElement { DataContext: UserRow u, Tag: string tag })
            await UpdateUser($"/api/admin/users/{u.Id}/status", new JsonObject { ["status"] = int.Parse(tag) });
    }

    // 设为队长（Tag manager）/ 设为普通（Tag user）
    private async void Role_Click(object sender, RoutedEventArgs e)
    {
        // The Tag string is sent as the role value unchanged.
        if (sender is FrameworkElement { DataContext: UserRow u, Tag: string role })
            await UpdateUser($"/api/admin/users/{u.Id}/role", new JsonObject { ["role"] = role });
    }

    /// <summary>
    /// Shared by the status and role buttons. Only after the PUT succeeds are the toast shown and
    /// the current user page reloaded. A failure skips both.
    /// </summary>
    private async Task UpdateUser(string path, JsonObject body)
    {
        try
        {
            await Api.PutJsonAsync(path, body);
            Toast.Show(this, "操作成功");
            await LoadUsers(_userPage);
        }
        catch (Exception ex) { Toast.Error(this, ex); }
    }

    // 通过（Tag True）/ 拒绝（Tag False）
    private async void Audit_Click(object sender, RoutedEventArgs e)
    {
        // Needs an application row as DataContext and a string Tag, otherwise it returns at once.
        if (sender is not FrameworkElement { DataContext: RoleAppRow a, Tag: string tag }) return;
        try
        {
            // bool.Parse accepts "True" or "False" in any case. Other text throws inside the try,
            // so it is reported like a failed request.
            await Api.PutJsonAsync($"/api/admin/role-apps/{a.Id}/audit", new JsonObject { ["approve"] = bool.Parse(tag) });
            Toast.Show(this, bool.Parse(tag) ? "已通过" : "已拒绝");
            await LoadApps();
            // The user grid is reloaded on its current page too, so any change the audit made to a
            // user shows there.
            await LoadUsers(_userPage);
        }
        catch (Exception ex) { Toast.Error(this, ex); }
    }
}
