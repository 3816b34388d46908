using Microsoft.AspNetCore.StaticFiles;
using System.Security.Cryptography;

namespace StandIn;

/// <summary>
/// The made-up domains' web sites: a folder per site (data/sites/&lt;name&gt;/) holding its files and
/// a "_site" file: the words https (it serves https), http-to-https and www-to-apex (each with an
/// optional status code, 301 by default) and etag (a validator from each file's content), then
/// "Name: value" lines that are sent as headers with every response of the site.
/// </summary>
public sealed class Sites
{
    sealed record Site(string Dir, Dictionary<string, int> Options, List<(string Name, string Value)> Headers);

    readonly Dictionary<string, Site> sites = new(StringComparer.OrdinalIgnoreCase);
    static readonly FileExtensionContentTypeProvider Types = new();

    public Sites(string dir)
    {
        foreach (var siteDir in Directory.GetDirectories(dir))
        {
            var options = new Dictionary<string, int>();
            var headers = new List<(string, string)>();
            foreach (var line in File.ReadLines(Path.Combine(siteDir, "_site")).Select(l => l.Trim()))
            {
                if (line.Length == 0 || line[0] == '#') continue;
                var colon = line.IndexOf(':');
                if (colon > 0) headers.Add((line[..colon].Trim(), line[(colon + 1)..].Trim()));
                else { var w = line.Split(' '); options[w[0]] = w.Length > 1 ? int.Parse(w[1]) : 301; }
            }
            sites[Path.GetFileName(siteDir)] = new Site(Path.GetFullPath(siteDir), options, headers);
        }
    }

    /// <summary>The names that answer on https: each https site, and its www name when that redirects.</summary>
    public IEnumerable<string> HttpsNames => sites.Where(s => s.Value.Options.ContainsKey("https"))
        .SelectMany(s => s.Value.Options.ContainsKey("www-to-apex") ? new[] { s.Key, "www." + s.Key } : [s.Key]);

    /// <summary>Answers a request for a site: its redirects, then the file asked for, or 404.</summary>
    public async Task ServeAsync(HttpContext ctx, string host)
    {
        var apex = host.StartsWith("www.") ? host[4..] : host;
        if (!sites.TryGetValue(host, out var site) &&
            !(sites.TryGetValue(apex, out site) && site.Options.ContainsKey("www-to-apex")))
        {
            // No such site: what a proxy answers for a name it can't reach.
            ctx.Response.StatusCode = 502;
            return;
        }
        foreach (var (name, value) in site.Headers) ctx.Response.Headers.Append(name, value);

        var rest = ctx.Request.Path + ctx.Request.QueryString;
        if (!ctx.Request.IsHttps && site.Options.TryGetValue("http-to-https", out int code))
        { Redirect(ctx, code, "https://" + host + rest); return; }
        if (host != apex && site.Options.TryGetValue("www-to-apex", out code))
        { Redirect(ctx, code, ctx.Request.Scheme + "://" + apex + rest); return; }

        var path = Path.GetFullPath(Path.Combine(site.Dir, ctx.Request.Path.Value!.TrimStart('/')));
        if (Directory.Exists(path)) path = Path.Combine(path, "index.html");
        if (!path.StartsWith(site.Dir + Path.DirectorySeparatorChar) || Path.GetFileName(path) == "_site" || !File.Exists(path))
        {
            ctx.Response.StatusCode = 404;
            ctx.Response.ContentType = "text/plain";
            await ctx.Response.WriteAsync("Not found");
            return;
        }
        var body = await File.ReadAllBytesAsync(path);
        ctx.Response.ContentType = Types.TryGetContentType(path, out var type) ? type : "application/octet-stream";
        if (type != null && type.StartsWith("text/")) ctx.Response.ContentType += "; charset=utf-8";
        if (site.Options.ContainsKey("etag"))
            ctx.Response.Headers.ETag = "\"" + Convert.ToHexStringLower(SHA256.HashData(body))[..16] + "\"";
        await ctx.Response.Body.WriteAsync(body);
    }

    static void Redirect(HttpContext ctx, int code, string location)
    {
        ctx.Response.StatusCode = code;
        ctx.Response.Headers.Location = location;
    }
}
