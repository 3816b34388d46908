using System.Text.Json;

namespace PelleRia.Services;

public static class RecentService
{
    const int Max = 10;
    static List<string>? _recent, _pinned;

    static string Dir => AppInfo.DataDir;
    static string RecentPath => Path.Combine(Dir, "recent.json");
    static string PinnedPath => Path.Combine(Dir, "pinned.json");

    public static IReadOnlyList<string> Items => _recent ??= Load(RecentPath);
    public static IReadOnlyList<string> Pinned => _pinned ??= Load(PinnedPath);
    public static bool IsPinned(string host) => Pinned.Any(x => string.Equals(x, host, StringComparison.OrdinalIgnoreCase));

    public static void Add(string host)
    {
        if (string.IsNullOrWhiteSpace(host)) return;
        // The cast holds because Load always returns a List<string>.
        var list = (List<string>)Items;
        // Case-insensitive dedupe, then move to the front, then cap at 10.
        list.RemoveAll(x => string.Equals(x, host, StringComparison.OrdinalIgnoreCase));
        list.Insert(0, host);
        if (list.Count > Max) list.RemoveRange(Max, list.Count - Max);
        Save(RecentPath, list);
    }

    public static void TogglePin(string host)
    {
        if (string.IsNullOrWhiteSpace(host)) return;
        var list = (List<string>)Pinned;
        if (list.RemoveAll(x => string.Equals(x, host, StringComparison.OrdinalIgnoreCase)) == 0)
            list.Add(host);
        Save(PinnedPath, list);
    }

    public static void Clear()
    {
        _recent = new List<string>();
        Save(RecentPath, _recent);
    }

    static List<string> Load(string path)
    {
        // A missing, unreadable or malformed file, or a JSON null, yields an empty list.
        try { return File.Exists(path) ? JsonSerializer.Deserialize<List<string>>(File.ReadAllText(path)) ?? new() : new(); }
        catch { return new(); }
    }

    static void Save(string path, List<string> items)
    {
        // Write failures are ignored, and the in-memory list keeps the change.
        try { Directory.CreateDirectory(Dir); File.WriteAllText(path, JsonSerializer.Serialize(items)); }
        catch { /* best effort */ }
    }
}
