/*
 * Turns a few user choices into starter SPF and DMARC TXT record text, shown in read-only boxes
 * with copy buttons. The constructor builds the whole control tree, then subscribes every input's
 * change event to Rebuild. Rebuild reads all inputs afresh and rewrites both records and a notes
 * box each time, so nothing carries over between calls. Provider check boxes are created in the
 * order of the static Providers table, and Rebuild relies on that shared index to find each
 * include. Nothing is written to DNS; the output is text only.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using PelleRia.Services;

namespace PelleRia.UI;

/// <summary>
/// Builds starter SPF and DMARC records as copy/paste tiles, from a few plain
/// questions. Never modifies anything.
/// </summary>
public sealed class EmailBuilderWindow : Window
{
    /// <summary>
    /// The optional initial value only pre-fills the domain box. Rebuild parses it like typed text,
    /// so a value that does not parse falls back to the placeholder domain.
    /// </summary>
    public EmailBuilderWindow(string? initial = null)
    {
        Title = "Email record builder – Seldelio DomainScope";
        Width = 780;
        Height = 780;
        MinWidth = 640;
        MinHeight = 560;
        Background = SectionCard.Res("Bg");
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 14;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new StackPanel { Margin = new Thickness(20, 16, 20, 14) };
        root.Children.Add(new TextBlock
        {
            Text = "Email record builder",
            FontSize = 24,
            FontWeight = FontWeights.Bold,
            Foreground = SectionCard.Res("TextBrush"),
        });
        root.Children.Add(new TextBlock
        {
            Text = "Create starter SPF and DMARC records so your email is trusted and harder to spoof. Pick what you use, then copy the results into your DNS provider.",
            Foreground = SectionCard.Res("MutedBrush"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 12),
        });

        // The cast lookup of the SearchBox style throws if the application resources lack that
        // key. The same holds for GhostButton in OutputRow.
        _domain = new TextBox
        {
            Style = (Style)Application.Current.FindResource("SearchBox"),
            Text = initial ?? "",
            FontSize = 14,
            Padding = new Thickness(10, 7, 10, 7),
        };
        root.Children.Add(Label("Your domain (optional, used for naming the records)"));
        root.Children.Add(_domain);

        // SPF builder.
        var spfPanel = new StackPanel();
        var providerRow = new WrapPanel();
        // One box is added per Providers entry, in table order, so _providerBoxes[i] pairs with
        // Providers[i]. Reordering either side alone would make Rebuild emit the wrong include.
        foreach (var (name, _) in Providers)
        {
            var box = new CheckBox { Content = name, Margin = new Thickness(0, 0, 18, 6), Foreground = SectionCard.Res("TextBrush") };
            _providerBoxes.Add(box);
            providerRow.Children.Add(box);
        }
        spfPanel.Children.Add(Label("Who sends email for this domain?"));
        spfPanel.Children.Add(providerRow);
        _mx = new CheckBox { Content = "My domain's own mail servers (MX)", Margin = new Thickness(0, 4, 18, 6), Foreground = SectionCard.Res("TextBrush"), IsChecked = false };
        _a = new CheckBox { Content = "My web server (A record)", Margin = new Thickness(0, 4, 0, 6), Foreground = SectionCard.Res("TextBrush") };
        var extras = new WrapPanel();
        extras.Children.Add(_mx);
        extras.Children.Add(_a);
        spfPanel.Children.Add(extras);
        _ips = new TextBox { Padding = new Thickness(8, 5, 8, 5), Foreground = SectionCard.Res("TextBrush"), BorderBrush = SectionCard.Res("Line") };
        spfPanel.Children.Add(Label("Other sending IP addresses (comma separated, optional)"));
        spfPanel.Children.Add(_ips);
        // Rebuild maps the selected index, not the text: 0 is ~all, 1 is -all and 2 is ?all. The
        // item order here and that switch must change together.
        _all = new ComboBox
        {
            ItemsSource = new[] { "~all  (soft fail, recommended)", "-all  (hard fail, strict)", "?all  (neutral)" },
            SelectedIndex = 0,
            Width = 260,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        spfPanel.Children.Add(Label("Mail from anywhere else should be"));
        spfPanel.Children.Add(_all);
        root.Children.Add(Card("SPF record", spfPanel));

        // DMARC builder.
        var dmarcPanel = new StackPanel();
        // As with _all, Rebuild maps index 0, 1 and 2 to none, quarantine and reject, so the item
        // order must match its switch.
        _policy = new ComboBox { ItemsSource = new[] { "none  (monitor only, start here)", "quarantine  (send to spam)", "reject  (block)" }, SelectedIndex = 0, Width = 260, HorizontalAlignment = HorizontalAlignment.Left };
        // The chosen string is copied straight into pct=, and "100" is left out of the record.
        _pct = new ComboBox { ItemsSource = new[] { "100", "50", "25", "10" }, SelectedIndex = 0, Width = 90, HorizontalAlignment = HorizontalAlignment.Left };
        _rua = new TextBox { Padding = new Thickness(8, 5, 8, 5), Foreground = SectionCard.Res("TextBrush"), BorderBrush = SectionCard.Res("Line") };
        dmarcPanel.Children.Add(Label("Policy for mail that fails the checks"));
        dmarcPanel.Children.Add(_policy);
        dmarcPanel.Children.Add(Label("Apply to this percentage of mail"));
        dmarcPanel.Children.Add(_pct);
        dmarcPanel.Children.Add(Label("Send summary reports to this email address (optional)"));
        dmarcPanel.Children.Add(_rua);
        root.Children.Add(Card("DMARC record", dmarcPanel));

        _spfOut = Output();
        _dmarcOut = Output();
        var resultsPanel = new StackPanel();
        resultsPanel.Children.Add(OutputRow("SPF  (TXT record)", _spfOut));
        resultsPanel.Children.Add(OutputRow("DMARC  (TXT record)", _dmarcOut));
        _notes = new TextBox
        {
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            BorderThickness = new Thickness(0),
            Background = System.Windows.Media.Brushes.Transparent,
            Foreground = SectionCard.Res("MutedBrush"),
            FontSize = 12,
            Margin = new Thickness(0, 6, 0, 0),
        };
        resultsPanel.Children.Add(_notes);
        root.Children.Add(Card("Your records", resultsPanel));

        // Donate and affiliate links at the end of the flow.
        var supportLine = new TextBlock { Foreground = SectionCard.Res("MutedBrush"), FontSize = 12, TextWrapping = TextWrapping.Wrap };
        supportLine.Inlines.Add(new Run("Always check your email provider's current instructions before publishing.   ·   "));
        supportLine.Inlines.Add(SupportCard.Link("♥ Support this free app", "https://www.maker-site.example/donate/", SectionCard.Res("DonateBrush")));
        supportLine.Inlines.Add(new Run("   ·   "));
        supportLine.Inlines.Add(SupportCard.Link("Need web hosting? Try Bluehost", "https://www.maker-site.example/bluehost/", null));
        supportLine.Inlines.Add(new Run(" (affiliate link)"));
        root.Children.Add(supportLine);

        // The ScrollViewer keeps all three cards reachable when the window is shrunk toward its
        // 560 minimum height.
        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = root };

        // Events are attached only after every control exists, so pre-filling the domain text
        // above raised no handler. The final Rebuild fills the outputs once.
        foreach (var box in _providerBoxes) Hook(box);
        Hook(_mx);
        Hook(_a);
        _domain.TextChanged += (_, _) => Rebuild();
        _ips.TextChanged += (_, _) => Rebuild();
        _rua.TextChanged += (_, _) => Rebuild();
        _all.SelectionChanged += (_, _) => Rebuild();
        _policy.SelectionChanged += (_, _) => Rebuild();
        _pct.SelectionChanged += (_, _) => Rebuild();
        Rebuild();
    }

    // Common providers and their SPF include names.
    private static readonly (string Name, string Include)[] Providers =
    {
        ("Google Workspace / Gmail", "_spf.google.com"),
        ("Microsoft 365", "spf.protection.outlook.com"),
        ("Zoho Mail", "zoho.com"),
        ("Mailchimp / Mandrill", "servers.mcsv.net"),
        ("SendGrid", "sendgrid.net"),
        ("Mailgun", "mailgun.org"),
        ("Amazon SES", "amazonses.com"),
        ("Postmark", "spf.mtasv.net"),
    };

    private readonly TextBox _domain;
    private readonly TextBox _ips;
    private readonly TextBox _rua;
    private readonly TextBox _spfOut;
    private readonly TextBox _dmarcOut;
    private readonly TextBox _notes;
    private readonly CheckBox _mx;
    private readonly CheckBox _a;
    /// <summary>
    /// Filled by the constructor in Providers order and read by index in Rebuild.
    /// </summary>
    private readonly List<CheckBox> _providerBoxes = new();
    private readonly ComboBox _all;
    private readonly ComboBox _policy;
    private readonly ComboBox _pct;

    /// <summary>
    /// Both events are needed because a check box raises Checked and Unchecked separately, and
    /// either change alters the SPF mechanisms.
    /// </summary>
    private void Hook(CheckBox box)
    {
        box.Checked += (_, _) => Rebuild();
        box.Unchecked += (_, _) => Rebuild();
    }

    private void Rebuild()
    {
        if (_notes is null || _dmarcOut is null)
        {
            return; // Fired inside the constructor before every field existed.
        }

        // When the typed domain does not parse, the records are still built with a placeholder
        // name instead of being blanked.
        var domain = DomainParser.TryParse(_domain.Text, out var d, out _)
            ? d
            : "yourdomain.com"; // Placeholder so the records are still copyable.

        // ----- SPF -----
        var spf = new List<string> { "v=spf1" };
        // Counts the mechanisms that cost a DNS lookup: mx, a and each include. The ip4 and ip6
        // entries add none.
        int lookups = 0;
        if (_mx.IsChecked == true) { spf.Add("mx"); lookups++; }
        if (_a.IsChecked == true) { spf.Add("a"); lookups++; }
        for (int i = 0; i < _providerBoxes.Count; i++)
        {
            if (_providerBoxes[i].IsChecked == true)
            {
                spf.Add("include:" + Providers[i].Include);
                lookups++;
            }
        }
        var invalidIps = new List<string>();
        foreach (var raw in _ips.Text.Split(new[] { ',', ' ', ';', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (System.Net.IPAddress.TryParse(raw.Split('/')[0], out var ip))
            {
                spf.Add((ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? "ip6:" : "ip4:") + raw);
            }
            else
            {
                invalidIps.Add(raw);
            }
        }
        // The all mechanism is always appended last. An index of -1 or 0 falls through to ~all.
        spf.Add(_all.SelectedIndex switch { 1 => "-all", 2 => "?all", _ => "~all" });
        _spfOut.Text = "Name: @  (or " + domain + ")\nValue: " + string.Join(" ", spf);

        // ----- DMARC -----
        string policy = _policy.SelectedIndex switch { 1 => "quarantine", 2 => "reject", _ => "none" };
        // Tags are joined with "; ". Quarantine at 50 percent with a report address gives
        // "v=DMARC1; p=quarantine; pct=50; rua=mailto:" followed by the address.
        var dm = new List<string> { "v=DMARC1", "p=" + policy };
        // A missing selection falls back to "100", which the next line then omits.
        var pct = _pct.SelectedItem as string ?? "100";
        if (pct != "100") dm.Add("pct=" + pct);
        var rua = _rua.Text.Trim();
        // Only a non-blank address adds rua, and surrounding whitespace is removed first.
        if (rua.Length > 0) dm.Add("rua=mailto:" + rua);
        _dmarcOut.Text = "Name: _dmarc  (i.e. _dmarc." + domain + ")\nValue: " + string.Join("; ", dm);

        // ----- Notes -----
        var sb = new System.Text.StringBuilder();
        // The first line is always present. The later lines depend on the lookup count, any
        // rejected IP entries and the chosen policy.
        sb.AppendLine("Publish each record as a TXT record in your DNS. A domain should have only one SPF record, so merge this with any existing one.");
        if (lookups > 10) sb.AppendLine("Warning: SPF allows at most 10 DNS lookups, and this record may exceed that.");
        if (invalidIps.Count > 0) sb.AppendLine("Ignored (not valid IP addresses): " + string.Join(", ", invalidIps));
        if (policy == "none") sb.AppendLine("Tip: start with p=none and a report address, then move to quarantine or reject once the reports look clean.");
        // TrimEnd strips the newline left by the last AppendLine, so the box ends without a blank
        // line.
        _notes.Text = sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Gives every field and output title the same caption style. The top margin spaces the groups
    /// apart.
    /// </summary>
    private static TextBlock Label(string text) => new()
    {
        Text = text,
        Foreground = SectionCard.Res("MutedBrush"),
        FontSize = 12,
        Margin = new Thickness(0, 8, 0, 4),
    };

    /// <summary>
    /// Wraps a title and body in a rounded, bordered panel. The top margin separates successive
    /// cards.
    /// </summary>
    private static Border Card(string title, UIElement body)
    {
        var inner = new StackPanel();
        inner.Children.Add(new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = SectionCard.Res("TextBrush") });
        inner.Children.Add(body);
        return new Border
        {
            Background = SectionCard.Res("Panel"),
            BorderBrush = SectionCard.Res("Line"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(18, 14, 18, 14),
            Margin = new Thickness(0, 14, 0, 0),
            Child = inner,
        };
    }

    /// <summary>
    /// Builds a read-only monospace box, so record text can be selected but not edited. Rebuild
    /// overwrites it on every change.
    /// </summary>
    private static TextBox Output() => new()
    {
        IsReadOnly = true,
        TextWrapping = TextWrapping.Wrap,
        FontFamily = new FontFamily("Consolas"),
        FontSize = 13,
        Padding = new Thickness(8),
        Background = SectionCard.Res("Bg"),
        Foreground = SectionCard.Res("TextBrush"),
        BorderBrush = SectionCard.Res("Line"),
    };

    /// <summary>
    /// This is an instance method rather than a static one because the error message box is owned
    /// by this window.
    /// </summary>
    private UIElement OutputRow(string title, TextBox box)
    {
        var copy = new Button
        {
            Content = "Copy",
            Style = (Style)Application.Current.FindResource("GhostButton"),
            Padding = new Thickness(14, 5, 14, 5),
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        // After the await, the handler resumes on the UI thread, so the button label can be set
        // back to Copy after about 1.2 seconds.
        copy.Click += async (_, _) =>
        {
            try
            {
                // Clipboard.SetText can throw when another process holds the clipboard. The catch
                // shows the message instead of letting the exception escape the click handler.
                Clipboard.SetText(box.Text);
                copy.Content = "Copied ✓";
                await System.Threading.Tasks.Task.Delay(1200);
                copy.Content = "Copy";
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, AppInfo.Name);
            }
        };

        // The star column lets the record box take the remaining width, while the Auto column
        // keeps the button at its natural size.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(box, 0);
        Grid.SetColumn(copy, 1);
        grid.Children.Add(box);
        grid.Children.Add(copy);

        var row = new StackPanel();
        row.Children.Add(Label(title));
        row.Children.Add(grid);
        return row;
    }
}
