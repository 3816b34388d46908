/*
 * Builds the start screen's visual pieces in code: a gradient banner with feature chips and a
 * three-column grid of feature tiles. It also builds a donation card and a hyperlink helper that
 * other screens use. Every call creates new elements and returns them for the caller to place.
 * Theme brushes come from SectionCard.Res by key. The donate button and links pass their URLs to
 * AppInfo.OpenUrl instead of navigating inside the app.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace PelleRia.UI;

/// <summary>The welcome banner and feature tiles shown on the start screen.</summary>
public static class StartScreen
{
    public static Border Banner()
    {
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = "Everything about any domain, in seconds.",
            FontSize = 28,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White,
            TextWrapping = TextWrapping.Wrap,
        });
        stack.Children.Add(new TextBlock
        {
            Text = "Registration, DNS, hosting, SSL, email security, website technology and more, gathered into one clear report. Type a domain above and press Enter.",
            Foreground = Brushes.White,
            Opacity = 0.92,
            FontSize = 15,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 14),
        });
        var chips = new WrapPanel();
        // Each label becomes a rounded pill with a check mark prefix and an 8-pixel gap on its
        // right; alpha 51 of 255 gives a white tint of about 20% over the gradient, and the
        // WrapPanel moves pills onto a new line when the width runs out.
        foreach (var chip in new[] { "Free", "No account", "No tracking", "No ads" })
            chips.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(51, 255, 255, 255)),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12, 3, 12, 4),
                Margin = new Thickness(0, 0, 8, 0),
                Child = new TextBlock
                {
                    Text = "✓  " + chip,
                    Foreground = Brushes.White,
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                },
            });
        stack.Children.Add(chips);
        // The gradient runs between two blues at a 20-degree angle, and the drop shadow uses the
        // first of them so the glow matches.
        return new Border
        {
            Background = new LinearGradientBrush(Color.FromRgb(0x25, 0x63, 0xEB), Color.FromRgb(0x4F, 0x9B, 0xF7), 20),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(28, 24, 28, 22),
            Margin = new Thickness(0, 0, 0, 14),
            Effect = new DropShadowEffect //a soft blue glow under the hero
            {
                BlurRadius = 16,
                ShadowDepth = 3,
                Direction = 270,
                Opacity = 0.15,
                Color = Color.FromRgb(0x25, 0x63, 0xEB),
            },
            Child = stack,
        };
    }

    static readonly (string Icon, string Title, string Blurb)[] TileData =
    [
        ("📋", "Registration", "Registrar, dates, expiry and transfer lock"),
        ("🧩", "DNS", "Every record plus health checks"),
        ("🖥\uFE0F", "Hosting", "Where it lives and who runs it"),
        ("🔒", "SSL / TLS", "Certificate, expiry and TLS version"),
        ("📧", "Email security", "SPF, DKIM, DMARC and BIMI"),
        ("🛡\uFE0F", "Website & security", "Headers, technology and cookies"),
    ];

    public static UIElement Tiles()
    {
        // Each tile has a 10-pixel right margin; the grid's -10 right margin cancels that on the
        // last column so the tiles end flush with the content edge.
        var grid = new UniformGrid { Columns = 3, Margin = new Thickness(0, 0, -10, 4) };
        foreach (var (icon, title, blurb) in TileData)
        {
            var inner = new StackPanel();
            inner.Children.Add(new TextBlock { Text = icon, FontSize = 24 });
            inner.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = SectionCard.Res("TextBrush"),
                Margin = new Thickness(0, 6, 0, 0),
            });
            inner.Children.Add(new TextBlock
            {
                Text = blurb,
                FontSize = 12,
                Foreground = SectionCard.Res("MutedBrush"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0),
            });
            // Panel, line and text brushes come from the same SectionCard.Res keys as other cards,
            // so the tiles follow the theme.
            grid.Children.Add(new Border
            {
                Background = SectionCard.Res("Panel"),
                BorderBrush = SectionCard.Res("Line"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(16, 14, 16, 14),
                Margin = new Thickness(0, 0, 10, 10),
                Effect = new DropShadowEffect //same soft lift as the cards
                {
                    BlurRadius = 10,
                    ShadowDepth = 1,
                    Direction = 270,
                    Opacity = 0.06,
                    Color = Colors.Black,
                },
                Child = inner,
            });
        }
        return grid;
    }
}

/// <summary>The "please support this" card, in two sizes, shared by every screen.</summary>
public static class SupportCard
{
    //startScreen = full size, for the start screen and the About window; otherwise the compact nudge.
    public static Border Build(bool startScreen = true, int lookups = 0)
    {
        // There are three headings: startScreen true always gets the full appeal; otherwise 3 or
        // more lookups show the count with N0 grouping (1234 becomes 1,234 in an English culture),
        // and fewer show a question.
        var heading = startScreen
            ? "Help keep Seldelio DomainScope free"
            : lookups >= 3
                ? $"You've run {lookups:N0} lookups with Seldelio DomainScope"
                : "Was this report useful?";
        // The body text follows the same size switch, with a long appeal for the full card and a
        // short one for the compact card.
        var body = startScreen
            ? "Seldelio DomainScope is free: no ads, no accounts, no tracking. But it takes a lot of time to build and maintain, and I can't keep offering it for free without donations. If it saves you time, please consider chipping in."
            : "This app is free, but I can't keep building and maintaining it without donations. If it helped you today, a small donation keeps it free for everyone.";
        // FindResource throws if the application has no "DonateButton" style, so this resource
        // must be defined.
        var donate = new Button
        {
            Content = "♥  Donate",
            Style = (Style)Application.Current.FindResource("DonateButton"),
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "Opens a secure Stripe checkout in your browser",
        };
        // The donation page opens through AppInfo.OpenUrl, not inside the app.
        donate.Click += (_, _) => AppInfo.OpenUrl("https://www.domainscope.example/donate/");

        var text = new StackPanel { Margin = new Thickness(0, 0, 18, 0) };
        text.Children.Add(new TextBlock
        {
            Text = "♥  " + heading,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Foreground = SectionCard.Res("DonateBrush"),
            TextWrapping = TextWrapping.Wrap,
        });
        text.Children.Add(new TextBlock
        {
            Text = body,
            Foreground = SectionCard.Res("TextBrush"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 5, 0, 0),
        });
        text.Children.Add(new TextBlock
        {
            Text = "Any amount helps. Secure payment by Stripe.",
            Foreground = SectionCard.Res("MutedBrush"),
            FontSize = 11,
            Margin = new Thickness(0, 6, 0, 0),
        });

        // The text takes the star column and grows with the card, while the button keeps its
        // natural width on the right.
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(text, 0);
        Grid.SetColumn(donate, 1);
        row.Children.Add(text);
        row.Children.Add(donate);

        return new Border
        {
            Background = SectionCard.Res("DonateSoft"),
            BorderBrush = SectionCard.Res("DonateLine"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(18, 14, 18, 14),
            Margin = new Thickness(0, 0, 0, 12),
            Child = row,
        };
    }

    /// <summary>A labelled hyperlink. <paramref name="foreground"/> overrides the brand blue where needed.</summary>
    public static Hyperlink Link(string text, string url, Brush? foreground = null)
    {
        // new Uri throws for text that is not an absolute URI, so url must be a full address.
        var link = new Hyperlink(new Run(text)) { NavigateUri = new Uri(url) };
        link.Foreground = foreground ?? SectionCard.Res("Accent");
        // Outside a navigation host a Hyperlink opens nothing by itself; this handler passes the
        // address to AppInfo.OpenUrl and marks the event handled.
        link.RequestNavigate += (_, e) => { AppInfo.OpenUrl(e.Uri.AbsoluteUri); e.Handled = true; };
        return link;
    }
}
