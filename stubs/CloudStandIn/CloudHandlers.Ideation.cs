// Stand-in for the product's cloud: the Designer's ideation draft per project, the project's environments view and the
// project's design (its files, plus the syncs still queued for it), kept in CloudStore. A design gets there through the
// seed ("Designs": { "<project id or name>": { "BaseCommit", "Files": [{Path, BaseContent, Content}], "PendingSyncs": [[files…], …] } }).
using System.Text.Json.Nodes;

namespace CloudStandIn;

public sealed partial class CloudHandlers
{
    partial void AddIdeationMethods()
    {
        // The one working draft of a project, made on first open with a fresh session thread.
        _methods["IdeationManager.OpenAsync"] = (p, _) => _store.Write(() =>
        {
            var project = Project(p["ProjectId"]);
            var projectId = project["Id"]!.ToString();
            var drafts = _store.Root["IdeationDrafts"] ??= new JsonArray();
            var draft = _store.Find("IdeationDrafts", "ProjectId", projectId);
            if (draft is null)
            {
                draft = new JsonObject
                {
                    ["Id"] = Guid.NewGuid(),
                    ["ProjectId"] = projectId,
                    ["Revision"] = 1,
                    ["Name"] = project["Name"]?.ToString() ?? "Idea",
                    ["IdeationThreadId"] = Guid.NewGuid().ToString(),
                    ["ArchivedIdeationThreadIds"] = new JsonArray(),
                    ["Notes"] = new JsonArray(),
                    ["Handoffs"] = new JsonArray(),
                    ["NeedsDesignDirection"] = false,
                };
                drafts.AsArray().Add(draft);
            }
            return draft.DeepClone();
        });

        _methods["ProjectManager.GetProjectEnvironmentsViewAsync"] = (p, _) =>
            new JsonObject { ["ProjectName"] = Project(p["ProjectId"])["Name"]?.ToString() };

        // One sync applies the oldest queued change to the design's files; more are needed while any remain.
        _methods["ProjectDesignManager.SyncDesignAsync"] = (p, _) => _store.Write(() =>
        {
            var design = Design(p["ProjectId"]);
            if (design is null)
                return new JsonObject { ["Success"] = true, ["NeedsSync"] = false, ["Message"] = "The project has no design." };
            var pending = design["PendingSyncs"]!.AsArray();
            if (pending.Count > 0)
            {
                var files = design["Files"]!.AsArray();
                foreach (var change in pending[0]!.AsArray().OfType<JsonObject>())
                {
                    var existing = files.OfType<JsonObject>().FirstOrDefault(f => f["Path"]?.ToString() == change["Path"]?.ToString());
                    if (existing is not null) files.Remove(existing);
                    files.Add(change.DeepClone());
                }
                pending.RemoveAt(0);
                design["Revision"] = design["Revision"]!.GetValue<int>() + 1;
                design["DesignRevision"] = design["DesignRevision"]!.GetValue<int>() + 1;
                design["UpdatedAtUtc"] = DateTime.UtcNow;
            }
            return new JsonObject
            {
                ["Success"] = true,
                ["NeedsSync"] = pending.Count > 0,
                ["Message"] = pending.Count > 0 ? $"Design synced; {pending.Count} more to sync." : "Design is up to date.",
            };
        });

        _methods["ProjectDesignManager.GetDesignSnapshotAsync"] = (p, _) => _store.Write(() =>
        {
            var design = Design(p["ProjectId"]);
            if (design is null)
                return new JsonObject { ["Revision"] = 0, ["DesignRevision"] = 0, ["UpdatedAtUtc"] = DateTime.UtcNow, ["Files"] = new JsonArray() };
            var snapshot = (JsonObject)design.DeepClone();
            snapshot.Remove("PendingSyncs");
            var pending = design["PendingSyncs"]!.AsArray().Count > 0;
            snapshot["NeedsSync"] = pending;
            snapshot["HasPendingSync"] = pending;
            return snapshot;
        });
    }

    /// <summary>The project's design as the store keeps it, with its counters and queue filled in; null if it has none.</summary>
    private JsonObject? Design(JsonNode? projectId)
    {
        var project = Project(projectId);
        var designs = (_store.Root["Designs"] ??= new JsonObject()).AsObject();
        // Keyed by the project's id, or by its name for a project the run creates.
        var key = designs.Select(entry => entry.Key).FirstOrDefault(k =>
            string.Equals(k, project["Id"]!.ToString(), StringComparison.OrdinalIgnoreCase) || k == project["Name"]?.ToString());
        if (key is null || designs[key] is not JsonObject design) return null;
        design["Revision"] ??= 1;
        design["DesignRevision"] ??= 1;
        design["UpdatedAtUtc"] ??= DateTime.UtcNow;
        design["BaseCommit"] ??= "";
        design["Files"] ??= new JsonArray();
        design["PendingSyncs"] ??= new JsonArray();
        return design;
    }
}
