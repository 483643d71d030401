/*
 * Shows one team's details and lets its members manage it. Load fetches the team JSON, works out
 * the current user's role from the members array, and uses that role to show or hide buttons and
 * tabs. It then fetches records, groups (leader or vice only) and applications (leader only) into
 * the bound collections. Most action handlers call the API and then run Load again; dissolving
 * closes the window instead. The team JSON in _team is shared by Load, Edit_Click and
 * GroupsList_SelectionChanged. MemberRow and RecordRow turn JSON objects into grid rows that carry
 * their own button visibilities.
 */
using DeltaSquad.Controls;
using DeltaSquad.Net;
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;

namespace DeltaSquad.Views.Team;

public partial class TeamDetailWindow : Window
{
    private readonly long _id;
    private JsonObject? _team;
    /// <summary>
    /// Recomputed on every Load by matching Session.UserId against the members array; it stays null
    /// when the user is not found.
    /// </summary>
    private string? _myRole; // leader / vice / member / null

    /// <summary>
    /// The collections are reused across reloads: Load clears and refills them rather than
    /// replacing them.
    /// </summary>
    private ObservableCollection<MemberRow> _members = new ObservableCollection<MemberRow>();
    private ObservableCollection<RecordRow> _records = new ObservableCollection<RecordRow>();
    private ObservableCollection<ApplyRow> _apps = new ObservableCollection<ApplyRow>();
    private ObservableCollection<GroupRow> _groups = new ObservableCollection<GroupRow>();
    /// <summary>
    /// Holds members whose groupId is 0; they are shown in the group member grid when no group is
    /// selected.
    /// </summary>
    private ObservableCollection<MemberRow> _ungroupedMembers = new ObservableCollection<MemberRow>();

    public TeamDetailWindow(long id)
    {
        _id = id;
        InitializeComponent();
        // Load catches its own exceptions and shows them as toasts, so nothing escapes this async
        // lambda.
        Loaded += async (_, _) => await Load();
    }

