/*
 * Takes a domain from the text box, a drop, the clipboard, a menu or the startup argument, checks
 * that it parses, and runs fifteen independent checks at once, filling in one card per check as
 * each finishes. Every check writes facts into one shared Findings object. Once all checks end,
 * those facts feed the Overview, health score, review list, change comparison, hero card, tool
 * links and promo blocks. The finished sections are kept in _report, which every export (text,
 * Markdown, HTML, JSON, CSV, summary) reads, while _cards drives find, focus and collapse. Each
 * lookup owns a fresh CancellationTokenSource, so starting a new lookup or pressing Escape
 * abandons the old one, whose late results are then dropped.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PelleRia.Models;
using PelleRia.Services;
using PelleRia.UI;

namespace PelleRia;

/// <summary>
/// Main window. Runs every lookup service in parallel and renders each result
/// as its own card as it arrives, so nothing blocks on a single slow check.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Token source for the lookup in flight. RunLookupAsync cancels the previous one before
    /// replacing it, so every task of a superseded lookup sees its own token cancelled and stops
    /// rendering.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Sections of the last completed lookup in export order: overview, review, changes, then the
    /// check results. It stays empty while a lookup runs and after a cancel, which is what keeps
    /// Copy, Save, Ctrl+P and Find disabled.
    /// </summary>
    private readonly List<Section> _report = [];
    /// <summary>
    /// Host of the current report, used for export headings, file names and loading notes; set only
    /// after a domain parses.
    /// </summary>
    private string _host = "";
    /// <summary>
    /// True while a lookup runs; F5, Escape, dropped text and LookupDomain all consult it.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Scale applied to the results panel, kept between 0.7 and 1.6 in 0.1 steps by SetZoom and
    /// saved on close.
    /// </summary>
    private double _zoom = 1.0;
    /// <summary>
    /// The notes box currently on screen, or null before the first lookup; SaveNotes writes its
    /// text out.
    /// </summary>
    private TextBox? _notesBox;
    /// <summary>
    /// Host the notes box was built for, kept apart from _host so text typed for one domain is
    /// saved under that domain even after _host moves on.
    /// </summary>
    private string _notesHost = "";
    /// <summary>
    /// Running lookup total, loaded from settings, increased and saved on every lookup, and passed
    /// to the About window and support card.
    /// </summary>
    private int _lookupCount;
    /// <summary>
    /// Every SectionCard on screen in display order (overview, review, changes, then one per
    /// check); Find, Focus on issues and Collapse/Expand all loop over it. Hero, tip, notes, tools
    /// and promo panels are not in it.
    /// </summary>
    private readonly List<SectionCard> _cards = [];

    /// <summary>
    /// Builds a menu entry whose click runs the action; the gesture text is only a label, as the
    /// shortcuts themselves are handled in Window_PreviewKeyDown.
    /// </summary>
    private static MenuItem Item(string header, string gesture, Action action, bool enabled = true)
    {
        var item = new MenuItem { Header = header, InputGestureText = gesture, IsEnabled = enabled };
        item.Click += (_, _) => action();
        return item;
    }

    public MainWindow()
    {
        InitializeComponent();
        VersionText.Text = $"{AppInfo.Name} v{AppInfo.Version}";
        // Ctrl + mouse wheel zooms the report.
        ResultsScroll.PreviewMouseWheel += (_, e) =>
        {
            // Ctrl plus wheel zooms by 0.1 per event in the direction of Delta, so one notch
            // forward (positive Delta) goes from 1.0 to 1.1.
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                SetZoom(_zoom + (e.Delta > 0 ? 0.1 : -0.1));
                e.Handled = true;
            }
            else
            {
                // Without Ctrl the wheel scrolls by the raw Delta, and the event is marked handled
                // so the viewer's own scrolling does not add a second move.
                ResultsScroll.ScrollToVerticalOffset(ResultsScroll.VerticalOffset - e.Delta);
                e.Handled = true;
            }
        };
        PreviewKeyDown += Window_PreviewKeyDown;

        // Restore where the window was last time (kept on screen).
        var saved = SettingsService.Load();
        // Saved bounds are used only if the size meets the window minimum and at least 60 units of
        // the window overlap the virtual screen on each side. For example, Left = 3000 on a
        // desktop from 0 to 1920 fails the first test (3000 < 1860 is false), so the default
        // placement is kept.
        if (saved.HasBounds && saved.Width >= MinWidth && saved.Height >= MinHeight &&
            saved.Left < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 60 &&
            saved.Left + saved.Width > SystemParameters.VirtualScreenLeft + 60 &&
            saved.Top < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 60 &&
            saved.Top + saved.Height > SystemParameters.VirtualScreenTop + 60)
        {
            // Manual placement is needed, or the startup location set in XAML would override Left
            // and Top.
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = saved.Left;
            Top = saved.Top;
            Width = saved.Width;
            Height = saved.Height;
            // The normal bounds are set before maximising, so restoring the window returns it to
            // the saved size.
            if (saved.Maximized)
            {
                WindowState = WindowState.Maximized;
            }
        }
        // Zoom is applied whether or not the bounds were usable; SetZoom clamps it, so any stored
        // value ends up in the 0.7 to 1.6 range.
        SetZoom(saved.Zoom);
        _lookupCount = saved.LookupCount;

        // On close, pending notes are written first, then the window geometry and zoom are saved
        // in one settings update.
        Closing += (_, _) =>
        {
            SaveNotes();
            // When the window is maximised or minimised, Left, Top, Width and Height describe that
            // state, so RestoreBounds supplies the normal-size rectangle instead.
            var bounds = WindowState == WindowState.Normal
                ? new Rect(Left, Top, Width, Height)
                : RestoreBounds;
            // The maximised flag is stored apart from the bounds so the next start can reopen at
            // the normal size and then maximise.
            var maximized = WindowState == WindowState.Maximized;
            SettingsService.Update(s =>
            {
                s.HasBounds = true;
                s.Left = bounds.Left;
                s.Top = bounds.Top;
                s.Width = bounds.Width;
                s.Height = bounds.Height;
                s.Maximized = maximized;
                s.Zoom = _zoom;
            });
        };
        // The start screen fills the results panel until the first lookup clears it.
        ShowEmptyState();
        DomainBox.Focus();
        // A domain given at startup is looked up only once the window has loaded, so the window is
        // shown and laid out before the lookup replaces the start screen.
        Loaded += async (_, _) =>
        {
            if (!string.IsNullOrWhiteSpace(App.StartupDomain))
            {
                DomainBox.Text = App.StartupDomain;
                await RunLookupAsync();
            }
        };
    }

    /// <summary>Handles the application-menu keyboard shortcuts.</summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // True only when Control is the sole modifier; Ctrl+Shift fails this test, which is why
        // the Ctrl+Shift+C branch checks the modifiers itself.
        var ctrl = Keyboard.Modifiers == ModifierKeys.Control;

        // Zoom in/out/reset.
        if (ctrl && (e.Key == Key.OemPlus || e.Key == Key.Add))
        {
            // Each branch marks the key handled and returns, so a single key press triggers at
            // most one action.
            SetZoom(_zoom + 0.1);
            e.Handled = true;
            return;
        }
        if (ctrl && (e.Key == Key.OemMinus || e.Key == Key.Subtract))
        {
            SetZoom(_zoom - 0.1);
            e.Handled = true;
            return;
        }
        if (ctrl && (e.Key == Key.D0 || e.Key == Key.NumPad0))
        {
            SetZoom(1.0);
            e.Handled = true;
            return;
        }
        if (e.Key == Key.F1)
        {
            ShowAbout();
            e.Handled = true;
            return;
        }
        if (ctrl && e.Key == Key.S)
        {
            // Ctrl+S follows the Save button's enabled state, so it does nothing while busy or
            // before a report exists, yet it is still consumed.
            if (SaveButton.IsEnabled)
            {
                Save_Click(this, new RoutedEventArgs());
            }
            e.Handled = true;
            return;
        }
        if (ctrl && e.Key == Key.R)
        {
            Redirect_Click(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }
        if (ctrl && e.Key == Key.E)
        {
            EmailBuilder_Click(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }
        if (ctrl && e.Key == Key.M)
        {
            Compare_Click(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }
        if (ctrl && e.Key == Key.OemComma)
        {
            Settings_Click(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }
        if (ctrl && e.Key == Key.D)
        {
            Dns_Click(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }
        if (ctrl && e.Key == Key.F)
        {
            ToggleFind(FindBar.Visibility != Visibility.Visible);
            e.Handled = true;
            return;
        }
        if (ctrl && e.Key == Key.N)
        {
            Finder_Click(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }
        if (ctrl && e.Key == Key.B)
        {
            Bulk_Click(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }
        if (ctrl && e.Key == Key.P)
        {
            // The HTML page is built from _report, so Ctrl+P does nothing until a lookup has
            // finished.
            if (_report.Count > 0)
            {
                OpenReportInBrowser();
            }
            e.Handled = true;
            return;
        }
        if (e.Key == Key.C && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
        {
            if (CopyButton.IsEnabled)
            {
                Copy_Click(this, new RoutedEventArgs());
            }
            e.Handled = true;
            return;
        }
        if (e.Key == Key.L && ctrl)
        {
            DomainBox.Focus();
            DomainBox.SelectAll();
            e.Handled = true;
            return;
        }
        // F5 runs (or re-runs) the current lookup.
        if (e.Key == Key.F5 && !_busy)
        {
            // The lookup is started without awaiting because this handler is synchronous. F5
            // pressed while busy reaches no branch and goes unhandled.
            e.Handled = true;
            _ = RunLookupAsync();
            return;
        }
        // Escape cancels only while a lookup runs; at other times it passes through.
        if (e.Key == Key.Escape && _busy)
        {
            e.Handled = true;
            CancelLookup();
        }
    }

    /// <summary>The Tools menu in the window header.</summary>
    private void Tools_Click(object sender, RoutedEventArgs e)
    {
        // The menu is rebuilt on every click, so the enabled states reflect the pinned list and
        // report as they are now.
        var menu = new ContextMenu { PlacementTarget = ToolsButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        menu.Items.Add(Item("Bulk lookup…", "Ctrl+B", () => Bulk_Click(this, new RoutedEventArgs())));
        // Disabled when nothing is pinned; CheckPinned still guards the empty case for the
        // start-screen button.
        menu.Items.Add(Item("Check my pinned domains…", "", CheckPinned,
            RecentService.Pinned.Count > 0));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Name finder…", "Ctrl+N", () => Finder_Click(this, new RoutedEventArgs())));
        menu.Items.Add(Item("DNS lookup tool…", "Ctrl+D", () => Dns_Click(this, new RoutedEventArgs())));
        menu.Items.Add(Item("Redirect & headers checker…", "Ctrl+R", () => Redirect_Click(this, new RoutedEventArgs())));
        menu.Items.Add(Item("Email record builder (SPF / DMARC)…", "Ctrl+E", () => EmailBuilder_Click(this, new RoutedEventArgs())));
        menu.Items.Add(Item("Compare two domains…", "Ctrl+M", () => Compare_Click(this, new RoutedEventArgs())));
        menu.Items.Add(new Separator());
        // Find is offered only once a report exists, since before that there are no result cards
        // to filter.
        menu.Items.Add(Item("Find in report", "Ctrl+F", () => ToggleFind(true), _report.Count > 0));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Settings…", "Ctrl+,", () => Settings_Click(this, new RoutedEventArgs())));
        menu.IsOpen = true;
    }

    /// <summary>
    /// Collapses every card that has nothing to fix (no warnings or problems),
    /// keeping the Overview and the review list, so only the cards that need
    /// attention stay open. Expanding back out needs nothing more than Expand all.
    /// </summary>
    private void FocusOnIssues()
    {
        // The two titles must match the strings given to SectionCard in RunLookupAsync. Cards with
        // issues are explicitly expanded, so this also reopens any that had been collapsed by
        // hand.
        foreach (var card in _cards)
        {
            card.SetCollapsed(card.Title != "Overview" && card.Title != "Things to review" && !card.HasIssues);
        }
    }

    /// <summary>Looks up all your pinned domains in the bulk window.</summary>
    private void CheckPinned()
    {
        // Reachable with an empty list from the Re-check button, so it shows a message instead of
        // opening an empty bulk window.
        var pinned = RecentService.Pinned;
        if (pinned.Count == 0)
        {
            MessageBox.Show(this, "You have no pinned domains yet. Open the Recent menu to pin the current domain.",
                AppInfo.Name);
            return;
        }
        // Pinned hosts go in one per line with lookup: true, so the bulk window starts checking at
        // once, unlike Bulk_Click, which only prefills.
        new BulkWindow(string.Join(Environment.NewLine, pinned), lookup: true) { Owner = this }.Show();
    }

    /// <summary>The redirect and status-code tool, with the current domain prefilled.</summary>
    private void Redirect_Click(object sender, RoutedEventArgs e)
    {
        // A blank box is passed as null here, whereas the other tools receive the trimmed text
        // even when it is empty.
        var text = DomainBox.Text.Trim();
        new RedirectToolWindow(text.Length > 0 ? text : null) { Owner = this }.Show();
    }

    /// <summary>The SPF and DMARC record builder, with the current domain prefilled.</summary>
    private void EmailBuilder_Click(object sender, RoutedEventArgs e)
    {
        new EmailBuilderWindow(DomainBox.Text.Trim()) { Owner = this }.Show();
    }

    /// <summary>The two-domain comparison, seeded with the current domain.</summary>
    private void Compare_Click(object sender, RoutedEventArgs e)
    {
        new CompareWindow(DomainBox.Text.Trim()) { Owner = this }.Show();
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        // Settings is modal; every other tool window is modeless and owned by this window.
        new SettingsWindow { Owner = this }.ShowDialog();
    }

    private void Dns_Click(object sender, RoutedEventArgs e)
    {
        new DnsToolWindow(DomainBox.Text.Trim()) { Owner = this }.Show();
    }


    private void ToggleFind(bool show)
    {
        // FindBar's visibility is the source of truth for whether Ctrl+F opens or closes the bar.
        FindBar.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (show)
        {
            FindBox.Focus();
            FindBox.SelectAll();
        }
        else
        {
            // Hiding the bar clears the query and refilters with an empty string, so every card
            // becomes visible again.
            FindBox.Text = "";
            ApplyFilter("");
        }
    }

    private void ApplyFilter(string query)
    {
        // An empty or all-space query shows every card. A match count is kept, so for example
        // "ssl" matching 3 of the 18 cards after a lookup reads "3 of 18 sections match".
        query = query.Trim();
        var matches = 0;
        foreach (var card in _cards)
        {
            var show = query.Length == 0 || card.Matches(query);
            // Filtering sets the root's visibility, which is separate from a card's collapsed
            // state, so clearing the filter keeps each card's collapsed or expanded state.
            card.Root.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (show)
            {
                matches++;
            }
        }
        if (FindInfo is not null)
        {
            // The info text is blank when there is no query, so the counter shows only while
            // filtering.
            FindInfo.Text = query.Length == 0 ? "" : $"{matches} of {_cards.Count} sections match";
        }
    }

    private void FindBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        ApplyFilter(FindBox.Text);
    }

    private void FindBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Escape in the box closes the bar and resets the filter instead of reaching the window's
        // Escape handling.
        if (e.Key == Key.Escape)
        {
            ToggleFind(false);
            e.Handled = true;
        }
    }

    private void FindClose_Click(object sender, RoutedEventArgs e) => ToggleFind(false);

    /// <summary>Drag a domain (or several) in: a .txt/.csv file imports, text runs a lookup.</summary>
    private async void Window_Drop(object sender, DragEventArgs e)
    {
        // The catches cover the whole handler, including the awaited lookup, because an exception
        // escaping an async void method would go unhandled to the dispatcher.
        try
        {
            // Only the first dropped file counts, and only when its extension is .txt or .csv in
            // any case; its text goes to the bulk window without starting lookups.
            if (e.Data.GetDataPresent(DataFormats.FileDrop)
                && e.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } files
                && Path.GetExtension(files[0]).ToLowerInvariant() is ".txt" or ".csv")
            {
                new BulkWindow(File.ReadAllText(files[0]), lookup: false) { Owner = this }.Show();
                return;
            }
            if (e.Data.GetDataPresent(DataFormats.UnicodeText)
                && e.Data.GetData(DataFormats.UnicodeText) is string text)
            {
                // The first line of dropped text becomes the domain; the second Trim removes a
                // trailing '\r' left from Windows line endings. Text dropped while busy is
                // ignored.
                var first = text.Trim().Split('\n')[0].Trim();
                if (first.Length > 0 && !_busy)
                {
                    DomainBox.Text = first;
                    await RunLookupAsync();
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The dropped file couldn't be read, for example it is locked or access is denied.
            MessageBox.Show(ex.Message, AppInfo.Name);
        }
        catch
        {
            // Best effort.
        }
    }

    /// <summary>Finds every domain registered under a name, across all TLDs.</summary>
    private void Finder_Click(object sender, RoutedEventArgs e)
    {
        new NameFinderWindow(DomainBox.Text.Trim()) { Owner = this }.Show();
    }

    /// <summary>Looks up a domain from elsewhere in the app and brings this window to the front.</summary>
    public async void LookupDomain(string host)
    {
        // The box is filled and the window brought forward even while busy; in that case no lookup
        // starts and the text waits for Enter or F5.
        DomainBox.Text = host;
        Activate();
        if (!_busy)
        {
            await RunLookupAsync();
        }
    }

    /// <summary>Look up many domains at once (or import them from a text/CSV file).</summary>
    private void Bulk_Click(object sender, RoutedEventArgs e)
    {
        new BulkWindow(DomainBox.Text.Trim(), lookup: false) { Owner = this }.Show();
    }

    /// <summary>Saves the notes box for the domain it belongs to.</summary>
    private void SaveNotes()
    {
        // Saves under _notesHost, not _host, so text goes to the domain the box was built for.
        // Before the first lookup there is no box and nothing is written.
        if (_notesBox is not null)
        {
            NotesService.Save(_notesHost, _notesBox.Text);
        }
    }

    /// <summary>The current notes for this domain, for the plain-text exports.</summary>
    private string NotesText()
    {
        // Saves first, so edits still in the box (LostFocus has not fired yet) are included when
        // the stored notes are read back for _host.
        SaveNotes();
        return NotesService.Load(_host).Trim();
    }

    /// <summary>
    /// Per-domain notes that save themselves. Kept out of the report and out of the
    /// exports, since it is private and not part of the lookup.
    /// </summary>
    private Border BuildNotes(string host)
    {
        // Saves the previous domain's box before it is replaced, since a box removed from the
        // panel may never raise LostFocus.
        SaveNotes();
        var box = new TextBox
        {
            Text = NotesService.Load(host),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 56,
            MaxHeight = 220,
            Padding = new Thickness(8),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = SectionCard.Res("Bg"),
            Foreground = SectionCard.Res("TextBrush"),
            BorderBrush = SectionCard.Res("Line"),
        };
        // The handler captures this box and host, so each box always saves to the domain it was
        // made for.
        box.LostFocus += (_, _) => NotesService.Save(host, box.Text);
        // Recorded so SaveNotes, NotesText and the Closing handler can reach the box currently on
        // screen.
        _notesBox = box;
        _notesHost = host;

        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = "📝  My notes",
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Foreground = SectionCard.Res("TextBrush"),
        });
        stack.Children.Add(new TextBlock
        {
            Text = "Private to this computer and saved automatically for " + host + ".",
            Foreground = SectionCard.Res("MutedBrush"),
            FontSize = 12,
            Margin = new Thickness(0, 2, 0, 8),
        });
        stack.Children.Add(box);
        return new Border
        {
            Background = SectionCard.Res("Panel"),
            BorderBrush = SectionCard.Res("Line"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(18, 14, 18, 14),
            Margin = new Thickness(0, 0, 0, 12),
            Child = stack,
        };
    }

    private void CopyText(string text)
    {
        try
        {
            // Setting the clipboard can fail while another process holds it open, so the error is
            // shown rather than thrown.
            Clipboard.SetText(text);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, AppInfo.Name);
        }
    }

    private string BuildSummary()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"{_host} - summary ({AppInfo.Name})");
        // Relies on RunLookupAsync adding the Overview first; with an empty report only the title
        // line is produced.
        var overview = _report.FirstOrDefault();
        if (overview is not null)
        {
            // Header rows are skipped, so the summary is the overview's key and value pairs, one
            // per line.
            foreach (var row in overview.Rows.Where(row => row.Level != Level.Header))
            {
                sb.AppendLine($"{row.Key}: {row.Value}");
            }
        }
        return sb.ToString();
    }

    private string BuildCsv()
    {
        var sb = new StringBuilder();
        // One line per non-header row, with all five fields quoted by Csv; the status column holds
        // the Level name such as Warn or Bad.
        sb.AppendLine("Domain,Section,Item,Status,Value");
        foreach (var s in _report)
        {
            foreach (var r in s.Rows.Where(r => r.Level != Level.Header))
            {
                sb.AppendLine(string.Join(",", Csv(_host), Csv(s.Title), Csv(r.Key), Csv(r.Level.ToString()), Csv(r.Value)));
            }
        }
        return sb.ToString();
    }

    private void SetZoom(double z)
    {
        // Clamps, then rounds to one decimal so repeated 0.1 steps do not drift: 1.6 + 0.1 = 1.7
        // clamps back to 1.6, and a float result such as 0.7999999 becomes 0.8.
        _zoom = Math.Round(Math.Clamp(z, 0.7, 1.6), 1);
        // LayoutTransform is used rather than a render transform, so the scroll viewer measures
        // the scaled size.
        ResultsPanel.LayoutTransform = new ScaleTransform(_zoom, _zoom);
    }

    private void ShowAbout()
    {
        new AboutWindow(_lookupCount) { Owner = this }.ShowDialog();
    }

    private void About_Click(object sender, RoutedEventArgs e) => ShowAbout();

    private void Donate_Click(object sender, RoutedEventArgs e)
        => AppInfo.OpenUrl("https://www.author-site.example/donate/");

    /// <summary>The Hosting link in the window header.</summary>
    private void Hosting_Click(object sender, RoutedEventArgs e)
        => AppInfo.OpenUrl(AppInfo.BluehostUrl);

    /// <summary>Writes the report to a temporary HTML file and opens it.</summary>
    private void OpenReportInBrowser()
    {
        try
        {
            // The file is named after the host in the temp folder and overwritten on each open; it
            // is written as UTF-8 without a BOM and handed to AppInfo.OpenUrl as a path.
            var path = Path.Combine(Path.GetTempPath(), _host + "-report.html");
            File.WriteAllText(path, BuildHtml(), new UTF8Encoding(false));
            AppInfo.OpenUrl(path);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, AppInfo.Name);
        }
    }

    private void CancelLookup()
    {
        // Cancelling the token makes the running check tasks return without rendering; the panel
        // is then swapped for a cancel message.
        _cts?.Cancel();
        _report.Clear();
        StatusText.Text = "";
        ResultsPanel.Children.Clear();
        ResultsPanel.Children.Add(new TextBlock
        {
            Text = "Lookup cancelled. Press Enter to start again.",
            Foreground = SectionCard.Res("MutedBrush"),
            Margin = new Thickness(2, 8, 0, 0),
        });
        // Called after _report is cleared, so Copy and Save end up disabled.
        SetBusy(false);
    }

    private void Recent_Click(object sender, RoutedEventArgs e)
    {
        // Pinned domains first, then the rest; the current domain can be pinned or unpinned at the bottom.
        var menu = new ContextMenu
        {
            PlacementTarget = RecentButton,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
        };

        // Local builder for one recent entry: pinned hosts get a star prefix, and clicking fills
        // the box and runs a lookup.
        MenuItem Entry(string host, bool pinned)
        {
            var item = new MenuItem { Header = (pinned ? "★  " : "") + host };
            item.Click += async (_, _) =>
            {
                DomainBox.Text = host;
                await RunLookupAsync();
            };
            return item;
        }

        var pinned = RecentService.Pinned;
        // Pinned hosts are taken out of the recent list so none appears twice.
        var rest = RecentService.Items.Where(x => !RecentService.IsPinned(x)).ToList();
        foreach (var host in pinned)
        {
            menu.Items.Add(Entry(host, true));
        }
        if (pinned.Count > 0 && rest.Count > 0)
        {
            menu.Items.Add(new Separator());
        }
        foreach (var host in rest)
        {
            menu.Items.Add(Entry(host, false));
        }
        // The placeholder appears only when there is neither a pinned nor a recent entry.
        if (pinned.Count == 0 && rest.Count == 0)
        {
            menu.Items.Add(new MenuItem { Header = "No recent lookups yet", IsEnabled = false });
        }

        menu.Items.Add(new Separator());
        // The pin toggle appears only once a lookup has set _host; because the menu is rebuilt on
        // every click, its label always matches the current pin state.
        if (!string.IsNullOrEmpty(_host))
        {
            var pin = new MenuItem
            {
                Header = RecentService.IsPinned(_host) ? "Unpin " + _host : "★  Pin " + _host
            };
            pin.Click += (_, _) =>
            {
                RecentService.TogglePin(_host);
            };
            menu.Items.Add(pin);
        }
        var clear = new MenuItem { Header = "Clear recent history" };
        clear.Click += (_, _) => RecentService.Clear();
        menu.Items.Add(clear);
        menu.IsOpen = true;
    }

    /// <summary>
    /// The Lookup button is disabled while busy, so this normally starts a fresh lookup.
    /// </summary>
    private async void Lookup_Click(object sender, RoutedEventArgs e)
    {
        await RunLookupAsync();
    }

    private async void DomainBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Marked handled before awaiting, so Enter does not also reach other handlers.
            e.Handled = true;
            await RunLookupAsync();
        }
    }

    private void DomainBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (Placeholder is not null)
        {
            // The hint text overlays the box only while it is empty.
            Placeholder.Visibility = DomainBox.Text.Length == 0
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
    }

    private void Link_Navigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // Opens the link itself and marks the event handled, so the hyperlink does not try to
        // navigate inside the window.
        AppInfo.OpenUrl(e.Uri.AbsoluteUri);
        e.Handled = true;
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Copies the full plain-text report, notes included, in the same format as a .txt
            // save.
            Clipboard.SetText(BuildText());
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, AppInfo.Name);
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = _host + "-report",
            Filter = "Text report (*.txt)|*.txt|Web page (*.html)|*.html|Markdown (*.md)|*.md|JSON data (*.json)|*.json|CSV spreadsheet (*.csv)|*.csv",
            DefaultExt = ".txt",
        };
        // A cancelled dialog returns without writing anything.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        try
        {
            // The format follows the extension of the chosen file name, not the filter picked;
            // .htm counts as HTML and any other extension falls back to plain text.
            var content = Path.GetExtension(dialog.FileName).ToLowerInvariant() switch
            {
                ".json" => BuildJson(),
                ".html" or ".htm" => BuildHtml(),
                ".md" => BuildMarkdown(),
                ".csv" => BuildCsv(),
                _ => BuildText(),
            };
            // Written as UTF-8 without a BOM; write errors are shown in a message box.
            File.WriteAllText(dialog.FileName, content, new UTF8Encoding(false));
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, AppInfo.Name);
        }
    }

    private void SetBusy(bool busy)
    {
        // Copy and Save need both an idle state and a finished report; callers change _report
        // before calling this so both buttons update.
        _busy = busy;
        Progress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        LookupButton.IsEnabled = !busy;
        CopyButton.IsEnabled = !busy && _report.Count > 0;
        SaveButton.IsEnabled = !busy && _report.Count > 0;
    }

    /// <summary>
    /// Parses the domain, lays out an empty card for every check, then starts all
    /// checks at once. Each card fills in as soon as its own check finishes; the
    /// overview, review list and change list follow once everything is done.
    /// </summary>
    private async Task RunLookupAsync()
    {
        // On a parse failure the error replaces the results, and the lookup count, recent list and
        // notes are left unchanged.
        if (!DomainParser.TryParse(DomainBox.Text, out var host, out var error))
        {
            ShowError(error);
            return;
        }

        // The previous lookup's token is cancelled before the new one is made, so that lookup's
        // tasks drop their results.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        // Saved while _host and _notesHost still point at the old domain, so its notes are not
        // lost.
        SaveNotes();
        _host = host;
        _lookupCount++;
        // The count is saved at once rather than on close, so it survives even if the app never
        // closes normally.
        SettingsService.Update(s => s.LookupCount = _lookupCount);
        var sw = Stopwatch.StartNew();
        StatusText.Text = "";
        RecentService.Add(host);
        _report.Clear();
        ResultsPanel.Children.Clear();
        SetBusy(true);
        // One mutable Findings object that the checks write into as they run; it is read only
        // after every check has finished.
        var f = new Findings { Host = host };
        _cards.Clear();
        // _cards is cleared first, so closing the find bar here resets the filter over an empty
        // list and leaves the new cards visible.
        ToggleFind(false);

        // Holder panel, so the loading hero can later be replaced in place by the finished one
        // without moving other elements.
        var heroHost = new StackPanel();
        heroHost.Children.Add(HeroCard.Loading(host));
        ResultsPanel.Children.Add(heroHost);

        var overview = new SectionCard("Overview", "📌");
        _cards.Add(overview);
        ResultsPanel.Children.Add(overview.Root);

        // Empty slot between Overview and review; AddPromotion may fill it once the lookup ends.
        var tipHost = new StackPanel();
        ResultsPanel.Children.Add(tipHost);

        var reviewCard = new SectionCard("Things to review", "🚩");
        _cards.Add(reviewCard);
        ResultsPanel.Children.Add(reviewCard.Root);

        // DNS is resolved once and shared; the website fetch starts on first use and is shared too.
        var dnsTask = DnsService.ResolveAsync(host, ct);
        // Lazy and shared: the first Web() call starts the inspection and later calls return the
        // same task. The first calls happen on this thread, as the Select starts each lambda, so
        // only one inspection starts.
        Task<WebResult>? webTask = null;
        Task<WebResult> Web() => webTask ??= WebService.InspectAsync(host, f, ct);

        // List order sets both card order and result index. Checks that need DNS await the one
        // shared task, and a DNS failure shows up as an error on each of those cards.
        var checks = new List<(string Title, string Icon, Func<Task<Section>> Run)>
        {
            ("Domain registration", "📋", async () => await RegistrationService.LookupAsync(await dnsTask, f, ct)),
            ("DNS records", "🧩", async () => DnsService.BuildSection(await dnsTask, f)),
            ("IP addresses & hosting", "🖥\uFE0F", async () => await IpService.LookupAsync(await dnsTask, f, ct)),
            ("Email setup & security", "📧", async () => EmailService.Build(await dnsTask, f)),
            ("SSL / TLS certificate", "🔒", async () =>
            {
                // The certificate check waits for DNS to finish before it starts, even though it
                // does not use the records.
                await dnsTask;
                return await TlsService.InspectAsync(host, f, ct);
            }),
            ("Website (HTTP)", "🌐", async () => (await Web()).Site),
            ("Security headers", "🛡\uFE0F", async () => (await Web()).Security),
            ("Page content & technology", "📄", async () => (await Web()).Page),
            ("Site files", "🗂\uFE0F", async () =>
            {
                // Site files starts only after the shared page fetch finishes, and a failed fetch
                // becomes this card's error too.
                await Web();
                return await SiteFilesService.InspectAsync(host, f, ct);
            }),
            ("Subdomains (certificate transparency)", "🧭", async () => await SubdomainService.LookupAsync(await dnsTask, ct)),
            ("History (Internet Archive)", "🕰\uFE0F", async () => await ArchiveService.LookupAsync(await dnsTask, ct)),
            ("Email authentication (extended)", "🔏", async () => await ExtraServices.EmailAuthAsync(await dnsTask, ct)),
            ("DNS health checks", "🩺", async () => await ExtraServices.DnsHealthAsync(await dnsTask, ct)),
            ("Other extensions", "🌍", async () => await ExtraServices.OtherTldsAsync(await dnsTask, ct)),
            ("Delivery, cookies & privacy", "🍪", async () => await ExtraServices.DeliveryAsync(host, ct)),
        };

        // Notes sit after the review card and before the change list, outside _cards, so Find and
        // Focus never hide them.
        ResultsPanel.Children.Add(BuildNotes(host));

        var changesCard = new SectionCard("Changes since last lookup", "🔁");
        _cards.Add(changesCard);
        ResultsPanel.Children.Add(changesCard.Root);

        // Every card is created up front so all placeholders show at once; cards[i] always pairs
        // with checks[i].
        var cards = checks.Select(check => new SectionCard(check.Title, check.Icon)).ToArray();
        foreach (var card in cards)
        {
            _cards.Add(card);
            ResultsPanel.Children.Add(card.Root);
        }

        // Indexed by check, so results keep list order whatever order the checks finish in; slots
        // for skipped checks stay null.
        var results = new Section?[checks.Count];
        await Task.WhenAll(checks.Select(async (check, i) =>
        {
            Section section;
            try
            {
                section = await check.Run();
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                // A failed check turns into a one-row section at Bad level, so it also appears in
                // the review list.
                section = new Section(check.Title, check.Icon).Add("Error", ex.Message, Level.Bad);
            }
            // Checked again after the await, because a check can finish after a newer lookup or
            // Escape has replaced the panel.
            if (ct.IsCancellationRequested)
            {
                return;
            }
            results[i] = section;
            // Renders as soon as this check is done, independent of the others.
            cards[i].Render(section);
        }));

        // A cancelled lookup stops here; the lookup that replaced it, or the cancel message, owns
        // the panel.
        if (ct.IsCancellationRequested)
        {
            return;
        }

        // Built only now, because the overview reads Findings values that several checks fill in.
        var overviewSection = BuildOverview(f);
        overview.Render(overviewSection);
        heroHost.Children.Clear();
        heroHost.Children.Add(HeroCard.Build(f));

        // Null slots from skipped checks are removed.
        var found = results.Where(r => r is not null).Select(r => r!).ToList();
        var review = BuildReview(f, found);
        reviewCard.Render(review);
        // SnapshotService compares this host's sections with what it holds for earlier lookups.
        var changes = SnapshotService.Compare(host, found);
        changesCard.Render(changes);

        // Fixed order that every export and BuildSummary depend on: Overview first, then review,
        // changes and the check sections.
        _report.Add(overviewSection);
        _report.Add(review);
        _report.Add(changes);
        _report.AddRange(found);

        // For example "  ·  example.com checked in 3.4 s".
        StatusText.Text = $"  ·  {host} checked in {sw.Elapsed.TotalSeconds:0.0} s";
        // Stores the expiry so the start screen can list upcoming renewals for pinned domains.
        WatchService.Record(host, f.Expires);
        // Settings are reloaded here, so a change made in the settings window during the lookup
        // still applies.
        if (SettingsService.Load().AutoFocusIssues)
        {
            FocusOnIssues();
        }
        // Tools bar, optional promo and support card are appended after the check cards, in this
        // order.
        AddToolsBar(f);
        AddPromotion(f, tipHost);
        ResultsPanel.Children.Add(SupportCard.Build(startScreen: false, _lookupCount));
        // Called after _report is filled, so Copy and Save become enabled.
        SetBusy(false);
        ResultsScroll.ScrollToTop();
    }

    /// <summary>
    /// A quick take on the result: what it is, whether it looks live, its health,
    /// and its headline security feature. The colour of each is its level.
    /// </summary>
    internal static Section BuildOverview(Findings f)
    {
        var s = new Section("Overview", "📌");

        s.Add("Domain", f.Host, Level.Info);
        if (!string.IsNullOrEmpty(f.Apex) && !string.Equals(f.Apex, f.Host, StringComparison.OrdinalIgnoreCase))
        {
            s.Add("Registered domain", f.Apex, Level.Info);
        }
        // Registered is three-state; a null value adds no Registration row.
        if (f.Registered == true)
        {
            s.Add("Registration", "Registered", Level.Good);
        }
        else if (f.Registered == false)
        {
            // An unregistered domain is shown at Good level, since it is reported as available
            // rather than as a problem.
            s.Add("Registration", "No record found. This domain looks unregistered.", Level.Good);
        }
        s.Add("Registrar", f.Registrar, Level.Info);
        if (f.Created is { } created)
        {
            s.Add("Registered on", $"{Fmt.Date(created)}   ({Fmt.Age(created)} ago)", Level.Info);
        }
        if (f.Expires is { } expires)
        {
            // A missing day count is treated as 0, giving Bad. With a count, 20 days gives Bad, 60
            // gives Warn and 120 gives Good, and a negative count is labelled expired.
            var days = f.ExpiresInDays ?? 0;
            s.Add("Expires", days < 0
                    ? $"{Fmt.Date(expires)}   (expired)"
                    : $"{Fmt.Date(expires)}   (in {days} days)",
                days < 30 ? Level.Bad : days < 90 ? Level.Warn : Level.Good);
        }

        AddHealth(s, f);

        s.Add("Server IP", f.FirstIp, Level.Info);
        s.Add("Hosted by", string.Join("  ·  ", new[] { f.Org, f.Location }.Where(x => !string.IsNullOrWhiteSpace(x))), Level.Info);
        // An untrusted certificate is always Bad. A trusted one is Bad under 14 days, Warn under
        // 30 and Good otherwise; for example 10 days left is Bad and 20 is Warn.
        if (f.CertDaysLeft is { } certDays)
        {
            s.Add("SSL certificate", f.CertTrusted
                    ? (certDays < 0 ? "Expired" : $"Valid, {certDays} days left")
                    : "Problem detected (see the SSL card)",
                f.CertTrusted ? (certDays < 14 ? Level.Bad : certDays < 30 ? Level.Warn : Level.Good) : Level.Bad);
        }
        else if (f.HttpsProblem)
        {
            s.Add("SSL certificate", "HTTPS isn't working properly", Level.Bad);
        }

        if (f.StatusCode is { } code)
        {
            // Codes from 400 up are Warn and anything lower is Good, so a 404 is Warn; the timing
            // is appended when known, as in "HTTP 200 in 340 ms".
            s.Add("Website", $"HTTP {code}" + (f.ResponseMs is { } ms ? $" in {ms} ms" : ""),
                code >= 400 ? Level.Warn : Level.Good);
        }
        s.Add("Page title", f.Title, Level.Info);

        if (f.Spf is not null || f.Dmarc is not null)
        {
            // Shown when either value is known, with "n/a" for the other; it is Warn if either is
            // exactly "Missing".
            s.Add("Email protection", $"SPF: {f.Spf ?? "n/a"}   ·   DMARC: {f.Dmarc ?? "n/a"}",
                f.Spf == "Missing" || f.Dmarc == "Missing" ? Level.Warn : Level.Good);
        }
        return s;
    }

    /// <summary>
    /// One list of everything the lookup flagged as a warning or a problem, plus
    /// plain next steps. Each lookup puts its own findings in the "Things to
    /// review" section; this pulls them together and adds the recommendations.
    /// </summary>
    private static Section BuildReview(Findings f, List<Section> found)
    {
        var s = new Section("Things to review", "🚩");
        var issues = new List<(string item, string value, Level level)>();
        foreach (var section in found)
        {
            foreach (var row in section.Rows)
            {
                // Only Bad and Warn rows with a key count as issues, so keyless notes and headers
                // are left out; each key is prefixed with its section title.
                if (row.Level is Level.Bad or Level.Warn
                    && !string.IsNullOrEmpty(row.Key))
                {
                    issues.Add((section.Title + ": " + row.Key, row.Value, row.Level));
                }
            }
        }
        // Worst first.
        foreach (var issue in issues.OrderBy(x => x.level == Level.Bad ? 0 : 1).Take(20))
        {
            s.Add(issue.item, issue.value, issue.level);
        }
        if (issues.Count == 0)
        {
            s.Add("Status", "No warnings or problems were found in this lookup.", Level.Good);
        }

        // Plain recommendations, in priority order.
        var apex = string.IsNullOrEmpty(f.Apex) ? f.Host : f.Apex;
        var steps = new List<string>();
        // Steps are skipped only for a domain known to be unregistered; an unknown status still
        // gets them.
        if (f.Registered != false)
        {
            // A null day count fails this pattern, so no renewal step is added when the expiry is
            // unknown.
            if (f.ExpiresInDays is < 90)
            {
                steps.Add($"Renew {apex} soon and switch on auto-renew"
                          + (string.IsNullOrWhiteSpace(f.Registrar) ? "." : $" with {f.Registrar}."));
            }
            // An HTTPS problem takes priority, so the certificate renewal step is offered only
            // when HTTPS works and the certificate is trusted with under 30 days left.
            if (f.HttpsProblem)
            {
                steps.Add("Fix HTTPS: install a valid SSL certificate and redirect http:// to https://.");
            }
            else if (f.CertDaysLeft is < 30 && f.CertTrusted)
            {
                steps.Add("Renew the SSL certificate, or enable automatic renewal (for example Let's Encrypt or your host's AutoSSL).");
            }
            if (f.Spf == "Missing")
            {
                steps.Add("Add an SPF record: a TXT record on the domain that starts with v=spf1, lists your mail provider and ends with ~all.");
            }
            if (f.Dmarc == "Missing")
            {
                steps.Add($"Add a DMARC record: a TXT record on _dmarc.{apex} with the value  v=DMARC1; p=none; rua=mailto:dmarc@{apex}  (tighten the policy once the reports look clean).");
            }
            // More than 2000 ms counts as slow; a null timing fails the pattern.
            if (f.ResponseMs is > 2000)
            {
                steps.Add("Speed up the website: enable caching and compression, optimise images, or move to faster hosting.");
            }
        }
        if (steps.Count > 0)
        {
            // Steps follow a header row with an empty key; the exports print those rows without a
            // label.
            s.Header("Suggested next steps");
            foreach (var step in steps)
            {
                s.Add("", step, Level.Info);
            }
        }
        return s;
    }

    /// <summary>Adds the 0 to 100 health score to the Overview card, and what cost points.</summary>
    private static void AddHealth(Section s, Findings f)
    {
        // An unregistered domain gets no score.
        if (f.Registered == false)
        {
            return;
        }
        var h = HealthService.Compute(f);
        // The grade and notes come from HealthService; the notes are joined with commas after the
        // score.
        var detail = $"{h.Score} / 100  (grade {h.Grade})"
                     + (h.Notes.Count > 0 ? "   ·   " + string.Join(", ", h.Notes) : "");
        // 85 and over is Good, 65 to 84 is Warn, below 65 is Bad, so a score of 72 shows as Warn.
        s.Add("Health score", detail, h.Score >= 85 ? Level.Good : h.Score >= 65 ? Level.Warn : Level.Bad);
    }

    private void ShowError(string message)
    {
        // Replaces the whole panel; _report, _cards and the busy state are left as they were.
        ResultsPanel.Children.Clear();
        ResultsPanel.Children.Add(new TextBlock
        {
            Text = message,
            Foreground = SectionCard.Res("BadBrush"),
            Margin = new Thickness(2, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        });
    }

    /// <summary>
    /// The front-page tools shown before any lookup: handy examples in one click,
    /// recent lookups, and the support link.
    /// </summary>
    private void ShowEmptyState()
    {
        ResultsPanel.Children.Add(StartScreen.Banner());

        // Asks WatchService about the pinned domains with a window of 90; the card appears only
        // when that returns something.
        var due = WatchService.Upcoming(RecentService.Pinned, 90);
        if (due.Count > 0)
        {
            ResultsPanel.Children.Add(BuildRenewals(due));
        }

        // Start-screen content is stacked in order: banner, optional renewals, tiles, examples,
        // support card and a promo.
        ResultsPanel.Children.Add(StartScreen.Tiles());

        ResultsPanel.Children.Add(BuildExamples());
        ResultsPanel.Children.Add(SupportCard.Build(startScreen: true, _lookupCount));
        ResultsPanel.Children.Add(BuildPromo(
            "Thinking of starting a website?",
            "Check that your name is free here first, then register it and get hosting in one go with Bluehost.",
            "See Bluehost plans", emphasise: false));
    }

    /// <summary>Renewal warnings drawn from the pinned domains, for the start screen.</summary>
    private Border BuildRenewals(List<(string Domain, DateTime Expires, int DaysLeft)> due)
    {
        var stack = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
        stack.Children.Add(new TextBlock
        {
            Text = "⏰  Renewals coming up",
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Foreground = SectionCard.Res("WarnBrush"),
        });
        // At most six renewals are listed. For example -3 days reads "expired 3 days ago", 0 reads
        // "expires today" and 45 reads "expires in 45 days"; anything under 30 days is in the bad
        // colour.
        foreach (var (domain, date, days) in due.Take(6))
        {
            var when = days < 0 ? $"expired {-days} days ago" : days == 0 ? "expires today" : $"expires in {days} days";
            stack.Children.Add(new TextBlock
            {
                Text = $"{domain}  ·  {when}  ({Fmt.Date(new DateTimeOffset(date, TimeSpan.Zero))})",
                Foreground = SectionCard.Res(days < 30 ? "BadBrush" : "TextBrush"),
                Margin = new Thickness(0, 4, 0, 0),
            });
        }

        stack.Children.Add(new TextBlock
        {
            Text = "Based on your last lookups of your pinned domains. Re-check to confirm the latest dates.",
            Foreground = SectionCard.Res("MutedBrush"),
            FontSize = 11,
            Margin = new Thickness(0, 6, 0, 0),
        });
        var recheck = new Button
        {
            Content = "Re-check now",
            Style = (Style)FindResource("GhostButton"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Re-check reuses CheckPinned, opening the bulk window with the pinned list and lookups
        // started.
        recheck.Click += (_, _) => CheckPinned();

        var inner = new Grid();
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(stack, 0);
        Grid.SetColumn(recheck, 1);
        inner.Children.Add(stack);
        inner.Children.Add(recheck);

        return new Border
        {
            Background = SectionCard.Res("WarnSoft"),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xF1, 0xD3, 0x9B)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(18, 14, 18, 14),
            Margin = new Thickness(0, 0, 0, 14),
            Child = inner,
        };
    }

    /// <summary>One-click examples so someone unsure what to type can try it.</summary>
    private UIElement BuildExamples()
    {
        var panel = new WrapPanel { Margin = new Thickness(0, 4, 0, 14) };
        panel.Children.Add(new TextBlock
        {
            Text = "Try:  ",
            Foreground = SectionCard.Res("MutedBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        foreach (var example in new[] { "example.com", "github.com", "bbc.co.uk", "author-site.example" })
        {
            var chip = new Button
            {
                Content = example,
                Style = (Style)FindResource("GhostButton"),
                Padding = new Thickness(12, 6, 12, 6),
                Margin = new Thickness(0, 0, 8, 0),
            };
            // Each chip captures its own example, fills the box and runs a normal lookup.
            chip.Click += async (_, _) =>
            {
                DomainBox.Text = example;
                await RunLookupAsync();
            };
            panel.Children.Add(chip);
        }

        // Offer to look up whatever is currently copied on the clipboard.
        try
        {
            // The clipboard chip appears only when the setting is on and the trimmed text is
            // non-empty, at most 100 characters and parses as a domain; the chip shows the parsed
            // host, not the raw text.
            if (!SettingsService.Load().SuggestClipboard
                || !Clipboard.ContainsText()
                || Clipboard.GetText().Trim() is not { Length: > 0 } clip
                || clip.Length > 100
                || !DomainParser.TryParse(clip, out var clipHost, out _))
            {
                // Any failed condition returns the panel with just the fixed examples.
                return panel;
            }

            // The clipboard is read once, when the start screen is built; later clipboard changes
            // are not reflected.
            var chip = new Button
            {
                Content = "Paste: " + clipHost,
                Style = (Style)FindResource("GhostButton"),
                Padding = new Thickness(12, 6, 12, 6),
                Margin = new Thickness(0, 0, 8, 0),
                ToolTip = "Look up the domain on your clipboard",
            };
            chip.Click += async (_, _) =>
            {
                DomainBox.Text = clipHost;
                await RunLookupAsync();
            };
            panel.Children.Add(chip);
        }
        catch
        {
            // The clipboard is locked or holds something that cannot be read as text.
        }
        return panel;
    }

    /// <summary>One promo block in the house style: a soft panel with a button on the right.</summary>
    private Border BuildPromo(string heading, string body, string buttonText, bool emphasise,
        string? footnote = null)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var text = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
        text.Children.Add(new TextBlock
        {
            Text = heading,
            FontSize = emphasise ? 16 : 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = SectionCard.Res("TextBrush"),
            TextWrapping = TextWrapping.Wrap,
        });
        text.Children.Add(new TextBlock
        {
            Text = body,
            Foreground = SectionCard.Res("MutedBrush"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0),
        });
        // The optional footnote is placed before the fixed affiliate disclosure, which every promo
        // block carries.
        text.Children.Add(new TextBlock
        {
            Text = (footnote is not null ? footnote + " " : "")
                   + "Affiliate link: I may earn a commission if you sign up, at no extra cost to you.",
            Foreground = SectionCard.Res("MutedBrush"),
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0),
        });
        Grid.SetColumn(text, 0);

        var button = new Button
        {
            Content = buttonText,
            Style = (Style)FindResource(emphasise ? "AccentButton" : "GhostButton"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Every promo button opens the same affiliate address, whatever its wording.
        button.Click += (_, _) => AppInfo.OpenUrl(AppInfo.BluehostUrl);
        Grid.SetColumn(button, 1);

        grid.Children.Add(text);
        grid.Children.Add(button);
        return new Border
        {
            Background = SectionCard.Res("PanelAlt"),
            BorderBrush = emphasise ? SectionCard.Res("Accent") : SectionCard.Res("Line"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(18, 14, 18, 14),
            Margin = new Thickness(0, 0, 0, 12),
            Child = grid,
        };
    }

    /// <summary>
    /// Links from the current report out to the big analysis sites, pre-loaded with
    /// this domain wherever the site supports it (and the bare site otherwise), plus
    /// a calendar reminder for the expiry date.
    /// </summary>
    private void AddToolsBar(Findings f)
    {
        // Registration-level sites get the registered domain, while site-level ones get the full
        // host.
        var apex = string.IsNullOrEmpty(f.Apex) ? f.Host : f.Apex;

        // Query values are escaped with EscapeDataString; the archive link and the plain website
        // link use the name as it stands.
        var tools = new[]
        {
            ("Open website", "https://" + f.Host),
            ("VirusTotal", "https://www.virustotal.com/gui/domain/" + Uri.EscapeDataString(apex)),
            ("Wayback Machine", "https://web.archive.org/web/*/" + apex),
            ("SSL Labs test", "https://www.ssllabs.com/ssltest/analyze.html?d=" + Uri.EscapeDataString(f.Host)),
            ("Google Safe Browsing", "https://transparencyreport.google.com/safe-browsing/search?url=" + Uri.EscapeDataString(f.Host)),
            ("PageSpeed Insights", "https://pagespeed.web.dev/analysis?url=" + Uri.EscapeDataString("https://" + f.Host)),
            ("MXToolbox", "https://mxtoolbox.com/SuperTool.aspx?action=mx%3a" + Uri.EscapeDataString(apex)),
            ("DNS propagation", "https://dnschecker.org/#A/" + Uri.EscapeDataString(f.Host)),
            ("Security Headers", "https://securityheaders.com/?q=" + Uri.EscapeDataString(f.Host) + "&followRedirects=on"),
            ("Mozilla Observatory", "https://developer.mozilla.org/en-US/observatory/analyze?host=" + Uri.EscapeDataString(f.Host)),
            ("urlscan.io", "https://urlscan.io/search/#" + Uri.EscapeDataString("page.domain:" + f.Host)),
            ("BuiltWith", "https://builtwith.com/" + Uri.EscapeDataString(f.Host)),
            ("Full WHOIS (who.is)", "https://who.is/whois/" + Uri.EscapeDataString(apex)),
        };

        var panel = new WrapPanel();
        foreach (var (name, url) in tools)
        {
            var button = new Button
            {
                Content = name,
                Style = (Style)FindResource("GhostButton"),
                Padding = new Thickness(12, 6, 12, 6),
                Margin = new Thickness(0, 0, 8, 8),
            };
            // Each button captures its own deconstructed url, so every button opens its own site.
            button.Click += (_, _) => AppInfo.OpenUrl(url);
            panel.Children.Add(button);
        }

        // The calendar button exists only when an expiry date is known.
        if (f.Expires is { } expiry)
        {
            var calendar = new Button
            {
                Content = "Add expiry reminder (.ics)",
                Style = (Style)FindResource("GhostButton"),
                Padding = new Thickness(12, 6, 12, 6),
                Margin = new Thickness(0, 0, 8, 8),
            };
            calendar.Click += (_, _) => SaveExpiryReminder(apex, expiry);
            panel.Children.Add(calendar);
        }

        {
            // Export and share actions live together.
            var openReport = new Button
            {
                Content = "Open report in browser",
                Style = (Style)FindResource("GhostButton"),
                Padding = new Thickness(12, 6, 12, 6),
                Margin = new Thickness(0, 0, 8, 8),
            };
            openReport.Click += (_, _) => OpenReportInBrowser();
            panel.Children.Add(openReport);
            var copyMarkdown = new Button
            {
                Content = "Copy as Markdown",
                Style = (Style)FindResource("GhostButton"),
                Padding = new Thickness(12, 6, 12, 6),
                Margin = new Thickness(0, 0, 8, 8),
            };
            copyMarkdown.Click += (_, _) => CopyText(BuildMarkdown());
            panel.Children.Add(copyMarkdown);
            var copySummary = new Button
            {
                Content = "Copy summary",
                Style = (Style)FindResource("GhostButton"),
                Padding = new Thickness(12, 6, 12, 6),
                Margin = new Thickness(0, 0, 8, 8),
            };
            copySummary.Click += (_, _) => CopyText(BuildSummary());
            panel.Children.Add(copySummary);
            var collapseAll = new Button
            {
                Content = "Collapse all",
                Style = (Style)FindResource("GhostButton"),
                Padding = new Thickness(12, 6, 12, 6),
                Margin = new Thickness(0, 0, 8, 8),
            };
            collapseAll.Click += (_, _) => { foreach (var sc in _cards) sc.SetCollapsed(true); };
            var expandAll = new Button
            {
                Content = "Expand all",
                Style = (Style)FindResource("GhostButton"),
                Padding = new Thickness(12, 6, 12, 6),
                Margin = new Thickness(0, 0, 8, 8),
            };
            expandAll.Click += (_, _) => { foreach (var sc in _cards) sc.SetCollapsed(false); };
            // The pin button appears only with a known expiry, as the renewal watch on the start
            // screen needs one.
            if (f.Expires is not null)
            {
                var pin = new Button
                {
                    Content = PinLabel(),
                    Style = (Style)FindResource("GhostButton"),
                    Padding = new Thickness(12, 6, 12, 6),
                    Margin = new Thickness(0, 0, 8, 8),
                    ToolTip = "Pinned domains warn you on the start screen when a renewal is near",
                };
                pin.Click += (_, _) =>
                {
                    RecentService.TogglePin(f.Host);
                    // The label is recomputed after toggling, so it matches the new pin state.
                    pin.Content = PinLabel();
                };
                panel.Children.Add(pin);
            }
            var saveImage = new Button
            {
                Content = "Save as image…",
                Style = (Style)FindResource("GhostButton"),
                Padding = new Thickness(12, 6, 12, 6),
                Margin = new Thickness(0, 0, 8, 8),
                ToolTip = "Save the whole report as a PNG picture",
            };
            saveImage.Click += (_, _) => SaveAsImage();
            panel.Children.Add(saveImage);
            var focus = new Button
            {
                Content = "Focus on issues",
                Style = (Style)FindResource("GhostButton"),
                Padding = new Thickness(12, 6, 12, 6),
                Margin = new Thickness(0, 0, 8, 8),
                ToolTip = "Collapse every card that has no warnings or problems",
            };
            focus.Click += (_, _) => FocusOnIssues();
            panel.Children.Add(focus);
            // Collapse all and Expand all are added last, after Focus on issues, though they are
            // built earlier.
            panel.Children.Add(collapseAll);
            panel.Children.Add(expandAll);

            // Reads the pin state on every call, so the label stays in step with changes made from
            // the Recent menu.
            string PinLabel() => RecentService.IsPinned(f.Host) ? "★ Pinned (renewal watch)" : "☆ Pin to watch renewals";
        }

        var card = new StackPanel { Margin = new Thickness(0, 4, 0, 4) };
        card.Children.Add(new TextBlock
        {
            Text = "More tools for this domain",
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = SectionCard.Res("MutedBrush"),
            Margin = new Thickness(0, 0, 0, 8),
        });
        card.Children.Add(panel);
        // Appended to the end of the panel, after the check cards.
        ResultsPanel.Children.Add(card);
    }

    /// <summary>Saves the whole report as one PNG image, at unscaled size.</summary>
    private void SaveAsImage()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = _host + "-report",
            Filter = "PNG image (*.png)|*.png",
            DefaultExt = ".png",
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // Render at unscaled size, then put the current zoom back.
        var transform = ResultsPanel.LayoutTransform;
        try
        {
            // The zoom is removed and layout forced, so ActualWidth and ActualHeight give unscaled
            // sizes for the bitmap.
            ResultsPanel.LayoutTransform = Transform.Identity;
            ResultsPanel.UpdateLayout();
            var width = (int)Math.Ceiling(ResultsPanel.ActualWidth);
            // Very long reports are clamped rather than allocating a huge bitmap.
            var height = Math.Min((int)Math.Ceiling(ResultsPanel.ActualHeight), 16000);
            // The early return inside the try still runs the finally, so the zoom comes back.
            if (width <= 0 || height <= 0)
            {
                return;
            }

            var visual = new DrawingVisual();
            using (var drawing = visual.RenderOpen())
            {
                // The background is painted first, because a Pbgra32 bitmap starts transparent.
                drawing.DrawRectangle(SectionCard.Res("Bg"), null, new Rect(0, 0, width, height));
                // No stretch and top-left alignment draw the panel at 1:1 from the origin, so a
                // clamped height crops the bottom instead of squashing the image.
                var brush = new VisualBrush(ResultsPanel)
                {
                    Stretch = Stretch.None,
                    AlignmentX = AlignmentX.Left,
                    AlignmentY = AlignmentY.Top,
                };
                drawing.DrawRectangle(brush, null, new Rect(0, 0, width, height));
            }
            // At 96 DPI one pixel equals one device-independent unit, matching the measured size.
            var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var stream = File.Create(dialog.FileName);
            encoder.Save(stream);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, AppInfo.Name);
        }
        finally
        {
            // Restores the saved transform even after an error or early return.
            ResultsPanel.LayoutTransform = transform;
        }
    }

    /// <summary>
    /// Writes an .ics calendar event that reminds the person when the domain
    /// expires, with alarms 30 and 7 days before.
    /// </summary>
    private void SaveExpiryReminder(string apex, DateTimeOffset expiry)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = apex + "-expiry-reminder",
            Filter = "Calendar event (*.ics)|*.ics",
            DefaultExt = ".ics",
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        try
        {
            // The UTC calendar date becomes an all-day event: DTSTART is that date and DTEND the
            // next day, as iCalendar all-day ends are exclusive.
            var day = expiry.UtcDateTime.Date;
            var lines = new[]
            {
                "BEGIN:VCALENDAR",
                "VERSION:2.0",
                "PRODID:-//Alex Morgan//Seldelio DomainScope//EN",
                "BEGIN:VEVENT",
                $"UID:{Guid.NewGuid()}@pelleria",
                $"DTSTAMP:{DateTime.UtcNow:yyyyMMdd'T'HHmmss'Z'}",
                $"DTSTART;VALUE=DATE:{day:yyyyMMdd}",
                $"DTEND;VALUE=DATE:{day.AddDays(1):yyyyMMdd}",
                "SUMMARY:Domain expires: " + apex,
                $"DESCRIPTION:{apex} is due to expire on {Fmt.Date(expiry)}. Renew it with your registrar. Created by {AppInfo.Name}.",
                "BEGIN:VALARM",
                "ACTION:DISPLAY",
                "DESCRIPTION:Domain expires in 30 days",
                "TRIGGER:-P30D",
                "END:VALARM",
                "BEGIN:VALARM",
                "ACTION:DISPLAY",
                "DESCRIPTION:Domain expires in 7 days",
                "TRIGGER:-P7D",
                "END:VALARM",
                "END:VEVENT",
                "END:VCALENDAR",
            };
            // Lines are joined with CRLF plus a trailing CRLF, as iCalendar expects, and written
            // as UTF-8 without a BOM.
            File.WriteAllText(dialog.FileName, string.Join("\r\n", lines) + "\r\n", new UTF8Encoding(false));
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, AppInfo.Name);
        }
    }

    /// <summary>
    /// A Bluehost block worded to why it is being shown: the domain looks free,
    /// the existing site is struggling, or it is ticking over (a quiet one at the
    /// bottom). Skipped on a site that is already on Bluehost.
    /// </summary>
    private void AddPromotion(Findings f, StackPanel tipHost)
    {
        // No promo at all when Findings marks the site as already on the advertised host.
        if (f.OnBluehost)
        {
            return;
        }

        // Free domain: the strongest pitch, put among the other tips up top.
        if (f.Registered == false)
        {
            // An unregistered domain gets the strongest block, in the tip slot near the top, and
            // no other promo.
            var domain = string.IsNullOrEmpty(f.Apex) ? f.Host : f.Apex;
            tipHost.Children.Add(BuildPromo(
                domain + " looks available",
                "No registration record was found. If you'd like it, you can register a domain and put a website on it with Bluehost.",
                "Start with Bluehost", emphasise: true, footnote: "Availability isn't guaranteed until checkout."));
            return;
        }

        var issues = new List<string>();
        // The HTTPS problem and the short-lived certificate are mutually exclusive; the
        // certificate case needs under 14 days, and a null day count fails it.
        if (f.HttpsProblem)
        {
            issues.Add("HTTPS/SSL problems");
        }
        else if (f.CertDaysLeft is < 14)
        {
            issues.Add("an SSL certificate that is about to expire");
        }
        if (f.ResponseMs is > 2000)
        {
            issues.Add($"slow responses ({f.ResponseMs} ms)");
        }

        if (issues.Count > 0)
        {
            tipHost.Children.Add(BuildPromo(
                "Is this your website?",
                "I noticed " + string.Join(" and ", issues) + ". Reliable hosting with SSL set up for you can fix both. Bluehost is one option.",
                "See Bluehost hosting", emphasise: true));
            return;
        }

        // Healthy site: a quiet give-back at the very bottom instead.
        ResultsPanel.Children.Add(BuildPromo(
            "Building your own website?",
            "Get a domain and hosting in one place with Bluehost.",
            "Visit Bluehost", emphasise: false));
    }

    private string BuildText()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"{AppInfo.Name} v{AppInfo.Version} - domain report");
        sb.AppendLine($"Domain:    {_host}");
        // The generated time is local, not UTC.
        sb.AppendLine($"Generated: {DateTime.Now:yyyy-MM-dd HH:mm}");
        sb.AppendLine();
        foreach (var section in _report)
        {
            sb.AppendLine($"=== {section.Title} ===");
            foreach (var row in section.Rows)
            {
                // Header rows print as "-- value", keyless rows are indented, and all others print
                // as "key: value".
                if (row.Level == Level.Header)
                {
                    sb.AppendLine($"-- {row.Value}");
                }
                else if (string.IsNullOrEmpty(row.Key))
                {
                    sb.AppendLine($"   {row.Value}");
                }
                else
                {
                    sb.AppendLine($"{row.Key}: {row.Value}");
                }
            }
            if (!string.IsNullOrWhiteSpace(section.Note))
            {
                sb.AppendLine($"({section.Note})");
            }
            sb.AppendLine();
        }
        // NotesText saves the box first, so the notes in the text report match what is on screen.
        var notes = NotesText();
        if (notes.Length > 0)
        {
            sb.AppendLine("=== My notes ===");
            sb.AppendLine(notes);
            sb.AppendLine();
        }
        sb.AppendLine($"Created by {AppInfo.Author} - {AppInfo.Website}");
        sb.AppendLine($"Support this free software: {AppInfo.DonateUrl}");
        return sb.ToString();
    }

    private string BuildMarkdown()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"# Domain report: {_host}");
        sb.AppendLine();
        sb.AppendLine($"*{AppInfo.Name} v{AppInfo.Version} · generated {DateTime.Now:yyyy-MM-dd HH:mm}*");

        foreach (var section in _report)
        {
            sb.AppendLine();
            sb.AppendLine($"## {section.Title}");
            sb.AppendLine();
            foreach (var row in section.Rows)
            {
                if (row.Level == Level.Header)
                {
                    sb.AppendLine();
                    sb.AppendLine($"**{row.Value}**");
                    sb.AppendLine();
                }
                else if (string.IsNullOrEmpty(row.Key))
                {
                    // Newlines inside values become spaces, so each row stays a single Markdown
                    // list item.
                    sb.AppendLine($"- {row.Value.Replace("\n", " ")}");
                }
                else
                {
                    sb.AppendLine($"- **{row.Key}:** {row.Value.Replace("\n", " ")}");
                }
            }
            if (!string.IsNullOrWhiteSpace(section.Note))
            {
                sb.AppendLine();
                sb.AppendLine($"> {section.Note}");
            }
        }
        var notes = NotesText();
        if (notes.Length > 0)
        {
            sb.AppendLine();
            sb.AppendLine("## My notes");
            sb.AppendLine();
            sb.AppendLine(notes);
        }
        sb.AppendLine();
        // The two spaces before each newline force a Markdown line break inside the footer.
        sb.AppendLine($"---\nCreated by {AppInfo.Author} - {AppInfo.Website}  \nSupport this free software: {AppInfo.DonateUrl}");
        return sb.ToString();
    }

    private string BuildHtml()
    {
        var sb = new StringBuilder();
        // Every dynamic value on this page goes through H, so hosts, keys and values are
        // HTML-encoded.
        sb.AppendLine("<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\">");
        sb.AppendLine($"<title>Domain report: {H(_host)}</title>");
        sb.AppendLine("<style>body{font-family:Segoe UI,system-ui,sans-serif;background:#F3F5F9;color:#1B2333;margin:0;padding:32px}"
                      + "main{max-width:860px;margin:0 auto}h1{margin:0 0 4px}.meta{color:#5B6578;font-size:13px;margin-bottom:20px}"
                      + "section{background:#fff;border:1px solid #D9DFEA;border-radius:10px;padding:14px 18px;margin-bottom:12px}"
                      + "h2{font-size:16px;margin:0 0 8px}h3{font-size:11px;letter-spacing:.06em;color:#5B6578;margin:12px 0 4px}"
                      + "dl{margin:0;display:grid;grid-template-columns:175px 1fr;gap:4px 12px}"
                      + "dt{color:#5B6578}dd{margin:0;word-break:break-word}.Good{color:#15803D}.Warn{color:#B45309}.Bad{color:#C62828}"
                      + ".note{color:#5B6578;font-style:italic;font-size:12px;margin-top:10px}"
                      + "footer{color:#5B6578;font-size:12px;margin-top:20px}</style></head><body><main>");
        sb.AppendLine($"<h1>{H(_host)}</h1><div class=\"meta\">{H(AppInfo.Name)} v{H(AppInfo.Version)} &middot; generated {DateTime.Now:yyyy-MM-dd HH:mm}</div>");
        foreach (var section in _report)
        {
            sb.AppendLine($"<section><h2>{H(section.Title)}</h2><dl>");
            foreach (var row in section.Rows)
            {
                if (row.Level == Level.Header)
                {
                    // A header row closes the current definition list, adds an upper-cased heading
                    // and opens a new list, so the two-column grid restarts under it.
                    sb.AppendLine($"</dl><h3>{H(row.Value.ToUpperInvariant())}</h3><dl>");
                }
                else
                {
                    // The Level name becomes the CSS class, so only Good, Warn and Bad get colour;
                    // keyless rows leave the term cell empty.
                    sb.AppendLine($"<dt>{H(row.Key)}</dt><dd class=\"{row.Level}\">{H(row.Value)}</dd>");
                }
            }
            sb.AppendLine("</dl>");
            if (!string.IsNullOrWhiteSpace(section.Note))
            {
                sb.AppendLine($"<div class=\"note\">{H(section.Note)}</div>");
            }
            sb.AppendLine("</section>");
        }
        var notes = NotesText();
        if (notes.Length > 0)
        {
            sb.AppendLine($"<section><h2>My notes</h2><div style=\"white-space:pre-wrap\">{H(notes)}</div></section>");
        }
        sb.AppendLine($"<footer>Created by {H(AppInfo.Author)} &ndash; <a href=\"{H(AppInfo.Website)}\">{H(AppInfo.Website)}</a> &middot; <a href=\"{H(AppInfo.DonateUrl)}\">Support this free software</a></footer></main></body></html>");
        return sb.ToString();
    }

    private string BuildJson()
    {
        // Enums are written as names, and the relaxed encoder keeps characters such as emoji and
        // '<' readable instead of escaped.
        var options = new System.Text.Json.JsonSerializerOptions
        {
            WriteIndented = true,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
        };
        var data = new
        {
            application = AppInfo.Name,
            version = AppInfo.Version,
            author = AppInfo.Author,
            domain = _host,
            generated = DateTimeOffset.Now,
            sections = _report,
        };
        return System.Text.Json.JsonSerializer.Serialize(data, options);
    }

    /// <summary>
    /// Wraps every field in quotes and doubles inner quotes, so He said "hi" becomes "He said
    /// ""hi""", and null becomes "".
    /// </summary>
    private static string Csv(string? v) => "\"" + (v ?? "").Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Null becomes an empty string before HTML encoding.
    /// </summary>
    private static string H(string? x) => System.Net.WebUtility.HtmlEncode(x ?? "");
}
