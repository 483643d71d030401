/*
 * Supplies WPF helpers that views use from code or through bindings: hint text for text and
 * password boxes, value converters that turn booleans, colour strings and JSON objects into
 * brushes, text or image elements, tolerant readers that pull typed fields out of System.Text.Json
 * nodes, avatar and logo builders, and a fading toast. The J readers feed the badge and avatar
 * converters, which call AvatarUtil to load a remote image or fall back to a drawn letter.
 * Placeholder stores the hint in the box's Tag, so input must be read through Value rather than
 * Text.
 */
using System;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DeltaSquad.Net;

namespace DeltaSquad.Controls
{
    // 占位符帮助类
    public static class Placeholder
    {
        // 灰色提示文字
        static readonly Brush HintBrush = new SolidColorBrush(Color.FromRgb(0x9a, 0xa0, 0xa6));
        /// <summary>
        /// Both brushes are shared by every box that Placeholder touches, and Attach swaps between
        /// them to tell the hint apart from typed text.
        /// </summary>
        static readonly Brush NormalBrush = new SolidColorBrush(Color.FromRgb(0x1f, 0x23, 0x29));

        /// <summary>
        /// Shows the hint as real text and overwrites Tag with it, because the focus handlers and
        /// Value compare against Tag later.
        /// </summary>
        public static void Attach(TextBox box, string hint)
        {
            box.Tag = hint;
            box.Text = hint;
            box.Foreground = HintBrush;

            box.GotFocus += (_, _) =>
            {
                // Clears only while the hint is still shown, so text the user typed survives
                // losing and regaining focus.
                if (box.Text == (string)box.Tag)
                {
                    box.Text = "";
                    box.Foreground = NormalBrush;
                }
            };

            box.LostFocus += (_, _) =>
            {
                // Whitespace-only text is not empty here, so it stays in place and the hint is not
                // restored.
                if (string.IsNullOrEmpty(box.Text))
                {
                    box.Text = (string)box.Tag;
                    box.Foreground = HintBrush;
                }
            };
        }

        /// <summary>
        /// A PasswordBox has no Text to hold a hint, so this wraps the box in a new Grid with an
        /// overlaid TextBlock. It needs a Panel parent; otherwise it returns and no hint appears.
        /// </summary>
        public static void AttachPwd(PasswordBox box, string hint)
        {
            // 密码框用 tag 存储，Placeholder 显示在未聚焦且为空时
            var parent = box.Parent as System.Windows.Controls.Panel;
            if (parent == null) return;

            // 直接用 VisualTreeHelper 找不到前台文字，用 overlay TextBlock
            var placeholder = new System.Windows.Controls.TextBlock
            {
                Text = hint,
                Foreground = HintBrush,
                IsHitTestVisible = false,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0)
            };

            // 包进 Grid
            var grid = new System.Windows.Controls.Grid();
            // The index is taken before removal so the wrapper goes back into the same slot,
            // keeping StackPanel order and drawing order.
            int idx = parent.Children.IndexOf(box);
            // The box's Grid placement is copied to the wrapper so it fills the same cell; under a
            // non-Grid panel these are just the defaults.
            var col = System.Windows.Controls.Grid.GetColumn(box);
            var row = System.Windows.Controls.Grid.GetRow(box);
            var colSpan = System.Windows.Controls.Grid.GetColumnSpan(box);
            var rowSpan = System.Windows.Controls.Grid.GetRowSpan(box);
            var margin = box.Margin;

            // An element can have only one parent, so the box must leave its panel before the new
            // grid can take it.
            parent.Children.Remove(box);
            // The margin moves to the wrapper so the box fills the grid and the 12-unit overlay
            // offset lines up with the box's own edge.
            box.Margin = new Thickness(0);

            grid.Children.Add(box);
            // Added after the box so it draws on top; IsHitTestVisible false lets clicks pass
            // through to the box.
            grid.Children.Add(placeholder);

            System.Windows.Controls.Grid.SetColumn(grid, col);
            System.Windows.Controls.Grid.SetRow(grid, row);
            System.Windows.Controls.Grid.SetColumnSpan(grid, colSpan);
            System.Windows.Controls.Grid.SetRowSpan(grid, rowSpan);
            grid.Margin = margin;

            parent.Children.Insert(idx, grid);

