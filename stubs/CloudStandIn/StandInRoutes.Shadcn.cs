// Stand-in for the shadcn/ui component registry (https://ui.shadcn.com/r) at /shadcn, as the shadcn CLI reads it when
// REGISTRY_URL points here: styles/{style}/registry.json (the index "search" filters) and styles/{style}/{name}.json
// (one registry item, for "view" and "add"), and colors/{baseColor}.json (the base colour "add" reads). The items are
// the registry item files kept in shadcn/items beside this file (name, type, dependencies, registryDependencies,
// files[{path, content, type}]), one variant served for every style; the base colours are in shadcn/colors.
using System.Text.Json.Nodes;

namespace CloudStandIn;

public static partial class StandInRoutes
{
    static partial void MapShadcn(WebApplication app, CloudStore store)
    {
        var root = Path.Combine(app.Environment.ContentRootPath, "shadcn");

        static IResult Json(JsonNode node, int status = 200) => Results.Text(node.ToJsonString(), "application/json", statusCode: status);
        string[] Files(string kind) => Directory.Exists(Path.Combine(root, kind)) ? Directory.GetFiles(Path.Combine(root, kind), "*.json") : [];

        // One data file by its name (only names the folder holds), as the registry answers it.
        IResult Served(string kind, string name) =>
            Files(kind).FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == name) is { } file
                ? Json(JsonNode.Parse(File.ReadAllText(file))!)
                : Json(new JsonObject { ["message"] = $"\"{name}\" is not in this registry." }, 404);

        // The index lists every item as the real one does: its fields, with file paths but not their content.
        app.MapGet("/shadcn/styles/{style}/registry.json", () =>
        {
            var items = new JsonArray();
            foreach (var file in Files("items").OrderBy(f => f, StringComparer.Ordinal))
            {
                if (JsonNode.Parse(File.ReadAllText(file)) is not JsonObject item)
                    continue;
                item.Remove("$schema");
                foreach (var entry in item["files"]?.AsArray().OfType<JsonObject>() ?? [])
                    entry.Remove("content");
                items.Add(item);
            }
            return Json(new JsonObject
            {
                ["$schema"] = "https://ui.shadcn.com/schema/registry.json",
                ["name"] = "shadcn",
                ["homepage"] = "https://ui.shadcn.com",
                ["items"] = items,
            });
        });

        app.MapGet("/shadcn/styles/{style}/{name}.json", (string name) => Served("items", name));
        app.MapGet("/shadcn/colors/{name}.json", (string name) => Served("colors", name));
    }
}
