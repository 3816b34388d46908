/*
 * Runs each lookup service on fixed hosts and checks two outputs: the rows it builds in its
 * Section and the values it writes into a Findings object. Most tests resolve a host with
 * DnsService first and pass the DnsData to the later services. WebService, SiteFilesService and
 * DeliveryAsync take a host name instead. Where one test calls two services with the same
 * Findings, the second reads what the first left there. Expected texts, levels and row orders are
 * compared exactly, so a change to a service's wording or formatting breaks these tests.
 */
using PelleRia.Models;
using PelleRia.Services;
using Xunit;

namespace PelleRia.Tests;

/// <summary>
/// The lookup's checks, joined as MainWindow.RunLookupAsync joins them, against the stand-in for the
/// public servers (stubs/StandIn, started by test.sh) and its shipped data: brightmoor.example is
/// the sound site, quickfix.example the one with problems, oldmill.example the plain-http one,
/// nowhere.example a name that doesn't exist.
/// </summary>
public class LookupTests
{
    /// <summary>
    /// Every lookup in these tests runs without cancellation; the short name keeps the calls
    /// compact.
    /// </summary>
    static readonly CancellationToken None = CancellationToken.None;

    /// <summary>
    /// Assert.Single fails when no row or more than one row has the key, so each use also checks
    /// that the key appears exactly once.
    /// </summary>
    static Row Row(Section s, string key) => Assert.Single(s.Rows, r => r.Key == key);

    /// <summary>
    /// Used for keys that repeat, such as NS, MX, TXT and the per-address rows, with values in
    /// section order.
    /// </summary>
    static IEnumerable<string> Values(Section s, string key) => s.Rows.Where(r => r.Key == key).Select(r => r.Value);

    static Task<DnsData> Resolve(string host) => DnsService.ResolveAsync(host, None);

    [Fact]
    public async Task Dns_resolves_a_subdomain_through_its_apex_a_missing_name_and_addresses_back()
    {
        // The expected CNAME, A and AAAA rows belong to shop.brightmoor.example itself, while the
        // NS, MX, SOA and CAA rows and f.Apex come from the apex brightmoor.example.
        var d = await Resolve("shop.brightmoor.example");
        var f = new Findings();
        // BuildSection fills f.Apex and f.Resolves. EmailService.Build then reads the same DnsData
        // and sets f.Spf and f.Dmarc on the same Findings, so it must run before those two
        // assertions.
        var s = DnsService.BuildSection(d, f);
        EmailService.Build(d, f);

        Assert.Equal("brightmoor.example", f.Apex);
        Assert.True(f.Resolves);
        // Record values are written as "value   (TTL Ns)" with three spaces, and MX values as
        // "host   (priority N)".
        Assert.Equal("shops.cartwheel.example   (TTL 300s)", Row(s, "CNAME").Value);
        Assert.Equal("198.51.100.40   (TTL 300s)", Row(s, "A").Value);
        Assert.Equal("2001:db8:c0::40   (TTL 300s)", Row(s, "AAAA").Value);
        Assert.Equal(["ns1.nimbusdns.example", "ns2.nimbusdns.example"], Values(s, "NS"));
        Assert.Equal(["mx1.brightmoor.example   (priority 10)", "mx2.brightmoor.example   (priority 20)"], Values(s, "MX"));
        Assert.Contains("google-site-verification=Zq3n8UfKcV1bRr0yTzXh2m4JpWd6sLaE9oGiNvQ5tYc", Values(s, "TXT"));
        // StartsWith, because the SOA row goes on with more fields after the serial.
        Assert.StartsWith("Primary NS ns1.nimbusdns.example, admin hostmaster.brightmoor.example, serial 2025052001", Row(s, "SOA").Value);
        Assert.Contains("0 issue \"letsencrypt.org\"", Values(s, "CAA"));
        Assert.Equal(Level.Good, Row(s, "DNSSEC").Level);
        Assert.Equal("Soft fail (~all)", f.Spf);
        Assert.Equal("Enforced (p=reject)", f.Dmarc);

        // A fresh Findings keeps the NXDOMAIN result apart from the apex lookup above.
        var nx = await Resolve("nowhere.example");
        var nf = new Findings();
        Assert.True(nx.NxDomain);
        Assert.Contains("NXDOMAIN", Row(DnsService.BuildSection(nx, nf), "Status").Value);
        Assert.False(nf.Resolves);

        // ReverseAsync accepts both IPv4 and IPv6 text and gives null for an address with no
        // reverse name, as with 198.51.100.40.
        Assert.Equal("web2.brightmoor.example", await DnsService.ReverseAsync("192.0.2.11", None));
        Assert.Equal("web1.brightmoor.example", await DnsService.ReverseAsync("2001:db8::10", None));
        Assert.Null(await DnsService.ReverseAsync("198.51.100.40", None));
    }

