/*
 * Builds the email part of a report from DNS answers already fetched. MX answers are parsed,
 * sorted by priority and matched against a table of known mail hosts to name a provider. The first
 * SPF and first DMARC TXT records are then graded. Both verdicts are also written to the shared
 * Findings object, so callers can read them there as well as in the returned section.
 */
using System.Text.RegularExpressions;
using PelleRia.Models;

namespace PelleRia.Services;

public static class EmailService
{
    /// <summary>
    /// Entries are tested with Contains, so "zoho" matches that text anywhere in a host name. The
    /// first entry in this array that matches any MX host gives the provider name.
    /// </summary>
    private static readonly (string Suffix, string Name)[] Providers =
    {
        ("google.com", "Google Workspace / Gmail"), ("googlemail.com", "Google Workspace / Gmail"),
        ("outlook.com", "Microsoft 365 / Outlook"), ("zoho", "Zoho Mail"),
        ("protonmail", "Proton Mail"), ("proton.ch", "Proton Mail"),
        ("mimecast", "Mimecast"), ("pphosted", "Proofpoint"), ("mailgun", "Mailgun"),
        ("secureserver.net", "GoDaddy email"), ("registrar-servers.com", "Namecheap email"),
        ("icloud.com", "iCloud Mail"), ("fastmail", "Fastmail"), ("bluehost", "Bluehost email"),
        ("hostgator", "HostGator email"), ("ionos", "IONOS email"), ("yandex", "Yandex Mail"),
        ("mx.cloudflare.net", "Cloudflare Email Routing"), ("improvmx", "ImprovMX forwarding"),
    };

    /// <summary>Builds the email section from the MX, SPF and DMARC records already fetched.</summary>
    public static Section Build(DnsData d, Findings f)
    {
        var section = new Section("Email setup & security", "📧");

        // MX records
        var mx = d.Get("MX", 15)
            .Select(a =>
            {
                // Each MX answer is read as "priority host", split into at most two parts so the
                // host stays whole. If the priority is unparseable, TryParse leaves pri at 0, so
                // that record sorts first.
                var parts = a.Data.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                _ = int.TryParse(parts.FirstOrDefault(), out var pri);
                return (Pri: pri, Host: parts.Length > 1 ? DnsService.TrimDot(parts[1]) : "");
            })
            .OrderBy(x => x.Pri)
            .ToList();

        // An answer with no host part gets an empty Host, so a set made only of such answers is
        // reported as a null MX.
        if (mx.Count == 0)
            section.Add("Mail servers", "No MX records. The domain can't receive email.", Level.Warn);
        else if (mx.All(m => m.Host.Length == 0))
            section.Add("Mail servers", "The domain publishes a \"null MX\", meaning it deliberately accepts no email.", Level.Info);
        else
        {
            foreach (var m in mx.Where(m => m.Host.Length > 0))
                section.Add("Mail server", $"{m.Host}   (priority {m.Pri})", Level.Info);
            // When no entry matches, provider is null and is passed to Add unchanged.
            var provider = Providers.Where(p => mx.Any(m => m.Host.Contains(p.Suffix, StringComparison.OrdinalIgnoreCase)))
                                    .Select(p => p.Name).FirstOrDefault();
            section.Add("Email provider", provider, Level.Info);
        }

        // SPF, read out of the TXT records already fetched
        var spf = d.Get("TXT", 16).Select(a => DnsService.CleanTxt(a.Data))
                   .FirstOrDefault(t => t.StartsWith("v=spf1", StringComparison.OrdinalIgnoreCase));
        // Only the first TXT record starting with v=spf1 is graded, and any later ones are
        // ignored.
        if (spf is null)
        {
            section.Add("SPF", "No SPF record. Anyone can more easily send email pretending to be this domain.", Level.Warn);
            f.Spf = "Missing";
        }
        else
        {
            Level level; string verdict;
            // Checks run strictest first and need whitespace before "all", so "v=spf1 -all"
            // matches but an "all" inside another term does not. Both -all and ~all are rated
            // Good; a bare "all" means "+all".
            if (Regex.IsMatch(spf, @"\s-all\b"))       { level = Level.Good; verdict = "Strict (-all)"; }
            else if (Regex.IsMatch(spf, @"\s~all\b"))  { level = Level.Good; verdict = "Soft fail (~all)"; }
            else if (Regex.IsMatch(spf, @"\s[?+]?all\b")) { level = Level.Bad; verdict = "Too permissive"; }
            else                                       { level = Level.Warn; verdict = "No 'all' rule"; }
            // The Findings value uses the same verdict text as the section row, so both always
            // agree.
            f.Spf = verdict;
            section.Add("SPF", $"{verdict}\n{spf}", level);
        }

        // DMARC
        var dmarc = d.Get("DMARC", 16).Select(a => DnsService.CleanTxt(a.Data))
                     .FirstOrDefault(t => t.StartsWith("v=DMARC1", StringComparison.OrdinalIgnoreCase));
        if (dmarc is null)
        {
            section.Add("DMARC", "No DMARC record. Receivers get no instructions on how to treat spoofed email.", Level.Warn);
            f.Dmarc = "Missing";
        }
        else
        {
            // The \b before p stops "sp=" from matching, so "v=DMARC1; sp=none; p=reject" gives
            // "reject". With no p= tag the group is empty, which falls through to "Present" at
            // Warn level.
            var policy = Regex.Match(dmarc, @"\bp=(\w+)", RegexOptions.IgnoreCase).Groups[1].Value.ToLowerInvariant();
            var level = policy is "reject" or "quarantine" ? Level.Good : Level.Warn;
            var verdict = policy switch
            {
                "reject" => "Enforced (p=reject)", "quarantine" => "Enforced (p=quarantine)",
                "none" => "Monitoring only (p=none)", _ => "Present",
            };
            f.Dmarc = verdict;
            section.Add("DMARC", $"{verdict}\n{dmarc}", level);
        }

        section.Note = "DKIM can't be checked without knowing the sender's selector, so it isn't shown.";
        return section;
    }
}
