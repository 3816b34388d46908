using System.Globalization;
using System.Net;
using System.Text.Json;
using PelleRia.Models;

namespace PelleRia.Services;

/// <summary>
/// Domain registration from RDAP, the registries' JSON successor to WHOIS. rdap.org sends each
/// query on to the registry's own RDAP server, and Http.Client follows that redirect.
/// </summary>
public static class RegistrationService
{
    /// <summary>The date of the first event with this action, e.g. "registration" or "expiration".</summary>
    static DateTimeOffset? Event(JsonElement root, string action)
    {
        if (!root.TryGetProperty("events", out var events) || events.ValueKind != JsonValueKind.Array) return null;
        foreach (var e in events.EnumerateArray())
            if (e.TryGetProperty("eventAction", out var a) && a.GetString() == action &&
                e.TryGetProperty("eventDate", out var d) &&
                DateTimeOffset.TryParse(d.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date))
                return date;
        return null;
    }

    /// <summary>
    /// The "fn" (full name) of the entity whose roles hold "registrar". A vCard in RDAP is
    /// ["vcard", [[name, params, type, value], ...]].
    /// </summary>
    static string? Registrar(JsonElement root)
    {
        if (!root.TryGetProperty("entities", out var entities) || entities.ValueKind != JsonValueKind.Array) return null;
        foreach (var entity in entities.EnumerateArray())
        {
            if (!entity.TryGetProperty("roles", out var roles) || roles.ValueKind != JsonValueKind.Array ||
                !roles.EnumerateArray().Any(r => r.GetString() == "registrar")) continue;
            if (entity.TryGetProperty("vcardArray", out var vcard) && vcard.ValueKind == JsonValueKind.Array &&
                vcard.GetArrayLength() > 1 && vcard[1].ValueKind == JsonValueKind.Array)
                foreach (var item in vcard[1].EnumerateArray())
                    if (item.ValueKind == JsonValueKind.Array && item.GetArrayLength() > 3 && item[0].GetString() == "fn")
                        return item[3].GetString();
        }
        return null;
    }

    /// <summary>The strings of an array property, or of a named property of each object in it.</summary>
    static List<string> List(JsonElement root, string prop, string? field = null) =>
        root.TryGetProperty(prop, out var arr) && arr.ValueKind == JsonValueKind.Array
            ? arr.EnumerateArray()
                 .Select(x => field == null ? x : x.ValueKind == JsonValueKind.Object && x.TryGetProperty(field, out var v) ? v : default)
                 .Where(x => x.ValueKind == JsonValueKind.String)
                 .Select(x => x.GetString()!).ToList()
            : [];

    public static async Task<Section> LookupAsync(DnsData dns, Findings f, CancellationToken ct)
    {
        var section = new Section("Domain registration", "📋");
        try
        {
            using var resp = await Http.Client.GetAsync("https://rdap.org/domain/" + Uri.EscapeDataString(dns.Apex), ct);
            // No record: rdap.org also answers 404 when the TLD's registry publishes no RDAP server,
            // so only a name that doesn't exist in DNS counts as free; otherwise it stays unknown.
            if (resp.StatusCode == HttpStatusCode.NotFound)
            {
                if (dns.NxDomain)
                {
                    f.Registered = false;
                    section.Add("Registration", "No registration record was found, so this name looks available to register.", Level.Good);
                }
                else
                    section.Add("Registration", "No registration record was found. The registry may not publish RDAP.", Level.Info);
                return section;
            }
            resp.EnsureSuccessStatusCode();
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            var root = doc.RootElement;

            f.Registered = true;
            f.Registrar = Registrar(root);
            f.Created = Event(root, "registration");
            f.Expires = Event(root, "expiration");
            // Floor, so a name that expired a few hours ago already counts as -1 days.
            if (f.Expires is { } exp)
                f.ExpiresInDays = (int)Math.Floor((exp - DateTimeOffset.UtcNow).TotalDays);

            section.Add("Registrar", f.Registrar, Level.Info);
            if (f.Created is { } created)
                section.Add("Registered on", $"{Fmt.Date(created)}   ({Fmt.Age(created)} ago)", Level.Info);
            if (f.Expires is { } expires)
            {
                // The same bands as the Overview: under 30 days Bad, under 90 Warn.
                var days = f.ExpiresInDays ?? 0;
                section.Add("Expires", days < 0 ? $"{Fmt.Date(expires)}   (expired)" : $"{Fmt.Date(expires)}   (in {days} days)",
                    days < 30 ? Level.Bad : days < 90 ? Level.Warn : Level.Good);
            }
            if (Event(root, "last changed") is { } changed)
                section.Add("Last updated", Fmt.Date(changed), Level.Info);

            var status = List(root, "status");
            var locked = status.Any(s => s.Equals("client transfer prohibited", StringComparison.OrdinalIgnoreCase) ||
                                         s.Equals("server transfer prohibited", StringComparison.OrdinalIgnoreCase));
            section.Add("Transfer lock", locked ? "On" : "Off. The domain can be moved to another registrar without an unlock step.",
                locked ? Level.Good : Level.Warn);
            section.Add("Status", string.Join("\n", status), Level.Info);
            section.Add("Nameservers", string.Join("\n", List(root, "nameservers", "ldhName").Select(n => n.ToLowerInvariant())), Level.Info);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch
        {
            section.Add("Registration", "Couldn't reach the registration service (RDAP). Try again later.", Level.Warn);
        }
        return section;
    }
}