    [Fact]
    public async Task Ip_lookup_locates_each_address_notes_the_cdn_and_fills_the_findings()
    {
        var f = new Findings();
        // Each address gets one Header row, "IPv4 — " or "IPv6 — " plus the address, with IPv4
        // addresses listed before IPv6 ones. Its detail rows follow it.
        var s = await IpService.LookupAsync(await Resolve("brightmoor.example"), f, None);

        Assert.Equal(["IPv4 — 192.0.2.10", "IPv4 — 192.0.2.11", "IPv6 — 2001:db8::10"],
            s.Rows.Where(r => r.Level == Level.Header).Select(r => r.Value));
        // Location, owner, ASN and time zone repeat per address, and First() checks only the first
        // address's value.
        Assert.Equal("Amsterdam, North Holland, Netherlands (NL)", Values(s, "Location").First());
        Assert.Equal("Cloudflare, Inc.", Values(s, "Network owner").First());
        Assert.Equal("AS13335", Values(s, "ASN").First());
        Assert.Equal("Europe/Amsterdam", Values(s, "Time zone").First());
        Assert.Equal(["web1.brightmoor.example", "web2.brightmoor.example", "web1.brightmoor.example"], Values(s, "Reverse DNS"));
        // Three Note rows, one for each of the three addresses.
        Assert.Equal(3, Values(s, "Note").Count());
        // The Findings take their values from the first address listed: FirstIp, Org and Location.
        Assert.Equal("192.0.2.10", f.FirstIp);
        Assert.Equal("Cloudflare, Inc.", f.Org);
        Assert.Equal("Amsterdam, North Holland, Netherlands (NL)", f.Location);

        // An address the location service doesn't know, without reverse DNS: only its heading.
        var uf = new Findings();
        // Only the two Header rows remain, with no location or reverse rows. FirstIp is still set,
        // while Org and Location stay null.
        var unknown = await IpService.LookupAsync(await Resolve("shop.brightmoor.example"), uf, None);
        Assert.Equal(["IPv4 — 198.51.100.40", "IPv6 — 2001:db8:c0::40"], unknown.Rows.Select(r => r.Value));
        Assert.Equal("198.51.100.40", uf.FirstIp);
        Assert.Null(uf.Org);
        Assert.Null(uf.Location);
    }

    [Fact]
    public async Task Website_follows_the_redirects_to_https_and_site_files_come_from_the_final_origin()
    {
        var f = new Findings();
        // Both calls share f. WebService runs first and sets f.FinalUrl, and the site files are
        // then fetched from that final origin.
        var web = await WebService.InspectAsync("www.brightmoor.example", f, None);
        var files = await SiteFilesService.InspectAsync("www.brightmoor.example", f, None);

        Assert.Equal("https://brightmoor.example/", f.FinalUrl);
        // Each hop becomes a "Step" row written as "status  url" with two spaces, including the
        // final 200 page.
        Assert.Equal(["301  http://www.brightmoor.example/", "301  https://www.brightmoor.example/", "200  https://brightmoor.example/"],
            web.Site.Rows.Where(r => r.Key.StartsWith("Step ")).Select(r => r.Value));
        Assert.Equal(new Row("Status", "200 OK", Level.Good), Row(web.Site, "Status"));
        Assert.Equal(200, f.StatusCode);
        // Only the suffix is checked, because the measured milliseconds vary from run to run.
        Assert.EndsWith(" ms (time until the final page started to arrive)", Row(web.Site, "Response time").Value);
        Assert.Equal(Level.Good, Row(web.Site, "HTTP → HTTPS").Level);
        Assert.False(f.HttpsProblem);
        // The security score counts six recommended headers; all six are present here, so the
        // level is Good.
        Assert.Equal(new Row("Score", "6 of 6 recommended headers present", Level.Good), Row(web.Security, "Score"));
        Assert.Equal("Brightmoor Lighting & Design", f.Title);
        Assert.Equal("Handmade lamps and lighting design from a small studio on the moor.", Row(web.Page, "Description").Value);
        Assert.Equal("en-GB", Row(web.Page, "Language").Value);
        // Detected technologies are joined with ", ".
        Assert.Equal("Hugo, Cloudflare", Row(web.Page, "Detected technology").Value);

        // The robots.txt row counts its disallow rules.
        Assert.Equal("Found (2 disallow rules)", Row(files, "robots.txt").Value);
        Assert.Equal("https://brightmoor.example/sitemap.xml", Row(files, "Sitemaps listed").Value);
        // "3+ entries" is counted only within the first 300 KB of the sitemap.
        Assert.Equal("Found (3+ entries in the first 300 KB)", Row(files, "sitemap.xml").Value);
        Assert.Equal("mailto:security@brightmoor.example", Row(files, "Security contact").Value);
    }

