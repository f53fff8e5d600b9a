// Stand-in for the product's cloud: the configuration changes a task records (TaskManager.AddConfigDiffToTask,
// ClearTaskConfigDiffs), kept on the task as its ConfigDiffs (ConfigDiffDto shape). A secret's value is kept apart,
// under "TaskSecrets", and the diff only carries its SecretId.
using System.Text.Json.Nodes;

namespace CloudStandIn;

public sealed partial class CloudHandlers
{
    partial void AddCodingMethods()
    {
        // One diff per config name and type: a later change to the same config replaces the earlier one.
        _methods["TaskManager.AddConfigDiffToTask"] = (p, _) => _store.Write(() =>
        {
            var task = Task(p["ProjectId"], p["TaskId"]);
            var name = p["ConfigName"]?.ToString();
            if (string.IsNullOrWhiteSpace(name))
                return new JsonObject { ["Success"] = false, ["Message"] = "A config name is required." };
            var type = p["Type"]?.ToString();
            var isSecret = p["IsSecret"]?.GetValue<bool>() ?? false;
            string? secretId = null;
            if (isSecret && p["SecretValue"] is { } secret)
            {
                secretId = Guid.NewGuid().ToString();
                ((_store.Root["TaskSecrets"] ??= new JsonObject()).AsObject())[secretId] = secret.ToString();
            }

            var diffs = (task["ConfigDiffs"] ??= new JsonArray()).AsArray();
            foreach (var old in diffs.OfType<JsonObject>().Where(d => d["Value"]?["Name"]?.ToString() == name && d["Value"]?["Type"]?.ToString() == type).ToList())
                diffs.Remove(old);
            diffs.Add(new JsonObject
            {
                ["Operation"] = p["Operation"]?.DeepClone(),
                ["Value"] = new JsonObject
                {
                    ["Name"] = name,
                    ["Type"] = type,
                    ["Value"] = isSecret ? null : p["ConfigValue"]?.DeepClone(),
                    ["IsSecret"] = isSecret,
                    ["SecretId"] = secretId,
                    ["Description"] = p["Description"]?.DeepClone(),
                },
                ["Description"] = p["Description"]?.DeepClone(),
            });
            return Ok();
        });

        _methods["TaskManager.ClearTaskConfigDiffs"] = (p, _) => _store.Write(() =>
        {
            Task(p["ProjectId"], p["TaskId"])["ConfigDiffs"] = new JsonArray();
            return Ok();
        });
    }
}
