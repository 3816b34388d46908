/*
 * Checks RegistrationService on names resolved through DnsService and TlsService against a TLS
 * listener the test starts itself. Each check reads both the returned Section rows and the
 * Findings fields it sets. The TLS tests use port 443 on localhost, so the two must not run at the
 * same time.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using PelleRia.Models;
using PelleRia.Services;
using Xunit;

namespace PelleRia.Tests;

/// <summary>The registration check on the stand-in's RDAP data, and the TLS check on a listener of the test's own.</summary>
public class RegistrationTlsTests
{
    static Row Row(Section s, string key) => Assert.Single(s.Rows, r => r.Key == key);

    /// <summary>
    /// Host is set on the Findings before the lookup, and the helper returns the section together
    /// with the Findings it filled.
    /// </summary>
    static async Task<(Section, Findings)> Registration(string host)
    {
        var f = new Findings { Host = host };
        var dns = await DnsService.ResolveAsync(host, CancellationToken.None);
        return (await RegistrationService.LookupAsync(dns, f, CancellationToken.None), f);
    }

    [Fact]
    public async Task Registration_reads_the_registrar_dates_and_transfer_lock()
    {
        // www is a CNAME to the apex, whose NS answer must not make www its own zone.
        var (s, f) = await Registration("www.brightmoor.example");

        Assert.True(f.Registered);
        Assert.Equal("Lanternfish Names Ltd", f.Registrar);
        Assert.Equal(new DateTimeOffset(2009, 6, 15, 10, 20, 31, TimeSpan.Zero), f.Created);
        Assert.Equal(new DateTimeOffset(2033, 6, 15, 10, 20, 31, TimeSpan.Zero), f.Expires);
        // ExpiresInDays is the whole number of days to expiry, rounded down and taken from now;
        // 100.7 days left gives 100. The test recomputes it the same way.
        Assert.Equal((int)Math.Floor((f.Expires!.Value - DateTimeOffset.UtcNow).TotalDays), f.ExpiresInDays);
        Assert.Equal(Level.Good, Row(s, "Expires").Level);
        Assert.StartsWith("15 June 2009   (", Row(s, "Registered on").Value);
        Assert.Equal("20 May 2025", Row(s, "Last updated").Value);
        Assert.Equal(("On", Level.Good), (Row(s, "Transfer lock").Value, Row(s, "Transfer lock").Level));
        Assert.Equal("ns1.nimbusdns.example\nns2.nimbusdns.example", Row(s, "Nameservers").Value);
    }

    [Fact]
    public async Task Registration_of_an_expired_unlocked_name_an_unknown_one_and_one_without_RDAP()
    {
        var (expired, f) = await Registration("fadedvine.example");
        Assert.True(f.Registered);
        Assert.True(f.ExpiresInDays < 0);
        // A past expiry adds "(expired)" to the date and turns the row Bad. The status values are
        // joined by newlines.
        Assert.Equal(("1 February 2024   (expired)", Level.Bad), (Row(expired, "Expires").Value, Row(expired, "Expires").Level));
        Assert.Equal(Level.Warn, Row(expired, "Transfer lock").Level);
        Assert.Equal("client hold\nredemption period", Row(expired, "Status").Value);

        var (unknown, g) = await Registration("nowhere.example");
        // A name that isn't registered gives one Good row, and Expires stays null.
        Assert.False(g.Registered);
        Assert.Equal(Level.Good, Assert.Single(unknown.Rows).Level);
        Assert.Null(g.Expires);

        // Delegated in DNS but without an RDAP record: unknown, not free.
        var (norecord, h) = await Registration("cheaphost.example");
        // Registered is nullable: null means unknown, as opposed to false for a free name.
        Assert.Null(h.Registered);
        Assert.Equal(Level.Info, Assert.Single(norecord.Rows).Level);
    }

    [Fact]
    public async Task Tls_reports_an_untrusted_certificate_its_days_left_and_version()
    {
        // The self-signed certificate is valid from yesterday to 20 days and an hour ahead, so
        // days left rounds down to 20 (a Warn). Its SAN names localhost, so only the chain fails,
        // not the name.
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        request.CertificateExtensions.Add(san.Build());
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(20).AddHours(1));

        // TlsService connects to port 443 of the host, so the listener has to take that port on
        // loopback.
        var listener = new TcpListener(IPAddress.Loopback, 443);
        listener.Start();
        try
        {
            // The server accepts one client and completes the TLS handshake with the test
            // certificate.
            var server = Task.Run(async () =>
            {
                using var client = await listener.AcceptTcpClientAsync();
                await using var ssl = new SslStream(client.GetStream());
                await ssl.AuthenticateAsServerAsync(cert);
            });
            var f = new Findings();

            var s = await TlsService.InspectAsync("localhost", f, CancellationToken.None);

            Assert.False(f.CertTrusted);
            Assert.Equal(Level.Bad, Row(s, "Certificate trusted").Level);
            Assert.Contains("chain isn't trusted", Row(s, "Certificate trusted").Value);
            Assert.DoesNotContain("name doesn't match", Row(s, "Certificate trusted").Value);
            Assert.Equal(20, f.CertDaysLeft);
            Assert.Equal(Level.Warn, Row(s, "Expires").Level);
            Assert.Equal("localhost", f.CertIssuer);
            Assert.Equal("localhost", Row(s, "Covers").Value);
            Assert.Equal(Level.Good, Row(s, "TLS version").Level);
            Assert.False(f.HttpsProblem);
            // Waiting on the server task passes on any error from its side, and gives up after 10
            // seconds.
            await server.WaitAsync(TimeSpan.FromSeconds(10));
        }
        finally { listener.Stop(); }
    }

    [Fact]
    public async Task Tls_turns_a_failed_connection_into_one_bad_row()
    {
        var f = new Findings();
        // Nothing listens on localhost:443 outside the test above, so the connection is refused.
        var s = await TlsService.InspectAsync("localhost", f, CancellationToken.None);
        // A refused connection gives a single Bad row, marks HttpsProblem and leaves CertDaysLeft
        // null.
        Assert.Equal(Level.Bad, Assert.Single(s.Rows).Level);
        Assert.True(f.HttpsProblem);
        Assert.Null(f.CertDaysLeft);
    }
}
