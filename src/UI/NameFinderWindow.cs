/*
 * Takes the name part of what was typed and checks it under a fixed list of 18 extensions, showing
 * one grid row per resulting domain. FindAsync derives and validates the name, then fills the
 * bound collection with a FinderRow per extension. It then runs CheckAsync for all rows at once,
 * and each check sets its row's Available and Status as its answer arrives. When the owner is a
 * MainWindow, a double-clicked row is passed to its LookupDomain. A new search or closing the
 * window cancels the checks in flight.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using PelleRia.Services;

namespace PelleRia.UI;

/// <summary>
/// Finds every domain registered under a name, across all TLDs: one DNS check of the name under
/// each common extension.
/// </summary>
public sealed class NameFinderWindow : Window
{
    /// <summary>The extensions tried, each with the kind of extension it is.</summary>
    private static readonly (string Tld, string Idea)[] Extensions =
    [
        ("com", "Classic, the most trusted"),
        ("net", "Classic alternative"),
        ("org", "Organisations and non-profits"),
        ("info", "Information sites"),
        ("biz", "Business"),
        ("co", "Short for company"),
        ("io", "Tech and startups"),
        ("ai", "AI and tech"),
        ("dev", "Developers (HTTPS only)"),
        ("app", "Apps (HTTPS only)"),
        ("xyz", "Generic, low cost"),
        ("online", "Generic"),
        ("shop", "Online shops"),
        ("me", "Personal"),
        ("uk", "Country: United Kingdom"),
        ("co.uk", "Country: UK businesses"),
        ("de", "Country: Germany"),
        ("eu", "Region: European Union"),
    ];

    private readonly TextBox _name;
    private readonly TextBlock _info;
    /// <summary>
    /// This collection is bound as the grid's ItemsSource, so adding or clearing rows updates the
    /// grid directly.
    /// </summary>
    private readonly ObservableCollection<FinderRow> _rows = new();
    private CancellationTokenSource? _cts;

    /// <summary>initial is what was typed; its first label is the name.</summary>
    public NameFinderWindow(string initial)
    {
        Title = "Name finder – Seldelio DomainScope";
        Width = 720;
        Height = 680;
        MinWidth = 560;
        MinHeight = 440;
        Background = SectionCard.Res("Bg");
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 14;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var top = new StackPanel { Margin = new Thickness(20, 16, 20, 10) };
        top.Children.Add(new TextBlock
        {
            Text = "Name finder",
            FontSize = 24,
            FontWeight = FontWeights.Bold,
            Foreground = SectionCard.Res("TextBrush"),
        });
        top.Children.Add(new TextBlock
        {
            Text = "Finds every domain registered under a name, across all the common extensions. Double-click one to look it up.",
            Foreground = SectionCard.Res("MutedBrush"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 10),
        });
        var bar = new DockPanel();
        var find = new Button
        {
            Content = "Find",
            Style = (Style)Application.Current.FindResource("AccentButton"),
            IsDefault = true,
            Margin = new Thickness(8, 0, 0, 0),
        };
        find.Click += (_, _) => _ = FindAsync();
        DockPanel.SetDock(find, Dock.Right);
        bar.Children.Add(find);
        _name = new TextBox { Style = (Style)Application.Current.FindResource("SearchBox"), Text = initial };
        bar.Children.Add(_name);
        top.Children.Add(bar);
        _info = new TextBlock { Foreground = SectionCard.Res("MutedBrush"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        top.Children.Add(_info);

        var grid = new DataGrid
        {
            ItemsSource = _rows,
            AutoGenerateColumns = false,
            IsReadOnly = true,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            HorizontalGridLinesBrush = SectionCard.Res("Line"),
            Background = SectionCard.Res("Panel"),
            BorderBrush = SectionCard.Res("Line"),
            Margin = new Thickness(20, 0, 20, 16),
        };
        grid.Columns.Add(new DataGridTextColumn { Header = "Domain", Binding = new Binding(nameof(FinderRow.Domain)) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Kind", Binding = new Binding(nameof(FinderRow.Idea)) });
        // The Status text uses GoodBrush only for rows marked Available. Every other row gets null
        // from the selector.
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = "Status",
            Binding = new Binding(nameof(FinderRow.Status)),
            ElementStyle = AttentionBrush.Style(nameof(FinderRow.Status), r => r is FinderRow { Available: true } ? "GoodBrush" : null),
        });
        // Only a double-click on a row counts, not one on the column headers.
        grid.MouseDoubleClick += (_, e) =>
        {
            // ContainerFromElement finds the row holding the clicked element. The lookup runs only
            // when the window's Owner is a MainWindow; otherwise the double-click does nothing.
            if (ItemsControl.ContainerFromElement(grid, (DependencyObject)e.OriginalSource) is DataGridRow { Item: FinderRow row }
                && Owner is MainWindow main)
            {
                main.LookupDomain(row.Domain);
            }
        };

        var page = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        page.Children.Add(top);
        page.Children.Add(grid);
        Content = page;

        Closed += (_, _) => _cts?.Cancel();
    }

    /// <summary>Lists the name under every extension and checks each one's nameservers.</summary>
    private async Task FindAsync()
    {
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        // Clearing drops the previous search's rows from the grid. Any of its checks still
        // finishing only update rows that are no longer shown.
        _rows.Clear();

        // The first label of the registered domain: "acme.com", "https://www.acme.co.uk/shop" and "acme" give "acme".
        var typed = _name.Text.Trim();
        // If DomainParser rejects the text, the raw text is lowercased and the part before its
        // first dot is used instead. Either way, a single label remains.
        var name = (DomainParser.TryParse(typed, out var host, out _) ? DomainParser.GuessApex(host) : typed.ToLowerInvariant()).Split('.')[0];
        // The name must make a valid domain under an extension, so DomainParser has the last word.
        if (!DomainParser.TryParse(name + ".com", out _, out var error))
        {
            _info.Text = error;
            return;
        }
        _info.Text = "Based on DNS only: a name can be registered without any DNS records, so confirm availability with a registrar.";

        // All 18 rows go into the grid before any check starts. Every domain is listed at once,
        // and its status fills in as its query returns, in whatever order they finish.
        var rows = Extensions.Select(x => new FinderRow($"{name}.{x.Tld}", x.Idea)).ToList();
        foreach (var row in rows)
        {
            _rows.Add(row);
        }
        // CheckAsync catches its own failures, so one failing extension doesn't fault the whole
        // wait.
        await Task.WhenAll(rows.Select(row => CheckAsync(row, ct)));
    }

    /// <summary>Reads the NS answer as ExtraServices.OtherTldsAsync does.</summary>
    private static async Task CheckAsync(FinderRow row, CancellationToken ct)
    {
        try
        {
            var r = await DnsService.QueryAsync(row.Domain, "NS", ct);
            // Available is set before Status, whose change recolours the cell.
            row.Available = r.Status == 3 && r.Answers.Count == 0;
            // Looks available needs NXDOMAIN with an empty answer. An NS record in the answer
            // gives Registered. Any other reply, such as NOERROR with only a CNAME, gives Exists
            // in DNS.
            row.Status = row.Available ? "Looks available"
                : r.Answers.Any(a => a.Type == 2) ? "Registered"
                : "Exists in DNS";
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The window closed or a new search started.
        }
        catch
        {
            // Any other failure marks just this row as failed. That includes a cancellation that
            // isn't caused by this search's token.
            row.Status = "Lookup failed";
        }
    }
}
