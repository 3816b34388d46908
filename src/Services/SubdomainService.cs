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
