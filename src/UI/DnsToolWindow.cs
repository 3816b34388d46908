/*
 * Runs a single DNS query, chosen by name and record type, and prints the raw answer as text.
 * LookupAsync sends an IP address to DnsService.ReverseAsync for its PTR name. Any other input
 * goes through DomainParser and then DnsService.QueryAsync for the type picked in the combo box.
 * The answer becomes a status line with the DNSSEC AD flag, followed by one fixed-width line per
 * record. A new lookup or closing the window cancels the one in progress.
 */
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelleRia.Services;

namespace PelleRia.UI;

/// <summary>
/// Asks the resolvers for one record type of one name and shows the raw answer; an IP address
/// gets its reverse (PTR) name.
/// </summary>
public sealed class DnsToolWindow : Window
{
    /// <summary>
    /// These are the choices in the type box. The first, A, is selected when the window opens.
    /// </summary>
    private static readonly string[] Types = ["A", "AAAA", "CNAME", "MX", "NS", "TXT", "SOA", "CAA", "DNSKEY", "PTR", "SRV"];

    /// <summary>Record type numbers as the resolvers return them, for the answer lines.</summary>
    private static readonly Dictionary<int, string> TypeNames = new()
    {
        [1] = "A", [2] = "NS", [5] = "CNAME", [6] = "SOA", [12] = "PTR", [15] = "MX", [16] = "TXT",
        [28] = "AAAA", [33] = "SRV", [46] = "RRSIG", [48] = "DNSKEY", [257] = "CAA",
    };

    private readonly TextBox _name;
    private readonly ComboBox _type;
    private readonly TextBox _output;
    private CancellationTokenSource? _cts;

    /// <summary>initial prefills the name box.</summary>
    public DnsToolWindow(string initial)
    {
        Title = "DNS lookup tool – Seldelio DomainScope";
        Width = 760;
        Height = 600;
        MinWidth = 560;
        MinHeight = 400;
        Background = SectionCard.Res("Bg");
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 14;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var top = new StackPanel { Margin = new Thickness(20, 16, 20, 10) };
        top.Children.Add(new TextBlock
        {
            Text = "DNS lookup tool",
            FontSize = 24,
            FontWeight = FontWeights.Bold,
            Foreground = SectionCard.Res("TextBrush"),
        });
        top.Children.Add(new TextBlock
        {
            Text = "Query one record type of a name, or type an IP address for its reverse DNS name.",
            Foreground = SectionCard.Res("MutedBrush"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 10),
        });
        var bar = new DockPanel();
        var go = new Button
        {
            Content = "Look up",
            Style = (Style)Application.Current.FindResource("AccentButton"),
            IsDefault = true,
            Margin = new Thickness(8, 0, 0, 0),
        };
        go.Click += (_, _) => _ = LookupAsync();
        _type = new ComboBox { ItemsSource = Types, SelectedIndex = 0, Width = 100, Margin = new Thickness(8, 0, 0, 0), VerticalContentAlignment = VerticalAlignment.Center };
        // Docked children are laid out in the order they are added, so the button takes the right
        // edge and the type box sits to its left. The name box, added last, fills the width that
        // remains.
        DockPanel.SetDock(go, Dock.Right);
        DockPanel.SetDock(_type, Dock.Right);
        bar.Children.Add(go);
        bar.Children.Add(_type);
        _name = new TextBox { Style = (Style)Application.Current.FindResource("SearchBox"), Text = initial };
        bar.Children.Add(_name);
        top.Children.Add(bar);

        _output = new TextBox
        {
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 13,
            Padding = new Thickness(8),
            Background = SectionCard.Res("Panel"),
            Foreground = SectionCard.Res("TextBrush"),
            BorderBrush = SectionCard.Res("Line"),
            Margin = new Thickness(20, 0, 20, 16),
        };

        var page = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        page.Children.Add(top);
        page.Children.Add(_output);
        Content = page;

        Closed += (_, _) => _cts?.Cancel();
    }

    /// <summary>Runs the query and writes the status and each answer into the output box.</summary>
    private async Task LookupAsync()
    {
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        var input = _name.Text.Trim();
        // The cast relies on the selected item being one of the Types strings. The list starts at
        // index 0 and isn't editable.
        var type = (string)_type.SelectedItem;
        _output.Text = "Looking up…";
        try
        {
            // The address check comes before the name check, so for an IP the selected record type
            // is ignored and only the reverse lookup runs.
            if (IPAddress.TryParse(input, out _))
            {
                var ptr = await DnsService.ReverseAsync(input, ct);
                // A null from ReverseAsync is reported as "no PTR name found", not as an error.
                _output.Text = ptr is null ? $"No reverse DNS (PTR) name found for {input}." : $"{input}  PTR  {ptr}";
                return;
            }
            if (!DomainParser.TryParse(input, out var host, out var error))
            {
                _output.Text = error;
                return;
            }
            var result = await DnsService.QueryAsync(host, type, ct);
            var sb = new StringBuilder();
            sb.AppendLine($"{host}  {type}");
            // Status 0 prints as NOERROR and 3 as NXDOMAIN. Any other code is shown by number, so
            // 2 gives “code 2”. The AD flag is reported on the same line.
            sb.AppendLine("Status: " + (result.Status switch { 0 => "NOERROR", 3 => "NXDOMAIN", var code => $"code {code}" })
                          + (result.Ad ? "   ·   AD (DNSSEC validated)" : "   ·   not DNSSEC validated"));
            sb.AppendLine();
            if (result.Answers.Count == 0)
            {
                sb.AppendLine("No records of this type.");
            }
            foreach (var a in result.Answers)
            {
                // TXT data arrives in quoted chunks, names with the resolver's trailing dot.
                var data = a.Type == 16 ? DnsService.CleanTxt(a.Data) : DnsService.TrimDot(a.Data);
                // Types missing from TypeNames print as TYPE plus the number. Name and TTL are
                // left-aligned in seven characters, so an MX record with TTL 300 reads “MX
                // TTL 300     ” followed by its data.
                var name = TypeNames.TryGetValue(a.Type, out var n) ? n : $"TYPE{a.Type}";
                sb.AppendLine($"{name,-7} TTL {a.Ttl,-7} {data}");
            }
            _output.Text = sb.ToString();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The window closed or a new lookup started.
        }
        catch (Exception ex)
        {
            // Any failure other than this lookup's own cancellation replaces the output with its
            // message.
            _output.Text = "The lookup failed: " + ex.Message;
        }
    }
}
