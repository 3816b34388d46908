/*
 * Saves and reloads the settings, notes, renewal watch and snapshots held in the data folder, and
 * checks the values read back. Later calls depend on earlier writes within each test. The snapshot
 * and watch tests rely on files persisting between calls.
 */
using PelleRia;
using PelleRia.Models;
using PelleRia.Services;
using Xunit;

namespace PelleRia.Tests;

/// <summary>Settings, notes, the renewal watch and snapshots, saved in the data folder that XDG_CONFIG_HOME points at.</summary>
public class SavedDataTests
{
    [Fact]
    public void Settings_are_saved_by_Update_and_a_corrupt_file_reads_as_defaults()
    {
        // Update applies the change and saves it. The second Update keeps the fields set by the
        // first, so Width 900 survives.
        SettingsService.Update(s => { s.HasBounds = true; s.Width = 900; s.Zoom = 1.3; s.BulkConcurrency = 8; });
        SettingsService.Update(s => s.LookupCount = 7);
        var saved = SettingsService.Load();
        Assert.True(saved.HasBounds);
        Assert.Equal((900, 1.3, 8, 7), (saved.Width, saved.Zoom, saved.BulkConcurrency, saved.LookupCount));

        // An unreadable settings file loads as defaults: HasBounds false, Zoom 1.0,
        // AutoFocusIssues false, SuggestClipboard true, BulkConcurrency 4.
        File.WriteAllText(Path.Combine(AppInfo.DataDir, "settings.json"), "{ not json");
        var d = SettingsService.Load();
        Assert.Equal((false, 1.0, false, true, 4), (d.HasBounds, d.Zoom, d.AutoFocusIssues, d.SuggestClipboard, d.BulkConcurrency));
    }

    [Fact]
    public void A_note_is_saved_read_and_removed_by_blank_text()
    {
        // A domain with no note reads back as an empty string, not null.
        Assert.Equal("", NotesService.Load("notes.example"));
        NotesService.Save("notes.example", "Renew with the new card");
        NotesService.Save("other-notes.example", "kept");
        Assert.Equal("Renew with the new card", NotesService.Load("notes.example"));

        // Whitespace-only text removes the note, and notes for other domains are left alone.
        NotesService.Save("notes.example", "  \n");
        Assert.Equal("", NotesService.Load("notes.example"));
        Assert.Equal("kept", NotesService.Load("other-notes.example"));
    }

    [Fact]
    public void Upcoming_lists_due_and_expired_domains_soonest_first()
    {
        var now = DateTimeOffset.UtcNow;
        // Half days show that DaysLeft rounds down: 60.5 gives 60, 10.5 gives 10 and -3.5 gives
        // -4.
        WatchService.Record("later.example", now.AddDays(60.5));
        WatchService.Record("soon.example", now.AddDays(10.5));
        WatchService.Record("expired.example", now.AddDays(-3.5));
        WatchService.Record("far.example", now.AddDays(200));
        WatchService.Record("unknown.example", now.AddDays(5));
        // Recording null clears the earlier expiry, so unknown.example is left out. far.example
        // falls outside the 90-day window and never.example was never recorded.
        WatchService.Record("unknown.example", null);

        var due = WatchService.Upcoming(["far.example", "later.example", "unknown.example", "soon.example", "expired.example", "never.example"], 90);
        Assert.Equal(["expired.example", "soon.example", "later.example"], due.Select(d => d.Domain));
        Assert.Equal([-4, 10, 60], due.Select(d => d.DaysLeft));
    }

    [Fact]
    public void Snapshot_reports_first_lookup_no_changes_then_the_change()
    {
        // Builds a DNS section with a header, two A rows, an optional MX row and a response time;
        // the MX row is left out when mx is null.
        Section Dns(string ip, int ttl, string ms, string? mx = "mail.snap.example   (priority 10)") => new Section("DNS records", "🧩")
            .Header("Addresses")
            .Add("A", $"{ip}   (TTL {ttl}s)")
            .Add("A", $"192.0.2.9   (TTL {ttl}s)")
            .Add("MX", mx)
            .Add("Response time", ms);

        // The first Compare stores a snapshot and reports a single row saying changes will show on
        // the next lookup.
        var first = SnapshotService.Compare("snap.example", [Dns("192.0.2.1", 300, "120 ms")]);
        Assert.Equal("Changes since last lookup", first.Title);
        Assert.Contains("next lookup", Assert.Single(first.Rows).Value);

        // A different TTL and response time still count as no change, so those parts are ignored
        // in the comparison.
        var same = Assert.Single(SnapshotService.Compare("snap.example", [Dns("192.0.2.1", 41, "900 ms")]).Rows);
        Assert.Equal((Level.Good, $"No changes since the last lookup on {Fmt.Date(DateTimeOffset.UtcNow)}"), (same.Level, same.Value));

        var changed = SnapshotService.Compare("snap.example", [Dns("192.0.2.7", 300, "80 ms", mx: null), new Section("Site files", "🗂").Add("robots.txt", "Found")]);
        Assert.Equal(3, changed.Rows.Count);
        Assert.Contains(changed.Rows, r => r.Key == "DNS records · A" && r.Value.Contains("192.0.2.1") && r.Value.Contains("→ 192.0.2.7"));
        Assert.Contains(changed.Rows, r => r.Key == "Site files · robots.txt" && r.Value.Contains("Added"));
        Assert.Contains(changed.Rows, r => r.Key == "DNS records · MX" && r.Value.Contains("Removed"));
    }
}
