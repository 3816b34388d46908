/*
 * Looks up a short plain-language explanation for a label or term shown in the interface, so every
 * caller gets the same wording. All explanations sit in one case-insensitive dictionary. Explain
 * first tries the whole trimmed text and then only its first word, which lets labels carrying
 * extra detail still find their entry. It returns null when neither lookup matches.
 */
using System.Collections.Generic;
using System.Linq;

namespace PelleRia.Services;

/// <summary>
/// Plain-language meanings for the technical terms shown next to a value in <c>Tip</c> form.
/// Keeping them in one place means every panel explains things the same way and it is easy
/// to add or reword a term.
/// </summary>
public static class Glossary
{
    /// <summary>
    /// Keys are compared with OrdinalIgnoreCase, so "dkim", "Dkim" and "DKIM" all find the same
    /// entry. Keys that contain spaces, such as "TLS reporting" or "Health score", can only be
    /// found by the exact lookup. The first-word fallback for "TLS version (1.3)" tries "TLS",
    /// which has no entry, so that text gets no explanation. Hyphenated keys like "MTA-STS" still
    /// work through the fallback, because the split only breaks on space, '(' and ':'.
    /// </summary>
    static readonly Dictionary<string, string> Terms = new(System.StringComparer.OrdinalIgnoreCase)
    {
        ["A"]       = "IPv4 address the name points to.",
        ["AAAA"]    = "IPv6 address the name points to.",
        ["CNAME"]   = "An alias: this name is really another name.",
        ["NS"]      = "Nameservers that hold the DNS records for the domain.",
        ["MX"]      = "Mail servers that receive email for the domain. Lower priority numbers are tried first.",
        ["TXT"]     = "Free-text DNS records, used for email security and for proving you own the domain to other services.",
        ["SOA"]     = "Start of Authority: technical details about the DNS zone.",
        ["CAA"]     = "Limits which certificate authorities may issue SSL certificates for the domain.",
        ["DNSSEC"]  = "Signs DNS answers so they can't be forged on the way to the visitor.",
        ["TTL"]     = "How long (in seconds) DNS answers may be cached before being checked again.",

        ["SPF"]     = "Lists the servers allowed to send email for this domain, to make spoofing harder.",
        ["DKIM"]    = "Adds a digital signature to outgoing email so receivers can verify it wasn't altered or faked.",
        ["DMARC"]   = "Tells receivers what to do with email that fails SPF/DKIM checks, and where to send reports.",
        ["MTA-STS"] = "Tells other mail servers to deliver email to this domain only over encrypted connections.",
        ["TLS reporting"] = "Lets you receive reports about failed encrypted email delivery (TLS-RPT).",
        ["BIMI"]    = "Lets supporting inboxes show your logo next to authenticated email.",

        ["Registrar"]  = "The company the domain is registered through.",
        ["Expires"]    = "When the registration runs out. Renew before this date or the domain can be lost.",
        ["Transfer lock"] = "Stops the domain being moved to another registrar without your approval.",

        ["Strict-Transport-Security"] = "HSTS: tells browsers to always use HTTPS for this site.",
        ["Content-Security-Policy"]   = "CSP: limits where a page may load scripts and other content from, which blunts injection attacks.",
        ["X-Frame-Options"]           = "Stops other sites from embedding this one in a frame (clickjacking protection).",
        ["X-Content-Type-Options"]    = "Stops browsers guessing file types, which prevents some attacks.",
        ["Referrer-Policy"]           = "Controls how much of the page address is shared when visitors click a link.",
        ["Permissions-Policy"]        = "Controls which browser features (camera, location and so on) the page may use.",
        ["Cache-Control"]             = "Tells browsers and CDNs how long they may keep a copy of the page.",

        ["HTTP version"]   = "HTTP/2 and HTTP/3 are faster than HTTP/1.1 for most sites.",
        ["Response time"]  = "How long the server took to start sending the page.",

        ["ASN"]            = "Autonomous System Number: identifies the network that owns the IP address.",
        ["Reverse DNS"]    = "The name that the IP address maps back to (PTR record).",
        ["Cipher suite"]   = "The encryption algorithms agreed for the secure connection.",
        ["TLS version"]    = "The version of the secure-connection protocol. TLS 1.2 and 1.3 are current.",

        ["Health score"]   = "A rough 0-100 score from expiry, SSL, website and email findings. It is not a full security audit.",
        ["Wildcard DNS"]   = "A record that makes every possible subdomain resolve.",
        ["IPv6"]           = "The newer internet addressing system. Supporting it lets everyone reach the site.",
        ["CDN / edge"]     = "A content delivery network that serves the site from servers close to the visitor.",
    };

    /// <summary>
    /// Returns the meaning of a term, or null if it is unknown. A plain null lets the caller
    /// decide, so an unrecognised value simply shows no tip and nothing breaks.
    /// </summary>
    public static string? Explain(string? key)
    {
        // Null, empty and whitespace-only input return here, so Trim below never runs on null.
        if (string.IsNullOrWhiteSpace(key)) return null;
        // Trimming lets input with stray spaces, such as " SPF ", still hit the exact lookup.
        key = key.Trim();

        // Exact match first.
        if (Terms.TryGetValue(key, out var exact)) return exact;

        // Fall back to the first word, so "DKIM (3 keys found)" still finds DKIM.
        var first = key.Split(new[] { ' ', '(', ':' },
                              System.StringSplitOptions.RemoveEmptyEntries)
                       .FirstOrDefault();
        // An example: "SPF: pass" splits on ':' and ' ' into "SPF" and "pass", and "SPF" is found.
        // first is null only when the key is made entirely of separators, such as "(:".
        // RemoveEmptyEntries stops an empty first word from being looked up.
        return first != null && Terms.TryGetValue(first, out var partial) ? partial : null;
    }
}
