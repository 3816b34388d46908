using System.Globalization;
using System.Text.Json;
using PelleRia.Models;

namespace PelleRia.Services;

public static class ArchiveService
{
    public static async Task<Section> LookupAsync(DnsData dns, CancellationToken ct)
    {
        var s = new Section("History (Internet Archive)", "🕰\uFE0F");
        try
        {
            // limit=1 asks for the oldest capture and limit=-1 for the newest. Both requests run
            // at once.
            var firstT = SnapshotAsync(dns.Apex, "1", ct);
            var lastT = SnapshotAsync(dns.Apex, "-1", ct);
            await Task.WhenAll(firstT, lastT);

            if (firstT.Result is null)
            {
                s.Add("Result", "The Internet Archive has no snapshots of this domain.", Level.Info);
                return s;
            }
            s.Add("First archived", Fmt.Date(new DateTimeOffset(firstT.Result.Value, TimeSpan.Zero)) + $"   ({Fmt.Age(new DateTimeOffset(firstT.Result.Value, TimeSpan.Zero))} ago)", Level.Info);
            if (lastT.Result is not null)
                s.Add("Latest archived", Fmt.Date(new DateTimeOffset(lastT.Result.Value, TimeSpan.Zero)), Level.Info);
            s.Note = "Archive history can show a site existed long before (or after) its current registration date.";
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception)
        {
            s.Add("Result", "Couldn't reach the Internet Archive right now.", Level.Warn);
        }
        return s;
    }

    static async Task<DateTime?> SnapshotAsync(string domain, string limit, CancellationToken ct)
    {
        var url = $"https://web.archive.org/cdx/search/cdx?url={Uri.EscapeDataString(domain)}&output=json&limit={limit}&fl=timestamp";
        var json = await Http.Client.GetStringAsync(url, ct);
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // CDX JSON output starts with a header row, so fewer than two rows means no captures.
        if (root.ValueKind != JsonValueKind.Array || root.GetArrayLength() < 2) return null;
        var ts = root[1][0].GetString();
        if (ts is null || ts.Length < 8) return null;
        // CDX timestamps are yyyyMMddhhmmss; only the date is kept, e.g. "20050312084511" becomes
        // 12 March 2005.
        return DateTime.TryParseExact(ts[..8], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt) ? dt : null;
    }
}
