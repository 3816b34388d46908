using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelleRia.Services;

/// <summary>One DNS record as the resolver returned it, plus its TTL.</summary>
public sealed record DnsAnswer(int Type, int Ttl, string Data);

/// <summary>A resolver reply. Status -1 means it failed, <see cref="DnsData.ResolverFailed"/>.</summary>
public sealed record DnsResult(int Status, bool Ad, List<DnsAnswer> Answers);

/// <summary>The DNS results for one host, keyed by record type.</summary>
public sealed class DnsData
{
    public string Host { get; init; } = "";
    public string Apex { get; set; } = "";
    public Dictionary<string, DnsResult> Results { get; } = new();

    /// <summary>
    /// Answers are filtered by type because a reply can carry other record types, such as a CNAME
    /// chain. A key with no result gives an empty list.
    /// </summary>
    public List<DnsAnswer> Get(string key, int type) =>
        Results.TryGetValue(key, out var result)
            ? result.Answers.Where(a => a.Type == type).ToList()
            : [];

    /// <summary>
    /// 1 and 28 are the DNS record type numbers for A and AAAA.
    /// </summary>
    public List<string> IPv4 => Get("A", 1).Select(a => a.Data).ToList();
    public List<string> IPv6 => Get("AAAA", 28).Select(a => a.Data).ToList();

    /// <summary>No server answered at all. Say that, instead of calling the domain dead.</summary>
    public bool ResolverFailed => Results.TryGetValue("A", out var r) && r.Status == -1;

    /// <summary>
    /// Both flags are false when there is no "A" entry.
    /// </summary>
    public bool NxDomain => Results.TryGetValue("A", out var r) && r.Status == 3; //NXDOMAIN
}
