using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using PelleRia.Models;

namespace PelleRia.Services;

/// <summary>
/// Makes a TLS handshake with the host on port 443 and reports its certificate and protocol.
/// The certificate is accepted whatever is wrong with it, so that a bad one can still be reported.
/// </summary>
public static class TlsService
{
    /// <summary>
    /// Fills CertTrusted, CertIssuer and CertDaysLeft in f, or sets HttpsProblem when no handshake
    /// is made. A section is returned either way, and only cancellation through ct escapes.
    /// </summary>
    public static async Task<Section> InspectAsync(string host, Findings f, CancellationToken ct)
    {
        var section = new Section("SSL / TLS certificate", "🔒");
        try
        {
            using var tcp = new TcpClient();
            using (var connect = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // The same 10-second connect limit as Http.
                connect.CancelAfter(TimeSpan.FromSeconds(10));
                await tcp.ConnectAsync(host, 443, connect.Token);
            }

            // The validation callback writes this during the handshake, and it is read after the
            // handshake. The callback returns true, so the handshake finishes even when errors are
            // found.
            var errors = SslPolicyErrors.None;
            await using var ssl = new SslStream(tcp.GetStream());
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = host,
                RemoteCertificateValidationCallback = (_, _, _, e) => { errors = e; return true; },
            }, ct);

            // Taken from the callback first, then forced to false below when no certificate came
            // back.
            f.CertTrusted = errors == SslPolicyErrors.None;
            if (ssl.RemoteCertificate is not X509Certificate2 cert)
            {
                section.Add("Certificate trusted", "No: the server sent no certificate.", Level.Bad);
                f.CertTrusted = false;
                return section;
            }

            var reasons = new List<string>();
            if (errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch)) reasons.Add($"the name doesn't match {host}");
            if (errors.HasFlag(SslPolicyErrors.RemoteCertificateChainErrors)) reasons.Add("the chain isn't trusted (self-signed, expired or from an unknown issuer)");
            if (errors.HasFlag(SslPolicyErrors.RemoteCertificateNotAvailable)) reasons.Add("no certificate");
            section.Add("Certificate trusted", reasons.Count == 0 ? "Yes" : "No: " + string.Join("; ", reasons),
                reasons.Count == 0 ? Level.Good : Level.Bad);

            f.CertIssuer = cert.GetNameInfo(X509NameType.SimpleName, forIssuer: true);
            section.Add("Issued to", cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false), Level.Info);
            section.Add("Issuer", f.CertIssuer, Level.Info);
            var notAfter = new DateTimeOffset(cert.NotAfter.ToUniversalTime());
            section.Add("Valid from", Fmt.Date(new DateTimeOffset(cert.NotBefore.ToUniversalTime())), Level.Info);

            // The same bands as the Overview: expired or under 14 days Bad, under 30 Warn.
            var days = (int)Math.Floor((notAfter - DateTimeOffset.UtcNow).TotalDays);
            // Math.Floor rounds toward the past: 13.6 days left gives 13 (Bad), and half a day
            // past expiry gives -1, which is shown as expired.
            f.CertDaysLeft = days;
            section.Add("Expires", days < 0 ? $"{Fmt.Date(notAfter)}   (expired)" : $"{Fmt.Date(notAfter)}   ({days} days left)",
                days < 14 ? Level.Bad : days < 30 ? Level.Warn : Level.Good);

            // A certificate without a subject alternative name extension leaves this row empty.
            var names = cert.Extensions.OfType<X509SubjectAlternativeNameExtension>().SelectMany(e => e.EnumerateDnsNames());
            section.Add("Covers", string.Join(", ", names), Level.Info);

            // Anything older than TLS 1.2 is shown by its enum name, e.g. "Tls11".
            var version = ssl.SslProtocol switch
            {
                SslProtocols.Tls13 => "TLS 1.3", SslProtocols.Tls12 => "TLS 1.2", var p => p + " (outdated)",
            };
            // Any protocol other than TLS 1.2 or 1.3 is Warn.
            section.Add("TLS version", version, ssl.SslProtocol is SslProtocols.Tls12 or SslProtocols.Tls13 ? Level.Good : Level.Warn);
            section.Add("Cipher suite", ssl.NegotiatedCipherSuite.ToString(), Level.Info);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // Also reached when the 10-second connect limit fires, because that cancels the linked
            // token rather than ct.
            section.Add("Connection", "Couldn't make a secure connection on port 443: " + WebService.Describe(ex), Level.Bad);
            f.HttpsProblem = true;
        }
        return section;
    }
}
