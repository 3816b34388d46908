/*
 * Builds four report sections from public DNS lookups and one HTTP fetch of a site's home page.
 * EmailAuthAsync, DnsHealthAsync and OtherTldsAsync take DnsData that has already been gathered.
 * Each returns a placeholder section when that data shows the resolver failed, and the first two
 * do the same on NXDOMAIN. Otherwise each starts its extra lookups together through TryAsync and
 * awaits them all before reading any result. DeliveryAsync does not use DnsData: it loads the host
 * through FetchAsync's manual redirect loop, trying HTTPS and then HTTP, and turns the response
 * headers into rows. The only shared state is the static hint tables, which are never written.
 */
using System.Text.RegularExpressions;
using PelleRia.Models;

namespace PelleRia.Services;

/// <summary>
/// Additional group queries: extended email authentication, DNS health, other TLDs and website delivery.
/// They read public DNS records (DMARC/DKIM/MTA-STS/TLS-RPT/BIMI, NS, CAA, wildcard, TXT) and the
/// home page's response headers, so they need no API key and can run in parallel.
/// </summary>
public static class ExtraServices
{
    /// <summary>Well-known TLDs used by the "Other TLDs" group, in rough popularity order.</summary>
    static readonly string[] Tlds = ["com", "net", "org", "io", "co", "dev", "app", "info", "co.uk", "uk", "ai", "xyz"];

    // Values that commonly appear in TXT records and identify a service. Needle is matched
    // case-insensitively against the whole record text.
    static readonly (string Needle, string Name)[] TxtHints =
    [
        ("google-site-verification", "Google (Search Console / Workspace)"),
        ("MS=ms", "Microsoft 365"),
        ("facebook-domain-verification", "Meta / Facebook"),
        ("atlassian-domain-verification", "Atlassian"),
        ("docusign", "DocuSign"),
        ("apple-domain-verification", "Apple"),
        ("stripe-verification", "Stripe"),
        ("zoom-domain-verification", "Zoom"),
        ("adobe-idp-site-verification", "Adobe"),
        ("shopify", "Shopify"),
        ("hubspot", "HubSpot"),
        ("include:_spf.google.com", "Google Workspace (email)"),
        ("include:spf.protection.outlook.com", "Microsoft 365 (email)"),
        ("include:sendgrid.net", "SendGrid"),
        ("include:mailgun.org", "Mailgun"),
        ("include:amazonses.com", "Amazon SES"),
        ("include:servers.mcsv.net", "Mailchimp"),
        ("include:_spf.salesforce.com", "Salesforce"),
        ("include:zoho.com", "Zoho"),
        ("include:spf.mandrillapp.com", "Mandrill"),
        ("include:_spf.protonmail.ch", "Proton Mail"),
    ];

    /// <summary>
    /// Wraps one DNS query so that a failing lookup becomes null instead of faulting a whole
    /// Task.WhenAll batch. Cancellation is rethrown only when the caller's own token was cancelled.
    /// An OperationCanceledException raised while ct is still live is treated like any other
    /// failure and returns null.
    /// </summary>
    static async Task<DnsResult?> TryAsync(string name, string type, CancellationToken ct)
    {
        try { return await DnsService.QueryAsync(name, type, ct); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return null; }
    }

    /// <summary>
    /// Keeps only answers of type 16 (TXT) and cleans each with CleanTxt. A null result gives an
    /// empty list, so callers' Any and FirstOrDefault simply find nothing.
    /// </summary>
    static List<string> Txt(DnsResult? r) =>
        r == null ? [] : r.Answers.Where(a => a.Type == 16).Select(a => DnsService.CleanTxt(a.Data)).ToList();

    /// <summary>
    /// Builds a section with the given title and icon that holds a single Status row. It is used
    /// when DNS can't answer at all.
    /// </summary>
    static Section Unreachable(string title, string icon)
    {
        Section s = new(title, icon);
        s.Add("Status", "Skipped: the domain doesn't resolve in DNS or the DNS resolvers couldn't be reached.");
        return s;
    }

