using System.Net;
using System.Text.RegularExpressions;

namespace PelleRia.Services;

/// <summary>
/// Turns whatever someone typed into a clean bare hostname: strips a scheme, credentials,
/// a trailing path, a port, and a user@ prefix.
/// </summary>
public static class DomainParser
{
    /// <summary>
    /// One label of 1–63 characters: letters, digits, hyphen and underscore, with no hyphen at
    /// either end. It runs on the lowercased punycode form, so only ASCII reaches it.
    /// </summary>
    private static readonly Regex LabelRx = new(@"^[a-z0-9_]([a-z0-9_-]{0,61}[a-z0-9_])?$", RegexOptions.Compiled);

    /// <summary>
    /// Second-level labels used under multi-part country suffixes, so "example.co.uk" is
    /// guessed as its own zone and not mistaken for the .uk registry.
    /// </summary>
    private static readonly HashSet<string> SecondLevel = new()
        { "co", "com", "org", "net", "gov", "ac", "edu", "ltd", "plc", "me", "nhs", "sch", "mod", "police" };

    /// <summary>
    /// Tries to read a usable hostname out of <paramref name="input"/>. Returns false (with a
    /// plain-English explanation in <paramref name="error"/>) if it isn't one.
    /// </summary>
    public static bool TryParse(string input, out string host, out string error)
    {
        host = "";
        error = "";
        var raw = (input ?? "").Trim();
        if (raw.Length == 0)
        {
            error = "Please type a domain name or website address.";
            return false;
        }

        // drop user@ before touching the scheme, so "someone@example.com" still parses properly
        if (raw.Contains('@') && !raw.Contains("://"))
            raw = raw[(raw.LastIndexOf('@') + 1)..];

        if (!raw.Contains("://")) raw = "http://" + raw;
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.IdnHost))
        {
            error = $"“{input?.Trim()}” doesn't look like a valid domain name.";
            return false;
        }

        // IdnHost gives the punycode form of Unicode names. The trailing dot is removed so
        // "example.com." and "example.com" match.
        var name = uri.IdnHost.Trim().TrimEnd('.').ToLowerInvariant();

        // someone typing an IP address should be told what to do instead, not told it's invalid
        if (IPAddress.TryParse(name, out _))
        {
            error = "That looks like an IP address. Please enter a domain name, for example example.com.";
            return false;
        }

        var labels = name.Split('.');
        // 253 is the longest name DNS allows in text form. Requiring two labels rejects single
        // names such as "localhost".
        if (name.Length > 253 || labels.Length < 2 || labels.Any(l => !LabelRx.IsMatch(l)))
        {
            error = $"“{input?.Trim()}” doesn't look like a valid domain name.";
            return false;
        }

        host = name;
        return true;
    }

    /// <summary>
    /// Guesses which zone a host lives in. "www.example.com" zones as "example.com",
    /// while "a.b.example.co.uk" zones as "example.co.uk" (going 3 labels up), because the
    /// last two labels of that domain form a multi-part country suffix, not a whole zone.
    /// </summary>
    public static string GuessApex(string host)
    {
        var labels = host.Split('.');
        if (labels.Length <= 2) return host;
        // Applies only when the last label has two letters and the one before it is listed. For
        // example, a.b.example.co.uk gives example.co.uk, and shop.example.com.au gives
        // example.com.au.
        if (labels[^1].Length == 2 && SecondLevel.Contains(labels[^2]))
            return string.Join('.', labels[^3..]);
        return string.Join('.', labels[^2..]);
    }

    /// <summary>Yields the host and every parent zone below it, stopping once only two labels remain.</summary>
    public static IEnumerable<string> WithParents(string name)
    {
        var labels = name.Split('.');
        // For example, a.example.co.uk yields a.example.co.uk and example.co.uk, then stops before
        // co.uk.
        for (var i = 0; i <= labels.Length - 2; i++)
        {
            // never go below a multi-part country suffix, e.g. never test "co.uk" on its own
            if (i > 0 && labels.Length - i == 2
                      && labels[^1].Length == 2 && SecondLevel.Contains(labels[^2]))
                yield break;
            yield return string.Join('.', labels.Skip(i));
        }
    }
}
