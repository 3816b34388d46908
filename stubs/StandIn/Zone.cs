using System.Net;

namespace StandIn;

/// <summary>One record of the zone file: owner name (no trailing dot), type number, TTL and data.</summary>
public sealed record Rr(string Name, int Type, int Ttl, string Data);

/// <summary>
/// The made-up domains' DNS, read from a zone file ("name TTL TYPE data", one record a line, ';'
/// comments; an address as the name stands for its in-addr.arpa / ip6.arpa name), answered as a
/// recursive resolver would: CNAMEs followed, wildcards applied, NXDOMAIN for a name that doesn't exist.
/// </summary>
public sealed class Zone
{
    /// <summary>The record types the resolvers are asked for, by name, with their numbers.</summary>
    public static readonly Dictionary<string, int> Types = new(StringComparer.OrdinalIgnoreCase)
    {
        ["A"] = 1, ["NS"] = 2, ["CNAME"] = 5, ["SOA"] = 6, ["PTR"] = 12, ["MX"] = 15, ["TXT"] = 16,
        ["AAAA"] = 28, ["SRV"] = 33, ["DNSKEY"] = 48, ["CAA"] = 257,
    };

    readonly List<Rr> records = [];

    public Zone(string file)
    {
        foreach (var raw in File.ReadLines(file))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == ';') continue;
            var f = line.Split((char[]?)null, 4, StringSplitOptions.RemoveEmptyEntries);
            var name = IPAddress.TryParse(f[0], out var ip) ? Arpa(ip) : f[0].TrimEnd('.').ToLowerInvariant();
            records.Add(new Rr(name, Types[f[2]], int.Parse(f[1]), f[3]));
        }
    }

    /// <summary>The reverse-lookup name of an address, as DnsService.ReverseAsync builds it.</summary>
    static string Arpa(IPAddress ip)
    {
        var bytes = ip.GetAddressBytes();
        return bytes.Length == 4
            ? string.Join('.', bytes.Reverse()) + ".in-addr.arpa"
            : string.Join('.', bytes.SelectMany(b => new[] { b >> 4, b & 0xf }).Reverse().Select(n => n.ToString("x"))) + ".ip6.arpa";
    }

    /// <summary>A name exists when it owns records or has names under it.</summary>
    bool Exists(string name) => records.Any(r => r.Name == name || r.Name.EndsWith("." + name));

    /// <summary>The records a name owns, those of the wildcard that covers it, or null (NXDOMAIN).</summary>
    List<Rr>? At(string name)
    {
        if (Exists(name)) return records.Where(r => r.Name == name).ToList();
        // The wildcard of the closest existing ancestor covers the name.
        for (var p = name; p.Contains('.');)
        {
            p = p[(p.IndexOf('.') + 1)..];
            var wild = records.Where(r => r.Name == "*." + p).ToList();
            if (wild.Count > 0) return wild;
            if (Exists(p)) break;
        }
        return null;
    }

    /// <summary>The DNS status (0 or 3) and answers for a name and type, CNAME chain first.</summary>
    public (int Status, List<Rr> Answers) Resolve(string name, int type, int depth = 0)
    {
        var own = At(name);
        if (own == null) return (3, []);
        var match = own.Where(r => r.Type == type).ToList();
        if (match.Count == 0 && type != 5 && depth < 8 && own.FirstOrDefault(r => r.Type == 5) is { } cname)
        {
            var (status, rest) = Resolve(cname.Data.TrimEnd('.').ToLowerInvariant(), type, depth + 1);
            return (status, [cname, .. rest]);
        }
        return (0, match);
    }

    /// <summary>The AD flag: the name is in a zone that publishes a DNSKEY.</summary>
    public bool Signed(string name) => records.Any(r => r.Type == 48 && (r.Name == name || name.EndsWith("." + r.Name)));
}
