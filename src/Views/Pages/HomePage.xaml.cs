/*
 * Home tab: shows the first five matches requested with status 1 and the first five forum posts.
 * Their createdAt values are rewritten before the JSON is bound. Clicking a match or post opens
 * its modal detail window and refreshes the tab afterwards. The More buttons switch the main
 * window to the index in their Tag.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DeltaSquad.Controls;
using DeltaSquad.Net;
using DeltaSquad.Views.Forum;
using DeltaSquad.Views.Match;

namespace DeltaSquad.Views.Pages;

/// <summary>首页：最新赛果与最新帖子</summary>
public partial class HomePage : UserControl, IRefreshable
{
    public HomePage()
    {
        InitializeComponent();
    }

    public async Task RefreshAsync()
    {
        try
        {
            // Both requests share one try, so a failure on the match request also skips the post
            // request.
            var matches = Latest(await Api.GetAsync("/api/match/page?page=1&size=5&status=1"));
            MatchList.ItemsSource = matches;
            NoMatchText.Visibility = matches.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            var posts = Latest(await Api.GetAsync("/api/forum/post/page?page=1&size=5"));
            PostList.ItemsSource = posts;
            NoPostText.Visibility = posts.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex) { Toast.Error(this, ex); }
    }

    // 列表项直接绑定 JSON；时间先格式化成「yyyy-MM-dd HH:mm」
    private static JsonArray Latest(JsonNode? page)
    {
        var list = J.Arr(page, "list");
        // Changes the JSON objects in place, so the original createdAt text is replaced before
        // binding. Entries that are not objects are left as they are.
        foreach (var o in list.OfType<JsonObject>()) o["createdAt"] = J.FmtTime(J.Str(o, "createdAt"));
        return list;
    }

    private void Match_Click(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not JsonObject o) return;
        new MatchDetailWindow(J.Num(o, "id")) { Owner = Window.GetWindow(this) }.ShowDialog();
        // Refreshes after the modal window closes, so changes made inside it show on the home tab.
        _ = RefreshAsync();
    }

    private void Post_Click(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not JsonObject o) return;
        new PostDetailWindow(J.Num(o, "id")) { Owner = Window.GetWindow(this) }.ShowDialog();
        // Same as for matches: the tab reloads after the post window closes, for example after a
        // like or delete there.
        _ = RefreshAsync();
    }

    private void More_Click(object sender, RoutedEventArgs e)
    {
        // The Tag holds the target page index as digits. Nothing happens if the host window is not
        // a MainWindow.
        if (sender is Button { Tag: string tag } && Window.GetWindow(this) is MainWindow w) w.SwitchTo(int.Parse(tag));
    }
}