    // ----------------------------------------------------------------- email auth

    /// <summary>
    /// DMARC reporting, MTA-STS, TLS-RPT, BIMI, and a check for the most common DKIM selectors.
    /// </summary>
    public static async Task<Section> EmailAuthAsync(DnsData d, CancellationToken ct)
    {
        // The section is skipped when the resolver failed or the apex is NXDOMAIN, since every
        // lookup below hangs off the apex.
        if (d.ResolverFailed || d.NxDomain)
            return Unreachable("Email authentication (extended)", "🔏");

        Section s = new("Email authentication (extended)", "🔏");
        string apex = d.Apex;

        // Common DKIM selectors
        string[] selectors = ["default", "google", "selector1", "selector2", "k1", "k2", "s1", "s2",
                              "mail", "dkim", "smtp", "mandrill", "zoho", "mxvault",
                              "protonmail", "protonmail2", "protonmail3", "cm", "fm1", "fm2", "fm3"];

        // Starts one TXT lookup per selector. The task array keeps the same order as selectors,
        // and the loop below relies on this to pair dkimTasks[i] with selectors[i].
        Task<DnsResult?>[] dkimTasks = selectors.Select(sel => TryAsync($"{sel}._domainkey.{apex}", "TXT", ct)).ToArray();
        Task<DnsResult?> mtaTask = TryAsync($"_mta-sts.{apex}", "TXT", ct);
        Task<DnsResult?> tlsTask = TryAsync($"_smtp._tls.{apex}", "TXT", ct);
        Task<DnsResult?> bimiTask = TryAsync($"default._bimi.{apex}", "TXT", ct);
        // All 24 lookups (21 selectors plus MTA-STS, TLS-RPT and BIMI) run at the same time.
        // Reading .Result afterwards does not block, because every task has finished, and none
        // faults, because TryAsync catches errors.
        await Task.WhenAll(dkimTasks.Concat([mtaTask, tlsTask, bimiTask]));

        // DKIM: a selector is only a hit when it serves an actual public key (v=DKIM1 or p=).
        List<string> hits = [];
        for (int i = 0; i < selectors.Length; i++)
        {
            List<string> txt = Txt(dkimTasks[i].Result);
            // A record counts if it has v=DKIM1, or p= followed by at least 20 base64 characters.
            // So a record holding only an empty "p=" and no version tag is not a hit.
            if (txt.Any(t => t.Contains("v=DKIM1", StringComparison.OrdinalIgnoreCase) ||
                             Regex.IsMatch(t, @"\bp=[A-Za-z0-9+/=]{20,}")))
                hits.Add(selectors[i]);
        }
        // Appends "s" when more than one selector matched, for example "selectors: google,
        // selector1".
        if (hits.Count > 0)
            s.Add("DKIM", "Public key published for selector" + (hits.Count == 1 ? "" : "s") + ": " + string.Join(", ", hits), Level.Good);
        else
            s.Add("DKIM", "No key found under the common selectors. Your email provider may use a custom selector, so this isn't necessarily a problem.", Level.Info);

        // DMARC reporting addresses and policy detail
        string? dmarc = d.Get("DMARC", 16).Select(a => DnsService.CleanTxt(a.Data)).FirstOrDefault(t => t.StartsWith("v=DMARC1", StringComparison.OrdinalIgnoreCase));
        // The DMARC record comes from the existing DnsData, as the first TXT answer starting with
        // v=DMARC1. If there is none, no DMARC rows are added here at all.
        if (dmarc != null)
        {
            // Captures everything after rua= up to the next semicolon. If the tag is missing,
            // Groups[1].Value is an empty string, so ruaV is empty and the row reports that no
            // reporting address is set.
            Match rua = Regex.Match(dmarc, @"\brua=([^;]+)", RegexOptions.IgnoreCase);
            string ruaV = rua.Groups[1].Value.Trim();
            s.Add("DMARC reports", ruaV.Length > 0 ? "Aggregate reports are sent to " + ruaV : "No reporting address (rua) set, so you won't receive DMARC reports.",
                ruaV.Length > 0 ? Level.Good : Level.Info);

            // The \b anchor means the main p= tag can't match. Only an explicit sp= tag produces
            // the row, and its value is shown in lowercase.
            Match sp = Regex.Match(dmarc, @"\bsp=(\w+)", RegexOptions.IgnoreCase);
            string spV = sp.Groups[1].Value.ToLowerInvariant();
            if (spV.Length > 0) s.Add("Subdomain policy", "sp=" + spV);

            // For example, pct=50 adds a warning saying 50% of messages. pct=100 or a missing tag
            // adds nothing, and a number too large for int fails TryParse and is skipped.
            Match pct = Regex.Match(dmarc, @"\bpct=(\d+)", RegexOptions.IgnoreCase);
            if (pct.Success && int.TryParse(pct.Groups[1].Value, out int pctV) && pctV < 100)
                s.Add("DMARC coverage", $"Policy applies to only {pctV}% of messages (pct={pctV}).", Level.Warn);
        }

        // MTA-STS policy
        string? mta = Txt(mtaTask.Result).FirstOrDefault(t => t.StartsWith("v=STSv1", StringComparison.OrdinalIgnoreCase));
        // Only the _mta-sts TXT record's v=STSv1 prefix is checked. The HTTPS policy file itself
        // is not fetched.
        s.Add("MTA-STS",
            mta != null ? "Published (forces encrypted delivery to this domain)" : "Not set up (optional; protects mail in transit)",
            mta != null ? Level.Good : Level.Info);

        // TLS reporting
        string? tls = Txt(tlsTask.Result).FirstOrDefault(t => t.StartsWith("v=TLSRPTv1", StringComparison.OrdinalIgnoreCase));
        s.Add("TLS reporting",
            tls != null ? "Published (TLS-RPT)" : "Not set up (optional)",
            tls != null ? Level.Good : Level.Info);

        // BIMI
        string? bimi = Txt(bimiTask.Result).FirstOrDefault(t => t.StartsWith("v=BIMI1", StringComparison.OrdinalIgnoreCase));
        s.Add("BIMI",
            bimi != null ? "Published (brand logo in supporting inboxes)" : "Not set up (optional)",
            bimi != null ? Level.Good : Level.Info);

        // Tells the reader that a missing DKIM row can come from an uncommon selector.
        s.Note = "Only common DKIM selectors are tried. These checks use DNS only.";
        return s;
    }

