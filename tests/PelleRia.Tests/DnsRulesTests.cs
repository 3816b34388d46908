using PelleRia.Models;
using PelleRia.Services;
using Xunit;

namespace PelleRia.Tests;

/// <summary>The DNS, email and health rules, from a DnsData filled in as ResolveAsync would.</summary>
public class DnsRulesTests
{
    /// <summary>
    /// Status 0, not DNSSEC validated, and every answer has TTL 300, which the "(TTL 300s)" rows
    /// below expect.
    /// </summary>
    static DnsResult Ok(int type, params string[] data) =>
        new(0, false, data.Select(d => new DnsAnswer(type, 300, d)).ToList());

    /// <summary>
    /// A record type left out has no entry in Results.
    /// </summary>
    static DnsData Zone(string host, string apex, params (string Key, DnsResult Result)[] results)
    {
        var d = new DnsData { Host = host, Apex = apex };
        foreach (var (key, result) in results) d.Results[key] = result;
        return d;
    }

    /// <summary>
    /// Fails unless exactly one row has the key.
    /// </summary>
    static Row Row(Section s, string key) => Assert.Single(s.Rows, r => r.Key == key);

    [Fact]
    public void BuildSection_lists_records_provider_and_dnssec_for_a_subdomain()
    {
        // The host is a subdomain of the apex, hence the subdomain note.
        var d = Zone("www.shop.example", "shop.example",
            ("A", Ok(1, "192.0.2.10")), ("AAAA", Ok(28, "2001:db8::10")), ("CNAME", Ok(5)),
            ("NS", Ok(2, "ns2.cloudflare.com.", "ns1.cloudflare.com.")),
            ("MX", Ok(15, "10 mail.shop.example.")), ("TXT", Ok(16, "\"v=spf1 \" \"-all\"")),
            ("SOA", Ok(6, "ns1.cloudflare.com. dns.cloudflare.com. 2024010101 10000 2400 604800 3600")),
            ("CAA", Ok(257, "0 issue \"letsencrypt.org\"")), ("DNSKEY", Ok(48, "257 3 13 AAAA")));
        var f = new Findings();

        var s = DnsService.BuildSection(d, f);

        Assert.Equal("shop.example", f.Apex);
        Assert.True(f.Resolves);
        Assert.Contains("You entered a subdomain", s.Note);
        Assert.Equal("192.0.2.10   (TTL 300s)", Row(s, "A").Value);
        // The NS records arrive in reverse order with trailing dots, and the section lists them
        // sorted and trimmed.
        Assert.Equal(new[] { "ns1.cloudflare.com", "ns2.cloudflare.com" }, s.Rows.Where(r => r.Key == "NS").Select(r => r.Value));
        Assert.Equal("Cloudflare", Row(s, "DNS provider").Value);
        Assert.Equal("mail.shop.example   (priority 10)", Row(s, "MX").Value);
        // The two TXT chunks join without an added space: "v=spf1 " + "-all".
        Assert.Equal("v=spf1 -all", Row(s, "TXT").Value);
        Assert.StartsWith("Primary NS ns1.cloudflare.com, admin dns.cloudflare.com, serial 2024010101", Row(s, "SOA").Value);
        Assert.Equal(Level.Good, Row(s, "DNSSEC").Level);
        Assert.Equal(2, s.Rows.Count(r => r.Level == Level.Header));
    }

    [Fact]
    public void BuildSection_reports_unreachable_resolvers_nxdomain_and_no_address()
    {
        // Status -1 means the resolvers couldn't be reached, and the section then holds just that
        // one Bad row.
        var failed = DnsService.BuildSection(Zone("a.example", "a.example", ("A", new DnsResult(-1, false, []))), new Findings());
        Assert.Equal(Level.Bad, Assert.Single(failed.Rows).Level);
        Assert.Contains("Couldn't reach", failed.Rows[0].Value);

        var f = new Findings();
        // NXDOMAIN gives a Status row instead of a Result row.
        var nx = DnsService.BuildSection(Zone("gone.example", "gone.example", ("A", new DnsResult(3, false, []))), f);
        Assert.Contains("NXDOMAIN", Row(nx, "Status").Value);
        Assert.DoesNotContain(nx.Rows, r => r.Key == "Result");
        Assert.False(f.Resolves);
        Assert.Equal("Not enabled", Row(nx, "DNSSEC").Value);

        // A NOERROR with no A answer gives a Warn Result and no Status row.
        var mailOnly = DnsService.BuildSection(Zone("m.example", "m.example", ("A", Ok(1))), new Findings());
        Assert.Equal(Level.Warn, Row(mailOnly, "Result").Level);
        Assert.DoesNotContain(mailOnly.Rows, r => r.Key == "Status");
    }

