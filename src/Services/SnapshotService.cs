using System.Text.RegularExpressions;
using PelleRia.Models;

namespace PelleRia.Services;

/// <summary>
/// "Changes since last lookup": keeps each domain's last report rows in snapshots/&lt;domain&gt;.json
/// and lists what differs in the next lookup.
/// </summary>
public static class SnapshotService
{
    /// <summary>One lookup's rows: "section · key" to that key's values, with the lookup's time.</summary>
    sealed record Snapshot(DateTimeOffset Taken, Dictionary<string, List<string>> Rows);

    /// <summary>Rows whose value differs on every run (timings, the lowest TTL), left out.</summary>
    static readonly HashSet<string> Skipped = ["Response time", "A record TTL"];

    /// <summary>
    /// Counters that change with time rather than with the domain, such as "(TTL 300s)",
    /// "(3 years ago)", "(in 45 days)" and "(45 days left)", cut from the end of a value.
    /// </summary>
    static readonly Regex Countdown = new(@"\s*\((TTL \d+s|[^()]* ago|in -?\d+ days|-?\d+ days left)\)$");

    /// <summary>Compares this lookup with the domain's last one, then stores this one.</summary>
    public static Section Compare(string host, IEnumerable<Section> sections)
    {
        var s = new Section("Changes since last lookup", "🔁");
        var now = new Snapshot(DateTimeOffset.UtcNow, new());
        foreach (var sec in sections)
            foreach (var row in sec.Rows.Where(r => r.Level != Level.Header && !Skipped.Contains(r.Key)))
            {
                // Keys can repeat (several A or NS rows), so each key holds all its values.
                var key = $"{sec.Title} · {row.Key}";
                if (!now.Rows.TryGetValue(key, out var values)) now.Rows[key] = values = new();
                values.Add(Countdown.Replace(row.Value, ""));
            }

        var file = Path.Combine("snapshots", host + ".json");
        var last = DataFile.Read<Snapshot>(file);
        DataFile.Write(file, now);
        if (last?.Rows is null)
        {
            s.Add("First lookup", "Changes will show here from the next lookup of this domain.", Level.Info);
            return s;
        }

        foreach (var (key, values) in now.Rows)
        {
            if (!last.Rows.TryGetValue(key, out var old))
                s.Add(key, "Added: " + string.Join(", ", values), Level.Warn);
            else if (!old.ToHashSet().SetEquals(values))
                s.Add(key, $"{string.Join(", ", old)} → {string.Join(", ", values)}", Level.Warn);
        }
        foreach (var (key, old) in last.Rows.Where(r => !now.Rows.ContainsKey(r.Key)))
            s.Add(key, $"Removed (was {string.Join(", ", old)})", Level.Warn);

        if (s.Rows.Count == 0)
            s.Add("Result", $"No changes since the last lookup on {Fmt.Date(last.Taken)}", Level.Good);
        return s;
    }
}