    // -------------------------------------------------------------- DNS health

    /// <summary>
    /// Redundancy and configuration-quality checks: extra nameservers, TTLs, IPv6, www.
    /// </summary>
    public static async Task<Section> DnsHealthAsync(DnsData d, CancellationToken ct)
    {
        // Same early exit as the email checks: without a working resolver or an existing apex, the
        // health rows would be meaningless.
        if (d.ResolverFailed || d.NxDomain)
            return Unreachable("DNS health checks", "🩺");

        Section s = new("DNS health checks", "🩺");
        string apex = d.Apex;

        Task<DnsResult?> wwwTask = TryAsync($"www.{apex}", "A", ct);
        // Queries a random 8-hex-character label taken from a fresh GUID, a name that almost
        // certainly isn't configured. If it still resolves, the zone has a wildcard record.
        Task<DnsResult?> wildTask = TryAsync("dnsscope-" + Guid.NewGuid().ToString("N")[..8] + "." + apex, "A", ct);
        await Task.WhenAll(wwwTask, wildTask);

        // Trailing dots are trimmed before Distinct, so the same nameserver listed with and
        // without a final dot counts once. Zero servers is Bad, one is Warn, and two or more is
        // Good.
        List<string> ns = d.Get("NS", 2).Select(a => DnsService.TrimDot(a.Data)).Distinct().ToList();
        if (ns.Count == 0)
            s.Add("Nameservers", "No nameservers found.", Level.Bad);
        else if (ns.Count == 1)
            s.Add("Nameservers", "Only one nameserver. If it fails, the domain goes offline.", Level.Warn);
        else
            s.Add("Nameservers", $"{ns.Count} nameservers (redundant)", Level.Good);

        // TTL of the A records: very low TTLs speed up change propagation, very high ones slow
        // it down. Both are legitimate choices, so this is informational.
        List<DnsAnswer> a = d.Get("A", 1);
        if (a.Count > 0)
        {
            // Uses the lowest TTL among the A records. For example, 60 gives "very short", 300
            // gives "normal", and 86400 or more gives "long".
            int ttl = a.Min(x => x.Ttl);
            string why = ttl < 120 ? "very short, changes spread quickly but lookups are more frequent"
                       : ttl >= 86400 ? "long, DNS changes will be slow to spread"
                       : "normal";
            s.Add("A record TTL", $"{ttl} seconds ({why})");
        }

        // IPv6 support is judged only from the AAAA records already in DnsData.
        s.Add("IPv6", d.IPv6.Count > 0 ? "Supported (AAAA record present)" : "No AAAA record. Visitors on IPv6-only networks can't reach the site.",
            d.IPv6.Count > 0 ? Level.Good : Level.Info);

        DnsResult? www = wwwTask.Result;
        // The www row appears only when the lookup succeeded. An A, CNAME or AAAA answer (types 1,
        // 5, 28) counts as resolving.
        if (www != null)
        {
            bool wwwOk = www.Answers.Any(x => x.Type is 1 or 5 or 28);
            s.Add($"www.{apex}", wwwOk ? "Resolves" : "Doesn't resolve. Visitors typing www may get an error.",
                wwwOk ? Level.Good : Level.Warn);
        }

        DnsResult? wild = wildTask.Result;
        // The wildcard row is informational either way, and it looks only at A and CNAME answers.
        if (wild != null)
            s.Add("Wildcard DNS", wild.Answers.Any(x => x.Type is 1 or 5) ? "A wildcard record exists (any subdomain resolves)" : "None (random subdomains don't resolve)",
                Level.Info);

        // The presence of any CAA record (type 257) is enough. The records are not parsed.
        s.Add("CAA", d.Get("CAA", 257).Count > 0 ? "Present (limits which certificate authorities may issue certificates)" : "Not set (optional)",
            d.Get("CAA", 257).Count > 0 ? Level.Good : Level.Info);

        // Only checks whether DNSKEY records are present. Signatures are not validated.
        bool dnssec = d.Get("DNSKEY", 48).Count > 0;
        s.Add("DNSSEC", dnssec ? "Enabled" : "Not enabled",
            dnssec ? Level.Good : Level.Info);

        // SPF layering: multiple SPF records on one name is an RFC error
        List<string> txt = d.Get("TXT", 16).Select(x => DnsService.CleanTxt(x.Data)).ToList();
        // Counts TXT records on the apex that start with v=spf1. A row is added only for two or
        // more. Zero or one SPF record adds nothing here.
        int spfCount = txt.Count(t => t.StartsWith("v=spf1", StringComparison.OrdinalIgnoreCase));
        if (spfCount > 1)
            s.Add("SPF records", $"{spfCount} SPF records found. Only one is allowed, so SPF will fail.", Level.Bad);

        // Detected third-party services, taken straight from the TXT records.
        List<string> services = TxtHints.Where(h => txt.Any(t => t.Contains(h.Needle, StringComparison.OrdinalIgnoreCase)))
            .Select(h => h.Name).Distinct().ToList();
        // Each TxtHints needle is tested against every TXT record, and duplicate names are
        // removed. For example, a record containing include:_spf.google.com yields "Google
        // Workspace (email)".
        if (services.Count > 0)
            s.Add("Services detected", string.Join(", ", services));

        s.Note = "Checks are based on public DNS records only.";
        return s;
    }

