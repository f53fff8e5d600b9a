// Stand-in for NuGet's search query service (GET /nuget/query?q=&take=&prerelease=, the v3 SearchQueryService shape),
// answering from the packages this machine already holds: the NuGet global packages folder (NUGET_PACKAGES, or
// ~/.nuget/packages), each package's id, versions and description read from its .nuspec.
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace CloudStandIn;

public static partial class StandInRoutes
{
    static partial void MapNuget(WebApplication app, CloudStore store)
    {
        app.MapGet("/nuget/query", (string? q, int? take, bool? prerelease) =>
        {
            var folder = Environment.GetEnvironmentVariable("NUGET_PACKAGES")
                         ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".nuget", "packages");
            var data = new JsonArray();
            var packages = Directory.Exists(folder) ? Directory.GetDirectories(folder) : [];
            foreach (var packageDir in packages.OrderBy(d => d, StringComparer.Ordinal))
            {
                var versions = Directory.GetDirectories(packageDir)
                    .Select(Path.GetFileName)
                    .Where(v => prerelease == true || !v!.Contains('-'))
                    .OrderBy(v => Version.TryParse(v!.Split('-')[0], out var parsed) ? parsed : new Version())
                    .ToList();
                if (versions.Count == 0)
                    continue;
                var nuspec = Directory.GetFiles(Path.Combine(packageDir, versions[^1]!), "*.nuspec").FirstOrDefault();
                if (nuspec is null)
                    continue;
                var metadata = XDocument.Load(nuspec).Root?.Elements().FirstOrDefault(e => e.Name.LocalName == "metadata");
                string? Field(string name) => metadata?.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value;
                var id = Field("id") ?? Path.GetFileName(packageDir);
                // Only the id is matched, as one case-insensitive substring, whereas NuGet's
                // search also looks at fields such as title, description and tags.
                if (!string.IsNullOrWhiteSpace(q) && !id.Contains(q.Trim(), StringComparison.OrdinalIgnoreCase))
                    continue;
                // Download counts are fixed at 0 here, unlike NuGet, which reports real counts.
                data.Add(new JsonObject
                {
                    ["id"] = id,
                    ["version"] = versions[^1],
                    ["description"] = Field("description"),
                    ["versions"] = new JsonArray(versions.Select(v => (JsonNode)new JsonObject { ["version"] = v, ["downloads"] = 0 }).ToArray()),
                    ["totalDownloads"] = 0,
                });
            }
            var hits = data.Count;
            var page = new JsonArray(data.Take(Math.Clamp(take ?? 20, 1, 100)).Select(n => n!.DeepClone()).ToArray());
            return Results.Text(new JsonObject { ["totalHits"] = hits, ["data"] = page }.ToJsonString(), "application/json");
        });
    }
}
