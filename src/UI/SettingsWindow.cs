/*
 * Builds a preferences dialog entirely in code and saves its three values through SettingsService.
 * The current settings are loaded once in the constructor and only set the starting state of two
 * check boxes and a concurrency combo box. Pressing Save reads the controls, writes all three
 * values in one SettingsService.Update call and closes; Cancel or Escape closes without writing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using PelleRia.Services;

namespace PelleRia.UI;

/// <summary>Preferences. Saved when you press Save, next lookup uses them.</summary>
public sealed class SettingsWindow : Window
{
    /// <summary>
    /// The only concurrency values the picker offers.
    /// </summary>
    static readonly int[] Speeds = [1, 2, 3, 4, 6, 8, 10];

    public SettingsWindow()
    {
        Title = "Settings – Seldelio DomainScope";
        Width = 520;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        // Brushes are looked up by key through SectionCard.Res, so the dialog uses the same named
        // resources as the cards.
        Background = SectionCard.Res("Bg");
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 14;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Read once; changes made elsewhere while the window is open don't show here.
        var settings = SettingsService.Load();

        var page = new StackPanel { Margin = new Thickness(28, 24, 28, 22) };

        page.Children.Add(new TextBlock
        {
            Text = "Settings",
            FontSize = 24,
            FontWeight = FontWeights.Bold,
            Foreground = SectionCard.Res("TextBrush"),
        });
        page.Children.Add(new TextBlock
        {
            Text = "Saved on this computer only.",
            Foreground = SectionCard.Res("MutedBrush"),
            Margin = new Thickness(0, 2, 0, 16),
        });

        var focus = new CheckBox
        {
            Content = "After each lookup, collapse cards that have no warnings or problems",
            IsChecked = settings.AutoFocusIssues,
            Margin = new Thickness(0, 0, 0, 12),
            Foreground = SectionCard.Res("TextBrush"),
        };
        var clip = new CheckBox
        {
            Content = "Offer a Paste button when a domain is on my clipboard",
            IsChecked = settings.SuggestClipboard,
            Margin = new Thickness(0, 0, 0, 16),
            Foreground = SectionCard.Res("TextBrush"),
        };

        page.Children.Add(focus);
        page.Children.Add(clip);

        var speedRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
        speedRow.Children.Add(new TextBlock
        {
            Text = "Bulk lookup: domains checked at the same time",
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = SectionCard.Res("TextBrush"),
            Margin = new Thickness(0, 0, 12, 0),
        });
        var speed = new ComboBox { ItemsSource = Speeds, Width = 70 };
        // A stored value outside Speeds, e.g. 5, selects 4 instead, and pressing Save would then
        // write 4.
        speed.SelectedItem = Speeds.Contains(settings.BulkConcurrency) ? settings.BulkConcurrency : 4;
        speedRow.Children.Add(speed);
        page.Children.Add(speedRow);
        page.Children.Add(new TextBlock
        {
            Text = "Higher is faster, but some networks and services may slow you down if you go too high.",
            Foreground = SectionCard.Res("MutedBrush"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
        });

        var footer = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 22, 0, 0),
        };
        // IsCancel makes Escape press this button, which closes the window without saving.
        var cancel = new Button
        {
            Content = "Cancel",
            Style = (Style)Application.Current.FindResource("GhostButton"),
            Padding = new Thickness(20, 8, 20, 8),
            IsCancel = true,
            Margin = new Thickness(0, 0, 8, 0),
        };
        // IsDefault makes Enter press Save from anywhere in the dialog.
        var save = new Button
        {
            Content = "Save",
            Style = (Style)Application.Current.FindResource("AccentButton"),
            Padding = new Thickness(24, 8, 24, 8),
            IsDefault = true,
        };
        save.Click += (_, _) =>
        {
            // IsChecked is a nullable bool; comparing it with true turns an indeterminate state
            // into false.
            var auto = focus.IsChecked == true;
            var paste = clip.IsChecked == true;
            // The items are boxed ints from Speeds; with nothing selected the value falls back to
            // 4.
            var conc = speed.SelectedItem is int si ? si : 4;
            // The update lambda uses these plain values rather than the controls themselves.
            SettingsService.Update(s =>
            {
                s.AutoFocusIssues = auto;
                s.SuggestClipboard = paste;
                s.BulkConcurrency = conc;
            });
            Close();
        };
        cancel.Click += (_, _) => Close();
        footer.Children.Add(cancel);
        footer.Children.Add(save);
        page.Children.Add(footer);

        Content = page;
    }
}
