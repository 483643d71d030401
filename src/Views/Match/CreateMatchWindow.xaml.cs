/*
 * Collects a new match's title, time, description, player cap, format and type, and posts them to
 * /api/match, closing the dialog with a true result on success. The constructor sets the hint
 * texts and enables the official or casual radio buttons from the session's permissions. Ok_Click
 * checks the input, builds the JSON body and disables OK while the request runs.
 */
using System.Windows;
using DeltaSquad.Controls;
using DeltaSquad.Net;

namespace DeltaSquad.Views.Match;

public partial class CreateMatchWindow : Window
{
    public CreateMatchWindow()
    {
        InitializeComponent();
        Placeholder.Attach(TTitle, "2~80 个字符，如：周六晚8点攻防训练赛");
        Placeholder.Attach(TTime, "YYYY-MM-DD HH:mm");
        Placeholder.Attach(TContent, "模式 / 地图 / 装备要求 / 语音频道等（选填）");

        if (!Session.CanCreateOfficialMatch) RbOfficial.IsEnabled = false;
        // If casual matches are not allowed, official is checked even when it was disabled just
        // above.
        if (!Session.CanCreateCasualMatch)
        {
            RbCasual.IsEnabled = false;
            RbCasual.IsChecked = false;
            RbOfficial.IsChecked = true;
        }
        else
        {
            RbCasual.IsChecked = true;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private async void Ok_Click(object sender, RoutedEventArgs e)
    {
        string title = Placeholder.Value(TTitle);
        if (title.Length < 2) { Toast.Show(this, "标题至少 2 个字符", true); return; }
        // Text that is not a number, or a negative one, becomes 0. For example, "abc" or "-3"
        // sends 0, which the detail window shows as a bare count with no cap.
        if (!int.TryParse(TMax.Text, out int max) || max < 0) max = 0;
        string format = (CFormat.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "BO1";
        // Keeps the first three characters of the selected item's text, so the "BO1" fallback is
        // sent unchanged.
        string fmt = format.Substring(0, 3);
        string type = RbOfficial.IsChecked == true ? "official" : "casual";

        BtnOk.IsEnabled = false;
        try
        {
            string time = Placeholder.Value(TTime);
            await Api.PostJsonAsync("/api/match", new System.Text.Json.Nodes.JsonObject {
                ["title"] = title, ["content"] = Placeholder.Value(TContent),
                ["matchTime"] = string.IsNullOrEmpty(time) ? null : time,
                ["maxPlayers"] = max, ["format"] = fmt, ["matchType"] = type,
            });
            // Setting DialogResult closes the modal window and reports success to the caller.
            DialogResult = true;
        }
        catch (Exception ex) { Toast.Error(this, ex); }
        finally { if (BtnOk != null) BtnOk.IsEnabled = true; }
    }
}
