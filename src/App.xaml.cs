/*
 * Starts the app by loading and applying the theme skin and restoring the saved session, then
 * opens the main window if that session is logged in, or the login window otherwise. ForceLogin
 * can be called from any thread to return to the login window.
 */
using System.Windows;
using DeltaSquad.Net;
using DeltaSquad.Theme;
using DeltaSquad.Views;

namespace DeltaSquad;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // 启动即加载并应用主题皮肤
        ThemeManager.Load();
        ThemeManager.Apply();
        Session.Load();
        if (Session.IsLoggedIn) new MainWindow().Show();
        else new LoginWindow().Show();
    }

    /// <summary>会话过期 / 被踢下线：回到登录窗</summary>
    public static void ForceLogin()
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            var login = new LoginWindow();
            login.Show();
            // ToList takes a snapshot because closing windows changes the Windows collection while
            // it is being walked; the new login window is left out so it stays open.
            foreach (var w in Application.Current.Windows.Cast<Window>().Where(w => w != login).ToList())
                w.Close();
        });
    }
}
