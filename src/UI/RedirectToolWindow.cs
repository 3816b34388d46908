/*
 * Traces the redirect chain of a web address and prints each hop's status, address and timing,
 * then the headers of the last response. CheckAsync turns the typed text into an http or https Uri
 * and then loops, sending one request per hop and printing as it goes. It follows each 3xx
 * Location until a non-redirect arrives or MaxHops is reached. Output builds up in one
 * StringBuilder, so hops already printed stay visible if a later hop fails. A new check or closing
 * the window cancels the one running.
 */
using System.Diagnostics;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelleRia.Services;

namespace PelleRia.UI;

/// <summary>
/// Follows an address's redirects one hop at a time and shows each hop, then the headers of the
/// final response.
/// </summary>
public sealed class RedirectToolWindow : Window
{
    /// <summary>Hops followed before giving up, so a redirect loop ends.</summary>
    private const int MaxHops = 10;

    private readonly TextBox _url;
    private readonly TextBox _output;
    private CancellationTokenSource? _cts;

    /// <summary>initial prefills the address box, and null leaves it empty.</summary>
    public RedirectToolWindow(string? initial)
    {
        Title = "Redirect & headers checker – Seldelio DomainScope";
        Width = 860;
        Height = 640;
        MinWidth = 600;
        MinHeight = 420;
        Background = SectionCard.Res("Bg");
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 14;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var top = new StackPanel { Margin = new Thickness(20, 16, 20, 10) };
        top.Children.Add(new TextBlock
        {
            Text = "Redirect & headers checker",
            FontSize = 24,
            FontWeight = FontWeights.Bold,
            Foreground = SectionCard.Res("TextBrush"),
        });
        top.Children.Add(new TextBlock
        {
            Text = "Type an address or a domain (http:// is assumed) to see every redirect it takes and the headers of the final page.",
            Foreground = SectionCard.Res("MutedBrush"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 10),
        });
        var bar = new DockPanel();
        var go = new Button
        {
            Content = "Check",
            Style = (Style)Application.Current.FindResource("AccentButton"),
            IsDefault = true,
            Margin = new Thickness(8, 0, 0, 0),
        };
        go.Click += (_, _) => _ = CheckAsync();
        DockPanel.SetDock(go, Dock.Right);
        bar.Children.Add(go);
        _url = new TextBox { Style = (Style)Application.Current.FindResource("SearchBox"), Text = initial ?? "" };
        bar.Children.Add(_url);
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

    /// <summary>Requests the address without following redirects, then each Location in turn.</summary>
    private async Task CheckAsync()
    {
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        var text = _url.Text.Trim();
        if (!text.Contains("://")) text = "http://" + text;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var url) || url.Scheme is not ("http" or "https"))
        {
            _output.Text = $"“{_url.Text.Trim()}” doesn't look like a web address.";
            return;
        }

        var sb = new StringBuilder();
        _output.Text = "Checking…";
        try
        {
            for (var hop = 1; ; hop++)
            {
                var sw = Stopwatch.StartNew();
                // With ResponseHeadersRead the call returns once the headers arrive, so the timing
                // runs only until the headers, not through the body. The using declaration
                // disposes each response at the end of its iteration, including when the loop
                // continues.
                using var resp = await Http.NoRedirect.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
                sw.Stop();
                var location = resp.Headers.Location;
                sb.AppendLine($"{hop}. {(int)resp.StatusCode} {resp.ReasonPhrase}   {url}   ({sw.ElapsedMilliseconds} ms)");
                if (location is not null) sb.AppendLine($"   Location: {location}");
                _output.Text = sb.ToString();

                // A Location may be relative, so it is resolved against the address that sent it.
                if ((int)resp.StatusCode is >= 300 and < 400 && location is not null && hop < MaxHops)
                {
                    url = new Uri(url, location);
                    continue;
                }
                if ((int)resp.StatusCode is >= 300 and < 400 && location is not null)
                {
                    sb.AppendLine($"Stopped after {MaxHops} hops.");
                }

                sb.AppendLine();
                sb.AppendLine("Headers of the final response:");
                // Response headers come first, then content headers such as Content-Type. A header
                // with several values prints them joined by commas.
                foreach (var (name, values) in resp.Headers.Concat(resp.Content.Headers))
                {
                    sb.AppendLine($"{name}: {string.Join(", ", values)}");
                }
                _output.Text = sb.ToString();
                return;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The window closed or a new check started.
        }
        catch (Exception ex)
        {
            // Any failure other than this check's own cancellation is added below the hops already
            // shown.
            sb.AppendLine("Error: " + ex.Message);
            _output.Text = sb.ToString();
        }
    }
}