    private async Task Load()
    {
        try
        {
            var node = await Api.GetAsync($"/api/team/{_id}");
            _team = node as JsonObject;
            // A response that is not a JSON object stops loading after the error toast, leaving
            // the header empty.
            if (_team == null) { Toast.Error(this, new Exception("战队不存在")); return; }

            LogoBox.Content = AvatarUtil.Logo(J.Str(_team, "logo"), 64, 14);
            // When no logo element comes back, the team tag is drawn as a text badge in brand
            // colours.
            if (LogoBox.Content == null)
            {
                var b = new Border { CornerRadius = new CornerRadius(14), Background = (System.Windows.Media.Brush)FindResource("BrandSoftBrush"), BorderBrush = (System.Windows.Media.Brush)FindResource("BrandBrush"), BorderThickness = new Thickness(1) };
                b.Child = new TextBlock { Text = J.Str(_team, "tag"), Foreground = (System.Windows.Media.Brush)FindResource("BrandBrush"), FontWeight = FontWeights.Bold, FontSize = 18, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                LogoBox.Content = b;
            }
            NameText.Text = J.Str(_team, "name");
            // Only 0 counts as recruiting; any other value is shown as full.
            int status = (int)J.Num(_team, "status"); // 0招募中 1已满
            StatusText.Text = status == 0 ? "招募中" : "已满员";
            StatusBadge.Background = (System.Windows.Media.Brush)FindResource(status == 0 ? "SuccessSoftBrush" : "DividerBrush");
            StatusText.Foreground = (System.Windows.Media.Brush)FindResource(status == 0 ? "SuccessBrush" : "MutedBrush");
            MetaText.Text = $"队长：{J.Str(_team, "leaderName")} · 成员 {J.Num(_team, "memberCount")} 人 · 创建于 {J.FmtTime(J.Str(_team, "createdAt"))}";
            var intro = J.Str(_team, "intro");
            IntroText.Text = string.IsNullOrEmpty(intro) ? "暂无简介" : intro;

            // 我的角色
            _myRole = null;
            // The first member whose userId matches the session user decides the role.
            foreach (var mm in J.Arr(_team, "members"))
                if (J.Num(mm, "userId") == Session.UserId) { _myRole = J.Str(mm, "memberRole"); break; }
            bool isLeader = _myRole == "leader";
            bool isVice = _myRole == "vice";
            bool canManage = isLeader || isVice;
            bool inTeam = !string.IsNullOrEmpty(_myRole);
            // Outsiders see Apply while recruiting and the Full marker otherwise. Members other
            // than the leader can leave, and only the leader can edit or dissolve the team.
            BtnApply.Visibility = !inTeam && status == 0 ? Visibility.Visible : Visibility.Collapsed;
            BtnFull.Visibility = !inTeam && status != 0 ? Visibility.Visible : Visibility.Collapsed;
            BtnLeave.Visibility = inTeam && !isLeader ? Visibility.Visible : Visibility.Collapsed;
            BtnEdit.Visibility = isLeader ? Visibility.Visible : Visibility.Collapsed;
            BtnDissolve.Visibility = isLeader ? Visibility.Visible : Visibility.Collapsed;

            // 成员
            _members.Clear();
            foreach (var mm in J.Arr(_team, "members").Select(m => m as JsonObject))
                if (mm != null) _members.Add(new MemberRow(mm, isLeader));
            MembersGrid.ItemsSource = _members;

            // 战绩
            var recNode = await Api.GetAsync($"/api/team/{_id}/records");
            _records.Clear();
            int winC = 0, loseC = 0, drawC = 0;
            // Results outside win, lose and draw still count toward the total but add to no tally.
            // For win, lose and "x" the summary reads 3 matches with 1 win, 1 loss and 0 draws,
            // even though RecordRow shows "x" as a draw.
            foreach (var rr in J.Arr(recNode, "").Select(r => r as JsonObject))
            {
                if (rr == null) continue;
                _records.Add(new RecordRow(rr, canManage));
                var res = J.Str(rr, "result");
                if (res == "win") winC++; else if (res == "lose") loseC++; else if (res == "draw") drawC++;
            }
            RecordsGrid.ItemsSource = _records;
            RecordSummary.Text = $"共 {_records.Count} 场 · 胜 {winC} 负 {loseC} 平 {drawC}";
            BtnAddRecord.Visibility = canManage ? Visibility.Visible : Visibility.Collapsed;

            // 分组
            TabGroups.Visibility = canManage ? Visibility.Visible : Visibility.Collapsed;
            // Non-managers skip this fetch, so _groups keeps its earlier contents, but the tab is
            // hidden.
            if (canManage)
            {
                var gNode = await Api.GetAsync($"/api/team/{_id}/group/list");
                _groups.Clear(); _ungroupedMembers.Clear();
                foreach (var gg in J.Arr(gNode, "").Select(g => g as JsonObject))
                    if (gg != null) _groups.Add(new GroupRow(gg));
                foreach (var mm in J.Arr(_team, "members").Select(m => m as JsonObject))
                    if (mm != null && J.Num(mm, "groupId") == 0) _ungroupedMembers.Add(new MemberRow(mm, false));
                GroupsList.ItemsSource = _groups;
                // Selecting the first group lets GroupsList_SelectionChanged fill the member grid.
                // With no groups, the ungrouped list is bound directly.
                if (_groups.Count > 0) GroupsList.SelectedIndex = 0;
                else GroupMembersGrid.ItemsSource = _ungroupedMembers;
            }

            // 申请审核
            TabApply.Visibility = isLeader ? Visibility.Visible : Visibility.Collapsed;
            if (isLeader)
            {
                var appNode = await Api.GetAsync($"/api/team/{_id}/applications");
                _apps.Clear();
                foreach (var aa in J.Arr(appNode, "").Select(a => a as JsonObject))
                    if (aa != null) _apps.Add(new ApplyRow(aa));
                ApplicationsGrid.ItemsSource = _apps;
                // The tab header shows how many applications were returned.
                TabApply.Header = $"入队申请 ({_apps.Count})";
            }
        }
        catch (Exception ex) { Toast.Error(this, ex); }
    }

    // ==================== 操作 ====================
    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        // The third argument is passed as true, as it is for the group-name dialog.
        var dlg = new InputDialog("申请加入", "向队长介绍自己（段位、活跃时间等，选填）", true) { Owner = this };
        if (dlg.ShowDialog() != true) return;
        // The request is not awaited. The continuation runs on the UI context and unwraps the
        // AggregateException through InnerException. Nothing is reloaded, because the membership
        // changes only after the leader audits the application.
        Api.PostJsonAsync($"/api/team/{_id}/apply", new JsonObject { ["message"] = dlg.Result })
            .ContinueWith(t => { if (t.Exception != null) Toast.Error(this, t.Exception.InnerException); else Toast.Show(this, "申请已提交，等待队长审核"); }, TaskScheduler.FromCurrentSynchronizationContext());
    }
    private async void Leave_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show("确定退出当前战队？", "提示", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
        // Reloading recomputes the role, so the window switches to the outsider's buttons.
        try { await Api.PostJsonAsync($"/api/team/{_id}/leave", new JsonObject()); Toast.Show(this, "已退出战队"); await Load(); }
        catch (Exception ex) { Toast.Error(this, ex); }
    }
    private async void Dissolve_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show("解散后成员将全部移出，且不可恢复！确定解散？", "危险操作", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
        // The window closes instead of reloading because the team no longer exists.
        try { await Api.DeleteAsync($"/api/team/{_id}"); Toast.Show(this, "战队已解散"); Close(); }
        catch (Exception ex) { Toast.Error(this, ex); }
    }
    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        // The edit window gets the _team object from the last Load. The details are reloaded only
        // when it returns true.
        var w = new TeamEditWindow(_team) { Owner = this };
        if (w.ShowDialog() == true) _ = Load();
    }

    private async void Kick_Click(object sender, RoutedEventArgs e)
    {
        // Each row button's DataContext is the MemberRow it belongs to. A click from anything else
        // is ignored.
        if ((sender as FrameworkElement)?.DataContext is not MemberRow m) return;
        if (MessageBox.Show($"确定将 {m.Nickname} 移出战队？", "提示", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
        try { await Api.DeleteAsync($"/api/team/{_id}/member/{m.UserId}"); Toast.Show(this, "已移除"); await Load(); }
        catch (Exception ex) { Toast.Error(this, ex); }
    }
    private async void SetVice_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not MemberRow m) return;
        // Promotion and demotion use the same role endpoint and send "vice" or "member".
        try { await Api.PutJsonAsync($"/api/team/{_id}/member/{m.UserId}/role", new JsonObject { ["role"] = "vice" }); Toast.Show(this, "操作成功"); await Load(); }
        catch (Exception ex) { Toast.Error(this, ex); }
    }

    private async void CancelVice_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not MemberRow m) return;
        try { await Api.PutJsonAsync($"/api/team/{_id}/member/{m.UserId}/role", new JsonObject { ["role"] = "member" }); Toast.Show(this, "操作成功"); await Load(); }
        catch (Exception ex) { Toast.Error(this, ex); }
    }
    private async void AuditPass_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not ApplyRow a) return;
        // Approve and reject share the audit endpoint and differ only in the approve flag.
        try { await Api.PutJsonAsync($"/api/team/application/{a.Id}/audit", new JsonObject { ["approve"] = true }); Toast.Show(this, "已通过"); await Load(); }
        catch (Exception ex) { Toast.Error(this, ex); }
    }
    private async void AuditReject_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not ApplyRow a) return;
        try { await Api.PutJsonAsync($"/api/team/application/{a.Id}/audit", new JsonObject { ["approve"] = false }); Toast.Show(this, "已拒绝"); await Load(); }
        catch (Exception ex) { Toast.Error(this, ex); }
    }
    private void AddRecord_Click(object sender, RoutedEventArgs e)
    {
        // The record dialog gets only the team id and triggers a reload when it returns true.
        var w = new RecordEditWindow(_id) { Owner = this };
        if (w.ShowDialog() == true) _ = Load();
    }
    private async void DelRecord_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not RecordRow r) return;
        if (MessageBox.Show("确定删除该条战绩？", "提示", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
        // The delete request sends both the team id and the record id in the path.
        try { await Api.DeleteAsync($"/api/team/{_id}/records/{r.Id}"); Toast.Show(this, "已删除"); await Load(); }
        catch (Exception ex) { Toast.Error(this, ex); }
    }

    private void AddGroup_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new InputDialog("新建分组", "请输入分组名称", true) { Owner = this };
        if (dlg.ShowDialog() != true) return;
        // The name is trimmed, and a blank name ends the action silently without any request.
        var name = dlg.Result?.Trim();
        if (string.IsNullOrEmpty(name)) return;
        Api.PostJsonAsync($"/api/team/{_id}/group", new JsonObject { ["name"] = name })
            .ContinueWith(t => { if (t.Exception != null) Toast.Error(this, t.Exception.InnerException); else { Toast.Show(this, "分组已创建"); _ = Load(); } }, TaskScheduler.FromCurrentSynchronizationContext());
    }
    private void GroupsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // With no group selected, the grid falls back to the ungrouped members.
        if (GroupsList.SelectedItem is not GroupRow g) { GroupMembersGrid.ItemsSource = _ungroupedMembers; return; }
        var ms = new ObservableCollection<MemberRow>();
        // Members are filtered from the cached _team snapshot, so no request is made and the list
        // is only as fresh as the last Load.
        foreach (var mm in J.Arr(_team, "members").Select(m => m as JsonObject))
            if (mm != null && J.Num(mm, "groupId") == g.Id) ms.Add(new MemberRow(mm, false));
        GroupMembersGrid.ItemsSource = ms;
    }
    private async void RemoveFromGroup_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not MemberRow m) return;
        // Only the user id is sent, so the member leaves whichever group they are in.
        try { await Api.DeleteAsync($"/api/team/{_id}/group/member/{m.UserId}"); Toast.Show(this, "已移出分组"); await Load(); }
        catch (Exception ex) { Toast.Error(this, ex); }
    }
}

