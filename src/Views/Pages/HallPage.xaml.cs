/*
 * Team hall: searches and pages through teams fifteen at a time and binds the raw JSON list. Load
 * records the page, builds the query, sets the list, the empty notice and the page text. Search,
 * Enter and Prev/Next all call Load. Clicking a team opens its detail dialog, and the same page
 * reloads once the dialog closes.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DeltaSquad.Controls;
using DeltaSquad.Net;
using DeltaSquad.Views.Team;

namespace DeltaSquad.Views.Pages;

/// <summary>战队大厅：搜索、分页浏览战队，点开详情申请加入</summary>
public partial class HallPage : UserControl, IRefreshable
{
    private int _page = 1;
    private const int Size = 15;
    private long _total;

    public HallPage()
    {
        InitializeComponent();
        Placeholder.Attach(Keyword, "搜索战队名称或简称");
    }

    /// <summary>
    /// A refresh from outside always goes back to page 1.
    /// </summary>
    public async Task RefreshAsync() => await Load(1);

    private async Task Load(int page)
    {
        _page = page;
        try
        {
            var kw = Placeholder.Value(Keyword);
            var url = $"/api/team/page?page={page}&size={Size}";
            // The keyword is added only when non-empty, and it is escaped so spaces or '&' stay in
            // the value.
            if (!string.IsNullOrEmpty(kw)) url += $"&keyword={Uri.EscapeDataString(kw)}";
            var res = await Api.GetAsync(url);
            _total = J.Num(res, "total");
            var list = J.Arr(res, "list");
            TeamList.ItemsSource = list;
            EmptyText.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Example: total 31 gives 31/15 ≈ 2.07, rounded up to 3 pages. A total of 0 still
            // shows one page.
            var pages = Math.Max(1, (int)Math.Ceiling(_total / (double)Size));
            PageText.Text = $"第 {_page} / {pages} 页";
        }
        catch (Exception ex) { Toast.Error(this, ex); }
    }

    private void Search_Click(object sender, RoutedEventArgs e) => _ = Load(1);
    private void Keyword_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) _ = Load(1); }
    private void Prev_Click(object sender, RoutedEventArgs e) { if (_page > 1) _ = Load(_page - 1); }
    /// <summary>
    /// Example: page 2 of 31 teams gives 30 &lt; 31, so page 3 loads. On page 3, 45 is not below 31
    /// and the button does nothing.
    /// </summary>
    private void Next_Click(object sender, RoutedEventArgs e) { if (_page * Size < _total) _ = Load(_page + 1); }

    private void Team_Click(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not JsonObject o) return;
        new TeamDetailWindow(J.Num(o, "id")) { Owner = Window.GetWindow(this) }.ShowDialog();
        // The dialog is modal, so this reload of the current page runs after it closes and picks
        // up any change made there.
        _ = Load(_page);
    }
}
