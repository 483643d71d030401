/*
 * Modal text-entry dialog. The constructor sets the title, can shrink the box to a single line,
 * and attaches a placeholder hint when one is given. Ok and Cancel set DialogResult, which closes
 * the window, and the caller then reads Result.
 */
using System.Windows;
using System.Windows.Controls;

namespace DeltaSquad.Controls;

// 多行文本输入 + 确定/取消
public partial class InputDialog : Window
{
    public string Result => Placeholder.Value(Input);

    public InputDialog(string title, string placeholder = "", bool multiline = true)
    {
        InitializeComponent();
        TitleText.Text = title;
        if (!multiline)
        {
            Input!.MinHeight = 0;
            Input!.AcceptsReturn = false;
        }
        if (!string.IsNullOrEmpty(placeholder)) Placeholder.Attach(Input!, placeholder);
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
