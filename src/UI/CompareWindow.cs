/*
 * Checks two domains at the same time and shows one table comparing the Overview section built
 * from each. The Compare button starts CompareAsync, which parses both boxes and runs CheckAsync
 * for each domain. It then passes each Findings to MainWindow.BuildOverview and lays the two
 * Sections out through Table and Cell. One CancellationTokenSource field is shared by each run and
 * the Closed handler, so starting a new comparison or closing the window cancels the one in
 * flight.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelleRia.Models;
using PelleRia.Services;

namespace PelleRia.UI;

/// <summary>
/// Checks two domains and sets their Overviews side by side, row by row, marking where they
/// differ.
/// </summary>
public sealed class CompareWindow : Window
{
    private readonly TextBox _first;
    private readonly TextBox _second;
    /// <summary>
    /// Holds whatever the latest run shows: a status line, an error line or the comparison table.
    /// Each run clears it first.
    /// </summary>
    private readonly StackPanel _result = new() { Margin = new Thickness(20, 0, 20, 16) };
    private CancellationTokenSource? _cts;

    /// <summary>initial prefills the first domain box.</summary>
    public CompareWindow(string initial)
    {
        Title = "Compare two domains – Seldelio DomainScope";
        Width = 960;
        Height = 680;
        MinWidth = 680;
        MinHeight = 440;
        Background = SectionCard.Res("Bg");
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 14;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var top = new StackPanel { Margin = new Thickness(20, 16, 20, 10) };
        top.Children.Add(new TextBlock
        {
            Text = "Compare two domains",
            FontSize = 24,
            FontWeight = FontWeights.Bold,
            Foreground = SectionCard.Res("TextBrush"),
        });
        top.Children.Add(new TextBlock
        {
            Text = "Checks registration, DNS, hosting, SSL, the website and email for both, then sets their overviews side by side. Differences are highlighted.",
            Foreground = SectionCard.Res("MutedBrush"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 10),
        });
        var bar = new Grid();
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _first = new TextBox { Style = (Style)Application.Current.FindResource("SearchBox"), Text = initial };
        _second = new TextBox { Style = (Style)Application.Current.FindResource("SearchBox"), Margin = new Thickness(8, 0, 0, 0) };
        var go = new Button
        {
            Content = "Compare",
            Style = (Style)Application.Current.FindResource("AccentButton"),
            IsDefault = true,
            Margin = new Thickness(8, 0, 0, 0),
        };
        // The returned task is discarded. Failures from the checks are reported inside
        // CompareAsync, in the result panel.
        go.Click += (_, _) => _ = CompareAsync();
        Grid.SetColumn(_second, 1);
        Grid.SetColumn(go, 2);
        bar.Children.Add(_first);
        bar.Children.Add(_second);
        bar.Children.Add(go);
        top.Children.Add(bar);

        var page = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        page.Children.Add(top);
        page.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _result });
        Content = page;

        Closed += (_, _) => _cts?.Cancel();
    }

    /// <summary>Checks both domains at once, then lays out their Overviews.</summary>
    private async Task CompareAsync()
    {
        // A previous run that stops on its cancelled token ends in the silent cancellation catch
        // below, not in the error branch that would overwrite this run's panel.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _result.Children.Clear();
        // The second box is parsed only if the first succeeds, so error carries the message of
        // whichever box failed first.
        if (!DomainParser.TryParse(_first.Text, out var a, out var error)
            || !DomainParser.TryParse(_second.Text, out var b, out error))
        {
            _result.Children.Add(Line(error, "BadBrush"));
            return;
        }
        _result.Children.Add(Line($"Checking {a} and {b}…", "MutedBrush"));
        try
        {
            // Both domains are checked at the same time. Task.WhenAll returns results in argument
            // order, so found[0] belongs to the first box and found[1] to the second. If either
            // check throws, the exception reaches a catch below and no table is shown.
            var found = await Task.WhenAll(CheckAsync(a, ct), CheckAsync(b, ct));
            _result.Children.Clear();
            _result.Children.Add(Table(MainWindow.BuildOverview(found[0]), MainWindow.BuildOverview(found[1])));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The window closed or a new comparison started.
        }
        catch (Exception ex)
        {
            // Any other failure reaches this branch and replaces the status line with its message.
            // That includes a cancellation that isn't caused by this run's token.
            _result.Children.Clear();
            _result.Children.Add(Line(ex.Message, "BadBrush"));
        }
    }

    /// <summary>
    /// The checks the Overview draws on, joined as MainWindow.RunLookupAsync joins them, into one
    /// domain's own Findings.
    /// </summary>
    private static async Task<Findings> CheckAsync(string host, CancellationToken ct)
    {
        var f = new Findings { Host = host };
        // DNS is resolved first because the two section builders and two of the lookups below all
        // take its result.
        var dns = await DnsService.ResolveAsync(host, ct);
        // These two set the apex, Resolves, SPF and DMARC; their sections aren't shown here.
        DnsService.BuildSection(dns, f);
        EmailService.Build(dns, f);
        // These four run concurrently and all write into the same Findings. Registration and IP
        // details work from the DNS result, while TLS and the website are probed by host name.
        await Task.WhenAll(
            RegistrationService.LookupAsync(dns, f, ct),
            IpService.LookupAsync(dns, f, ct),
            TlsService.InspectAsync(host, f, ct),
            WebService.InspectAsync(host, f, ct));
        return f;
    }

    /// <summary>One line per key found in either Overview, with differing values highlighted.</summary>
    private static Border Table(Section left, Section right)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Keys come in first-seen order: the left section's keys, then any that only the right
        // has. For left rows A, B and right rows B, C, the table has rows A, B, C. A key repeated
        // within one section yields a single line showing its first value.
        var keys = left.Rows.Concat(right.Rows).Select(r => r.Key).Distinct().ToList();
        foreach (var key in keys)
        {
            var l = left.Rows.FirstOrDefault(x => x.Key == key);
            var r = right.Rows.FirstOrDefault(x => x.Key == key);
            // A key present on just one side compares a value with null, so it is highlighted as a
            // difference.
            var differs = l?.Value != r?.Value;
            var i = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            if (differs)
            {
                // The highlight is added before the row's cells. Later children of a Grid draw on
                // top, so the text sits over the tinted band.
                var mark = new Border { Background = SectionCard.Res("WarnSoft"), CornerRadius = new CornerRadius(4) };
                Grid.SetRow(mark, i);
                Grid.SetColumnSpan(mark, 3);
                grid.Children.Add(mark);
            }
            Cell(grid, i, 0, key, "MutedBrush");
            // A missing row is Info, in the plain text colour.
            Cell(grid, i, 1, l?.Value ?? "—", HeroCard.Keys(l?.Level ?? Level.Info).color);
            Cell(grid, i, 2, r?.Value ?? "—", HeroCard.Keys(r?.Level ?? Level.Info).color);
        }
        return new Border
        {
            Background = SectionCard.Res("Panel"),
            BorderBrush = SectionCard.Res("Line"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 12, 14, 12),
            Child = grid,
        };
    }

    private static void Cell(Grid grid, int row, int column, string text, string brush)
    {
        var cell = new TextBlock
        {
            Text = text,
            Foreground = SectionCard.Res(brush),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(6, 4, 6, 4),
        };
        Grid.SetRow(cell, row);
        Grid.SetColumn(cell, column);
        grid.Children.Add(cell);
    }

    private static TextBlock Line(string text, string brush) => new()
    {
        Text = text,
        Foreground = SectionCard.Res(brush),
        TextWrapping = TextWrapping.Wrap,
    };
}
