/*
 * Shows a paged list of forum posts that can be narrowed to one board and a title keyword. Board
 * chips are fetched when the control loads, with a leading chip of Id 0 that stands for all
 * boards, and that fetch then requests page 1. Chip, search, Enter, paging, refresh and the two
 * dialogs all go back through Load, which stores the requested page in _page, rebuilds PostRow
 * objects from the response and re-marks the active chip from the shared _boardId.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using DeltaSquad.Controls;
using DeltaSquad.Net;
using DeltaSquad.Views.Forum;

namespace DeltaSquad.Views.Pages;

/// <summary>
/// Bindable item for one board chip; Active is set by UpdateChipStyle, not by the click itself.
/// </summary>
public class BoardChip
{
    public long Id { get; set; }
    public string Name { get; set; }
    public Action OnClick { get; set; }
    public bool Active { get; set; }
}

/// <summary>
/// Read-only display model for one post, with counts and visibility strings all converted once in
/// the constructor.
/// </summary>
public class PostRow
{
    public long Id { get; }
    public string BoardName { get; }
    public string Title { get; }
    public string Snippet { get; }
    public string AuthorName { get; }
    public string CreatedAtText { get; }
    public string LikeCount { get; }
    public string ReplyCount { get; }
    public string Views { get; }
    public string VideoVis { get; }
    public string RoleText { get; }
    public string RoleBg { get; }
    public string RoleVis { get; }
    public System.Windows.FrameworkElement Avatar { get; }
    public BitmapImage Cover { get; }
    public string CoverVis { get; }
    public string StatsVis { get; } = "Visible";
    public string StatsText { get; }
    public PostRow(System.Text.Json.Nodes.JsonObject o)
    {
        Id = J.Num(o, "id");
        BoardName = J.Str(o, "boardName");
        Title = J.Str(o, "title");
        Snippet = J.Str(o, "snippet");
        AuthorName = J.Str(o, "authorName");
        CreatedAtText = J.FmtTime(J.Str(o, "createdAt"));
        LikeCount = J.Num(o, "likeCount").ToString();
        ReplyCount = J.Num(o, "replyCount").ToString();
        Views = J.Num(o, "views").ToString();
        Avatar = AvatarUtil.Make(J.Str(o, "authorAvatar"), AuthorName, 26);
        StatsText = $"浏览 {Views}    评论 {ReplyCount}    赞 {LikeCount}";
        VideoVis = J.Bool(o, "hasVideo") ? "Visible" : "Collapsed";
        var role = J.Str(o, "authorRole");
        // Only the two listed role values get a badge; any other role, including an empty one,
        // collapses it.
        if (role == "admin") { RoleText = "管理员"; RoleBg = "#E8A33D"; RoleVis = "Visible"; }
        else if (role == "manager") { RoleText = "战队管理"; RoleBg = "#2BA471"; RoleVis = "Visible"; }
        else { RoleText = ""; RoleBg = ""; RoleVis = "Collapsed"; }
        var cover = J.Str(o, "cover");
        // The cover path from the response goes through Api.Media before it becomes an image URI.
        if (!string.IsNullOrEmpty(cover))
        {
            try { Cover = new BitmapImage(new Uri(Api.Media(cover))); } catch { }
            CoverVis = "Visible";
        }
        else
        {
            CoverVis = "Collapsed";
        }
    }
}

public partial class ForumPage : UserControl, IRefreshable
{
    private readonly ObservableCollection<BoardChip> _boards = new();
    /// <summary>
    /// Zero means no board filter, so Load leaves boardId out of the query.
    /// </summary>
    private long _boardId;
    private int _page = 1;
    /// <summary>
    /// Page size sent with each request and used for the page count and the Next check.
    /// </summary>
    private const int Size = 15;
    private long _total;

    public ForumPage()
    {
        InitializeComponent();
        Placeholder.Attach(Keyword, "搜索帖子标题");
        Loaded += async (_, _) => await LoadBoards();
    }

    public async System.Threading.Tasks.Task RefreshAsync() => await Load(1);

    /// <summary>
    /// Resets to page 1 because the old page may not exist under the new board; the load is not
    /// awaited.
    /// </summary>
    public void SelectBoard(long boardId) { _boardId = boardId; _ = Load(1); }

    private async System.Threading.Tasks.Task LoadBoards()
    {
        try
        {
            // Clearing first keeps a repeated Loaded event from adding the chips twice.
            _boards.Clear();
            _boards.Add(new BoardChip { Id = 0, Name = "全部板块", OnClick = () => SelectBoard(0) });
            var arr = J.Arr(await Api.GetAsync("/api/forum/boards"));
            foreach (var it in arr)
            {
                if (it is not System.Text.Json.Nodes.JsonObject o) continue;
                _boards.Add(new BoardChip { Id = J.Num(o, "id"), Name = J.Str(o, "name"), OnClick = () => SelectBoard(J.Num(o, "id")) });
            }
            BoardChips.ItemsSource = _boards;
            UpdateChipStyle();
            await Load(1);
        }
        catch (Exception ex) { Toast.Error(this, ex); }
    }

    private void UpdateChipStyle()
    {
        foreach (var b in _boards) b.Active = (b.Id == _boardId);
        // BoardChip raises no change notifications, so the item views are refreshed to pick up the
        // new Active values.
        BoardChips.Items.Refresh();
    }

    private async System.Threading.Tasks.Task Load(int page)
    {
        _page = page;
        try
        {
            var kw = Placeholder.Value(Keyword);
            var url = $"/api/forum/post/page?page={page}&size={Size}";
            if (_boardId > 0) url += $"&boardId={_boardId}";
            if (!string.IsNullOrEmpty(kw)) url += $"&keyword={Uri.EscapeDataString(kw)}";
            var res = await Api.GetAsync(url);
            _total = J.Num(res, "total");
            var rows = new List<PostRow>();
            foreach (var it in J.Arr(res, "list"))
            {
                if (it is not System.Text.Json.Nodes.JsonObject o) continue;
                rows.Add(new PostRow(o));
            }
            PostList.ItemsSource = rows;
            EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Rounds up and never drops below 1: 31 posts at 15 per page gives 3 pages, and 0
            // posts shows page 1 of 1.
            var pages = Math.Max(1, (int)Math.Ceiling(_total / (double)Size));
            PageText.Text = $"第 {_page} / {pages} 页";
            UpdateChipStyle();
        }
        catch (Exception ex) { Toast.Error(this, ex); }
    }

    private void Search_Click(object sender, RoutedEventArgs e) => _ = Load(1);
    private void Chip_Click(object sender, RoutedEventArgs e) { if (sender is FrameworkElement f && f.DataContext is BoardChip c) c.OnClick?.Invoke(); }
    private void Keyword_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) _ = Load(1); }
    private void Prev_Click(object sender, RoutedEventArgs e) { if (_page > 1) _ = Load(_page - 1); }
    /// <summary>
    /// Moves on only while posts remain past this page: on page 2 with 31 posts, 30 &lt; 31, so
    /// page 3 is requested.
    /// </summary>
    private void Next_Click(object sender, RoutedEventArgs e) { if (_page * Size < _total) _ = Load(_page + 1); }
    private void Post_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is System.Windows.Controls.Border b && b.DataContext is PostRow r)
        {
            new PostDetailWindow(r.Id) { Owner = Window.GetWindow(this) }.ShowDialog();
            // Reloads the same page after the dialog closes, whatever its result.
            _ = Load(_page);
        }
    }
    private void Create_Click(object sender, RoutedEventArgs e)
    {
        // Passes only the real boards, leaving out the all-boards chip with Id 0, along with the
        // current filter.
        var dlg = new CreatePostWindow(_boards.Where(b => b.Id > 0).ToList(), _boardId) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() == true) _ = Load(1);
    }
}
