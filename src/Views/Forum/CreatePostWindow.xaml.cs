/*
 * Collects a board, title, body text, up to nine images and one video, then posts them as JSON to
 * the forum endpoint. Images and the video are uploaded as soon as they are picked, and only the
 * URLs the server returns are kept in _images and _videoUrl for Ok_Click to send. _boardIds is
 * filled in the same order as the BoardSel items, so a selected index maps straight to a board id.
 * RefreshImgList rebuilds the thumbnails from _images after each add or delete, and DialogResult
 * is set to true only after the post succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using DeltaSquad.Controls;
using DeltaSquad.Net;
using DeltaSquad.Views.Pages;
using Microsoft.Win32;

namespace DeltaSquad.Views.Forum;

public partial class CreatePostWindow : Window
{
    static readonly string[] Emojis = { "😀","😁","😂","🤣","😊","😍","😘","🤔","😎","🥳","😢","😭","😡","🤯","😴","🤤","👍","👎","👏","🙏","💪","🎉","🔥","✨","⭐","💯","❤\uFE0F","💔","🌹","🍺","☕","🍔","⚽","🏆","🎯","💥","💣","🎮","🚀","💎","💰","🏅","🎁","🌈","☀\uFE0F","🌙","⚡","💧","🍀" };

    /// <summary>
    /// Parallel to BoardSel's items, indexed by BoardSel.SelectedIndex.
    /// </summary>
    readonly List<long> _boardIds;
    readonly List<string> _images = new();
    string _videoUrl = "";

    public CreatePostWindow(List<BoardChip> boards, long currentBoardId)
    {
        InitializeComponent();
        _boardIds = boards.Select(b => b.Id).ToList();
        BoardSel.ItemsSource = boards.Select(b => b.Name).ToList();
        int idx = _boardIds.IndexOf(currentBoardId);
        // IndexOf returns -1 when currentBoardId is not in the list, so the first board is
        // selected instead.
        BoardSel.SelectedIndex = idx > 0 ? idx : 0;
        // The hint texts are read back through Placeholder.Value in Ok_Click rather than through
        // Text.
        Placeholder.Attach(TTitle, "2~80 个字符");
        Placeholder.Attach(TContent, "说点什么…（正文、图片或视频至少一项）");
    }

    void Emoji_Click(object s, RoutedEventArgs e)
    {
        var ew = new EmojiWindow(Emojis) { Owner = this };
        if (ew.ShowDialog() != true) return;
        // Focus first: the placeholder's GotFocus clears the hint before the emoji goes in.
        TContent.Focus();
        // The emoji goes in at the caret, and the caret then moves past it by Result.Length UTF-16
        // units, so "😀" (a surrogate pair) advances it by 2.
        var at = TContent.CaretIndex;
        TContent.Text = TContent.Text.Insert(at, ew.Result);
        TContent.CaretIndex = at + ew.Result.Length;
    }

    async void Img_Click(object s, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Filter = "图片|*.png;*.jpg;*.jpeg;*.gif;*.webp",
            Multiselect = true,
            Title = "选择图片（最多9张）"
        };
        if (dlg.ShowDialog() != true) return;
        // Existing uploads plus the new picks must stay within 9, so 7 already uploaded plus 3
        // picked is 10, and the whole selection is rejected before anything uploads.
        if (_images.Count + dlg.FileNames.Length > 9)
        {
            Toast.Show(this, "最多上传 9 张图片", true);
            return;
        }
        StatusText.Text = "上传中...";
        // Files upload one at a time. A failing file shows an error and the loop goes on, and a
        // response without a url is skipped, so the final count shows only successes.
        foreach (var f in dlg.FileNames)
        {
            try
            {
                var j = await Api.UploadAsync("/api/upload/image", "file", f);
                var url = J.Str(j, "url");
                if (!string.IsNullOrEmpty(url)) _images.Add(url);
            }
            catch (Exception ex) { Toast.Error(this, ex); }
        }
        RefreshImgList();
        StatusText.Text = $"已上传 {_images.Count} 张图片";
    }

    async void Video_Click(object s, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = "视频|*.mp4;*.mov", Title = "选择视频" };
        if (dlg.ShowDialog() != true) return;
        StatusText.Text = "视频上传中...";
        try
        {
            var j = await Api.UploadAsync("/api/upload/video", "file", dlg.FileName);
            // A later video upload replaces the earlier URL, since only one video is kept.
            _videoUrl = J.Str(j, "url");
            VideoName.Text = "📹 " + Path.GetFileName(dlg.FileName);
            VideoName.Visibility = Visibility.Visible;
            StatusText.Text = "视频已上传";
        }
        catch (Exception ex) { Toast.Error(this, ex); StatusText.Text = ""; }
    }

    void RefreshImgList()
    {
        var list = new List<StackPanel>();
        for (int i = 0; i < _images.Count; i++)
        {
            // Each button captures its own copy of the index. Because the list is rebuilt after
            // every removal, the captured indices match _images again.
            int idx = i;
            var img = new System.Windows.Controls.Image { Width = 80, Height = 80, Stretch = System.Windows.Media.Stretch.UniformToFill, Margin = new Thickness(0, 0, 6, 6) };
            // If the URL or the image fails, the thumbnail stays blank but the entry can still be
            // deleted.
            try { img.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(Api.Media(_images[i]))); } catch { }
            var sp = new StackPanel();
            var del = new System.Windows.Controls.Button { Content = "✕", Style = (Style)FindResource("MiniDanger"), Width = 20, Height = 20, Padding = new Thickness(0), HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            del.Click += (_, _) => { _images.RemoveAt(idx); RefreshImgList(); };
            sp.Children.Add(del);
            sp.Children.Add(img);
            list.Add(sp);
        }
        ImgList.ItemsSource = list;
    }

    void Cancel_Click(object s, RoutedEventArgs e) => DialogResult = false;

    async void Ok_Click(object s, RoutedEventArgs e)
    {
        // 0 stands for no board chosen and is rejected below.
        long boardId = BoardSel.SelectedIndex >= 0 ? _boardIds[BoardSel.SelectedIndex] : 0;
        string title = Placeholder.Value(TTitle);
        string content = Placeholder.Value(TContent);
        if (boardId == 0) { Toast.Show(this, "请选择板块", true); return; }
        if (title.Length < 2) { Toast.Show(this, "标题至少 2 个字符", true); return; }
        if (string.IsNullOrEmpty(content) && _images.Count == 0 && string.IsNullOrEmpty(_videoUrl))
        { Toast.Show(this, "正文、图片或视频至少填写一项", true); return; }
        // Disabling the button stops a second submit while the request runs, and finally
        // re-enables it after a failure.
        BtnOk.IsEnabled = false;
        try
        {
            var body = new JsonObject
            {
                ["boardId"] = boardId,
                ["title"] = title,
                ["content"] = content,
                ["images"] = new JsonArray(_images.Select(i => (JsonNode)i).ToArray()),
                ["video"] = string.IsNullOrEmpty(_videoUrl) ? null : _videoUrl
            };
            await Api.PostJsonAsync("/api/forum/post", body);
            Toast.Show(this, "发布成功", false);
            DialogResult = true;
        }
        catch (Exception ex) { Toast.Error(this, ex); }
        finally { BtnOk.IsEnabled = true; }
    }
}
