/*
 * Checks the site's origin for robots.txt, sitemap.xml and security.txt and summarises what it
 * finds. The origin comes from the final URL in Findings, when an earlier check recorded one, or
 * from the bare host. The three requests run at the same time. A probe counts as found only for a
 * success status with non-HTML content.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using PelleRia.Models;

namespace PelleRia.Services;

public static class SiteFilesService
{
    static async Task<(bool ok, string body)> ProbeAsync(Uri origin, string path, CancellationToken ct)
    {
        try
        {
            using var resp = await Http.Client.GetAsync(new Uri(origin, path), HttpCompletionOption.ResponseHeadersRead, ct);
            string type = resp.Content.Headers.ContentType?.MediaType ?? "";
            // A 200 response with text/html at one of these paths is treated as not found, the
            // same as an error status.
            if (!resp.IsSuccessStatusCode || type.Contains("html", StringComparison.OrdinalIgnoreCase))
                return (false, "");

            // The body is capped at 300,000 bytes. The sitemap entry count and its "first 300 KB"
            // wording rely on this cap.
            string body = await Http.ReadLimitedAsync(resp.Content, 300_000, ct);
            return (true, body);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return (false, ""); }
    }

    public static async Task<Section> InspectAsync(string host, Findings f, CancellationToken ct)
    {
        var section = new Section("Site files", "🗂️");

        Uri origin;
        try
        {
            var fin = new Uri(f.FinalUrl ?? "https://" + host + "/");
            origin = new Uri(fin.GetLeftPart(UriPartial.Authority));
        }
        catch { origin = new Uri("https://" + host); }

        // The tasks are started before any of them is awaited, so the requests overlap. Reading
        // .Result after WhenAll does not block.
        var robotsT   = ProbeAsync(origin, "/robots.txt", ct);
        var sitemapT  = ProbeAsync(origin, "/sitemap.xml", ct);
        var secT      = ProbeAsync(origin, "/.well-known/security.txt", ct);
        await Task.WhenAll(robotsT, sitemapT, secT);

        var robots = robotsT.Result;
        var sitemap = sitemapT.Result;
        var security = secT.Result;

        if (robots.ok)
        {
            // Only Disallow lines that have a value are counted. An empty "Disallow:" line is
            // skipped.
            int rules = Regex.Matches(robots.body, @"(?im)^\s*disallow:\s*\S").Count;
            section.Add("robots.txt", $"Found ({rules} disallow rule{(rules == 1 ? "" : "s")})", Level.Good);

            var maps = Regex.Matches(robots.body, @"(?im)^\s*sitemap:\s*(\S+)")
                          .Select(m => m.Groups[1].Value).Take(5).ToList();
            if (maps.Count > 0) section.Add("Sitemaps listed", string.Join("\n", maps), Level.Info);
        }
        else section.Add("robots.txt", "Not found", Level.Warn);

        if (sitemap.ok)
        {
            int urls = Regex.Matches(sitemap.body, "<loc>", RegexOptions.IgnoreCase).Count;
            // The count covers only the truncated body, hence the "+" after the number.
            section.Add("sitemap.xml", urls > 0 ? $"Found ({urls}+ entries in the first 300 KB)" : "Found", Level.Good);
        }
        else section.Add("sitemap.xml", "Not found at /sitemap.xml (it may live elsewhere)", Level.Info);

        if (security.ok)
        {
            section.Add("security.txt", "Found. The site publishes a security contact.", Level.Good);
            // Only the first Contact line is shown.
            var m = Regex.Match(security.body, @"(?im)^\s*contact:\s*(\S+)");
            if (m.Success) section.Add("Security contact", m.Groups[1].Value, Level.Info);
        }
        else section.Add("security.txt", "Not found", Level.Info);

        return section;
    }
}
