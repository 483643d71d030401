/*
 * Edits a team's name, tag, intro and logo in a dialog prefilled from a team JSON object. Picking
 * a logo uploads the image at once but only replaces the URL held in _logo; the team changes only
 * when OK sends a PUT with all four fields, which then closes the dialog with a true result.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DeltaSquad.Controls;
using DeltaSquad.Net;
using Microsoft.Win32;

namespace DeltaSquad.Views.Team;

public partial class TeamEditWindow : Window
{
    private readonly long _id;
    /// <summary>
    /// Logo URL to be saved; starts as the team's current logo and is replaced only after an upload
    /// returns a URL.
    /// </summary>
    private string _logo = "";
    public TeamEditWindow(System.Text.Json.Nodes.JsonObject team)
    {
        InitializeComponent();
        _id = J.Num(team, "id");
        TName.Text = J.Str(team, "name");
        TTag.Text = J.Str(team, "tag");
        TIntro.Text = J.Str(team, "intro");
        _logo = J.Str(team, "logo");
        LogoBox.Child = AvatarUtil.Logo(_logo, 72, 10);
    }

    private async void PickLogo_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Title = "选择战队 Logo", Filter = "图片文件|*.jpg;*.jpeg;*.png;*.webp;*.gif" };
        if (dlg.ShowDialog() != true) return;
        // Disabled so a second pick cannot start during the upload; finally re-enables it on every
        // exit, including the early return.
        BtnLogo.IsEnabled = false;
        try
        {
            var res = await Api.UploadAsync("/api/upload/image", "file", dlg.FileName);
            // A response without "url" keeps the old logo and shows no toast.
            var url = res?["url"]?.GetValue<string>() ?? "";
            if (string.IsNullOrEmpty(url)) return;
            _logo = url;
            LogoBox.Child = AvatarUtil.Logo(_logo, 72, 10);
            Toast.Show(this, "Logo 已上传，保存后生效");
        }
        catch (Exception ex) { Toast.Error(this, ex); }
        finally { BtnLogo.IsEnabled = true; }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private async void Ok_Click(object sender, RoutedEventArgs e)
    {
        BtnOk.IsEnabled = false;
        try
        {
            // Name and tag are trimmed, but intro is sent as typed.
            await Api.PutJsonAsync($"/api/team/{_id}", new System.Text.Json.Nodes.JsonObject { ["name"] = TName.Text.Trim(), ["tag"] = TTag.Text.Trim(), ["intro"] = TIntro.Text, ["logo"] = _logo });
            DialogResult = true;
        }
        catch (Exception ex) { Toast.Error(this, ex); }
        finally { BtnOk.IsEnabled = true; }
    }
}