    // -------------------------------------------------------------- other TLDs

    /// <summary>
    /// Looks up the same left-most label under the most common TLDs. An NS record means the name
    /// exists in DNS; NXDOMAIN means it appears unregistered.
    /// </summary>
    public static async Task<Section> OtherTldsAsync(DnsData d, CancellationToken ct)
    {
        // Only a resolver failure skips this section. An NXDOMAIN apex still gets its label
        // checked under other TLDs.
        if (d.ResolverFailed) return Unreachable("Other extensions", "🌍");

        Section s = new("Other extensions", "🌍");
        // For "shop.co.uk", name becomes "shop" and current becomes "co.uk". So co.uk is skipped
        // from Tlds, but "uk" is still tried.
        string[] parts = d.Apex.Split('.');
        string name = parts[0];
        string current = string.Join('.', parts.Skip(1));

        var candidates = Tlds.Where(t => !string.Equals(t, current, StringComparison.OrdinalIgnoreCase)).ToList();
        // The results array is in the same order as candidates, which the loop below relies on to
        // build each domain name.
        var results = await Task.WhenAll(candidates.Select(t => TryAsync($"{name}.{t}", "NS", ct)));

        for (int i = 0; i < candidates.Count; i++)
        {
            DnsResult? r = results[i];
            string domain = $"{name}.{candidates[i]}";
            // A failed lookup gets no row rather than a misleading one.
            if (r == null) continue;
            // Status 3 is the DNS NXDOMAIN response code. With no answers it is read as possibly
            // available. Any other outcome counts as existing, with or without NS answers.
            if (r.Status == 3 && r.Answers.Count == 0)
                s.Add(domain, "No DNS found. It may be available to register.", Level.Good);
            else if (r.Answers.Any(a => a.Type == 2))
                s.Add(domain, "In use (has nameservers)", Level.Info);
            else
                s.Add(domain, "Exists in DNS", Level.Info);
        }

        s.Note = "Based on DNS only. A name can be registered without any DNS records, so confirm availability with a registrar.";
        return s;
    }

