// Stand-in for the product's cloud: the manager methods App.Local calls, answered from CloudStore.
using System.Text.Json.Nodes;

namespace CloudStandIn;

public sealed class CloudUserException(string message) : Exception(message);

public sealed partial class CloudHandlers
{
    private readonly CloudStore _store;
    private readonly Dictionary<string, Func<JsonNode, string, JsonNode?>> _methods;

    public CloudHandlers(CloudStore store)
    {
        _store = store;
        _methods = new(StringComparer.Ordinal)
        {
            ["InsightsManager.LogInvocation"] = (p, _) => _store.Write(() =>
            {
                _store.Collection("Invocations").Add(p.DeepClone());
                return Ok();
            }),
            ["ProjectManager.GetProjectFull"] = (p, _) =>
            {
                var project = Project(p["ProjectId"]).DeepClone().AsObject();
                // A project created as a desktop one is read back with that flavor.
                project["Flavor"] ??= new JsonObject { ["IsDesktopElectron"] = project["IsDesktopElectronProject"]?.GetValue<bool>() ?? false };
                return project;
            },
            ["ProjectManager.GetSecretsForLocalRunAsync"] = (p, _) =>
            {
                var project = Project(p["ProjectId"]);
                return _store.Root["Secrets"]![project["Id"]!.ToString()]?.DeepClone()
                       ?? new JsonObject { ["BackEndEnvVars"] = new JsonObject(), ["FrontEndEnvVars"] = new JsonObject() };
            },
            ["UserManager.GetUserByIdAsync"] = (p, _) => User(p["UserId"]).DeepClone(),
        };
        AddTaskMethods();
        AddCodingMethods();
        AddProjectMethods();
        AddEnvironmentMethods();
        AddIdeationMethods();
        AddGitMethods();
    }

    // Each area's methods live in a file of their own (CloudHandlers.<Area>.cs) and are added to _methods there.
    partial void AddTaskMethods();
    partial void AddCodingMethods();
    partial void AddProjectMethods();
    partial void AddEnvironmentMethods();
    partial void AddIdeationMethods();
    partial void AddGitMethods();

    public JsonNode? Invoke(string name, JsonNode parameter, string userId) =>
        _methods.TryGetValue(name, out var method) ? method(parameter, userId) : throw new KeyNotFoundException(name);

    private JsonObject Project(JsonNode? id) =>
        _store.Find("Projects", "Id", id?.ToString()) ?? throw new CloudUserException("Project not found.");

    private JsonObject User(JsonNode? id) =>
        _store.Find("Users", "Id", id?.ToString()) ?? throw new CloudUserException("User not found.");

    private static JsonObject Ok(string? message = null) => new() { ["Success"] = true, ["Message"] = message };
}
