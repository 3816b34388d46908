/*
 * Holds the application's fixed identity values and builds the per-user data folder, version text
 * and HTTP user agent from them; OpenUrl hands a link to the shell.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace PelleRia;

public static class AppInfo
{
    public const string Name = "Seldelio DomainScope";
    public const string Author = "Sample Developer";
    public const string Website = "https://www.devsite.example/";
    public const string BluehostUrl = "https://www.devsite.example/bluehost/";
    public const string DonateUrl = "https://www.devsite.example/donate/";

    public static string DataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelleRia");

    /// <summary>
    /// ToString(3) keeps only major.minor.build; the literal applies only when the assembly has no
    /// version.
    /// </summary>
    public static string Version =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.10.0";

    public static string UserAgent => $"Mozilla/5.0 (compatible; PelleRia/{Version}; +{Website})";

    public static void OpenUrl(string url)
    {
        // Any launch failure is swallowed, so callers never see an exception.
        try { _ = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }
}
