/*
 * Collects a new team's name, tag, intro and an optional logo, then posts them to create the team.
 * The logo goes through a file picker, a crop window and an upload; the returned url is kept in
 * _logo and previewed, and Ok_Click reads it later. The window closes with a true result only
 * after the create request succeeds. On any failure it shows a toast and stays open.
 */
using System;
using System.Text.Json.Nodes;
using System.Windows;
using DeltaSquad.Controls;
using DeltaSquad.Net;

namespace DeltaSquad.Views.Team;

public partial class CreateTeamWindow : Window
{
    /// <summary>
    /// Holds the uploaded logo url and stays empty until an upload returns one.
    /// </summary>
    private string _logo = "";

    public CreateTeamWindow()
    {
        InitializeComponent();
        Placeholder.Attach(TName, "2~16 个字符");
        Placeholder.Attach(TTag, "2~4 个字，展示在徽章上");
        Placeholder.Attach(TIntro, "招募要求、活跃时间等");
    }

    private async void PickLogo_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "选择战队 Logo",
            Filter = "图片文件|*.jpg;*.jpeg;*.png;*.webp;*.gif"
        };
        if (dlg.ShowDialog() != true) return;
        var crop = new Media.ImageCropWindow(dlg.FileName) { Owner = this };
        if (crop.ShowDialog() != true) return;
        // Disabling the button stops a second pick from starting while this upload is awaited;
        // finally re-enables it even when the upload throws.
        BtnLogo.IsEnabled = false;
        try
        {
            var r = await Api.UploadAsync("/api/upload/image", "file", crop.ResultPath);
            // A response without a string "url" keeps the logo uploaded before, and no success
            // toast appears.
            var url = r?["url"]?.GetValue<string>() ?? "";
            if (string.IsNullOrEmpty(url)) return;
            _logo = url;
            LogoBox.Child = AvatarUtil.Logo(_logo, 72, 10);
            Toast.Show(this, "Logo 已上传", false);
        }
        catch (Exception ex) { Toast.Error(this, ex); }
        finally { BtnLogo.IsEnabled = true; }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private async void Ok_Click(object sender, RoutedEventArgs e)
    {
        var name = Placeholder.Value(TName);
        var tag = Placeholder.Value(TTag);
        var intro = Placeholder.Value(TIntro);

        // Only a minimum length is checked here, so a one-character name such as "A" is rejected
        // before any request is sent.
        if (name.Length < 2) { Toast.Show(this, "请输入至少 2 个字的战队名称", true); return; }
        if (tag.Length < 2) { Toast.Show(this, "请输入 2~4 个字的战队简称", true); return; }

        // This guards against a second submit while the post is awaited.
        BtnOk.IsEnabled = false;
        try
        {
            var body = new JsonObject { ["name"] = name, ["tag"] = tag, ["intro"] = intro };
            // The logo field is left out entirely when no upload has succeeded.
            if (!string.IsNullOrEmpty(_logo)) body["logo"] = _logo;
            await Api.PostJsonAsync("/api/team", body);
            // Setting DialogResult closes the dialog, and the caller's ShowDialog returns true.
            DialogResult = true;
        }
        catch (Exception ex) { Toast.Error(this, ex); }
        finally { BtnOk.IsEnabled = true; }
    }
}