            // The overlay starts visible, even if a password is already set; only these handlers
            // change its visibility.
            box.GotFocus += (_, _) => placeholder.Visibility = Visibility.Collapsed;
            box.LostFocus += (_, _) =>
            {
                if (string.IsNullOrEmpty(box.Password))
                    placeholder.Visibility = Visibility.Visible;
            };
            box.PasswordChanged += (_, _) =>
            {
                // Covers passwords set from code: the hint shows only when the box is empty and
                // unfocused.
                placeholder.Visibility = (string.IsNullOrEmpty(box.Password) && !box.IsFocused)
                    ? Visibility.Visible : Visibility.Collapsed;
            };
        }

        /// <summary>
        /// Returns "" while the hint is displayed, otherwise trimmed text; for example, Text "  Bob
        /// " gives "Bob". Typed text that exactly equals the hint also reads as "".
        /// </summary>
        public static string Value(TextBox box)
        {
            var tag = box.Tag as string;
            return box.Text == tag ? "" : box.Text.Trim();
        }

        /// <summary>
        /// Unlike Value, the password is returned untrimmed.
        /// </summary>
        public static string ValuePwd(PasswordBox box) => box.Password;
    }

    // Bool → 橙色/白色
    public class BoolToBrush : IValueConverter
    {
        /// <summary>
        /// Shared instance for use from code; each conversion still allocates a new brush.
        /// </summary>
        public static readonly BoolToBrush Instance = new();
        /// <summary>
        /// Only a boxed true selects the first colour; false, null or any non-bool gets the second.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is true ? new SolidColorBrush(Color.FromRgb(0xff, 0x7a, 0x1a)) : new SolidColorBrush(Color.FromRgb(0xff, 0xff, 0xff));
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    public class BoolToForeground : IValueConverter
    {
        public static readonly BoolToForeground Instance = new();
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is true ? Brushes.White : new SolidColorBrush(Color.FromRgb(0x64, 0x6a, 0x73));
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    // 颜色字符串 → SolidColorBrush
    public class StringToBrush : IValueConverter
    {
        public static readonly StringToBrush Instance = new();
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only the seven-character #RRGGBB form is tried, so "#AARRGGBB", named colours or
            // null give Transparent. Bad hex digits throw inside ConvertFromString and are
            // swallowed.
            if (value is string s && s.StartsWith("#") && s.Length == 7)
                try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(s)); } catch { }
            return Brushes.Transparent;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    // JSON 字段绑定辅助
    public class JsonFieldConverter : IValueConverter
    {
        /// <summary>
        /// There is no shared Instance, so this converter has to be created where it is used, for
        /// example as a resource.
        /// </summary>
        public JsonFieldConverter() { }
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The parameter has the form "key|default"; for example, "title|none" reads key
            // "title" with fallback "none". A missing parameter gives key "" and default "".
            var parts = (parameter as string ?? "").Split('|');
            var key = parts[0];
            var def = parts.Length > 1 ? parts[1] : "";
            if (value is JsonObject o && o.TryGetPropertyValue(key, out var v) && v != null)
                return v is JsonValue jv && jv.TryGetValue<string>(out var s) ? (s ?? def) : v.ToJsonString();
            return def;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    // JSON 读取辅助
    public static class J
    {
        /// <summary>
        /// Same string rule as JsonFieldConverter, except that arrays and objects are not JsonValue
        /// and so yield the fallback.
        /// </summary>
        public static string Str(JsonNode? node, string key, string fallback = "")
        {
            try
            {
                if (node is JsonObject o && o.TryGetPropertyValue(key, out var v) && v is JsonValue j)
                    return j.TryGetValue<string>(out var s) ? (s ?? fallback) : v.ToJsonString();
            }
            catch { }
            return fallback;
        }
        public static long Num(JsonNode? node, string key, long fallback = 0)
        {
            try
            {
                if (node is JsonObject o && o.TryGetPropertyValue(key, out var v) && v is JsonValue j)
                {
                    // Tried in order long, int, then a numeric string, so "42" gives 42; a
                    // fractional value such as 3.5 matches none and returns the fallback.
                    if (j.TryGetValue<long>(out var l)) return l;
                    if (j.TryGetValue<int>(out var i)) return i;
                    if (j.TryGetValue<string>(out var s) && long.TryParse(s, out var ls)) return ls;
                }
            }
            catch { }
            return fallback;
        }
        public static bool Bool(JsonNode? node, string key)
        {
            try
            {
                // Only a real JSON boolean counts; the string "true", a missing key or a
                // non-object node all give false.
                if (node is JsonObject o && o.TryGetPropertyValue(key, out var v) && v is JsonValue j && j.TryGetValue<bool>(out var b))
                    return b;
            }
            catch { }
            return false;
        }
        /// <summary>
        /// With the default key this just unwraps a node that is itself an array. On a miss it
        /// returns a new detached array, so adding to it never changes the source document.
        /// </summary>
        public static JsonArray Arr(JsonNode? node, string key = "")
        {
            if (node is JsonArray a) return a;
            if (node is JsonObject o && o.TryGetPropertyValue(key, out var v) && v is JsonArray vv) return vv;
            return new JsonArray();
        }
        public static JsonObject Obj(JsonNode? node, string key)
        {
            // Like Arr, a miss gives a fresh empty object, so callers can chain reads without null
            // checks.
            if (node is JsonObject o && o.TryGetPropertyValue(key, out var v) && v is JsonObject vo) return vo;
            return new JsonObject();
        }
        public static string FmtTime(string? iso)
        {
            // Null or empty input shows a dash in place of a time.
            if (string.IsNullOrEmpty(iso)) return "—";
            // "2025-01-01T12:34:56" → "2025-01-01 12:34"
            if (iso.Replace('T', ' ').Length < 16) return iso.Replace('T', ' ');
            // Keeps the first 16 characters after the T is replaced, which is the date plus hours
            // and minutes; seconds, fractions and any offset are dropped.
            return iso.Replace('T', ' ').Substring(0, 16);
        }
    }

    // 头像工具
    public static class AvatarUtil
    {
        /// <summary>
        /// Builds a circular image from url, or a lettered circle when url is blank or building the
        /// image throws, for example on an invalid URI.
        /// </summary>
        public static FrameworkElement Make(string? url, string name, double size, bool white = false)
        {
            if (!string.IsNullOrWhiteSpace(url))
            {
                try
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.UriSource = new Uri(Api.Media(url!));
                    // IgnoreImageCache makes each call fetch again, so a changed image at the same
                    // address shows up.
                    bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                    bmp.EndInit();
                    // Freezing makes the bitmap read-only, so it can be shared across threads. A bitmap
                    // still downloading from an http(s) address can't be frozen, so it is left as is.
                    if (!bmp.IsDownloading) bmp.Freeze();
                    var img = new Image { Source = bmp, Width = size, Height = size, Stretch = Stretch.UniformToFill };
                    // Centre and both radii are half the size, giving an inscribed circle; size 40
                    // gives centre (20,20) and radius 20.
                    img.Clip = new EllipseGeometry(new Point(size / 2, size / 2), size / 2, size / 2);
                    return img;
                }
                catch { }
            }
            // First character of the trimmed name, with its case kept; a blank name gives "?".
            var letter = string.IsNullOrWhiteSpace(name) ? "?" : name.Trim().Substring(0, 1);
            var bd = new Border { Width = size, Height = size, CornerRadius = new CornerRadius(size / 2) };
            // white=true gives a translucent fill with a 1.5 outline; otherwise a solid fill with
            // no border.
            bd.Background = white
                ? new SolidColorBrush(Color.FromArgb(0x55, 255, 255, 255))
                : new SolidColorBrush(Color.FromRgb(0xff, 0x7a, 0x1a));
            bd.BorderBrush = white
                ? new SolidColorBrush(Color.FromArgb(0x99, 255, 255, 255))
                : null;
            bd.BorderThickness = white ? new Thickness(1.5) : new Thickness(0);
            // Font scales with the circle: size 40 gives 16.8.
            bd.Child = new TextBlock { Text = letter, Foreground = Brushes.White, FontWeight = FontWeights.Bold, FontSize = size * 0.42, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            return bd;
        }

        /// <summary>
        /// Unlike Make, this returns null instead of a fallback, so the caller picks its own
        /// placeholder.
        /// </summary>
        public static Image? Logo(string? url, double size, double radius = 10)
        {
            if (string.IsNullOrWhiteSpace(url)) return null;
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(Api.Media(url!));
                bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                bmp.EndInit();
                if (!bmp.IsDownloading) bmp.Freeze();
                var img = new Image { Source = bmp, Width = size, Height = size, Stretch = Stretch.UniformToFill };
                img.Clip = new RectangleGeometry(new Rect(0, 0, size, size), radius, radius);
                return img;
            }
            catch { return null; }
        }
    }

    // 战队徽章
    public class TeamBadgeConverter : IValueConverter
    {
        public static readonly TeamBadgeConverter Instance = new();
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double size = 44, radius = 8;
            // The parameter has the form "SIZExRADIUS"; "60x12" gives size 60 and radius 12. Any
            // malformed value keeps 44 and 8.
            if (parameter is string p && p.Contains("x"))
            {
                var arr = p.Split('x');
                if (arr.Length == 2 && double.TryParse(arr[0], out var s) && double.TryParse(arr[1], out var r))
                { size = s; radius = r; }
            }
            // An object without a usable logo gets its tag on a filled square; a non-object gets
            // an empty border of the same size, keeping the layout steady.
            if (value is JsonObject jo)
            {
                var logo = AvatarUtil.Logo(J.Str(jo, "logo"), size, radius);
                if (logo != null) return logo;
                var tag = J.Str(jo, "tag");
                // Tag font is 0.32 of the size, so the default 44 gives 14.08.
                return new Border { Width = size, Height = size, CornerRadius = new CornerRadius(radius), Background = new SolidColorBrush(Color.FromRgb(0xff, 0x7a, 0x1a)), Child = new TextBlock { Text = string.IsNullOrEmpty(tag) ? "?" : tag, Foreground = Brushes.White, FontWeight = FontWeights.Bold, FontSize = size * 0.32, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
            }
            return new Border { Width = size, Height = size, CornerRadius = new CornerRadius(radius) };
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    public class AuthorAvatarConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double size = 22;
            // A numeric parameter sets the diameter; anything else keeps 22.
            if (parameter is string p && double.TryParse(p, out var s)) size = s;
            if (value is JsonObject jo)
                return AvatarUtil.Make(J.Str(jo, "authorAvatar"), J.Str(jo, "authorName"), size);
            // A non-object value still gets a "?" circle so list rows keep their shape.
            return AvatarUtil.Make("", "?", size);
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    // Toast 工具
    public static class Toast
    {
        public static void Show(DependencyObject host, string msg, bool error = false)
        {
            // Falls back to a modal MessageBox when there is no host or the message is empty, so
            // an empty message still opens an empty box.
            if (host == null || string.IsNullOrEmpty(msg)) { System.Windows.MessageBox.Show(msg); return; }
            // 从 Window/UserControl 找 Grid 当 overlay 容器
            Grid? root = host switch
            {
                Window w    => w.Content as Grid,
                UserControl u => u.Content as Grid,
                _               => null
            };
            // The overlay only works when the window's or user control's content is a Grid.
            if (root == null) { System.Windows.MessageBox.Show(msg); return; }

            var border = new Border
            {
                Background = error
                    ? new SolidColorBrush(Color.FromRgb(0xf2, 0x5d, 0x79))
                    : new SolidColorBrush(Color.FromRgb(0x32, 0x38, 0x3e)),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(20, 10, 20, 10),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 48),
                Opacity = 0,
                Child = new TextBlock { Text = msg, Foreground = Brushes.White, FontSize = 13, TextWrapping = TextWrapping.Wrap, MaxWidth = 460, TextTrimming = TextTrimming.None }
            };
            // No row or column is set, so the toast sits in the grid's first cell; the high
            // z-index puts it above siblings there.
            Panel.SetZIndex(border, 9999);
            root.Children.Add(border);
            // Fades in over 200 ms while the 1800 ms timer runs alongside, so the toast is fully
            // visible from 200 ms to 1800 ms and gone about 2100 ms after the call.
            var anim = new System.Windows.Media.Animation.DoubleAnimation(1, TimeSpan.FromMilliseconds(200));
            border.BeginAnimation(UIElement.OpacityProperty, anim);
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1800) };
            timer.Tick += (_, _) =>
            {
                // Stopping at once makes the tick fire only once.
                timer.Stop();
                var exit = new System.Windows.Media.Animation.DoubleAnimation(0, TimeSpan.FromMilliseconds(300));
                // Removal waits for the fade-out to finish so the border does not vanish abruptly;
                // toasts shown close together overlap at the same spot.
                exit.Completed += (_, _) => root.Children.Remove(border);
                border.BeginAnimation(UIElement.OpacityProperty, exit);
            };
            timer.Start();
        }

        /// <summary>
        /// Only an ApiException's message is shown; any other exception is replaced by a fixed
        /// network-error message.
        /// </summary>
        public static void Error(DependencyObject host, Exception ex)
            => Show(host, ex is ApiException ae ? ae.Message : "网络异常，请稍后重试", error: true);
    }
}
