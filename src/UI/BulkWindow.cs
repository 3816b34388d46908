using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using PelleRia.Models;
using PelleRia.Services;

namespace PelleRia.UI;

/// <summary>
/// Looks up a list of domains, a few at a time, into one table: registration, expiry, SSL,
/// website, email and health per domain.
/// </summary>
public sealed class BulkWindow : Window
{
    private readonly TextBox _box;
    private readonly ObservableCollection<BulkRow> _rows = new();
    private CancellationTokenSource? _cts;

    /// <summary>
    /// text holds the domains, one a line or as CSV; lookup starts checking them at once.
    /// </summary>
    public BulkWindow(string text, bool lookup)
    {
        Title = "Bulk lookup – Seldelio DomainScope";
        Width = 1000;
        Height = 680;
        MinWidth = 700;
        MinHeight = 480;
        Background = SectionCard.Res("Bg");
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 14;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var top = new StackPanel { Margin = new Thickness(20, 16, 20, 10) };
        top.Children.Add(new TextBlock
        {
            Text = "Bulk lookup",
            FontSize = 24,
            FontWeight = FontWeights.Bold,
            Foreground = SectionCard.Res("TextBrush"),
        });
        top.Children.Add(new TextBlock
        {
            Text = "One domain per line (from a CSV file, the first column). Double-click a result to open its full report.",
            Foreground = SectionCard.Res("MutedBrush"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 10),
        });
        _box = new TextBox
        {
            Text = string.Join(Environment.NewLine, Parse(text)),
            AcceptsReturn = true,
            Height = 120,
            Padding = new Thickness(8),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Foreground = SectionCard.Res("TextBrush"),
            BorderBrush = SectionCard.Res("Line"),
        };
        top.Children.Add(_box);
        var go = new Button
        {
            Content = "Look up",
            Style = (Style)Application.Current.FindResource("AccentButton"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 10, 0, 0),
        };
        go.Click += (_, _) => _ = RunAsync();
        top.Children.Add(go);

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
        grid.Columns.Add(Column("Domain", nameof(BulkRow.Domain)));
        grid.Columns.Add(Column("Status", nameof(BulkRow.Status), r => r is BulkRow { Available: true } ? "GoodBrush" : null));
        grid.Columns.Add(Column("Registrar", nameof(BulkRow.Registrar)));
        // The thresholds of the Overview's Expires row: under 30 days Bad, under 90 Warn.
        grid.Columns.Add(Column("Expires", nameof(BulkRow.Expires), r => (r as BulkRow)?.ExpiresInDays switch
        {
            < 30 => "BadBrush",
            < 90 => "WarnBrush",
            _ => null,
        }));
        grid.Columns.Add(Column("SSL", nameof(BulkRow.Ssl), r => r is BulkRow { SslProblem: true } ? "BadBrush" : null));
        grid.Columns.Add(Column("Website", nameof(BulkRow.Site)));
        grid.Columns.Add(Column("Email", nameof(BulkRow.Email)));
        grid.Columns.Add(Column("Health", nameof(BulkRow.Health)));
        // Only a double-click on a row counts, not one on the column headers.
        grid.MouseDoubleClick += (_, e) =>
        {
            if (ItemsControl.ContainerFromElement(grid, (DependencyObject)e.OriginalSource) is DataGridRow { Item: BulkRow row }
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

        // Closing the window stops whatever is still being looked up.
        Closed += (_, _) => _cts?.Cancel();
        if (lookup)
        {
            Loaded += (_, _) => _ = RunAsync();
        }
    }

    /// <summary>
    /// The domains in the text, one a line, CSV lines by their first field; blank, invalid and
    /// repeated entries are left out.
    /// </summary>
    private static List<string> Parse(string text)
    {
        var hosts = new List<string>();
        foreach (var line in text.Split('\n'))
        {
            var field = line.Split(',')[0].Trim().Trim('"');
            if (DomainParser.TryParse(field, out var host, out _) && !hosts.Contains(host))
            {
                hosts.Add(host);
            }
        }
        return hosts;
    }

    /// <summary>Checks every domain in the box, at most the Settings' number at a time.</summary>
    private async Task RunAsync()
    {
        // A second press starts over; the first run's lookups stop writing into their old rows.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _rows.Clear();
        foreach (var host in Parse(_box.Text))
        {
            _rows.Add(new BulkRow(host));
        }
        using var gate = new SemaphoreSlim(SettingsService.Load().BulkConcurrency);
        await Task.WhenAll(_rows.ToList().Select(row => CheckAsync(row, gate, ct)));
    }

    /// <summary>Runs the checks for one domain into its own Findings and fills its row.</summary>
    private static async Task CheckAsync(BulkRow row, SemaphoreSlim gate, CancellationToken ct)
    {
        try
        {
            await gate.WaitAsync(ct);
            try
            {
                row.Status = "Checking…";
                var f = new Findings { Host = row.Domain };
                var dns = await DnsService.ResolveAsync(row.Domain, ct);
                EmailService.Build(dns, f);
                await Task.WhenAll(
                    RegistrationService.LookupAsync(dns, f, ct),
                    TlsService.InspectAsync(row.Domain, f, ct),
                    WebService.InspectAsync(row.Domain, f, ct));

                // ExpiresInDays, SslProblem and Available raise no change event, so each is set
                // before the text its cell colour is bound with.
                row.Registrar = f.Registrar ?? "";
                row.ExpiresInDays = f.ExpiresInDays;
                row.Expires = f.Expires is { } e
                    ? Fmt.Date(e) + (f.ExpiresInDays is < 0 ? "  (expired)" : $"  (in {f.ExpiresInDays} days)")
                    : "";
                // As the hero card: untrusted, expired or under 14 days left, or HTTPS failing.
                row.SslProblem = f.HttpsProblem || f.CertDaysLeft is { } cd && (!f.CertTrusted || cd < 14);
                row.Ssl = f.CertDaysLeft is { } days
                    ? !f.CertTrusted ? "Not trusted" : days < 0 ? "Expired" : $"Valid, {days} days left"
                    : f.HttpsProblem ? "HTTPS problem" : "";
                row.Site = f.StatusCode is { } code ? $"HTTP {code}" + (f.ResponseMs is { } ms ? $" in {ms} ms" : "") : "";
                row.Email = $"SPF {HeroCard.Tick(f.Spf)}  ·  DMARC {HeroCard.Tick(f.Dmarc)}";
                row.Available = f.Registered == false;
                if (row.Available)
                {
                    row.Status = "Looks unregistered";
                }
                else
                {
                    var h = HealthService.Compute(f);
                    row.Health = $"{h.Score} ({h.Grade})";
                    row.Status = "Done";
                }
            }
            finally
            {
                gate.Release();
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The window closed or the list was started again.
        }
        catch (Exception ex)
        {
            row.Status = ex.Message;
        }
    }

    /// <summary>
    /// A text column; attention, when given, names the brush for a row's cell (null: the plain
    /// text colour).
    /// </summary>
    private static DataGridTextColumn Column(string header, string path, Func<object, string?>? attention = null)
    {
        var column = new DataGridTextColumn { Header = header, Binding = new Binding(path) };
        if (attention is not null)
        {
            column.ElementStyle = AttentionBrush.Style(path, attention);
        }
        return column;
    }
}

/// <summary>
/// Colours a grid cell from its row. Bound to the cell's own text and to the row itself, so the
/// colour is worked out again whenever that text changes, reading the row's current flags.
/// </summary>
internal sealed class AttentionBrush(Func<object, string?> pick) : IMultiValueConverter
{
    /// <summary>A cell style whose text colour follows pick for the row, bound through path.</summary>
    public static Style Style(string path, Func<object, string?> pick)
    {
        var binding = new MultiBinding { Converter = new AttentionBrush(pick) };
        binding.Bindings.Add(new Binding(path));
        binding.Bindings.Add(new Binding());
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(TextBlock.ForegroundProperty, binding));
        return style;
    }

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) =>
        SectionCard.Res(pick(values[1]) ?? "TextBrush");

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
