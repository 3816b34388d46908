namespace PelleRia.Services;

/// <summary>The user's private notes per domain, saved together in notes.json.</summary>
public static class NotesService
{
    const string FileName = "notes.json";

    static Dictionary<string, string> All() => DataFile.Read<Dictionary<string, string>>(FileName) ?? new();

    /// <summary>The note saved for the domain, or "" when there is none.</summary>
    public static string Load(string host) => All().GetValueOrDefault(host, "");

    /// <summary>Saves the note for the domain; blank text removes it.</summary>
    public static void Save(string host, string text)
    {
        var all = All();
        if (string.IsNullOrWhiteSpace(text)) all.Remove(host);
        else all[host] = text;
        DataFile.Write(FileName, all);
    }
}