    [Fact]
    public async Task Website_on_plain_http_only_is_an_https_problem_and_has_no_site_files()
    {
        var f = new Findings();
        // oldmill.example serves only http, so FinalUrl keeps the http scheme and the HTTPS row is
        // Bad.
        var web = await WebService.InspectAsync("oldmill.example", f, None);
        var files = await SiteFilesService.InspectAsync("oldmill.example", f, None);

        Assert.Equal("http://oldmill.example/", f.FinalUrl);
        Assert.Equal(Level.Bad, Row(web.Site, "HTTPS").Level);
        Assert.True(f.HttpsProblem);
        // Exactly three rows in this fixed order. A missing robots.txt is a Warn, while a missing
        // sitemap.xml or security.txt is only Info.
        Assert.Equal([("robots.txt", Level.Warn), ("sitemap.xml", Level.Info), ("security.txt", Level.Info)],
            files.Rows.Select(r => (r.Key, r.Level)));
        Assert.All(files.Rows, r => Assert.StartsWith("Not found", r.Value));
    }

    [Fact]
    public async Task Certificate_log_and_archive_history_found_and_not_found()
    {
        var known = await Resolve("brightmoor.example");
        // Both services take the resolved DnsData, not the host name.
        var subs = await SubdomainService.LookupAsync(known, None);
        var history = await ArchiveService.LookupAsync(known, None);

        Assert.Equal("5 names in certificate logs", Row(subs, "Found").Value);
        // The names are joined by newlines in alphabetical order, and the apex itself is among
        // them; the count of 5 matches the list.
        Assert.Equal("autodiscover.brightmoor.example\nbrightmoor.example\nmail.brightmoor.example\nshop.brightmoor.example\nwww.brightmoor.example",
            Row(subs, "Names").Value);
        // StartsWith, because a parenthetical follows the date after three spaces.
        Assert.StartsWith("2 July 2009   (", Row(history, "First archived").Value);
        Assert.Equal("30 April 2025", Row(history, "Latest archived").Value);

        var unknown = await Resolve("nowhere.example");
        // For an unknown name, each service returns a single "Result" row explaining that nothing
        // was found.
        Assert.Equal("No subdomains found in public certificate logs.", Row(await SubdomainService.LookupAsync(unknown, None), "Result").Value);
        Assert.Equal("The Internet Archive has no snapshots of this domain.", Row(await ArchiveService.LookupAsync(unknown, None), "Result").Value);
    }

    [Fact]
    public async Task Email_authentication_of_a_full_setup_and_a_thin_one()
    {
        var full = await ExtraServices.EmailAuthAsync(await Resolve("brightmoor.example"), None);
        Assert.Equal("Public key published for selectors: google, selector1", Row(full, "DKIM").Value);
        Assert.Equal("Aggregate reports are sent to mailto:dmarc-reports@brightmoor.example", Row(full, "DMARC reports").Value);
        Assert.Equal("sp=quarantine", Row(full, "Subdomain policy").Value);
        // The full setup has no DMARC coverage row, while the thin one below, with pct=25, gets a
        // Warn row.
        Assert.DoesNotContain(full.Rows, r => r.Key == "DMARC coverage");
        Assert.All(new[] { "MTA-STS", "TLS reporting", "BIMI" }, k => Assert.Equal(Level.Good, Row(full, k).Level));

        var thin = await ExtraServices.EmailAuthAsync(await Resolve("quickfix.example"), None);
        // Missing DKIM on the thin setup is only Info, not Bad, and so are the missing MTA-STS,
        // TLS reporting and BIMI.
        Assert.Equal(Level.Info, Row(thin, "DKIM").Level);
        Assert.StartsWith("No reporting address", Row(thin, "DMARC reports").Value);
        Assert.Equal(new Row("DMARC coverage", "Policy applies to only 25% of messages (pct=25).", Level.Warn), Row(thin, "DMARC coverage"));
        Assert.All(new[] { "MTA-STS", "TLS reporting", "BIMI" }, k => Assert.Equal(Level.Info, Row(thin, k).Level));
    }