    // ------------------------------------ delivery, cookies & page privacy

    // Headers that name an edge/CDN provider. Matched case-insensitively on the header name and,
    // where more specific, on a fragment of its value.
    static readonly (string Header, string Needle, string Name)[] CdnHints =
    [
        ("cf-ray", "", "Cloudflare"),
        ("x-amz-cf-id", "", "Amazon CloudFront"),
        ("x-fastly-request-id", "", "Fastly"),
        ("x-azure-ref", "", "Azure Front Door"),
        ("x-vercel-id", "", "Vercel"),
        ("x-nf-request-id", "", "Netlify"),
        ("x-github-request-id", "", "GitHub Pages"),
        ("x-sucuri-id", "", "Sucuri"),
        ("x-iinfo", "", "Imperva"),
        ("x-wix-request-id", "", "Wix"),
        ("x-shopify-stage", "", "Shopify"),
        ("x-litespeed-cache", "", "LiteSpeed Cache"),
        ("server", "cloudflare", "Cloudflare"),
        ("server", "akamai", "Akamai"),
        ("server", "litespeed", "LiteSpeed"),
        ("server", "netlify", "Netlify"),
        ("x-served-by", "cache-", "Fastly"),
        ("via", "cloudfront", "Amazon CloudFront"),
        ("via", "varnish", "Varnish cache"),
        ("x-powered-by", "wp engine", "WP Engine"),
        ("x-cache", "cloudfront", "Amazon CloudFront"),
    ];

    /// <summary>
    /// Looks in the response headers first, then in the content headers, where HttpClient keeps
    /// headers such as Last-Modified. Multiple values are joined with ", ". A header found in
    /// neither place gives null.
    /// </summary>
    static string? Hdr(HttpResponseMessage r, string name)
    {
        if (r.Headers.TryGetValues(name, out IEnumerable<string>? v)) return string.Join(", ", v);
        if (r.Content.Headers.TryGetValues(name, out IEnumerable<string>? c)) return string.Join(", ", c);
        return null;
    }

