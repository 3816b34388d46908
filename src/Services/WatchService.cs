namespace PelleRia.Services;

/// <summary>
/// The renewal watch: the expiry date each domain's last lookup found, saved in watch.json, so the
/// start screen can warn about pinned domains that are due.
/// </summary>
public static class WatchService
{
    const string FileName = "watch.json";

    static Dictionary<string, DateTime> All() => DataFile.Read<Dictionary<string, DateTime>>(FileName) ?? new();

    /// <summary>Remembers the expiry date found for the domain; with no date known, forgets it.</summary>
    public static void Record(string host, DateTimeOffset? expires)
    {
        var all = All();
        if (expires is { } e) all[host] = e.UtcDateTime;
        else all.Remove(host);
        DataFile.Write(FileName, all);
    }

    /// <summary>
    /// The given domains whose remembered expiry falls within the next days, expired ones included
    /// (negative DaysLeft), soonest first.
    /// </summary>
    public static List<(string Domain, DateTime Expires, int DaysLeft)> Upcoming(IEnumerable<string> hosts, int days)
    {
        var all = All();
        var now = DateTime.UtcNow;
        // Floor, as RegistrationService counts ExpiresInDays, so both show the same number.
        return hosts.Where(all.ContainsKey)
            .Select(h => (Domain: h, Expires: all[h], DaysLeft: (int)Math.Floor((all[h] - now).TotalDays)))
            .Where(x => x.DaysLeft <= days)
            .OrderBy(x => x.Expires)
            .ToList();
    }
}