    [Fact]
    public async Task Dns_health_and_other_extensions()
    {
        var sound = await ExtraServices.DnsHealthAsync(await Resolve("brightmoor.example"), None);
        Assert.Equal(new Row("Nameservers", "2 nameservers (redundant)", Level.Good), Row(sound, "Nameservers"));
        // TTL wording by case: 3600 is "normal", 60 is "very short…" and 86400 is "long…", with a
        // Warn level on the short one.
        Assert.Equal("3600 seconds (normal)", Row(sound, "A record TTL").Value);
        // This row is keyed by the www host name: Good for brightmoor.example, Warn for
        // oldmill.example below.
        Assert.Equal(Level.Good, Row(sound, "www.brightmoor.example").Level);
        Assert.StartsWith("None", Row(sound, "Wildcard DNS").Value);
        // The SPF records row appears only for quickfix.example, where it is Bad.
        Assert.DoesNotContain(sound.Rows, r => r.Key == "SPF records");
        Assert.Equal("Google (Search Console / Workspace), Google Workspace (email)", Row(sound, "Services detected").Value);

        var fragile = await ExtraServices.DnsHealthAsync(await Resolve("quickfix.example"), None);
        Assert.Equal(Level.Warn, Row(fragile, "Nameservers").Level);
        Assert.StartsWith("60 seconds (very short", Row(fragile, "A record TTL").Value);
        Assert.StartsWith("A wildcard record exists", Row(fragile, "Wildcard DNS").Value);
        Assert.Equal(Level.Bad, Row(fragile, "SPF records").Level);
        Assert.Equal("SendGrid", Row(fragile, "Services detected").Value);

        var old = await ExtraServices.DnsHealthAsync(await Resolve("oldmill.example"), None);
        Assert.StartsWith("86400 seconds (long", Row(old, "A record TTL").Value);
        Assert.Equal(Level.Warn, Row(old, "www.oldmill.example").Level);

        var tlds = await ExtraServices.OtherTldsAsync(await Resolve("brightmoor.example"), None);
        // Twelve rows, one per other TLD, with 11 of them Good. brightmoor.org is "In use" and
        // carries the Row constructor's default level.
        Assert.Equal(12, tlds.Rows.Count);
        Assert.Equal(new Row("brightmoor.org", "In use (has nameservers)"), Row(tlds, "brightmoor.org"));
        Assert.Equal(Level.Good, Row(tlds, "brightmoor.com").Level);
        Assert.Equal(11, tlds.Rows.Count(r => r.Level == Level.Good));
    }

    [Fact]
    public async Task Delivery_reads_the_protocol_edge_leaks_validators_and_cookie_flags()
    {
        // DeliveryAsync takes a host string and fetches on its own.
        var sound = await ExtraServices.DeliveryAsync("brightmoor.example", None);
        Assert.Equal(new Row("Protocol", "HTTP/2.0 negotiated", Level.Good), Row(sound, "Protocol"));
        Assert.Equal(Level.Good, Row(sound, "HTTP/3").Level);
        Assert.Equal("Cloudflare", Row(sound, "CDN / edge").Value);
        Assert.Equal("ETag, Last-Modified", Row(sound, "Cache validators").Value);
        // Cookie rows are keyed "Cookie " plus the cookie name. With all flags set, the row keeps
        // the default level; the PHPSESSID row below, with no flags set, is a Warn.
        Assert.Equal(new Row("Cookie __cf_bm", "Secure: yes, HttpOnly: yes, SameSite: None"), Row(sound, "Cookie __cf_bm"));
        // The leak rows appear only when the response headers reveal a server version or
        // technology, as they do for quickfix.example.
        Assert.DoesNotContain(sound.Rows, r => r.Key is "Server version" or "Technology leak");

        var leaky = await ExtraServices.DeliveryAsync("quickfix.example", None);
        Assert.Equal(Level.Warn, Row(leaky, "Server version").Level);
        Assert.Contains("\"PHP/7.4.3\"", Row(leaky, "Technology leak").Value);
        Assert.Equal("None detected from the response headers", Row(leaky, "CDN / edge").Value);
        Assert.Equal(new Row("Cookie PHPSESSID", "Secure: no, HttpOnly: no, SameSite: not set", Level.Warn), Row(leaky, "Cookie PHPSESSID"));
        Assert.Equal(Level.Warn, Row(leaky, "Cookie cart_token").Level);

        // No https: it falls back to plain http, where HTTP/2 isn't offered.
        var plain = await ExtraServices.DeliveryAsync("oldmill.example", None);
        Assert.Equal("HTTP/1.1 (HTTP/2 wasn't negotiated)", Row(plain, "Protocol").Value);
    }
}
