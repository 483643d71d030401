/*
 * Post detail window: body text, images, an optional video, like and delete for the post, and a
 * reply list with per-reply like and delete. On load the post is fetched first and then the
 * replies. ShowPost redraws the header from _post, and is called again whenever likes or the reply
 * count in _post change. Post images and each reply's images feed the image viewer. Actions call
 * the server, then either patch _post or a reply row in place or reload the replies.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using DeltaSquad.Controls;
using DeltaSquad.Net;
using DeltaSquad.Views.Media;
using DeltaSquad.Views.Pages;

namespace DeltaSquad.Views.Forum;

// 帖子详情：正文、图片、视频、点赞、回复
public partial class PostDetailWindow : Window
{
    private readonly long _id;
    /// <summary>
    /// Kept as a mutable JSON object so like results and the reply count can be written into it and
    /// shown again through ShowPost.
    /// </summary>
    private JsonObject _post = new();
    private readonly List<BitmapImage> _images = new();
    private List<ReplyRow> _replies = new();

    public PostDetailWindow(long id)
    {
        _id = id;
        InitializeComponent();
        // The post must load before the replies. LoadPost replaces _post, so the reply count
        // LoadReplies writes into it would be lost if the order were reversed.
        Loaded += async (_, _) => { await LoadPost(); await LoadReplies(); };
    }

    private async Task LoadPost()
    {
        try
        {
            // A response that is not an object becomes an empty object, so the reads below work on
            // empty values instead of null.
            _post = await Api.GetAsync($"/api/forum/post/{_id}") as JsonObject ?? new JsonObject();
            ShowPost();
            ContentText.Text = J.Str(_post, "content");
            _images.Clear();
            foreach (var im in J.Arr(_post, "images"))
            {
                // Null entries and empty strings are skipped. A non-string entry makes GetValue
                // throw, which the catch reports.
                var url = im?.GetValue<string>();
                if (!string.IsNullOrEmpty(url)) _images.Add(new BitmapImage(new Uri(Api.Media(url))));
            }
            ImageList.ItemsSource = _images;
            BtnVideo.Visibility = string.IsNullOrEmpty(J.Str(_post, "video")) ? Visibility.Collapsed : Visibility.Visible;
            // 作者本人或管理员可删帖
            BtnDelete.Visibility = J.Num(_post, "authorId") == Session.UserId || Session.IsAdmin ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex) { Toast.Error(this, ex); }
    }

    // 头部（作者、角色、时间、板块、计数）沿用帖子列表的 PostRow
    private void ShowPost()
    {
        DataContext = new PostRow(_post);
        // Example: liked true and likeCount 3 give "♥ 已赞 3". Not liked and 0 give "👍 赞 0".
        BtnLike.Content = (J.Bool(_post, "liked") ? "♥ 已赞 " : "👍 赞 ") + J.Num(_post, "likeCount");
    }

    private async Task LoadReplies()
    {
        try
        {
            _replies = new List<ReplyRow>();
            foreach (var it in J.Arr(await Api.GetAsync($"/api/forum/post/{_id}/replies")))
                if (it is JsonObject o)
                    _replies.Add(new ReplyRow(o, J.Num(J.Obj(o, "author"), "id") == Session.UserId || Session.IsAdmin));
            ReplyList.ItemsSource = _replies;
            NoReplyText.Visibility = _replies.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The header's reply count is overwritten with the number of replies actually loaded,
            // so it matches the list after a reply is added or deleted.
            _post["replyCount"] = _replies.Count;
            ShowPost();
        }
        catch (Exception ex) { Toast.Error(this, ex); }
    }

    private void Image_Click(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not BitmapImage img) return;
        // A clicked image may belong to the post or to a reply. The list containing it is found by
        // reference, so the viewer can step through its siblings from the clicked index. If no
        // list contains it, nothing opens.
        var list = _images.Contains(img) ? _images : _replies.Select(r => r.Images).FirstOrDefault(l => l.Contains(img));
        if (list != null) new ImageViewerWindow(list, list.IndexOf(img)) { Owner = this }.ShowDialog();
    }

    private void Video_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute lets the operating system open the video URL with its default handler.
        // Without it, .NET Core would try to run the URL as a program.
        Process.Start(new ProcessStartInfo(Api.Media(J.Str(_post, "video"))) { UseShellExecute = true });
    }

    private async void Like_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Only the liked flag and count from the response are copied into _post. The rest of
            // the header is redrawn from what is already there.
            var r = await Api.PostJsonAsync($"/api/forum/post/{_id}/like", null);
            _post["liked"] = J.Bool(r, "liked");
            _post["likeCount"] = J.Num(r, "likeCount");
            ShowPost();
        }
        catch (Exception ex) { Toast.Error(this, ex); }
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show("确定删除这篇帖子？", "提示", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
        // The window closes only after the delete succeeds. On failure it stays open and shows the
        // error.
        try { await Api.DeleteAsync($"/api/forum/post/{_id}"); Close(); }
        catch (Exception ex) { Toast.Error(this, ex); }
    }

    private async void Reply_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new InputDialog("回复帖子", "说点什么…") { Owner = this };
        // Cancelling the input dialog sends nothing.
        if (dlg.ShowDialog() != true) return;
        try
        {
            await Api.PostJsonAsync($"/api/forum/post/{_id}/reply", new JsonObject { ["content"] = dlg.Result });
            Toast.Show(this, "回复成功");
            await LoadReplies();
        }
        catch (Exception ex) { Toast.Error(this, ex); }
    }

    private async void ReplyLike_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not ReplyRow row) return;
        try
        {
            var r = await Api.PostJsonAsync($"/api/forum/reply/{row.Id}/like", null);
            row.Liked = J.Bool(r, "liked");
            // Example: liked with count 4 gives "♥ 4". Items.Refresh redraws the rows so the
            // changed Liked and LikeText show.
            row.LikeText = (row.Liked ? "♥ " : "👍 ") + J.Num(r, "likeCount");
            ReplyList.Items.Refresh();
        }
        catch (Exception ex) { Toast.Error(this, ex); }
    }

    private async void ReplyDelete_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not ReplyRow row) return;
        if (MessageBox.Show("确定删除这条回复？", "提示", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
        // The replies are reloaded after a delete, which also updates the header's reply count.
        try { await Api.DeleteAsync($"/api/forum/reply/{row.Id}"); await LoadReplies(); }
        catch (Exception ex) { Toast.Error(this, ex); }
    }
}
