/*
 * Builds an About dialog entirely in code as one vertical stack: a header with badge, name and
 * version, a description, a credit line, the support card, an affiliate note, a shortcut list,
 * three maintenance buttons and a licence row with Close. Colours come from SectionCard.Res, and
 * every button uses the application resource "GhostButton", which must exist or FindResource
 * throws during construction. The maintenance buttons act on AppInfo.DataDir: one creates and
 * opens it, one deletes it after confirmation. The host passes in the lookup count, which is used
 * only for display.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace PelleRia.UI;

/// <summary>About window. The lookup count is passed in by the host.</summary>
public sealed class AboutWindow : Window
{
    /// <summary>
    /// A lookup count of zero or less, including the default, leaves the count out of the credit
    /// line.
    /// </summary>
    public AboutWindow(int lookups = 0)
    {
        Title = "About Seldelio DomainScope";
        // The width is fixed while the height follows the content, so longer text makes the window
        // taller rather than wider.
        Width = 560; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false; Background = SectionCard.Res("Bg"); FontFamily = new FontFamily("Segoe UI"); FontSize = 14;
        // Centring on the owner relies on the caller setting Owner before the window is shown.
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var panel = new StackPanel { Margin = new Thickness(28, 24, 28, 22) };

        var header = new StackPanel { Orientation = Orientation.Horizontal };
        var badge = new Border
        {
            Width = 48, Height = 48, CornerRadius = new CornerRadius(12), Background = SectionCard.Res("Accent"),
            Child = new TextBlock { Text = "DS", Foreground = Brushes.White, FontSize = 19, FontWeight = FontWeights.Bold,
                                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        };
        var titles = new StackPanel { Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        titles.Children.Add(new TextBlock { Text = "Seldelio DomainScope", FontSize = 24, FontWeight = FontWeights.Bold, Foreground = SectionCard.Res("TextBrush") });
        titles.Children.Add(new TextBlock { Text = "Version " + AppInfo.Version, Foreground = SectionCard.Res("MutedBrush") });
        header.Children.Add(badge);
        header.Children.Add(titles);
        panel.Children.Add(header);

        panel.Children.Add(new TextBlock
        {
            Text = "Find out everything about any domain name: registration, DNS, hosting, SSL, email security, website technology and more, in one clear report. No account, no tracking, no telemetry.",
            Foreground = SectionCard.Res("TextBrush"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 16, 0, 10)
        });
        var by = new TextBlock { Foreground = SectionCard.Res("MutedBrush"), Margin = new Thickness(0, 0, 0, 16) };
        by.Inlines.Add(new Run("Created by Alex Sample  ·  "));
        by.Inlines.Add(SupportCard.Link("www.domainscope.example", "https://www.domainscope.example/"));
        // The N0 format adds group separators with no decimals, so 12345 shows as "12,345" under
        // an English culture.
        if (lookups > 0) by.Inlines.Add(new Run($"  ·  {lookups:N0} lookups run on this computer"));
        panel.Children.Add(by);
        panel.Children.Add(SupportCard.Build());
        var affiliate = new TextBlock { Foreground = SectionCard.Res("MutedBrush"), TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 0, 0, 14) };
        affiliate.Inlines.Add(new Run("Planning a website? "));
        affiliate.Inlines.Add(SupportCard.Link("Get web hosting with Bluehost", "https://www.domainscope.example/bluehost/"));
        affiliate.Inlines.Add(new Run(" (affiliate link: I may earn a commission at no extra cost to you)."));
        panel.Children.Add(affiliate);

        panel.Children.Add(new TextBlock { Text = "Shortcuts", FontWeight = FontWeights.SemiBold, Foreground = SectionCard.Res("TextBrush"), Margin = new Thickness(0, 0, 0, 4) });
        panel.Children.Add(new TextBlock
        {
            Text = "Ctrl+L search box   ·   F5 refresh   ·   Esc cancel   ·   Ctrl+B bulk lookup   ·   Ctrl+N name finder   ·   Ctrl+D DNS tool   ·   Ctrl+F find   ·   Ctrl+M compare   ·   Ctrl+, settings\n" +
                   "Ctrl+R redirect checker   ·   Ctrl+E email record builder\n" +
                   "Ctrl+S save   ·   Ctrl+Shift+C copy report   ·   Ctrl+P open in browser\n" +
                   "Ctrl +/-/0 or Ctrl + mouse wheel to zoom   ·   F1 this window",
            Foreground = SectionCard.Res("MutedBrush"), FontSize = 12, TextWrapping = TextWrapping.Wrap, LineHeight = 18
        });

        var maintenance = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 0) };
        var open = new Button
        {
            Content = "Open data folder", Style = (Style)Application.Current.FindResource("GhostButton"),
            Padding = new Thickness(12, 5, 12, 5), FontSize = 12, Margin = new Thickness(0, 0, 8, 0),
            ToolTip = "Recent domains, notes, snapshots and settings are stored here, on this computer only"
        };
        // CreateDirectory does nothing if the folder exists and recreates it after a clear, so the
        // open call always has a real folder to open. Any failure appears in a message box owned
        // by this dialog.
        open.Click += (_, _) => { try { System.IO.Directory.CreateDirectory(AppInfo.DataDir); AppInfo.OpenUrl(AppInfo.DataDir); } catch (Exception ex) { MessageBox.Show(this, ex.Message, AppInfo.Name); } };
        var clear = new Button
        {
            Content = "Clear saved data", Style = (Style)Application.Current.FindResource("GhostButton"),
            Padding = new Thickness(12, 5, 12, 5), FontSize = 12,
            ToolTip = "Deletes recent and pinned domains, notes, snapshots and settings"
        };
        // Deletes the whole data folder with its files and subfolders, but only after the user
        // confirms.
        clear.Click += (_, _) =>
        {
            // Closing the prompt or answering No returns without touching the folder.
            if (MessageBox.Show(this, "Delete your recent and pinned domains, notes, change snapshots and settings?\n\nReports you saved yourself are not affected. Restart the app to finish.", AppInfo.Name, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            try
            {
                // The Exists check avoids a DirectoryNotFoundException when nothing has been saved
                // yet. A partial failure still reaches the catch below, and some files may already
                // be gone by then.
                if (System.IO.Directory.Exists(AppInfo.DataDir)) System.IO.Directory.Delete(AppInfo.DataDir, recursive: true);
                MessageBox.Show(this, "Saved data cleared.", AppInfo.Name);
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, AppInfo.Name); }
        };
        var share = new Button
        {
            Content = "Tell a friend", Style = (Style)Application.Current.FindResource("GhostButton"),
            Padding = new Thickness(12, 5, 12, 5), FontSize = 12, Margin = new Thickness(0, 0, 8, 0),
            ToolTip = "Copies a short message with a link to the app's website"
        };
        // Async handler: clipboard failures, for example while another process holds the
        // clipboard, are shown in a message box. The label reverts after 1500 ms, and each rapid
        // click schedules its own reset.
        share.Click += async (_, _) =>
        {
            try { System.Windows.Clipboard.SetText("I use Seldelio DomainScope, a free Windows tool that shows everything about any domain name: https://www.domainscope.example/");
                  share.Content = "Copied ✓"; await System.Threading.Tasks.Task.Delay(1500); share.Content = "Tell a friend"; }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, AppInfo.Name); }
        };
        // The buttons appear left to right in the order they are added. The first two carry an
        // 8-pixel right margin and the last has none.
        maintenance.Children.Add(share);
        maintenance.Children.Add(open);
        maintenance.Children.Add(clear);
        panel.Children.Add(maintenance);

        var bottom = new Grid { Margin = new Thickness(0, 18, 0, 0) };
        // The star column takes the leftover width, which pushes the Auto column holding Close
        // against the right edge.
        bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var licence = new TextBlock { Text = "MIT licence  ·  Copyright © 2026 Alex Sample", Foreground = SectionCard.Res("MutedBrush"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        // With both IsCancel and IsDefault set, Esc and Enter both trigger this button.
        var close = new Button { Content = "Close", Style = (Style)Application.Current.FindResource("GhostButton"), Padding = new Thickness(22, 8, 22, 8), IsCancel = true, IsDefault = true };
        close.Click += (_, _) => Close();
        // Close goes in the Auto column, while the licence text stays in the default column 0.
        Grid.SetColumn(close, 1);
        bottom.Children.Add(licence);
        bottom.Children.Add(close);
        panel.Children.Add(bottom);

        Content = panel;
    }
}
