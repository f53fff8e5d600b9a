// Stand-in for the product's cloud: the data it keeps, in memory, seeded from a JSON file at start.
using System.Text.Json.Nodes;

namespace CloudStandIn;

public sealed class CloudStore
{
    private readonly object _lock = new();

    public CloudStore(string seedFile)
    {
        Root = File.Exists(seedFile) ? JsonNode.Parse(File.ReadAllText(seedFile))!.AsObject() : new JsonObject();
        foreach (var name in new[] { "Users", "Projects", "Invocations" })
            Root[name] ??= new JsonArray();
        Root["Secrets"] ??= new JsonObject();
    }

    public JsonObject Root { get; }

    public JsonArray Collection(string name) => Root[name]!.AsArray();

    public JsonObject? Find(string collection, string idProperty, string? id) =>
        Collection(collection).OfType<JsonObject>()
            .FirstOrDefault(o => string.Equals(o[idProperty]?.ToString(), id, StringComparison.OrdinalIgnoreCase));

    public T Write<T>(Func<T> change)
    {
        lock (_lock) return change();
    }
}