    /// <summary>
    /// Follows up to five redirects manually, requesting HTTP/2 on every hop.
    /// </summary>
    static async Task<HttpResponseMessage> FetchAsync(Uri start, CancellationToken ct)
    {
        Uri url = start;
        // Follows at most five redirects. A sixth redirect response, or one whose Location is not
        // http or https, is returned as it is.
        for (int hops = 0; ; hops++)
        {
            HttpRequestMessage req = new(HttpMethod.Get, url)
            {
                Version = System.Net.HttpVersion.Version20,
                VersionPolicy = HttpVersionPolicy.RequestVersionOrLower,
            };
            // ResponseHeadersRead returns as soon as the headers arrive, so the body is never
            // buffered. Only headers are inspected.
            HttpResponseMessage resp = await Http.NoRedirect.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            int code = (int)resp.StatusCode;
            if (code >= 300 && code < 400 && resp.Headers.Location is { } loc && hops < 5)
            {
                Uri next = loc.IsAbsoluteUri ? loc : new Uri(url, loc);
                if (next.Scheme == Uri.UriSchemeHttp || next.Scheme == Uri.UriSchemeHttps)
                {
                    // Each intermediate response is disposed before the next hop. Only the final
                    // one reaches the caller.
                    resp.Dispose();
                    url = next;
                    continue;
                }
            }
            return resp;
        }
    }

