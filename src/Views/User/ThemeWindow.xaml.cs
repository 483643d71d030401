/*
 * Shows one clickable colour swatch for each theme in ThemeManager.Themes and highlights the
 * active one. Clicking a swatch saves and applies that theme, then rebuilds every swatch so the
 * highlight moves to it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DeltaSquad.Theme;

namespace DeltaSquad.Views.User;

public partial class ThemeWindow : Window
{
    public ThemeWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => Render();
    }

    private void Render()
    {
        // Clearing first keeps each rebuild from adding a second set of cards.
        Swatches.Children.Clear();
        for (int i = 0; i < ThemeManager.Themes.Length; i++)
        {
            var p = ThemeManager.Themes[i];
            // A copy is needed because the click handler runs after the loop ends; capturing i
            // directly would see its final value, Themes.Length.
            int index = i;
            // The current theme gets a dark 3-pixel border and a bold label in its own colour.
            bool cur = i == ThemeManager.Index;
            var sw = new Border
            {
                Width = 56,
                Height = 56,
                CornerRadius = new CornerRadius(14),
                Background = new SolidColorBrush(p.Primary),
                BorderBrush = cur ? new SolidColorBrush(Color.FromRgb(0x1F, 0x23, 0x29)) : new SolidColorBrush(Colors.Transparent),
                BorderThickness = new Thickness(cur ? 3 : 0),
                Cursor = Cursors.Hand,
                ToolTip = p.Name
            };
            var card = new StackPanel { Margin = new Thickness(0, 0, 18, 18) };
            card.Children.Add(sw);
            card.Children.Add(new TextBlock
            {
                Text = p.Name,
                FontSize = 12,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 6, 0, 0),
                FontWeight = cur ? FontWeights.Bold : FontWeights.Normal,
                Foreground = cur ? new SolidColorBrush(p.Primary) : new SolidColorBrush(Color.FromRgb(0x64, 0x6A, 0x73))
            });
            sw.MouseLeftButtonUp += (_, _) =>
            {
                // The theme is stored before it is applied, and Render runs afterwards because the
                // cards are not bound to ThemeManager.Index.
                ThemeManager.Save(index);
                ThemeManager.Apply(index);
                Render();
            };
            Swatches.Children.Add(card);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
