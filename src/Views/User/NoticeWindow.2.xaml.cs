using System.Net.Http;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Media;
using DeltaSquad.Controls;
using DeltaSquad.Net;

namespace DeltaSquad.Views.User;

public class NoticeRow
{
    public long Id { get; }
    public string Title { get; }
    public string Content { get; }
    public string CreatedAtText { get; }
    public bool Unread { get; }
    public string UnreadVis => Unread ? "Visible" : "Collapsed";
    /// <summary>
    /// Unread rows are white and read rows a light grey, so the background marks state alongside
    /// the dot.
    /// </summary>
    public Brush Bg => Unread ? Brushes.White : new SolidColorBrush(Color.FromRgb(247, 248, 250));

    public NoticeRow(JsonObject o)
    {
        Id = J.Num(o, "id");
        Title = J.Str(o, "title");
        Content = J.Str(o, "content");
        CreatedAtText = J.FmtTime(J.Str(o, "createdAt"));
        // A present "read" field wins and counts as unread only when it is 0; otherwise the
        // boolean "isRead" decides.
        Unread = o["read"] != null ? J.Num(o, "read") == 0 : !J.Bool(o, "isRead");
    }
}