    /// <summary>
    /// Protocol, edge/CDN, caching and response-header checks, plus a privacy review of the
    /// cookies the site sets before the visitor has consented to anything.
    /// No browser is involved, so cookies set by scripts that run later (analytics, ads) are not
    /// visible here.
    /// </summary>
    public static async Task<Section> DeliveryAsync(string host, CancellationToken ct)
    {
        Section s = new("Delivery, cookies & privacy", "🍪");

        HttpResponseMessage resp;
        try
        {
            // HTTPS is tried first. Any failure other than caller cancellation falls back to plain
            // HTTP.
            resp = await FetchAsync(new Uri("https://" + host + "/"), ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch
        {
            try { resp = await FetchAsync(new Uri("http://" + host + "/"), ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception e)
            {
                while (e.InnerException != null) e = e.InnerException;
                // Reports the innermost exception's message, which usually names the actual socket
                // or TLS error.
                s.Add("Status", "Couldn't load the website to inspect its headers: " + e.Message);
                return s;
            }
        }

        // The try/finally disposes the response even if one of the header checks throws.
        try
        {
            string? alt = Hdr(resp, "Alt-Svc");

            // The protocol row compares only Version.Major, so both HTTP/2 and HTTP/3 count as
            // Good.
            s.Add("Protocol", resp.Version.Major >= 2
                ? $"HTTP/{resp.Version} negotiated"
                : $"HTTP/{resp.Version} (HTTP/2 wasn't negotiated)",
                resp.Version.Major >= 2 ? Level.Good : Level.Info);

            // HTTP/3 is reported only when Alt-Svc mentions h3. It is never actually negotiated
            // here.
            if (alt != null && alt.Contains("h3", StringComparison.OrdinalIgnoreCase))
                s.Add("HTTP/3", "Advertised (Alt-Svc)", Level.Good);

            // A hint with an empty needle matches if the header is present at all. Otherwise the
            // header value must contain the needle. Distinct keeps Cloudflare once when it is
            // found through both cf-ray and Server.
            List<string> edges = CdnHints
                .Where(h =>
                {
                    string? v = Hdr(resp, h.Header);
                    return v != null && (h.Needle.Length == 0 || v.Contains(h.Needle, StringComparison.OrdinalIgnoreCase));
                })
                .Select(h => h.Name).Distinct().ToList();
            s.Add("CDN / edge", edges.Count > 0 ? string.Join(", ", edges) : "None detected from the response headers");

            string? server = Hdr(resp, "Server");
            // Warns only when the Server value contains a digit-dot-digit pattern. For example,
            // "nginx/1.25" warns, while plain "nginx" does not.
            if (server != null && Regex.IsMatch(server, @"\d+\.\d+"))
                s.Add("Server version", "The Server header reveals a version (" + server + "). Hiding it makes targeted attacks harder.", Level.Warn);

            string? powered = Hdr(resp, "X-Powered-By");
            if (powered != null)
                s.Add("Technology leak", "X-Powered-By reveals \"" + powered + "\". It can usually be turned off.", Level.Warn);

            string? aspnet = Hdr(resp, "X-AspNet-Version");
            if (aspnet != null) s.Add("Technology leak", "X-AspNet-Version reveals " + aspnet + ".", Level.Warn);

            string? acao = Hdr(resp, "Access-Control-Allow-Origin");
            // A wildcard origin "*" is marked Info, and any specific origin is marked Good.
            if (acao != null) s.Add("CORS", "Access-Control-Allow-Origin: " + acao, acao == "*" ? Level.Info : Level.Good);

            List<string> caching = [];
            if (Hdr(resp, "ETag") != null) caching.Add("ETag");
            if (Hdr(resp, "Last-Modified") != null) caching.Add("Last-Modified");
            s.Add("Cache validators", caching.Count > 0 ? string.Join(", ", caching) : "None (browsers can't cheaply re-check the page)", caching.Count > 0 ? Level.Good : Level.Info);

            // Each Set-Cookie header value is one cookie. Only the response headers are read, not
            // the content headers.
            List<string> setCookies = resp.Headers.TryGetValues("Set-Cookie", out var sc)
                ? sc.ToList()
                : [];

            // RequestMessage is the request for the last hop FetchAsync followed. So this reflects
            // the final URL's scheme, which can differ from the first attempt after a redirect or
            // the HTTP fallback.
            bool https = resp.RequestMessage?.RequestUri?.Scheme == Uri.UriSchemeHttps;

            if (setCookies.Count == 0)
            {
                s.Add("Cookies", "No cookies are set on the first visit.", Level.Good);
            }
            else
            {
                // More than three cookies on the first visit raises the level from Info to Warn.
                s.Add("Cookies", $"{setCookies.Count} cookie{(setCookies.Count == 1 ? "" : "s")} set on the first visit, before any consent choice.",
                    setCookies.Count > 3 ? Level.Warn : Level.Info);

                // Only the first ten cookies get their own rows. The count row above still reports
                // the full number.
                foreach (string c in setCookies.Take(10))
                {
                    // The cookie name is the text before the first '='. Split with a limit of 2
                    // leaves any '=' inside the value alone.
                    string name = c.Split('=', 2)[0].Trim();
                    // The attribute patterns require a preceding semicolon, so "secure" or
                    // "httponly" appearing inside a cookie's name or value isn't counted.
                    bool secure = Regex.IsMatch(c, @";\s*secure\b", RegexOptions.IgnoreCase);
                    bool httpOnly = Regex.IsMatch(c, @";\s*httponly\b", RegexOptions.IgnoreCase);
                    string sameSite = Regex.Match(c, @";\s*samesite=(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;

                    string value = $"Secure: {(secure ? "yes" : "no")}, HttpOnly: {(httpOnly ? "yes" : "no")}, SameSite: {(sameSite.Length > 0 ? sameSite : "not set")}";
                    // A cookie without Secure is flagged only when the final page was served over
                    // HTTPS.
                    s.Add($"Cookie {name}", value, https && !secure ? Level.Warn : Level.Info);
                }
            }
        }
        finally { resp.Dispose(); }

        // Reminds the reader that only the home page's headers were examined, not other pages.
        s.Note = "Based on the response headers for the home page only.";
        return s;
    }
}
