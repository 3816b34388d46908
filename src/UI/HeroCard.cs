/*
 * Builds the dashboard banner for a domain lookup. Loading shows a placeholder, and Build shows a
 * score badge, a summary line, coloured fact chips and an optional registration timeline. Both are
 * framed by the same gradient Shell. Build takes the score from HealthService.Compute and turns
 * score bands into a pair of brush resource keys through Keys, which the chips also use. FinderRow
 * is a separate bindable row whose Status setter raises PropertyChanged, so a bound grid can
 * refresh each row as its result arrives.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using PelleRia.Models;
using PelleRia.Services;
using static PelleRia.UI.SectionCard;

namespace PelleRia.UI;

/// <summary>
/// The summary banner at the top of the dashboard: how healthy the domain is at a glance,
/// shown the moment a lookup finishes.
/// </summary>
public static class HeroCard
{
    /// <summary>
    /// Casts the resource found by key to SolidColorBrush and returns its Color for use as a
    /// gradient stop; a resource of any other brush type throws InvalidCastException here.
    /// </summary>
    private static Color C(string key) => ((SolidColorBrush)Res(key)).Color;

    /// <summary>
    /// Returns two resource keys, a strong one for text or fills and a soft one for tinted
    /// backgrounds; any other level, such as Info, falls back to neutral text on PanelAlt.
    /// </summary>
    internal static (string color, string soft) Keys(Level l) => l switch
    {
        Level.Good => ("GoodBrush", "GoodSoft"),
        Level.Warn => ("WarnBrush", "WarnSoft"),
        Level.Bad  => ("BadBrush", "BadSoft"),
        _          => ("TextBrush", "PanelAlt"),
    };

    /// <summary>
    /// The gradient runs horizontally, at angle 0, from Panel into the soft tint, so the right-hand
    /// side of the banner carries the health colour.
    /// </summary>
    private static Border Shell(UIElement child, string softKey) => new()
    {
        Background = new LinearGradientBrush(C("Panel"), C(softKey), 0),
        BorderBrush = Res("Line"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(14),
        Padding = new Thickness(22, 18, 22, 18),
        Margin = new Thickness(0, 0, 0, 14),
        Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 2, Direction = 270,
                                        Opacity = 0.08, Color = Colors.Black },
        Child = child,
    };

    /// <summary>Shown while a lookup is running, before there is a score to present.</summary>
    public static Border Loading(string host) => Shell(new StackPanel
    {
        Children =
        {
            new TextBlock { Text = host, FontSize = 26, FontWeight = FontWeights.Bold,
                            Foreground = Res("TextBrush") },
            new TextBlock { Text = "Checking registration, DNS, hosting, SSL, email and the website…",
                            Foreground = Res("MutedBrush"), Margin = new Thickness(0, 4, 0, 0) },
        },
    }, "PanelAlt");

    /// <summary>
    /// Computes the health result once and builds the banner from it. The tint chosen here is
    /// reused by the badge fill, the notes line and the shell background.
    /// </summary>
    public static Border Build(Findings f)
    {
        // Only an explicit false counts as unregistered; any other value goes through normal
        // scoring.
        bool unregistered = f.Registered == false;
        var h = HealthService.Compute(f);

        // An unregistered name is shown in the good colour. Otherwise, 85 or more is Good, 65 to
        // 84 is Warn and anything lower is Bad; for example, a score of 70 gives Warn.
        var (color, soft) = Keys(unregistered ? Level.Good : h.Score >= 85 ? Level.Good
                                                : h.Score >= 65 ? Level.Warn : Level.Bad);

        // ── the big grade badge ──
        var badge = new Border
        {
            Width = 90, Height = 90, CornerRadius = new CornerRadius(45),
            Background = Res(color), Margin = new Thickness(0, 0, 22, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        // Centres the two badge lines inside the 90-pixel circle.
        var centre = new StackPanel { VerticalAlignment = VerticalAlignment.Center,
                                      HorizontalAlignment = HorizontalAlignment.Center };
        // An unregistered name shows a tick instead of a numeric score.
        centre.Children.Add(new TextBlock
        {
            Text = unregistered ? "✓" : h.Score.ToString(),
            FontSize = 34, FontWeight = FontWeights.Bold, Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        // The label under the number switches between the grade and an availability hint.
        centre.Children.Add(new TextBlock
        {
            Text = unregistered ? "free?" : "Grade " + h.Grade,
            FontSize = 11, Foreground = Brushes.White, Opacity = 0.9,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        badge.Child = centre;

        // ── the words beside it ──
        var words = new StackPanel();
        // Wrapping keeps a very long host name inside the star-sized column.
        words.Children.Add(new TextBlock { Text = f.Host, FontSize = 26, FontWeight = FontWeights.Bold,
                                            Foreground = Res("TextBrush"), TextWrapping = TextWrapping.Wrap });

        // Joins only the non-blank fields among registrar, org and location; with just a registrar
        // and a location, the result is "registrar  ·  location".
        string who = unregistered
            ? "No registration record was found. This name looks available."
            : string.Join("  ·  ", new[] { f.Registrar, f.Org, f.Location }.Where(x => !string.IsNullOrWhiteSpace(x)));
        // If all three fields are blank, the join returns an empty string, so a generic caption
        // takes its place.
        if (who.Length == 0) who = "Domain health score";

        words.Children.Add(new TextBlock { Text = who, Foreground = Res("MutedBrush"),
                                            TextWrapping = TextWrapping.Wrap,
                                            Margin = new Thickness(0, 2, 0, 0) });

        // What costs the score, in plain English — the single most useful sentence on the page.
        if (!unregistered)
            words.Children.Add(new TextBlock
            {
                Text = h.Notes.Count > 0 ? "To improve the score: " + string.Join(", ", h.Notes) + "."
                                          : "No issues found in the checks that count towards the score.",
                Foreground = Res(color), FontSize = 12, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0),
            });

        // Facts as chips
        var chips = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        // A local function that adds to the chips panel it closes over, using the soft key for the
        // pill background and the strong key for the text.
        void Chip(string label, Level by)
        {
            var (c, s) = Keys(by);
            chips.Children.Add(new Border
            {
                Background = Res(s), CornerRadius = new CornerRadius(12),
                Padding = new Thickness(11, 3, 11, 4), Margin = new Thickness(0, 0, 8, 8),
                Child = new TextBlock { Text = label, FontSize = 12, FontWeight = FontWeights.SemiBold,
                                         Foreground = Res(c) },
            });
        }

        // The chip appears when an expiry date exists; a missing ExpiresInDays then reads as 0,
        // giving "Expires in 0 days" at Bad.
        if (f.Expires is not null)
        {
            int days = f.ExpiresInDays.GetValueOrDefault();
            // A negative day count reads as expired. Below 30 days is Bad and below 90 is Warn, so
            // 45 days gives Warn.
            Chip(days < 0 ? "Domain expired" : $"Expires in {days} days",
                 days < 30 ? Level.Bad : days < 90 ? Level.Warn : Level.Good);
        }
        // Info maps to neutral keys through Keys' fallback arm.
        if (f.Created is { } cr)
            Chip("Registered " + Fmt.Age(cr) + " ago", Level.Info);
        if (f.CertDaysLeft is { } cd)
        {
            // Trust is checked before expiry, so an untrusted certificate reports "not trusted"
            // even when it is also expired. A valid certificate with 20 days left gives Warn.
            if (!f.CertTrusted) Chip("SSL not trusted", Level.Bad);
            else if (cd < 0)    Chip("SSL expired", Level.Bad);
            else                Chip($"SSL valid · {cd} days", cd < 14 ? Level.Bad : cd < 30 ? Level.Warn : Level.Good);
        }
        else if (f.HttpsProblem) Chip("HTTPS problem", Level.Bad);
        // A status of 400 or more shows the code at Warn. The response time is appended only to
        // the online text.
        if (f.StatusCode is { } sc)
            Chip(sc >= 400 ? $"Website returned {sc}" : "Website online" + (f.ResponseMs is { } ms ? $" · {ms} ms" : ""),
                 sc >= 400 ? Level.Warn : Level.Good);
        // Warns only when a record is literally "Missing"; an unknown (null) record shows "?" and
        // does not warn.
        if (f.Spf is not null || f.Dmarc is not null)
            Chip($"SPF {Tick(f.Spf)}  ·  DMARC {Tick(f.Dmarc)}",
                 f.Spf == "Missing" || f.Dmarc == "Missing" ? Level.Warn : Level.Good);

        words.Children.Add(chips);

        // Registration timeline — where in the life of the registration we are.
        if (f.Created is { } created && f.Expires is { } expires && expires > created)
        {
            // The fraction of the term elapsed is clamped to 0–1, so clock skew or an already
            // expired name still gives 0–100. For example, 73 days into a 365-day term gives 20%.
            // The expires > created test above keeps the divisor positive.
            double pct = Math.Clamp((DateTimeOffset.UtcNow - created).TotalDays / (expires - created).TotalDays, 0, 1) * 100;
            // A thin bar of the elapsed share of the registration term, placed under the chips.
            words.Children.Add(new ProgressBar { Minimum = 0, Maximum = 100, Value = pct, Height = 6,
                                                  BorderThickness = new Thickness(0), Foreground = Res("Accent"),
                                                  Background = Res("Line"), Margin = new Thickness(0, 2, 0, 4) });
            words.Children.Add(new TextBlock
            {
                Text = $"Registered {Fmt.Date(created)}   ·   {pct:0}% of the current term used   ·   expires {Fmt.Date(expires)}",
                Foreground = Res("MutedBrush"), FontSize = 11,
            });
        }

        // ── side-by-side ──
        var row = new Grid();
        // The auto-sized column holds the fixed-width badge, and the star column gives the text
        // all the remaining width.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(badge, 0);
        Grid.SetColumn(words, 1);
        row.Children.Add(badge);
        row.Children.Add(words);

        // Uses the same soft tint as the badge colour, so the banner and the badge agree.
        return Shell(row, soft);
    }

    /// <summary>
    /// Returns ✗ for "Missing", ? for null and ✓ for any other value, including an empty string.
    /// </summary>
    internal static string Tick(string? v) => v switch { "Missing" => "✗", null => "?", _ => "✓" };
}

/// <summary>One row of the domain finder grid, which updates in place as each lookup comes back.</summary>
public sealed class FinderRow : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// The status shown before this row's lookup completes.
    /// </summary>
    private string _status = "Waiting";

    public FinderRow(string domain, string idea)
    {
        Domain = domain;
        Idea = idea;
    }

    public string Domain { get; }
    public string Idea { get; }
    public bool Available { get; set; }

    /// <summary>
    /// Status is the only property here that raises PropertyChanged; its setter raises it even when
    /// the value is unchanged.
    /// </summary>
    public string Status
    {
        get => _status;
        set { _status = value; Changed(); }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in "Status" when this is called from that setter, so bindings on
    /// Status refresh.
    /// </summary>
    private void Changed([System.Runtime.CompilerServices.CallerMemberName] string? name = null) =>
        PropertyChanged?.Invoke(this, new(name));
}
