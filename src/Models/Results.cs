/*
 * Holds the report data model: sections made of key/value rows, a flat record of facts gathered
 * across separate checks, and date and age formatting helpers. Section methods return the same
 * section, so calls can be chained. Findings is filled piecemeal by the checks and read at the end
 * to produce a verdict.
 */
namespace PelleRia.Models;

public sealed record Row(string Key, string Value, Level Level = Level.Info);

/// <summary>One expandable section of the report.</summary>
public sealed class Section
{
    public string Title { get; }
    public string Icon { get; }
    public string? Note { get; set; }
    public List<Row> Rows { get; } = new();

    public Section(string title, string icon) { Title = title; Icon = icon; }

    /// <summary>Adds a labelled row; empty values are skipped.</summary>
    public Section Add(string key, string? value, Level level = Level.Info)
    {
        // Null or whitespace-only values add no row, so callers can pass optional lookups straight
        // through; kept values are trimmed.
        if (!string.IsNullOrWhiteSpace(value))
            Rows.Add(new Row(key, value.Trim(), level));
        return this;
    }

    public Section Header(string text)
    {
        // A header row has an empty key and Level.Header, which is how subheadings sit among
        // ordinary rows.
        Rows.Add(new Row("", text, Level.Header));
        return this;
    }
}

/// <summary>
/// Everything a check discovers, gathered in one place so the overall verdict
/// can be produced at the end.
/// </summary>
public sealed class Findings
{
    public string Host { get; set; } = "";
    public string Apex { get; set; } = "";

    public bool Resolves { get; set; }

    public bool? Registered { get; set; }
    public string? Registrar { get; set; }
    public DateTimeOffset? Created { get; set; }
    public DateTimeOffset? Expires { get; set; }
    public int? ExpiresInDays { get; set; }

    public string? FirstIp { get; set; }
    public string? Org { get; set; }
    public string? Location { get; set; }
    public bool OnBluehost { get; set; }

    /// <summary>
    /// Starts as true, so it stays true unless some check sets it to false.
    /// </summary>
    public bool CertTrusted { get; set; } = true;
    public int? CertDaysLeft { get; set; }
    public string? CertIssuer { get; set; }

    public bool HttpsProblem { get; set; }
    public string? FinalUrl { get; set; }
    public int? StatusCode { get; set; }
    public long? ResponseMs { get; set; }

    public string? Title { get; set; }
    public string? Spf { get; set; }
    public string? Dmarc { get; set; }
}

public static class Fmt
{
    public static string Date(DateTimeOffset d) => d.ToString("d MMMM yyyy",
        System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Human form of an elapsed period, e.g. "2 years, 4 months".</summary>
    public static string Age(DateTimeOffset from)
    {
        var now = DateTimeOffset.UtcNow;
        // Counts whole calendar months. From 15 March 2020 to 10 June 2022 gives 24 + 3 = 27, then
        // 26 because the day of the month hasn't been reached yet, shown as "2 years, 2 months".
        int months = (now.Year - from.Year) * 12 + now.Month - from.Month;
        if (now.Day < from.Day) months--;
        // A date in the future is clamped to zero and reported as "less than a month".
        if (months < 0) months = 0;
        int y = months / 12, m = months % 12;
        var parts = new List<string>();
        if (y > 0) parts.Add($"{y} year{(y == 1 ? "" : "s")}");
        if (m > 0) parts.Add($"{m} month{(m == 1 ? "" : "s")}");
        return parts.Count == 0 ? "less than a month" : string.Join(", ", parts);
    }
}
