/*
 * Exercises the static RecentService and compares its in-memory lists with recent.json and
 * pinned.json after every change. This shows that each Add, Clear and TogglePin also writes its
 * file.
 */
using System.Text.Json;
using PelleRia;
using PelleRia.Services;
using Xunit;

namespace PelleRia.Tests;

/// <summary>The recent and pinned lists, saved in the data folder that XDG_CONFIG_HOME points at.</summary>
public class RecentServiceTests
{
    /// <summary>
    /// Reads the file straight from disk, so the assertions check what was persisted and not only
    /// what is in memory.
    /// </summary>
    static List<string> Saved(string file) =>
        JsonSerializer.Deserialize<List<string>>(File.ReadAllText(Path.Combine(AppInfo.DataDir, file)))!;

    [Fact]
    public void Recent_moves_to_the_front_without_repeats_keeps_ten_and_clears()
    {
        // After 12 adds, the cap of 10 drops site0 and site1. Re-adding "SITE5.example" removes
        // site5 (matched ignoring case), puts the new spelling first and keeps the count at 10.
        for (var i = 0; i < 12; i++) RecentService.Add($"site{i}.example");
        RecentService.Add("SITE5.example");

        Assert.Equal(10, RecentService.Items.Count);
        Assert.Equal("SITE5.example", RecentService.Items[0]);
        Assert.Single(RecentService.Items, x => x.Equals("site5.example", StringComparison.OrdinalIgnoreCase));
        Assert.DoesNotContain("site0.example", RecentService.Items);
        Assert.Equal(RecentService.Items, Saved("recent.json"));

        RecentService.Clear();
        Assert.Empty(RecentService.Items);
        Assert.Empty(Saved("recent.json"));
    }

    [Fact]
    public void Pin_toggles_and_is_saved()
    {
        // Pins match ignoring case, so toggling "Pinned.Example" later unpins the entry saved as
        // "pinned.example".
        RecentService.TogglePin("pinned.example");
        Assert.True(RecentService.IsPinned("PINNED.example"));
        Assert.Contains("pinned.example", Saved("pinned.json"));

        RecentService.TogglePin("Pinned.Example");
        Assert.False(RecentService.IsPinned("pinned.example"));
        Assert.DoesNotContain("pinned.example", Saved("pinned.json"));
    }
}
