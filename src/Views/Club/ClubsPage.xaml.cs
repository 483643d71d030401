/*
 * Team tab: shows the current user's team, or a panel for users with no team. RefreshAsync fetches
 * the team, keeps its id for the detail dialog and switches which panel is visible. The detail and
 * create dialogs are modal, and the tab refreshes after they close. The hall button switches the
 * main window to index 1.
 */
using System.Windows;
using System.Windows.Controls;
using DeltaSquad.Controls;
using DeltaSquad.Net;
using DeltaSquad.Views.Team;

namespace DeltaSquad.Views.Club;

/// <summary>战队页：我的战队，或创建 / 去大厅</summary>
public partial class ClubsPage : UserControl, IRefreshable
{
    private long _teamId;

    public ClubsPage()
    {
        InitializeComponent();
    }

    public async Task RefreshAsync()
    {
        try
        {
            var team = J.Obj(await Api.GetAsync("/api/team/my"), "team");
            _teamId = J.Num(team, "id");
            TeamPanel.DataContext = team;
            // A team object with no properties counts as no team, and the no-team panel is shown
            // instead.
            TeamPanel.Visibility = team.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            NoTeamPanel.Visibility = team.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
        }
        catch (Exception ex) { Toast.Error(this, ex); }
    }

    private void TeamDetail_Click(object sender, RoutedEventArgs e)
    {
        new TeamDetailWindow(_teamId) { Owner = Window.GetWindow(this) }.ShowDialog();
        // ShowDialog blocks until the dialog closes, so this refresh picks up anything changed
        // inside it. It runs whatever the dialog returned.
        _ = RefreshAsync();
    }

    private void CreateTeam_Click(object sender, RoutedEventArgs e)
    {
        // Refreshes only when the create dialog reports success (true). Cancel or close leaves the
        // tab as it is.
        if (new CreateTeamWindow { Owner = Window.GetWindow(this) }.ShowDialog() == true) _ = RefreshAsync();
    }

    private void GoHall_Click(object sender, RoutedEventArgs e) => (Window.GetWindow(this) as MainWindow)?.SwitchTo(1);
}
