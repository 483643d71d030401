/*
 * Shows notices from the server one page of 20 at a time, with previous/next paging and marking as
 * read. Load fetches the current page, turns each JSON object into a NoticeRow for binding and
 * updates the page label. Every action that changes server state or the page number calls Load
 * again, so the _page and _total from the last load decide what paging allows.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using DeltaSquad.Controls;
using DeltaSquad.Net;

namespace DeltaSquad.Views.User;

public partial class NoticeWindow : Window
{
    /// <summary>
    /// 1-based page number sent to the server; only Prev_Click and Next_Click change it.
    /// </summary>
    private int _page = 1;
    private const int Size = 20;
    private long _total;

    public NoticeWindow()
    {
        InitializeComponent();
        Loaded += async (_, _) => await Load();
    }

    private async System.Threading.Tasks.Task Load()
    {
        try
        {
            var d = await Api.GetAsync($"/api/notice?page={_page}&size={Size}");
            _total = J.Num(d, "total");
            var arr = J.Arr(d, "list");
            // When no items came from "list" and the reply is an object carrying "records", rows
            // are read from "records" instead, so either reply shape fills the list.
            if (arr.Count == 0 && d is JsonObject obj && obj.TryGetPropertyValue("records", out var r)) arr = J.Arr(r);
            var rows = new List<NoticeRow>();
            foreach (var it in arr) if (it is JsonObject o) rows.Add(new NoticeRow(o));
            NoticeList.ItemsSource = rows;
            // The page count rounds up and is at least 1: a total of 45 gives ceil(2.25) = 3, and
            // a total of 0 gives 1.
            var pages = System.Math.Max(1, (int)System.Math.Ceiling(_total / (double)Size));
            PageText.Text = $"第 {_page} / {pages} 页";
        }
        catch (System.Exception ex) { Toast.Error(this, ex); }
    }

    private async void Notice_Click(object sender, MouseButtonEventArgs e)
    {
        // Only clicks on an unread row call the server; the row is marked read and the same page
        // reloaded, and any failure is dropped without a message.
        if (sender is System.Windows.Controls.Border b && b.DataContext is NoticeRow row && row.Unread)
        {
            try
            {
                await Api.PutJsonAsync($"/api/notice/read/{row.Id}", new JsonObject());
                await Load();
            }
            catch { }
        }
    }

    private async void ReadAll_Click(object sender, RoutedEventArgs e)
    {
        try { await Api.PutJsonAsync("/api/notice/read-all", new JsonObject()); await Load(); }
        catch (System.Exception ex) { Toast.Error(this, ex); }
    }

    private void Prev_Click(object sender, RoutedEventArgs e)
    {
        if (_page > 1) { _page--; _ = Load(); }
    }

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        // Moves on only while notices remain past this page: with 45 in total, page 2 (40 < 45)
        // may advance to 3, but page 3 (60) may not.
        if (_page * Size < _total) { _page++; _ = Load(); }
    }
}

public class NoticeRow
{
    public long Id { get; }
    public string Title { get; }
    public string Content { get; }
    public string CreatedAtText { get; }
    public bool Unread { get; }
    public string UnreadVis => Unread ? "Visible" : "Collapsed";
    public Brush Bg => Unread ? Brushes.White : new SolidColorBrush(Color.FromRgb(247, 248, 250));

    public NoticeRow(JsonObject o)
    {
        Id = J.Num(o, "id");
        Title = J.Str(o, "title");
        Content = J.Str(o, "content");
        CreatedAtText = J.FmtTime(J.Str(o, "createdAt"));
        // A "read" field that is present and not null takes precedence and means unread when it
        // equals 0; otherwise a false "isRead" means unread.
        Unread = o["read"] != null ? J.Num(o, "read") == 0 : !J.Bool(o, "isRead");
    }
}
