/*
 * Turns a Findings object into a 0-100 score. It starts at 100 and subtracts a fixed penalty for
 * each problem, records a note for every penalty, then clamps the score at zero and maps it to a
 * letter grade A to F.
 */
using System.Collections.Generic;
using PelleRia.Models;

namespace PelleRia.Services;

public sealed record HealthResult(int Score, string Grade, List<string> Notes);

public static class HealthService
{
    /// <summary>
    /// Turns the collected findings into a simple 0-100 score.
    /// This is deliberately rough and easy to explain - it is not a full security audit.
    /// </summary>
    public static HealthResult Compute(Findings f)
    {
        int score = 100;
        var notes = new List<string>();

        // Dock is the only place the score changes before the clamp, so every deduction has
        // exactly one matching note.
        void Dock(int pts, string why) { score -= pts; notes.Add(why); }

        if (f.ExpiresInDays is int d)
        {
            if (d < 30) Dock(25, $"domain expires soon");
            else if (d < 90) Dock(8, $"domain expires within 90 days");
        }

        if (f.CertDaysLeft is int days)
        {
            // The certificate checks form one else-if chain, so at most one certificate penalty
            // applies. An untrusted certificate takes precedence over an expired one.
            if (!f.CertTrusted)      Dock(30, "SSL certificate not trusted");
            else if (days < 0)       Dock(30, "SSL certificate expired");
            else if (days < 14)      Dock(15, "SSL certificate expires within 14 days");
            else if (days < 30)      Dock(5,  "SSL certificate expires within 30 days");
        }

        if (f.HttpsProblem) Dock(20, "HTTPS problems");

        if (f.StatusCode is int code && code >= 400) Dock(15, "website returns an error");

        if (f.ResponseMs is long ms && ms > 2000) Dock(8, "slow response");

        if (f.Spf == "Missing")   Dock(8, "no SPF record");
        if (f.Dmarc == "Missing") Dock(8, "no DMARC record");

        // If every penalty applied, the total would be 25+30+20+15+8+8+8 = 114. That gives -14,
        // which is clamped to 0.
        score = System.Math.Max(0, score);

        // An example: a domain expiring within 30 days (25) plus no SPF record (8) gives 67. That
        // is below 70 but at least 55, so the grade is D.
        string grade = score >= 90 ? "A"
                     : score >= 80 ? "B"
                     : score >= 70 ? "C"
                     : score >= 55 ? "D"
                     : "F";

        return new HealthResult(score, grade, notes);
    }
}
