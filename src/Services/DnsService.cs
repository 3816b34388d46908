/*
 * Looks up DNS records through public DNS-over-HTTPS JSON endpoints and turns the replies into a
 * report section. QueryAsync tries each endpoint in turn, with QueryOneAsync doing the HTTP
 * request and JSON parsing. SafeAsync wraps QueryAsync so that failures come back as Status -1
 * instead of exceptions. ResolveAsync first finds the zone apex, then runs ten lookups in parallel
 * and stores them in a DnsData keyed by label. BuildSection reads that DnsData, writes Apex and
 * Resolves into Findings and adds display rows, while ReverseAsync handles PTR lookups on its own.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using PelleRia.Models;

namespace PelleRia.Services;

/// <summary>
/// DNS lookups over HTTPS (DNS-over-HTTPS), using two providers that are tried in order:
/// Cloudflare first, then Google.
/// </summary>
public static class DnsService
{
    /// <summary>
    /// Resolver URLs in the order QueryAsync tries them; both take name and type query parameters
    /// and reply in the JSON shape QueryOneAsync parses.
    /// </summary>
    private static readonly string[] Endpoints =
    {
        "https://cloudflare-dns.com/dns-query",
        "https://dns.google/resolve",
    };

    // Quoted chunks inside a TXT record, e.g. "v=spf1" "include:_spf.google.com" ~all
    private static readonly Regex QuotedRx = new("\"((?:[^\"\\\\]|\\\\.)*)\"", RegexOptions.Compiled);

    /// <summary>
    /// Pairs of a substring searched for in nameserver names and the provider label shown for it.
    /// BuildSection takes the first pair in this order that matches any NS name, so the order
    /// decides ties between overlapping entries.
    /// </summary>
    private static readonly (string Suffix, string Name)[] DnsProviders =
    {
        ("cloudflare.com", "Cloudflare"), ("awsdns", "Amazon Route 53"),
        ("azure-dns", "Microsoft Azure DNS"), ("googledomains.com", "Google Domains / Squarespace"),
        ("domaincontrol.com", "GoDaddy"), ("registrar-servers.com", "Namecheap"),
        ("bluehost.com", "Bluehost"), ("hostgator.com", "HostGator"), ("nsone.net", "NS1"),
        ("dnsmadeeasy.com", "DNS Made Easy"), ("ultradns", "UltraDNS"),
        ("digitalocean.com", "DigitalOcean"), ("wixdns.net", "Wix"),
        ("squarespacedns.com", "Squarespace"), ("nameserver.net", "Nominet / registrar"),
        ("ns.cloudflare", "Cloudflare"), ("gandi.net", "Gandi"), ("ovh.net", "OVHcloud"),
        ("ionos", "IONOS"), ("123-reg.co.uk", "123 Reg"), ("googledomains", "Google Cloud DNS"),
        ("google.com", "Google Cloud DNS"),
    };

    /// <summary>Runs one DNS-over-HTTPS lookup, trying each resolver in order until one answers. Throws if they all fail.</summary>
    public static async Task<DnsResult> QueryAsync(string name, string type, CancellationToken ct)
    {
        // Keeps the most recent failure so that, if every endpoint fails, the caller sees the last
        // resolver's error.
        Exception? lastError = null;
        foreach (var endpoint in Endpoints)
        {
            try
            {
                // The first endpoint that returns a parsed reply ends the loop; a reply carrying a
                // DNS error status such as 3 still counts as an answer and is not retried.
                return await QueryOneAsync(endpoint, name, type, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only a cancellation requested through ct stops the loop; any other
                // OperationCanceledException, such as one from a timed-out request, counts as that
                // resolver failing.
                throw;
            }
            catch (Exception ex)
            {
                lastError = ex; // try the next resolver
            }
        }
        // The fallback exception is reached only if Endpoints were empty.
        throw lastError ?? new InvalidOperationException("DNS lookup failed.");
    }

    private static async Task<DnsResult> QueryOneAsync(string endpoint, string name, string type, CancellationToken ct)
    {
        // The name is URL-escaped and the type is inserted as given, e.g. example.com and MX give
        // ?name=example.com&type=MX.
        var url = $"{endpoint}?name={Uri.EscapeDataString(name)}&type={type}";
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        // Asks for the JSON reply form instead of binary DNS wire format.
        req.Headers.Accept.ParseAdd("application/dns-json");

        using var resp = await Http.Client.SendAsync(req, ct);
        // HTTP error codes throw here, so QueryAsync moves on to the next endpoint.
        resp.EnsureSuccessStatusCode();

        using var stream = await resp.Content.ReadAsStreamAsync(ct);
        using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
        var root = doc.RootElement;

        // A missing Status is read as 0, the DNS success code; 3 is NXDOMAIN, which
        // DnsData.NxDomain checks.
        var status = root.TryGetProperty("Status", out var s) ? s.GetInt32() : 0;
        // AD is true only when the field is a JSON true; if it is absent or holds any other value,
        // the result is false.
        var ad = root.TryGetProperty("AD", out var ads) && ads.ValueKind == JsonValueKind.True;

        var answers = new List<DnsAnswer>();
        // Replies with no Answer array, as for names with no records of the type, give an empty
        // list, not null.
        if (root.TryGetProperty("Answer", out var answer) && answer.ValueKind == JsonValueKind.Array)
        {
            foreach (var a in answer.EnumerateArray())
            {
                // "type" is required: an entry without it makes GetProperty throw, failing this
                // endpoint. A missing TTL becomes 0 and missing data becomes an empty string.
                answers.Add(new DnsAnswer(
                    a.GetProperty("type").GetInt32(),
                    a.TryGetProperty("TTL", out var ttl) ? ttl.GetInt32() : 0,
                    a.TryGetProperty("data", out var data) ? data.GetString() ?? "" : ""));
            }
        }
        return new DnsResult(status, ad, answers);
    }

    /// <summary>Like QueryAsync but never throws - returns Status = -1 instead, so callers can tell "no records" from "lookup failed".</summary>
    private static async Task<DnsResult> SafeAsync(string name, string type, CancellationToken ct)
    {
        // Cancellation still propagates; any other failure, including every endpoint failing,
        // becomes Status -1 with no answers.
        try { return await QueryAsync(name, type, ct); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return new DnsResult(-1, false, new List<DnsAnswer>()); }
    }

    /// <summary>Finds the real zone (registrable domain) for a host, because people often type a subdomain like www.example.com.</summary>
    private static async Task<string> FindApexAsync(string host, CancellationToken ct)
    {
        var labels = host.Split('.');
        for (var i = 0; i <= labels.Length - 2; i++)
        {
            var candidate = string.Join('.', labels.Skip(i));
            var result = await SafeAsync(candidate, "NS", ct);
            // Answers are filtered by type because the list can hold other record types, such as a
            // CNAME chain. NS records that follow a CNAME belong to the alias's target, not here.
            if (result.Answers.Any(a => a.Type == 2) && result.Answers.All(a => a.Type != 5)) return candidate; // NS  =  the zone is delegated here
            // A failed lookup ends the walk, because the later candidates would go to the same
            // unreachable resolvers.
            if (result.Status == -1) break;                              // resolver unreachable - don't keep going
        }
        // Reached when no candidate has NS records of its own or the resolvers failed; the apex is
        // then chosen without DNS.
        return DomainParser.GuessApex(host);
    }

    /// <summary>Resolves the host and its whole zone, all in one batch.</summary>
    public static async Task<DnsData> ResolveAsync(string host, CancellationToken ct)
    {
        // The apex has to be known before the batch starts, because seven of the ten jobs query
        // it.
        var apex = await FindApexAsync(host, ct);
        var data = new DnsData { Host = host, Apex = apex };

        // Each job is (result key, name to query, record type). The keys mostly equal the type,
        // but "DMARC" stores a TXT query for _dmarc under the apex, so two TXT results live under
        // different keys.
        var jobs = new[]
        {
            ("A", host, "A"), ("AAAA", host, "AAAA"), ("CNAME", host, "CNAME"),
            ("NS", apex, "NS"), ("MX", apex, "MX"), ("TXT", apex, "TXT"),
            ("SOA", apex, "SOA"), ("CAA", apex, "CAA"), ("DNSKEY", apex, "DNSKEY"),
            ("DMARC", "_dmarc." + apex, "TXT"),
        };
        // All ten lookups run at once; SafeAsync keeps one failure from faulting WhenAll, and
        // WhenAll returns the results in job order.
        var results = await Task.WhenAll(jobs.Select(j => SafeAsync(j.Item2, j.Item3, ct)));
        // Index i pairs each result with its job's key.
        for (var i = 0; i < jobs.Length; i++) data.Results[jobs[i].Item1] = results[i];
        return data;
    }

    /// <summary>Reverse DNS (PTR) for an IP - optional, silently returns null if unavailable.</summary>
    public static async Task<string?> ReverseAsync(string ip, CancellationToken ct)
    {
        try
        {
            // IPAddress.Parse throws on text that is not an address, and the catch below turns
            // that into null.
            var bytes = IPAddress.Parse(ip).GetAddressBytes();
            string arpa;
            if (bytes.Length == 4)
            {
                arpa = string.Join('.', bytes.Reverse()) + ".in-addr.arpa";
            }
            else
            {
                // IPv6: every half-byte, reversed, dot-separated
                var hex = bytes.SelectMany(b => new[] { b >> 4, b & 0xf }).Reverse().Select(n => n.ToString("x"));
                arpa = string.Join('.', hex) + ".ip6.arpa";
            }
            // This calls QueryAsync directly, so a resolver failure throws into the catch and the
            // method returns null.
            var result = await QueryAsync(arpa, "PTR", ct);
            // Type 12 is PTR; only the first name is returned, without its trailing dot.
            return result.Answers.Where(a => a.Type == 12).Select(a => TrimDot(a.Data)).FirstOrDefault();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return null; }
    }

    public static string TrimDot(string s) => s.TrimEnd('.');

    /// <summary>TXT records come back as one string - quoted chunks are joined, escaped quotes unwrapped.</summary>
    public static string CleanTxt(string s)
    {
        // Each match is the text inside one pair of quotes, with backslash escapes kept. For
        // "v=spf1 " "include:x ~all" the chunks join into v=spf1 include:x ~all, with no separator
        // added.
        var joined = QuotedRx.Matches(s).Select(m => m.Groups[1].Value).ToList();
        // Only escaped quotes are unescaped after joining. Data with no quoted chunk is returned
        // trimmed.
        return joined.Count > 0 ? string.Concat(joined).Replace("\\\"", "\"") : s.Trim();
    }

    public static Section BuildSection(DnsData d, Findings f)
    {
        var section = new Section("DNS records", "🧩");
        // Apex is copied into Findings before any early return, so later code sees it even when
        // the lookups failed.
        f.Apex = d.Apex;

        // When the A lookup failed outright, the section holds only this status row.
        if (d.ResolverFailed)
        {
            section.Add("Status", "Couldn't reach the DNS-over-HTTPS resolvers (Cloudflare and Google). Check your internet connection.", Level.Bad);
            return section;
        }
        // NXDOMAIN adds a row, but the method goes on to list whatever the other lookups returned.
        if (d.NxDomain)
            section.Add("Status", "This domain doesn't exist in DNS (NXDOMAIN). It is probably unregistered or not delegated.", Level.Bad);

        if (!string.Equals(d.Host, d.Apex, StringComparison.OrdinalIgnoreCase))
            section.Note = $"You entered a subdomain. Host records are for {d.Host}; zone records (NS, MX, TXT, ...) are for {d.Apex}.";

        // host records
        section.Header($"Host records — {d.Host}");
        // Each block filters by the standard type number (5 CNAME, 1 A, 28 AAAA), because an
        // answer list can mix types, such as a CNAME chain inside the A result.
        foreach (var a in d.Get("CNAME", 5)) section.Add("CNAME", $"{TrimDot(a.Data)}   (TTL {a.Ttl}s)", Level.Info);
        foreach (var a in d.Get("A", 1)) section.Add("A", $"{a.Data}   (TTL {a.Ttl}s)", Level.Info);
        foreach (var a in d.Get("AAAA", 28)) section.Add("AAAA", $"{a.Data}   (TTL {a.Ttl}s)", Level.Info);
        f.Resolves = d.IPv4.Count + d.IPv6.Count > 0;
        // The warning is skipped for NXDOMAIN, which already has its own row.
        if (!f.Resolves && !d.NxDomain)
            section.Add("Result", "No A or AAAA records. The name doesn't point to a web server.", Level.Warn);

        // zone records
        section.Header($"Zone records — {d.Apex}");
        // The nameservers are sorted so the rows appear in a stable order, whatever order the
        // resolver used.
        var ns = d.Get("NS", 2).Select(a => TrimDot(a.Data)).OrderBy(x => x).ToList();
        foreach (var n in ns) section.Add("NS", n, Level.Info);
        // Contains, not EndsWith, so a substring can match anywhere in a name; FirstOrDefault
        // yields null when nothing matches.
        var provider = DnsProviders.Where(p => ns.Any(n => n.Contains(p.Suffix, StringComparison.OrdinalIgnoreCase))).Select(p => p.Name).FirstOrDefault();
        section.Add("DNS provider", provider, Level.Info);

        foreach (var a in d.Get("MX", 15))
        {
            // MX data is "priority host", e.g. "10 mail.example.com." is shown as mail.example.com
            // (priority 10); data that doesn't split into two parts is shown raw.
            var parts = a.Data.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            section.Add("MX", parts.Length == 2 ? $"{TrimDot(parts[1])}   (priority {parts[0]})" : a.Data, Level.Info);
        }
        foreach (var a in d.Get("TXT", 16)) section.Add("TXT", CleanTxt(a.Data), Level.Info);
        foreach (var a in d.Get("SOA", 6))
        {
            // SOA data has seven fields (primary NS, admin mailbox, serial, refresh, retry,
            // expire, minimum); only the first three are shown, and shorter data is shown raw.
            var p = a.Data.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            section.Add("SOA", p.Length >= 7 ? $"Primary NS {TrimDot(p[0])}, admin {TrimDot(p[1])}, serial {p[2]}" : a.Data, Level.Info);
        }
        foreach (var a in d.Get("CAA", 257)) section.Add("CAA", a.Data, Level.Info);
        // Any DNSKEY record (type 48) at the apex counts as signed; the chain of trust is not
        // checked.
        var signed = d.Get("DNSKEY", 48).Count > 0;
        section.Add("DNSSEC", signed ? "Enabled (zone is signed)" : "Not enabled", signed ? Level.Good : Level.Info);

        return section;
    }
}
