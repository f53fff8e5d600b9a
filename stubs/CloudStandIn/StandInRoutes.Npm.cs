// Stand-in for the npm registry at /npm: its search endpoint (GET /npm/-/v1/search?text=&size=, the registry's
// {objects:[{package:{name,version,description,keywords}}],total,time} shape) answers from the package documents this
// machine's npm cache holds (npm_config_cache, or ~/.npm: the cacache index under _cacache/index-v5 names each fetched
// document's registry URL and its content's integrity), and every other GET under /npm/ is passed unchanged to the real
// registry (CloudStandIn:NpmRegistryUrl, default https://registry.npmjs.org), so package and version lookups reach it.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http.Features;

namespace CloudStandIn;

public static partial class StandInRoutes
{
    private const string NpmCacheKeyPrefix = "make-fetch-happen:request-cache:";

    // name, latest version, description and keywords of a cached document, by its content's integrity.
    private static readonly ConcurrentDictionary<string, JsonObject?> NpmSummaries = new();

    static partial void MapNpm(WebApplication app, CloudStore store)
    {
        var registry = (app.Configuration["CloudStandIn:NpmRegistryUrl"] ?? "https://registry.npmjs.org").TrimEnd('/');
        var http = new HttpClient(new HttpClientHandler { AutomaticDecompression = System.Net.DecompressionMethods.All });

        app.MapGet("/npm/-/v1/search", (string? text, int? size) =>
        {
            var words = (text ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var found = new List<JsonObject>();
            foreach (var summary in CachedNpmDocuments().Select(NpmSummary).OfType<JsonObject>().DistinctBy(p => p["name"]!.ToString()))
            {
                var name = summary["name"]!.ToString();
                var haystack = string.Join(' ', name, summary["description"], string.Join(' ', summary["keywords"]!.AsArray()));
                if (words.All(w => haystack.Contains(w, StringComparison.OrdinalIgnoreCase)))
                    found.Add(summary);
            }
            // The exact name first, then names that start with the text, then the rest by name.
            var query = (text ?? string.Empty).Trim();
            var ordered = found
                .OrderBy(p => p["name"]!.ToString().Equals(query, StringComparison.OrdinalIgnoreCase) ? 0
                    : p["name"]!.ToString().StartsWith(query, StringComparison.OrdinalIgnoreCase) ? 1 : 2)
                .ThenBy(p => p["name"]!.ToString(), StringComparer.Ordinal)
                .Take(Math.Clamp(size ?? 20, 1, 250));
            return Results.Text(new JsonObject
            {
                ["objects"] = new JsonArray(ordered.Select(p => (JsonNode)new JsonObject { ["package"] = p.DeepClone() }).ToArray()),
                ["total"] = found.Count,
                ["time"] = DateTime.UtcNow.ToString("R"),
            }.ToJsonString(), "application/json");
        });

        // Everything else under /npm/ goes to the registry as it came (the raw target keeps a scoped name's %2f).
        app.MapGet("/npm/{**path}", async (HttpContext context) =>
        {
            var target = context.Features.Get<IHttpRequestFeature>()!.RawTarget["/npm".Length..];
            using var request = new HttpRequestMessage(HttpMethod.Get, registry + target);
            request.Headers.TryAddWithoutValidation("Accept", context.Request.Headers.Accept.ToString());
            using var response = await http.SendAsync(request);
            context.Response.StatusCode = (int)response.StatusCode;
            context.Response.ContentType = response.Content.Headers.ContentType?.ToString() ?? "application/json";
            await response.Content.CopyToAsync(context.Response.Body);
        });
    }

    /// <summary>The latest index entry's integrity for each package document npm fetched (tarballs left out).</summary>
    private static IEnumerable<string> CachedNpmDocuments()
    {
        var index = Path.Combine(NpmCacheFolder(), "_cacache", "index-v5");
        if (!Directory.Exists(index))
            return [];
        var latest = new Dictionary<string, string?>();
        foreach (var file in Directory.EnumerateFiles(index, "*", SearchOption.AllDirectories))
        {
            // Each line is "<hash>\t<entry json>"; a later line for the same key replaces an earlier one.
            foreach (var line in File.ReadLines(file))
            {
                var tab = line.IndexOf('\t');
                JsonNode? parsed = null;
                try { parsed = tab < 0 ? null : JsonNode.Parse(line[(tab + 1)..]); } catch (JsonException) { }
                if (parsed is not JsonObject entry)
                    continue;
                var key = entry["key"]?.ToString() ?? string.Empty;
                if (key.StartsWith(NpmCacheKeyPrefix) && !key.Contains("/-/"))
                    latest[key] = entry["integrity"]?.ToString();
            }
        }
        return latest.Values.OfType<string>().Distinct();
    }

    private static JsonObject? NpmSummary(string integrity) => NpmSummaries.GetOrAdd(integrity, _ =>
    {
        // cacache keeps content at content-v2/<algorithm>/<hex[0..2]>/<hex[2..4]>/<hex[4..]>.
        var dash = integrity.IndexOf('-');
        if (dash < 0)
            return null;
        var hex = Convert.ToHexStringLower(Convert.FromBase64String(integrity[(dash + 1)..].Split(' ')[0]));
        var file = Path.Combine(NpmCacheFolder(), "_cacache", "content-v2", integrity[..dash], hex[..2], hex[2..4], hex[4..]);
        if (!File.Exists(file))
            return null;
        using var doc = JsonDocument.Parse(File.ReadAllBytes(file));
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("name", out var name)
            || !root.TryGetProperty("dist-tags", out var tags) || !tags.TryGetProperty("latest", out var latestTag))
            return null;
        var version = latestTag.GetString()!;
        JsonElement manifest = default;
        var hasManifest = root.TryGetProperty("versions", out var versions) && versions.TryGetProperty(version, out manifest);
        string? Field(string field) =>
            hasManifest && manifest.TryGetProperty(field, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()
            : root.TryGetProperty(field, out var r) && r.ValueKind == JsonValueKind.String ? r.GetString() : null;
        var keywords = hasManifest && manifest.TryGetProperty("keywords", out var k) && k.ValueKind == JsonValueKind.Array
            ? k.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!).ToArray()
            : [];
        return new JsonObject
        {
            ["name"] = name.GetString(),
            ["version"] = version,
            ["description"] = Field("description"),
            ["keywords"] = new JsonArray(keywords.Select(w => (JsonNode)w).ToArray()),
        };
    });

    private static string NpmCacheFolder() =>
        Environment.GetEnvironmentVariable("npm_config_cache")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".npm");
}
