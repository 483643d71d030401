/*
 * Modal picker. Clicking an item stores its bound string in Result, and setting DialogResult to
 * true closes the dialog. If the window is closed any other way, Result stays "".
 */
using System.Windows;

namespace DeltaSquad.Views.Forum;

// 表情选择：点一个表情即返回
public partial class EmojiWindow : Window
{
    public string Result { get; private set; } = "";

    public EmojiWindow(string[] emojis)
    {
        InitializeComponent();
        EmojiList.ItemsSource = emojis;
    }

    void Emoji_Click(object s, RoutedEventArgs e)
    {
        Result = (string)((FrameworkElement)s).DataContext;
        DialogResult = true;
    }
}
