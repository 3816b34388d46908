using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using PelleRia.Models;
using PelleRia.Services;

namespace PelleRia.UI;

/// <summary>
/// One report card: a heading that collapses it, and the rows of its <see cref="Section"/> once
/// the check behind it has finished.
/// </summary>
public sealed class SectionCard
{
    private readonly StackPanel _body = new() { Margin = new Thickness(0, 8, 0, 0) };
    /// <summary>Null until <see cref="Render"/>, so find and focus see only the title before then.</summary>
    private Section? _section;

    public SectionCard(string title, string icon)
    {
        Title = title;
        // The transparent background makes the whole heading line clickable, not just its text.
        var heading = new TextBlock
        {
            Text = icon + "  " + title,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Foreground = Res("TextBrush"),
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
        };
        heading.MouseLeftButtonUp += (_, _) => SetCollapsed(_body.Visibility == Visibility.Visible);
        _body.Children.Add(new TextBlock { Text = "Checking…", Foreground = Res("MutedBrush") });

        var stack = new StackPanel();
        stack.Children.Add(heading);
        stack.Children.Add(_body);
        Root = new Border
        {
            Background = Res("Panel"),
            BorderBrush = Res("Line"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(18, 14, 18, 14),
            Margin = new Thickness(0, 0, 0, 12),
            Effect = new DropShadowEffect { BlurRadius = 10, ShadowDepth = 1, Direction = 270, Opacity = 0.06, Color = Colors.Black },
            Child = stack,
        };
    }

    /// <summary>The element the window adds to its results panel.</summary>
    public Border Root { get; }

    public string Title { get; }

    /// <summary>The rendered section has a warning or a problem.</summary>
    public bool HasIssues => _section?.Rows.Any(r => r.Level is Level.Warn or Level.Bad) == true;

    /// <summary>Replaces the "Checking…" line with the section's rows and its note.</summary>
    public void Render(Section s)
    {
        _section = s;
        _body.Children.Clear();
        foreach (var row in s.Rows)
        {
            if (row.Level == Level.Header)
            {
                _body.Children.Add(new TextBlock
                {
                    Text = row.Value.ToUpperInvariant(),
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Res("MutedBrush"),
                    Margin = new Thickness(0, 10, 0, 4),
                });
                continue;
            }
            var value = new TextBlock
            {
                Text = row.Value,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Res(HeroCard.Keys(row.Level).color),
            };
            // A row without a key is a plain line across the card, such as a recommendation.
            if (row.Key.Length == 0)
            {
                value.Margin = new Thickness(0, 2, 0, 2);
                _body.Children.Add(value);
                continue;
            }
            // Glossary gives null for an unknown term, which leaves the key without a tip.
            var key = new TextBlock
            {
                Text = row.Key,
                Foreground = Res("MutedBrush"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 12, 0),
                ToolTip = Glossary.Explain(row.Key),
            };
            var line = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(175) });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(value, 1);
            line.Children.Add(key);
            line.Children.Add(value);
            _body.Children.Add(line);
        }
        if (!string.IsNullOrWhiteSpace(s.Note))
        {
            _body.Children.Add(new TextBlock
            {
                Text = s.Note,
                Foreground = Res("MutedBrush"),
                FontStyle = FontStyles.Italic,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 10, 0, 0),
            });
        }
    }

    /// <summary>The title, a key or a value contains the query, ignoring case.</summary>
    public bool Matches(string query) =>
        Title.Contains(query, StringComparison.OrdinalIgnoreCase)
        || _section?.Rows.Any(r => r.Key.Contains(query, StringComparison.OrdinalIgnoreCase)
                                || r.Value.Contains(query, StringComparison.OrdinalIgnoreCase)) == true;

    /// <summary>Hides or shows everything below the heading.</summary>
    public void SetCollapsed(bool collapsed) =>
        _body.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>The application resource of that key, from App.xaml's theme.</summary>
    public static Brush Res(string key) => (Brush)Application.Current.FindResource(key);
}
