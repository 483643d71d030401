/*
 * Shows a paged list of matches fetched from /api/match/page, filtered by status and match type
 * through two rows of tab buttons built in the constructor. A tab click stores its filter in a
 * field and reloads page 1. Load records the page, restyles both tab rows, builds the query, maps
 * each JSON object to a MatchRow and updates the page label. Opening a detail dialog reloads the
 * current page once the dialog closes, and creating a match (button shown only to managers)
 * reloads page 1. MatchRow precomputes every display string, including visibility values as
 * strings, for binding.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DeltaSquad.Controls;
using DeltaSquad.Net;
using DeltaSquad.Views.Match;

namespace DeltaSquad.Views.Pages;

/// <summary>赛事列表（分页，管理者建赛）</summary>
public partial class MatchesPage : UserControl, IRefreshable
{
    /// <summary>
    /// Page size, sent as the size parameter and also used for the page count and the Next check.
    /// </summary>
    private const int Size = 15;
    /// <summary>
    /// -1 means no status parameter is sent; 0, 1 and 2 are sent as they are.
    /// </summary>
    private int _status = -1;               // -1 全部
    private string _matchType = "";         // "" 全部 / official / casual
    private int _page = 1;
    private long _total;
    private readonly Button[] _tabs = new Button[4];
    private readonly Button[] _typeTabs = new Button[3];

    public MatchesPage()
    {
        InitializeComponent();

        var labels = new[] { "全部", "报名中", "已结束", "已取消" };
        for (int i = 0; i < _tabs.Length; i++)
        {
            // Captured per iteration: tab index i maps to status i-1, so tab 0 gives -1 and tab 3
            // gives 2. UpdateTabs relies on the same offset.
            int idx = i - 1; // -1 全部，0 报名中，1 已结束，2 已取消
            _tabs[i] = new Button
            {
                Content = labels[i],
                Padding = new Thickness(14, 6, 14, 6),
                Margin = new Thickness(0, 0, 8, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            _tabs[i].Click += (_, _) => { _status = idx; _ = Load(1); };
            Tabs.Children.Add(_tabs[i]);
        }

        var typeLabels = new[] { "全部", "正式赛", "娱乐赛" };
        for (int i = 0; i < _typeTabs.Length; i++)
        {
            // An empty string means the matchType parameter is omitted.
            var type = i switch { 1 => "official", 2 => "casual", _ => "" };
            _typeTabs[i] = new Button
            {
                Content = typeLabels[i],
                Padding = new Thickness(14, 6, 14, 6),
                Margin = new Thickness(0, 0, 8, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            _typeTabs[i].Click += (_, _) => { _matchType = type; _ = Load(1); };
            TypeTabs.Children.Add(_typeTabs[i]);
        }

        if (Session.IsManagerOrAbove) BtnCreate.Visibility = Visibility.Visible;
        // Every Loaded event reloads page 1 but keeps the chosen filters.
        Loaded += async (_, _) => await RefreshAsync();
    }

    public async Task RefreshAsync() => await Load(1);

    private void UpdateTabs()
    {
        for (int i = 0; i < _tabs.Length; i++)
        {
            // Uses the same i-1 offset as the constructor to find the highlighted status tab.
            bool selected = (i - 1) == _status;
            _tabs[i].Background = selected
                ? new SolidColorBrush(Color.FromRgb(0xFF, 0x7A, 0x1A)) : Brushes.White;
            _tabs[i].Foreground = selected ? Brushes.White
                : new SolidColorBrush(Color.FromRgb(0x64, 0x6A, 0x73));
            _tabs[i].BorderBrush = (Brush)FindResource("DividerBrush");
            _tabs[i].BorderThickness = new Thickness(1);
        }
        for (int i = 0; i < _typeTabs.Length; i++)
        {
            bool selected = (i == 0 && _matchType == "")
                         || (i == 1 && _matchType == "official")
                         || (i == 2 && _matchType == "casual");
            _typeTabs[i].Background = selected
                ? new SolidColorBrush(Color.FromRgb(0xFF, 0x7A, 0x1A)) : Brushes.White;
            _typeTabs[i].Foreground = selected ? Brushes.White
                : new SolidColorBrush(Color.FromRgb(0x64, 0x6A, 0x73));
            _typeTabs[i].BorderBrush = (Brush)FindResource("DividerBrush");
            _typeTabs[i].BorderThickness = new Thickness(1);
        }
    }

    private async Task Load(int page)
    {
        _page = page;
        // Tabs are restyled before the request, so the highlight changes before the response
        // arrives.
        UpdateTabs();
        try
        {
            // For example, page 2 with status 0 and official gives
            // /api/match/page?page=2&size=15&status=0&matchType=official.
            string path = $"/api/match/page?page={page}&size={Size}";
            if (_status >= 0) path += $"&status={_status}";
            if (!string.IsNullOrEmpty(_matchType)) path += $"&matchType={_matchType}";
            JsonNode r = await Api.GetAsync(path);
            _total = J.Num(r, "total");
            var rows = new List<MatchRow>();
            // Entries that are not JSON objects are skipped.
            foreach (JsonNode? item in J.Arr(r, "list"))
                if (item is JsonObject o) rows.Add(new MatchRow(o));
            MatchList.ItemsSource = rows;
            EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // A total of 31 gives ceil(31/15) = 3 pages. A total of 0 still shows 1 page because
            // of Math.Max.
            int pages = Math.Max(1, (int)Math.Ceiling(_total / (double)Size));
            PageText.Text = $"第 {_page} / {pages} 页";
        }
        catch (Exception ex) { Toast.Error(this, ex); }
    }

    private void Match_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The clicked Border's DataContext is the bound MatchRow item.
        if (sender is Border b && b.DataContext is MatchRow m) OpenDetail(m.Id);
    }
    private void View_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is MatchRow m) OpenDetail(m.Id);
    }

    private void OpenDetail(long id)
    {
        var w = new MatchDetailWindow(id) { Owner = System.Windows.Window.GetWindow(this) };
        // ShowDialog blocks until the window closes, and then the current page is reloaded so the
        // list reflects the server state.
        w.ShowDialog();
        _ = Load(_page);
    }

    /// <summary>
    /// The reload task is discarded, and Prev does nothing on page 1.
    /// </summary>
    private void Prev_Click(object sender, RoutedEventArgs e) { if (_page > 1) _ = Load(_page - 1); }
    private void Next_Click(object sender, RoutedEventArgs e)
    { if (_page * Size < _total) _ = Load(_page + 1); }

    private void Create_Click(object sender, RoutedEventArgs e)
    {
        var w = new CreateMatchWindow { Owner = System.Windows.Window.GetWindow(this) };
        // The list reloads only when the dialog returns true.
        if (w.ShowDialog() == true) _ = Load(1);
    }
}

/// <summary>赛事列表单行展示模型</summary>
public class MatchRow
{
    public long Id { get; }
    public string Title { get; }
    public string Content { get; }      // 赛事赛制/内容
    public string StatusText { get; }
    public string StatusBg { get; }
    public string Format { get; }       // BO1 / BO3 / BO5
    public string Result { get; }       // 比分结果
    public string ResultVis { get; }
    public string CountText { get; }
    public string CreatorText { get; }   // 发起人与相关时间
    public string CreatorName { get; }   // 发起人昵称
    public string CreatedAtText { get; } // 发布时间
    public string SignedUpVis { get; }   // 已报名标记
    public string FullVis { get; }       // 人满不可报名

    public MatchRow(JsonObject o)
    {
        Id = J.Num(o, "id");
        Title = J.Str(o, "title");
        Content = J.Str(o, "content");
        CreatorName = J.Str(o, "creatorName");
        CreatedAtText = J.FmtTime(J.Str(o, "createdAt"));

        int st = (int)J.Num(o, "status");
        // Status 1 and status 0 get their own labels and colors; any other value falls through to
        // the cancelled label.
        StatusText = st == 1 ? "已结束" : (st == 0 ? "报名中" : "已取消");
        StatusBg = st == 1 ? "#9AA0A6" : (st == 0 ? "#2BA471" : "#F25D79");
        string f = J.Str(o, "format");
        // An empty or missing format shows as BO1.
        Format = string.IsNullOrEmpty(f) ? "BO1" : f;
        Result = J.Str(o, "result");
        // The result is shown only for status 1 with a non-empty result.
        ResultVis = (st == 1 && !string.IsNullOrEmpty(Result)) ? "Visible" : "Collapsed";
        long max = J.Num(o, "maxPlayers");
        // For example, maxPlayers 10 with signupCount 4 gives "4/10"; when maxPlayers is 0 or
        // less, only "4" is shown.
        CountText = max > 0 ? $"{J.Num(o, "signupCount")}/{max}" : $"{J.Num(o, "signupCount")}";
        string meta = "发起人：" + J.Str(o, "creatorName");
        string matchTime = J.Str(o, "matchTime");
        // The match time segment is added only when present, and the creation time is always
        // appended.
        if (!string.IsNullOrEmpty(matchTime)) meta += " · 时间：" + J.FmtTime(matchTime);
        meta += " · 发布于 " + J.FmtTime(J.Str(o, "createdAt"));
        CreatorText = meta;
        SignedUpVis = J.Bool(o, "signedUp") ? "Visible" : "Collapsed";
        // The full marker shows only while status is 0.
        FullVis = (J.Bool(o, "full") && st == 0) ? "Visible" : "Collapsed";
    }
}
