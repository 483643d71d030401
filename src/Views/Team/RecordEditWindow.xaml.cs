/*
 * Records one match result for the team id passed to the constructor. It posts the date, map,
 * outcome, kill count and note to that team's records endpoint, and closes with a true result only
 * after the request succeeds.
 */
using System;
using System.Text.Json.Nodes;
using System.Windows;
using DeltaSquad.Controls;
using DeltaSquad.Net;

namespace DeltaSquad.Views.Team;

public partial class RecordEditWindow : Window
{
    private readonly long _teamId;

    public RecordEditWindow(long teamId)
    {
        InitializeComponent();
        _teamId = teamId;
        // The date box is prefilled with today's local date, and whatever text it holds is sent
        // after trimming.
        TDate.Text = DateTime.Now.ToString("yyyy-MM-dd");
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private async void Ok_Click(object sender, RoutedEventArgs e)
    {
        // The win option takes priority, then lose; if neither is checked, the outcome is draw.
        var result = RWin.IsChecked == true ? "win" : (RLose.IsChecked == true ? "lose" : "draw");
        // Kills that are empty or non-numeric become 0, and the next line also clamps negatives,
        // so "abc" and "-3" both send 0.
        if (!int.TryParse(TKills.Text, out var kills)) kills = 0;
        if (kills < 0) kills = 0;

        BtnOk.IsEnabled = false;
        try
        {
            await Api.PostJsonAsync($"/api/team/{_teamId}/records", new JsonObject
            {
                ["matchDate"] = TDate.Text.Trim(),
                ["mapName"] = TMap.Text.Trim(),
                ["result"] = result,
                ["kills"] = kills,
                ["note"] = TNote.Text
            });
            DialogResult = true;
        }
        catch (Exception ex) { Toast.Error(this, ex); }
        finally { BtnOk.IsEnabled = true; }
    }
}