// ==================== 行类 ====================
public class MemberRow
{
    public long UserId { get; }
    public string Nickname { get; }
    public string GameId { get; }
    public string SoldierClass { get; }
    public string JoinedAt { get; }
    public string MemberRoleText { get; }
    public Visibility ShowVice { get; }
    public Visibility ShowCancelVice { get; }
    public Visibility ShowKick { get; }
    public FrameworkElement Avatar { get; }

    /// <summary>
    /// Empty gameId or soldierClass values become a dash. The role text is empty for ordinary
    /// members.
    /// </summary>
    public MemberRow(JsonObject o, bool isLeader)
    {
        UserId = J.Num(o, "userId");
        Nickname = J.Str(o, "nickname");
        GameId = string.IsNullOrEmpty(J.Str(o, "gameId")) ? "—" : J.Str(o, "gameId");
        SoldierClass = string.IsNullOrEmpty(J.Str(o, "soldierClass")) ? "—" : J.Str(o, "soldierClass");
        JoinedAt = J.FmtTime(J.Str(o, "joinedAt"));
        Avatar = AvatarUtil.Make(J.Str(o, "avatar"), Nickname, 30, false);
        string mr = J.Str(o, "memberRole");
        MemberRoleText = mr == "leader" ? "队长" : mr == "vice" ? "副队长" : "";

        // The buttons appear only when the viewer is the leader and this row is not the leader.
        // For example, a leader viewing a vice sees Cancel Vice and Kick, but not Set Vice.
        bool canManage = isLeader && mr != "leader";
        ShowVice = canManage && mr != "vice" ? Visibility.Visible : Visibility.Collapsed;
        ShowCancelVice = canManage && mr == "vice" ? Visibility.Visible : Visibility.Collapsed;
        ShowKick = canManage ? Visibility.Visible : Visibility.Collapsed;
    }
}

public class RecordRow
{
    public long Id { get; }
    public string MatchDate { get; }
    public string MapName { get; }
    public string ResultText { get; }
    public string Kills { get; }
    public string Note { get; }
    public string CreatedBy { get; }
    public Visibility ShowDel { get; }

    /// <summary>
    /// canDel comes from Load's canManage, so leaders and vices see the delete button.
    /// </summary>
    public RecordRow(JsonObject o, bool canDel)
    {
        Id = J.Num(o, "id");
        MatchDate = J.Str(o, "matchDate");
        MapName = J.Str(o, "mapName");
        string r = J.Str(o, "result");
        // Any result other than win or lose, including an empty one, is shown as a draw.
        ResultText = r == "win" ? "胜利" : r == "lose" ? "失败" : "平局";
        // Kills is formatted from the numeric field, so the grid binds it as text.
        Kills = J.Num(o, "kills").ToString();
        Note = string.IsNullOrEmpty(J.Str(o, "note")) ? "—" : J.Str(o, "note");
        CreatedBy = J.Str(o, "createdBy");
        ShowDel = canDel ? Visibility.Visible : Visibility.Collapsed;
    }
}