    [Fact]
    public void CleanTxt_joins_quoted_chunks_and_unescapes_quotes()
    {
        // The space before "~all" comes from the second chunk, not from the joining.
        Assert.Equal("v=spf1 include:_spf.google.com ~all", DnsService.CleanTxt("\"v=spf1 include:_spf.google.com\" \" ~all\""));
        Assert.Equal("say \"hi\"", DnsService.CleanTxt("\"say \\\"hi\\\"\""));
        Assert.Equal("plain text", DnsService.CleanTxt("  plain text "));
    }

    [Fact]
    public void EmailBuild_orders_mx_names_the_provider_and_rates_spf_and_dmarc()
    {
        var f = new Findings();
        // The site-verification TXT record sits beside the SPF record and must not disturb its
        // rating.
        var s = EmailService.Build(Zone("shop.example", "shop.example",
            ("MX", Ok(15, "20 alt1.aspmx.l.google.com.", "10 aspmx.l.google.com.")),
            ("TXT", Ok(16, "\"google-site-verification=abc\"", "\"v=spf1 include:_spf.google.com ~all\"")),
            ("DMARC", Ok(16, "\"v=DMARC1; p=reject; rua=mailto:d@shop.example\""))), f);

        // Priority 20 is given first, yet the rows come out ordered 10 then 20.
        Assert.Equal(new[] { "aspmx.l.google.com   (priority 10)", "alt1.aspmx.l.google.com   (priority 20)" },
            s.Rows.Where(r => r.Key == "Mail server").Select(r => r.Value));
        Assert.Equal("Google Workspace / Gmail", Row(s, "Email provider").Value);
        Assert.Equal("Soft fail (~all)", f.Spf);
        Assert.Equal(Level.Good, Row(s, "SPF").Level);
        Assert.Equal("Enforced (p=reject)", f.Dmarc);
        Assert.Equal(Level.Good, Row(s, "DMARC").Level);
    }

    [Fact]
    public void EmailBuild_flags_null_mx_permissive_spf_weak_and_missing_records()
    {
        var f = new Findings();
        var s = EmailService.Build(Zone("quiet.example", "quiet.example",
            ("MX", Ok(15, "0 .")), ("TXT", Ok(16, "\"v=spf1 +all\"")),
            ("DMARC", Ok(16, "\"v=DMARC1; sp=reject; p=none\""))), f);
        Assert.Contains("null MX", Row(s, "Mail servers").Value);
        Assert.Equal(("Too permissive", Level.Bad), (f.Spf, Row(s, "SPF").Level));
        Assert.Equal(("Monitoring only (p=none)", Level.Warn), (f.Dmarc, Row(s, "DMARC").Level));

        var g = new Findings();
        // No MX and no DMARC entry at all.
        var none = EmailService.Build(Zone("bare.example", "bare.example", ("TXT", Ok(16, "\"v=spf1 a mx\""))), g);
        Assert.Equal(Level.Warn, Row(none, "Mail servers").Level);
        Assert.Equal("No 'all' rule", g.Spf);
        Assert.Equal("Missing", g.Dmarc);
    }

    [Fact]
    public void HealthCompute_docks_points_and_grades_in_bands()
    {
        var clean = HealthService.Compute(new Findings { CertDaysLeft = 200, StatusCode = 200, ResponseMs = 300 });
        Assert.Equal((100, "A"), (clean.Score, clean.Grade));
        Assert.Empty(clean.Notes);

        var noMailRecords = HealthService.Compute(new Findings { Spf = "Missing", Dmarc = "Missing" });
        // The two missing mail records together cost 16 points.
        Assert.Equal((84, "B"), (noMailRecords.Score, noMailRecords.Grade));

        // 30 days is the first day of the milder band; an untrusted certificate outranks its expiry.
        var mild = HealthService.Compute(new Findings { ExpiresInDays = 30, CertDaysLeft = 20 });
        // The two expiry notes together cost 13 points.
        Assert.Equal((87, "B"), (mild.Score, mild.Grade));
        Assert.Equal(new[] { "domain expires within 90 days", "SSL certificate expires within 30 days" }, mild.Notes);

        var untrusted = HealthService.Compute(new Findings { CertDaysLeft = 3, CertTrusted = false });
        Assert.Equal((70, "C"), (untrusted.Score, untrusted.Grade));
        Assert.Equal(new[] { "SSL certificate not trusted" }, untrusted.Notes);

        var d = HealthService.Compute(new Findings { ExpiresInDays = 29, StatusCode = 404 });
        // A domain expiring within 30 days plus a 404 costs 40 points.
        Assert.Equal((60, "D"), (d.Score, d.Grade));

        var worst = HealthService.Compute(new Findings
        {
            ExpiresInDays = -5, CertDaysLeft = -1, HttpsProblem = true, StatusCode = 503,
            ResponseMs = 2500, Spf = "Missing", Dmarc = "Missing",
        });
        // Every rule fires with one note each, and the score ends at 0.
        Assert.Equal((0, "F"), (worst.Score, worst.Grade));
        Assert.Equal(7, worst.Notes.Count);
    }
}
