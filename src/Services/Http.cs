using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PelleRia.Services;

/// <summary>
/// Shared HTTP plumbing so every check behaves the same way.
/// </summary>
public static class Http
{
    /// <summary>
    /// Each client gets its own handler, so redirect and certificate settings never leak between
    /// the two shared clients.
    /// </summary>
    static HttpClient Create(bool followRedirects, bool acceptAnyCertificate)
    {
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = followRedirects,
            MaxAutomaticRedirections = 8,
            AutomaticDecompression = DecompressionMethods.All,
            ConnectTimeout = TimeSpan.FromSeconds(10)
        };

        if (acceptAnyCertificate)
        {
            // Used only when we are deliberately examining a site's HTTPS settings,
            // so we can still report on a bad or expired certificate.
            handler.SslOptions = new System.Net.Security.SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = (_, _, _, _) => true
            };
        }

        // This covers the whole request, on top of the 10-second connect limit set on the handler.
        var client = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(20)
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd(AppInfo.UserAgent);
        client.DefaultRequestHeaders.Accept.ParseAdd("*/*");
        return client;
    }

    /// <summary>Follows redirects, used for the main site check.</summary>
    public static readonly HttpClient Client = Create(followRedirects: true, acceptAnyCertificate: false);

    /// <summary>Does not follow redirects, used when reading redirect headers.</summary>
    public static readonly HttpClient NoRedirect = Create(followRedirects: false, acceptAnyCertificate: true);

    /// <summary>Reads at most <paramref name="maxBytes"/> of a response body.</summary>
    public static async Task<string> ReadLimitedAsync(HttpContent content, int maxBytes, CancellationToken ct)
    {
        await using var stream = await content.ReadAsStreamAsync(ct);
        // The full maxBytes buffer is allocated up front, however short the body turns out to be.
        var buffer = new byte[maxBytes];
        int total = 0, read;

        // ReadAsync may return fewer bytes than asked for, so the loop keeps going until the limit
        // is reached or the stream ends (a read of 0).
        while (total < maxBytes && (read = await stream.ReadAsync(buffer.AsMemory(total, maxBytes - total), ct)) > 0)
            total += read;

        // Only the bytes actually read are decoded, so a short body gives a short string.
        return Encoding.UTF8.GetString(buffer, 0, total);
    }
}
