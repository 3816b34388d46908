/*
 * Fetches a site's home page over plain HTTP first, follows redirects one hop at a time, and fills
 * three report sections: the response, its security headers and the page content. InspectAsync
 * runs the request loop and then reads the final response's status and headers. For HTML or
 * untyped bodies it also reads a size-limited body, which AnalysePage mines with regular
 * expressions through MetaMap and DetectTech. H finds headers on either the response or its
 * content. The final address, status, timing, HTTPS problem and title are also written into the
 * shared Findings object.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using PelleRia.Models;

namespace PelleRia.Services;

/// <summary>The three report sections one website inspection fills.</summary>
public sealed record WebResult(Section Site, Section Security, Section Page);

public static class WebService
{
    /// <summary>
    /// There are six headers, and the Score row grades how many of them appear.
    /// </summary>
    static readonly string[] SecurityHeaders =
    {
        "Strict-Transport-Security", "Content-Security-Policy", "X-Frame-Options",
        "X-Content-Type-Options", "Referrer-Policy", "Permissions-Policy",
    };

    /// <summary>
    /// Matches 301, 302, 303, 307 and 308 only, so any other 3xx ends the loop as the final
    /// response.
    /// </summary>
    static bool IsRedirect(HttpStatusCode c) =>
        c is HttpStatusCode.Moved or HttpStatusCode.Redirect or HttpStatusCode.SeeOther or
             HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect;

    static string? H(HttpResponseMessage r, string name)
    {
        // Response headers are checked first, then content headers. Repeated values are joined
        // with ", ", and a missing header gives null.
        if (r.Headers.TryGetValues(name, out var v)) return string.Join(", ", v);
        if (r.Content.Headers.TryGetValues(name, out var v2)) return string.Join(", ", v2);
        return null;
    }

    /// <summary>
    /// Truncated text gets "..." appended, so the result can be up to max + 3 characters long.
    /// </summary>
    static string Trunc(string s, int max) => s.Length <= max ? s : s[..max] + "...";

    internal static string Describe(Exception ex)
    {
        // Returns the innermost exception's message instead of the outer wrapper's.
        var inner = ex;
        while (inner.InnerException != null) inner = inner.InnerException;
        return inner.Message;
    }

    public static async Task<WebResult> InspectAsync(string host, Findings f, CancellationToken ct)
    {
        var site = new Section("Website (HTTP)", "🌐");
        var sec = new Section("Security headers", "🛡️");
        var page = new Section("Page content & technology", "📄");

        var url = new Uri("http://" + host + "/");
        var hops = new List<(Uri url, int status, long ms)>();
        HttpResponseMessage? last = null;
        string? error = null;
        var httpFailed = false;

        // At most 12 requests are made. The HTTPS fallback uses one of them, and a redirect
        // received on the last pass (i == 11) is kept as the final response instead of being
        // followed.
        for (int i = 0; i < 12; i++)
        {
            var sw = Stopwatch.StartNew();
            HttpResponseMessage resp;
            try
            {
                var req = new HttpRequestMessage(HttpMethod.Get, url);
                // Only headers are awaited here; the body is read later, and only for HTML-like
                // responses.
                resp = await Http.NoRedirect.SendAsync(req,
                    HttpCompletionOption.ResponseHeadersRead, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                // Only a failure of the very first plain-HTTP request triggers the HTTPS retry;
                // any later failure ends the loop with the error. The catch above rethrows only
                // cancellation requested through ct, so timeouts and other cancellations land
                // here.
                if (!httpFailed && hops.Count == 0 && url.Scheme == "http")
                {
                    // port 80 closed; fall back to HTTPS
                    httpFailed = true;
                    url = new Uri("https://" + host + "/");
                    continue;
                }
                error = Describe(ex);
                break;
            }
            sw.Stop();
            // Hops are recorded before the redirect check, so hops[^1] always belongs to the
            // response that ends up in last.
            hops.Add((url, (int)resp.StatusCode, sw.ElapsedMilliseconds));

            if (IsRedirect(resp.StatusCode) && resp.Headers.Location != null && i < 11)
            {
                // A relative Location is resolved against the URL just requested.
                var next = resp.Headers.Location.IsAbsoluteUri
                    ? resp.Headers.Location : new Uri(url, resp.Headers.Location);
                // Redirect responses are disposed here because only the final one is kept, and the
                // using block below disposes it.
                resp.Dispose();
                // A redirect to any scheme other than http or https stops the loop with an error
                // and no final response.
                if (next.Scheme != Uri.UriSchemeHttp && next.Scheme != Uri.UriSchemeHttps)
                { error = "Redirected to an unsupported address."; break; }
                url = next;
                continue;
            }
            last = resp;
            break;
        }

        // Reached on a request error, a bad redirect scheme, or no response at all; the other two
        // sections are returned empty.
        if (last == null)
        {
            site.Add("Status", "Couldn't load the website: " + (error ?? "no response"), Level.Bad);
            return new WebResult(site, sec, page);
        }

        using (last)
        {
            var final = hops[^1].url;
            var code = (int)last.StatusCode;
            // The response time is the final hop's alone, not the sum across redirects.
            var ms = hops[^1].ms;

            f.FinalUrl = final.ToString();
            f.StatusCode = code;
            f.ResponseMs = ms;

            // ---- site status ----
            site.Add("Final address", final.ToString(), Level.Info);
            // Under 300 is Good, an unfollowed 3xx such as 304 is Info, 4xx is Warn, and 500 or
            // above is Bad.
            site.Add("Status", $"{code} {last.ReasonPhrase}",
                code < 300 ? Level.Good : code < 400 ? Level.Info :
                code < 500 ? Level.Warn : Level.Bad);
            // A time under 800 ms is Good, under 2000 ms is Warn, and anything else is Bad; e.g.
            // 1200 ms gives Warn.
            site.Add("Response time", $"{ms} ms (time until the final page started to arrive)",
                ms < 800 ? Level.Good : ms < 2000 ? Level.Warn : Level.Bad);
            site.Add("HTTP version", last.Version.ToString(), Level.Info);

            // The loop starts on plain HTTP unless that request failed, so an HTTPS final address
            // here means HTTP redirected to HTTPS.
            if (httpFailed)
                site.Add("HTTP → HTTPS", "Port 80 didn't respond; the site is HTTPS-only.", Level.Info);
            else if (final.Scheme == Uri.UriSchemeHttps)
                site.Add("HTTP → HTTPS", "Yes. Plain HTTP redirects to HTTPS.", Level.Good);
            else
            {
                // A plain-HTTP final address is flagged both as a Bad row and through
                // Findings.HttpsProblem.
                site.Add("HTTPS", "The site is served over plain HTTP and doesn't redirect to HTTPS.", Level.Bad);
                f.HttpsProblem = true;
            }

            // A single hop means there were no redirects, so the chain is listed only when there
            // were some.
            if (hops.Count > 1)
            {
                site.Header("Redirect chain");
                for (int i = 0; i < hops.Count; i++)
                    site.Add($"Step {i + 1}",
                        $"{hops[i].status}  {hops[i].url}", Level.Info);
            }

            // Absent headers return null, and Add drops those rows.
            site.Add("Server", H(last, "Server"), Level.Info);
            site.Add("Powered by", H(last, "X-Powered-By"), Level.Info);
            site.Add("Content type", last.Content.Headers.ContentType?.ToString(), Level.Info);
            if (last.Content.Headers.LastModified is { } lm)
                site.Add("Last modified", lm.UtcDateTime.ToString("d MMM yyyy HH:mm") + " UTC", Level.Info);
            site.Add("Cache-Control", H(last, "Cache-Control"), Level.Info);

            // ---- security headers ----
            int present = SecurityHeaders.Count(h => H(last, h) != null);
            // With six headers, 5 or 6 present is Good, 3 or 4 is Warn, and fewer is Bad; e.g. 4
            // present reads "4 of 6" at Warn.
            sec.Add("Score", $"{present} of {SecurityHeaders.Length} recommended headers present",
                present >= 5 ? Level.Good : present >= 3 ? Level.Warn : Level.Bad);
            foreach (var name in SecurityHeaders)
            {
                var v = H(last, name);
                // Long values, such as a full content security policy, are cut to 180 characters
                // plus "...".
                if (v != null) sec.Add(name, Trunc(v, 180), Level.Good);
                else sec.Add(name, "Missing", Level.Warn);
            }
            sec.Note = "These headers help protect visitors. Missing ones are suggestions, not errors.";

            // ---- page content & technology ----
            var mediaType = last.Content.Headers.ContentType?.MediaType ?? "";
            // A response without a content type is still treated as possible HTML.
            if (mediaType.Length == 0 || mediaType.Contains("html", StringComparison.OrdinalIgnoreCase))
            {
                string html = "";
                // Any read failure other than requested cancellation leaves html empty, which
                // AnalysePage reports as unreadable content.
                try { html = await Http.ReadLimitedAsync(last.Content, 300000, ct); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch { }
                AnalysePage(html, last, page, f);
            }
            else
                page.Note = "The address returns " + mediaType + ", not an HTML page.";
        }

        return new WebResult(site, sec, page);
    }

    // ----------------------------------------------------------------- page

    /// <returns>name/property to content pairs from the document's meta tags (first match per key).</returns>
    static Dictionary<string, string> MetaMap(string html)
    {
        // Keys compare case-insensitively, so "Description" and "description" share one entry.
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match m in Regex.Matches(html, @"<meta\b[^>]*>", RegexOptions.IgnoreCase))
        {
            string? key = null, content = null;
            // Only quoted attribute values, in double or single quotes, are matched; unquoted
            // values are ignored.
            foreach (Match a in Regex.Matches(m.Value, "([\\w:-]+)\\s*=\\s*(?:\"([^\"]*)\"|'([^']*)')"))
            {
                var an = a.Groups[1].Value.ToLowerInvariant();
                var val = a.Groups[2].Success ? a.Groups[2].Value : a.Groups[3].Value;
                // The first name or property attribute in a tag becomes its key, while for content
                // the last one wins.
                if (an == "name" || an == "property") key ??= val;
                else if (an == "content") content = val;
            }
            // TryAdd keeps the first tag for each key. Content is HTML-decoded, e.g. "A &amp; B"
            // becomes "A & B".
            if (key != null && content != null) dict.TryAdd(key, WebUtility.HtmlDecode(content));
        }
        return dict;
    }

    static void AnalysePage(string html, HttpResponseMessage resp, Section page, Findings f)
    {
        // An empty or whitespace-only body, including one from a failed read, yields only a note
        // and no rows.
        if (string.IsNullOrWhiteSpace(html)) { page.Note = "No page content could be read."; return; }

        var title = Regex.Match(html, @"<title[^>]*>(.*?)</title>",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (title.Success)
        {
            // Entities are decoded, and runs of whitespace including line breaks collapse to
            // single spaces before the text is cut to 200 characters.
            var t = Regex.Replace(WebUtility.HtmlDecode(title.Groups[1].Value), @"\s+", " ").Trim();
            f.Title = Trunc(t, 200);
            page.Add("Title", f.Title, Level.Info);
        }

        var meta = MetaMap(html);
        meta.TryGetValue("description", out var desc);
        // A missing description adds nothing here, because Add skips null, and is reported by the
        // warning below instead.
        page.Add("Description", desc == null ? null : Trunc(desc, 300), Level.Info);
        if (desc == null) page.Add("Description", "No meta description found (it helps search results).", Level.Warn);

        var lang = Regex.Match(html, @"<html[^>]*\blang\s*=\s*[""']([^""']+)",
            RegexOptions.IgnoreCase);
        if (lang.Success) page.Add("Language", lang.Groups[1].Value, Level.Info);

        // Matches only when rel comes before href inside the link tag.
        var canon = Regex.Match(html,
            @"<link[^>]*rel\s*=\s*[""']canonical[""'][^>]*href\s*=\s*[""']([^""']+)",
            RegexOptions.IgnoreCase);
        if (canon.Success) page.Add("Canonical URL", canon.Groups[1].Value, Level.Info);

        meta.TryGetValue("robots", out var robots);
        page.Add("Robots meta", robots, Level.Info);

        meta.TryGetValue("generator", out var gen);
        page.Add("Generator", gen, Level.Info);

        meta.TryGetValue("og:title", out var ogt); page.Add("Social title (og:title)", ogt, Level.Info);
        // Only the presence of og:image is reported, not its address.
        page.Add("Social image", meta.ContainsKey("og:image") ? "Set (og:image)" : null, Level.Info);

        // ---- technology detection ----
        var found = DetectTech(html, resp, gen);
        // When nothing is detected, the joined string is empty and Add drops the row.
        page.Add("Detected technology", string.Join(", ", found), Level.Info);
    }

    static List<string> DetectTech(string html, HttpResponseMessage r, string? generator)
    {
        var found = new List<string>();
        // Both add and cont skip names already listed, so the result has no duplicates and keeps
        // the order in which names were first found.
        void add(string name) { if (!found.Contains(name)) found.Add(name); }
        void cont(string needle, string name) { if (!found.Contains(name) &&
            html.Contains(needle, StringComparison.OrdinalIgnoreCase)) found.Add(name); }

        // The generator meta tag is checked first, against a fixed list of platform names.
        if (!string.IsNullOrEmpty(generator))
            foreach (var g in new[] { "WordPress", "Joomla", "Drupal", "Wix", "Squarespace",
                                      "Shopify", "Ghost", "Hugo", "Jekyll", "Webflow" })
                if (generator.Contains(g, StringComparison.OrdinalIgnoreCase)) add(g);

        // These are case-insensitive substring tests over the whole page, so a match anywhere in
        // the text or markup counts, e.g. "jquery" in any script path adds jQuery.
        cont("/wp-content/", "WordPress"); cont("/wp-includes/", "WordPress");
        cont("cdn.shopify.com", "Shopify");
        cont("wixstatic.com", "Wix");
        cont("static.squarespace.com", "Squarespace");
        cont("/media/jui/", "Joomla");
        cont("/sites/default/files", "Drupal");
        cont("webflow.com", "Webflow");
        cont("/_next/", "Next.js");
        cont("__NUXT__", "Nuxt");
        cont("ng-version", "Angular");
        cont("data-reactroot", "React");
        cont("googletagmanager.com", "Google Tag Manager");
        cont("google-analytics.com", "Google Analytics");
        cont("gtag(", "Google Analytics");
        cont("connect.facebook.net", "Facebook Pixel");
        cont("bootstrap", "Bootstrap");
        cont("jquery", "jQuery");
        cont("tailwind", "Tailwind CSS");
        cont("fonts.googleapis.com", "Google Fonts");
        cont("recaptcha", "reCAPTCHA");

        // A missing Server or X-Powered-By header becomes an empty string, so the Contains tests
        // simply fail.
        var server = H(r, "Server") ?? "";
        if (server.Contains("cloudflare", StringComparison.OrdinalIgnoreCase) || H(r, "CF-RAY") != null)
            add("Cloudflare");
        if (server.Contains("nginx", StringComparison.OrdinalIgnoreCase)) add("nginx");
        if (server.Contains("apache", StringComparison.OrdinalIgnoreCase)) add("Apache");
        if (server.Contains("litespeed", StringComparison.OrdinalIgnoreCase)) add("LiteSpeed");
        // This is a case-insensitive substring test, so any Server value containing "iis" matches.
        if (server.Contains("IIS", StringComparison.OrdinalIgnoreCase)) add("Microsoft IIS");

        var powered = H(r, "X-Powered-By") ?? "";
        if (powered.Contains("PHP", StringComparison.OrdinalIgnoreCase)) add("PHP");
        if (powered.Contains("ASP.NET", StringComparison.OrdinalIgnoreCase)) add("ASP.NET");
        if (H(r, "X-Shopify-Stage") != null) add("Shopify");
        if (H(r, "X-Drupal-Cache") != null) add("Drupal");
        if (H(r, "X-Vercel-Id") != null) add("Vercel");
        if (H(r, "X-GitHub-Request-Id") != null) add("GitHub Pages");

        return found;
    }
}
