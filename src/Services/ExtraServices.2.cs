using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using PelleRia.Models;

namespace PelleRia.Services;

public static class SubdomainService
{
    public static async Task<Section> LookupAsync(DnsData dns, CancellationToken ct)
    {
        var s = new Section("Subdomains (certificate transparency)", "🧭");
        var apex = dns.Apex;
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The caller's token is linked with a 25-second limit. Only caller cancellation is
            // rethrown below; hitting this limit falls to the general catch and is shown as the
            // busy-service warning.
            cts.CancelAfter(TimeSpan.FromSeconds(25));
            // %25 is an encoded '%', the crt.sh wildcard, so the query is "%.apex": the apex and
            // every name under it.
            var url = $"https://crt.sh/?q=%25.{Uri.EscapeDataString(apex)}&output=json";
            using var resp = await Http.Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            resp.EnsureSuccessStatusCode();
            await using var stream = await resp.Content.ReadAsStreamAsync(cts.Token);
            using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: cts.Token);

            // The set removes duplicates across certificates and sorts ordinally, so the 80 shown
            // are the first alphabetically.
            var names = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                if (!el.TryGetProperty("name_value", out var nv)) continue;
                var blob = nv.GetString() ?? "";
                // One certificate entry can list several names separated by newlines.
                foreach (var part in blob.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                {
                    var n = part.Trim().ToLowerInvariant();
                    if (n.StartsWith("*.")) n = n[2..];
                    // The leading dot stops "notexample.com" from matching "example.com". A
                    // wildcard "*.example.com" has already been reduced to the apex.
                    if (n == apex || n.EndsWith("." + apex)) names.Add(n);
                }
            }

            if (names.Count == 0)
            {
                s.Add("Result", "No subdomains found in public certificate logs.", Level.Info);
                return s;
            }

            s.Add("Found", $"{names.Count} name{(names.Count == 1 ? "" : "s")} in certificate logs", Level.Info);
            var shown = names.Take(80).ToList();
            // With 95 names, 80 are listed, then "... and 15 more".
            s.Add("Names", string.Join("\n", shown) + (names.Count > 80 ? $"\n... and {names.Count - 80} more" : ""), Level.Info);
            s.Note = "Only names that have had an SSL certificate issued appear here. Source: crt.sh.";
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception)
        {
            s.Add("Result", "The public certificate log (crt.sh) didn't answer in time. It's a free service and is often busy. Try again later.", Level.Warn);
        }
        return s;
    }
}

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

public static class RecentService
{
    const int Max = 10;
    static List<string>? _recent, _pinned;

    static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelleRia");
    static string RecentPath => Path.Combine(Dir, "recent.json");
    static string PinnedPath => Path.Combine(Dir, "pinned.json");

    public static IReadOnlyList<string> Items => _recent ??= Load(RecentPath);
    public static IReadOnlyList<string> Pinned => _pinned ??= Load(PinnedPath);
    public static bool IsPinned(string host) => Pinned.Any(x => string.Equals(x, host, StringComparison.OrdinalIgnoreCase));

    public static void Add(string host)
    {
        if (string.IsNullOrWhiteSpace(host)) return;
        // The cast holds because Load always returns a List<string>.
        var list = (List<string>)Items;
        // Case-insensitive dedupe, then move to the front, then cap at 10.
        list.RemoveAll(x => string.Equals(x, host, StringComparison.OrdinalIgnoreCase));
        list.Insert(0, host);
        if (list.Count > Max) list.RemoveRange(Max, list.Count - Max);
        Save(RecentPath, list);
    }

    public static void TogglePin(string host)
    {
        if (string.IsNullOrWhiteSpace(host)) return;
        var list = (List<string>)Pinned;
        if (list.RemoveAll(x => string.Equals(x, host, StringComparison.OrdinalIgnoreCase)) == 0)
            list.Add(host);
        Save(PinnedPath, list);
    }

    public static void Clear()
    {
        _recent = new List<string>();
        Save(RecentPath, _recent);
    }

    static List<string> Load(string path)
    {
        // A missing, unreadable or malformed file, or a JSON null, yields an empty list.
        try { return File.Exists(path) ? JsonSerializer.Deserialize<List<string>>(File.ReadAllText(path)) ?? new() : new(); }
        catch { return new(); }
    }

    static void Save(string path, List<string> items)
    {
        // Write failures are ignored, and the in-memory list keeps the change.
        try { Directory.CreateDirectory(Dir); File.WriteAllText(path, JsonSerializer.Serialize(items)); }
        catch { /* best effort */ }
    }
}
