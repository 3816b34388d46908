/*
 * Describes the servers behind a name. It takes up to three IPv4 addresses and one IPv6 address
 * from the DNS results and looks up each one in parallel. The location and network details come
 * from the ipwho.is JSON service, plus a reverse DNS name. Each address gets a header and its own
 * rows in the section. Details of the first address, plus a Bluehost flag, are written into the
 * shared Findings for later checks to use.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using PelleRia.Models;

namespace PelleRia.Services;

public static class IpService
{
    /// <summary>
    /// Holds one address's details. Any field other than Ip is null when the lookup did not supply
    /// it.
    /// </summary>
    sealed record IpInfo(string Ip, string? Location, string? Asn, string? Org, string? Isp, string? Zone, string? Reverse);

    static string? Str(JsonElement el, string prop)
        => el.ValueKind == JsonValueKind.Object && el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    static async Task<IpInfo> InfoAsync(string ip, CancellationToken ct)
    {
        string? location = null, asn = null, org = null, isp = null, zone = null;

        try
        {
            var json = await Http.Client.GetStringAsync("https://ipwho.is/" + Uri.EscapeDataString(ip), ct);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Fields are filled only when the response reports success as JSON true. Otherwise
            // they all stay null.
            if (root.TryGetProperty("success", out var ok) && ok.ValueKind == JsonValueKind.True)
            {
                var loc = new[] { Str(root, "city"), Str(root, "region"), Str(root, "country") }
                          .Where(x => !string.IsNullOrWhiteSpace(x))
                          .Distinct();
                string? cc = Str(root, "country_code");
                // Distinct removes repeated parts. City, region and country all equal to
                // "Singapore" with code "SG" give "Singapore (SG)". With no parts and no code,
                // location becomes an empty string rather than null.
                location = string.Join(", ", loc) + (cc != null ? $" ({cc})" : "");

                if (root.TryGetProperty("connection", out var conn))
                {
                    if (conn.TryGetProperty("asn", out var a) && a.ValueKind == JsonValueKind.Number)
                        asn = "AS" + a.GetInt64();
                    org = Str(conn, "org");
                    isp = Str(conn, "isp");
                }
                if (root.TryGetProperty("timezone", out var tz))
                    zone = Str(tz, "id");
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { /* location lookup is best-effort */ }

        // This runs outside the try, so the reverse name is still looked up when the location
        // request fails.
        string? reverse = await DnsService.ReverseAsync(ip, ct);
        return new IpInfo(ip, location, asn, org, isp, zone, reverse);
    }

    public static async Task<Section> LookupAsync(DnsData dns, Findings f, CancellationToken ct)
    {
        var section = new Section("IP addresses & hosting", "🖥️");

        // IPv4 addresses come first. With five IPv4 and two IPv6 addresses, the targets are the
        // first three IPv4 and the first IPv6, and infos[0] is an IPv4 address whenever one
        // exists.
        var targets = dns.IPv4.Take(3).Concat(dns.IPv6.Take(1)).ToList();
        if (targets.Count == 0)
        {
            section.Add("Result", "The name has no IP address, so there is no website server to locate. " +
                                  "It may be unregistered, parked, or used for email only.", Level.Warn);
            return section;
        }

        // Task.WhenAll returns results in the same order as targets, so the report follows that
        // order.
        var infos = await Task.WhenAll(targets.Select(ip => InfoAsync(ip, ct)));

        foreach (var info in infos)
        {
            section.Header((info.Ip.Contains(':') ? "IPv6" : "IPv4") + " — " + info.Ip);
            section.Add("Location", info.Location, Level.Info);
            section.Add("Network owner", info.Org, Level.Info);
            section.Add("Internet provider", info.Isp, Level.Info);
            section.Add("ASN", info.Asn, Level.Info);
            section.Add("Reverse DNS", info.Reverse, Level.Info);
            section.Add("Time zone", info.Zone, Level.Info);

            string owner = $"{info.Org} {info.Isp} {info.Reverse}";
            // The null fields interpolate as empty text. A match in any of the three sets the
            // flag, and nothing here clears it again.
            if (Regex.IsMatch(owner, @"bluehost|unified layer", RegexOptions.IgnoreCase))
                f.OnBluehost = true;

            if (Regex.IsMatch(owner, @"cloudflare|akamai|fastly", RegexOptions.IgnoreCase))
                section.Add("Note", "This looks like a CDN or proxy network, so the real server address may be hidden behind it.", Level.Info);
        }

        // infos cannot be empty here, because the early return above handles the case with no
        // addresses.
        var first = infos[0];
        f.FirstIp = first.Ip;
        f.Org = first.Org ?? first.Isp;
        f.Location = first.Location;

        return section;
    }
}
