// Stand-in for Azure: the Entra ID token endpoint (https://login.microsoftonline.com/{tenant}/oauth2/v2.0/token,
// refresh-token grant) at /login, and Azure Resource Manager (https://management.azure.com) at /arm as a plain
// resource store: tenants, subscriptions, the caller's permissions, resource groups and the resources in them
// (App Service plans, web apps, Static Web Apps), kept as they were put. Tenants, subscriptions, refresh tokens and
// role assignments are seeded under "Azure" in seed.json.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace CloudStandIn;

public static partial class StandInRoutes
{
    static partial void MapArm(WebApplication app, CloudStore store)
    {
        var azure = store.Root["Azure"] as JsonObject ?? new JsonObject();
        store.Root["Azure"] = azure;
        foreach (var name in new[] { "Tenants", "Subscriptions", "RefreshTokens", "RoleAssignments", "AccessTokens", "Resources" })
            azure[name] ??= new JsonArray();
        JsonArray List(string name) => azure[name]!.AsArray();

        static IResult Json(JsonNode node, int status = 200) => Results.Text(node.ToJsonString(), "application/json", statusCode: status);
        static IResult Error(int status, string code, string message) =>
            Json(new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } }, status);
        static string Random(int length) => RandomNumberGenerator.GetString("abcdefghijklmnopqrstuvwxyz0123456789", length);
        static bool Same(JsonNode? a, string? b) => string.Equals(a?.ToString(), b, StringComparison.OrdinalIgnoreCase);

        app.MapPost("/login/{tenant}/oauth2/v2.0/token", async (HttpContext context, string tenant) =>
        {
            var form = await context.Request.ReadFormAsync();
            if (form["grant_type"] != "refresh_token")
                return Json(new JsonObject { ["error"] = "unsupported_grant_type", ["error_description"] = "Only the refresh_token grant is served." }, 400);
            var grant = List("RefreshTokens").OfType<JsonObject>().FirstOrDefault(t =>
                t["Token"]?.ToString() == form["refresh_token"].ToString() && (tenant == "common" || Same(t["TenantId"], tenant)));
            if (grant is null)
                return Json(new JsonObject { ["error"] = "invalid_grant", ["error_description"] = "AADSTS70000: The provided refresh token is invalid or was issued for another tenant." }, 400);

            // Access tokens here are opaque random strings kept in the store, with a fixed
            // one-hour life, where Entra ID issues signed JWTs whose lifetime varies.
            var accessToken = "arm-" + Random(40);
            store.Write(() =>
            {
                List("AccessTokens").Add(new JsonObject
                {
                    ["Token"] = accessToken,
                    ["Principal"] = grant["Principal"]!.DeepClone(),
                    ["TenantId"] = grant["TenantId"]!.DeepClone(),
                    ["ExpiresUtc"] = DateTime.UtcNow.AddHours(1).ToString("O")
                });
                return 0;
            });
            // The refresh token handed back is the same one that was sent, where Entra ID usually
            // returns a new refresh token with each redemption.
            return Json(new JsonObject
            {
                ["token_type"] = "Bearer",
                ["scope"] = form["scope"].ToString(),
                ["expires_in"] = 3600,
                ["access_token"] = accessToken,
                ["refresh_token"] = grant["Token"]!.DeepClone()
            });
        });

        // The access token's record, or null when ARM would answer 401.
        JsonObject? Caller(HttpContext context)
        {
            var header = context.Request.Headers.Authorization.ToString();
            var token = header.StartsWith("Bearer ") ? header[7..] : string.Empty;
            return List("AccessTokens").OfType<JsonObject>().FirstOrDefault(t =>
                t["Token"]?.ToString() == token && DateTime.Parse(t["ExpiresUtc"]!.ToString()).ToUniversalTime() > DateTime.UtcNow);
        }

        // Role assignments are matched at subscription scope only, where Azure also honours
        // assignments made on a resource group or on a single resource.
        JsonObject? Assignment(JsonObject caller, string subscriptionId) =>
            List("Subscriptions").OfType<JsonObject>().Any(s => Same(s["subscriptionId"], subscriptionId) && Same(s["tenantId"], caller["TenantId"]?.ToString()))
                ? List("RoleAssignments").OfType<JsonObject>().FirstOrDefault(r => Same(r["Principal"], caller["Principal"]?.ToString()) && Same(r["SubscriptionId"], subscriptionId))
                : null;

        // Every subscription-scoped request passes here first: a valid token, and a role on the subscription.
        IResult? Refuse(HttpContext context, string subscriptionId, out JsonObject? assignment)
        {
            assignment = null;
            if (Caller(context) is not { } caller)
                return Error(401, "InvalidAuthenticationToken", "The access token is invalid or has expired.");
            assignment = Assignment(caller, subscriptionId);
            return assignment is null
                ? Error(403, "AuthorizationFailed", $"The client '{caller["Principal"]}' does not have authorization over scope '/subscriptions/{subscriptionId}'.")
                : null;
        }

        // Only the one assignment picked by Assignment is checked, where Azure adds up the actions
        // of every role assigned to the caller.
        bool Allows(JsonObject assignment, string action)
        {
            bool Match(JsonNode? pattern) => pattern is not null && System.Text.RegularExpressions.Regex.IsMatch(action,
                "^" + System.Text.RegularExpressions.Regex.Escape(pattern.ToString()).Replace("\\*", ".*") + "$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return assignment["Actions"]?.AsArray().Any(Match) == true && assignment["NotActions"]?.AsArray().Any(Match) != true;
        }

        JsonObject? Find(string id) => List("Resources").OfType<JsonObject>().FirstOrDefault(r => Same(r["id"], id));

        static void Merge(JsonObject target, JsonObject patch)
        {
            foreach (var (name, value) in patch)
            {
                if (value is JsonObject inner && target[name] is JsonObject existing)
                    Merge(existing, inner);
                else
                    target[name] = value?.DeepClone();
            }
        }

        // No route here reads the api-version query parameter, which Azure Resource Manager
        // requires on each request and rejects when it is missing.
        var arm = app.MapGroup("/arm");

        arm.MapGet("/tenants", (HttpContext context) =>
        {
            if (Caller(context) is not { } caller) return Error(401, "InvalidAuthenticationToken", "The access token is invalid or has expired.");
            var tenantIds = List("RefreshTokens").OfType<JsonObject>().Where(t => Same(t["Principal"], caller["Principal"]?.ToString()))
                .Select(t => t["TenantId"]?.ToString()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var tenants = List("Tenants").OfType<JsonObject>().Where(t => tenantIds.Contains(t["tenantId"]?.ToString() ?? string.Empty));
            return Json(new JsonObject { ["value"] = new JsonArray(tenants.Select(t => (JsonNode)t.DeepClone()).ToArray()) });
        });

        arm.MapGet("/subscriptions", (HttpContext context) =>
        {
            if (Caller(context) is not { } caller) return Error(401, "InvalidAuthenticationToken", "The access token is invalid or has expired.");
            var subscriptions = List("Subscriptions").OfType<JsonObject>().Where(s => Assignment(caller, s["subscriptionId"]!.ToString()) is not null);
            return Json(new JsonObject { ["value"] = new JsonArray(subscriptions.Select(s => (JsonNode)s.DeepClone()).ToArray()) });
        });

        arm.MapGet("/subscriptions/{subscriptionId}/providers/Microsoft.Authorization/permissions", (HttpContext context, string subscriptionId) =>
        {
            if (Refuse(context, subscriptionId, out var assignment) is { } refusal) return refusal;
            // Gives a single entry without the dataActions and notDataActions lists that Azure
            // includes, and Azure can list more than one entry, one for each role.
            return Json(new JsonObject
            {
                ["value"] = new JsonArray(new JsonObject
                {
                    ["actions"] = assignment!["Actions"]?.DeepClone() ?? new JsonArray(),
                    ["notActions"] = assignment["NotActions"]?.DeepClone() ?? new JsonArray()
                })
            });
        });

        arm.MapGet("/subscriptions/{subscriptionId}/resourceGroups/{group}/resources", (HttpContext context, string subscriptionId, string group) =>
        {
            if (Refuse(context, subscriptionId, out _) is { } refusal) return refusal;
            var groupId = $"/subscriptions/{subscriptionId}/resourceGroups/{group}";
            if (Find(groupId) is null) return Error(404, "ResourceGroupNotFound", $"Resource group '{group}' could not be found.");
            var resources = List("Resources").OfType<JsonObject>().Where(r => r["id"]!.ToString().StartsWith(groupId + "/", StringComparison.OrdinalIgnoreCase));
            // All matching resources come back in one page, with no nextLink and no $filter
            // support, unlike the paged lists of Azure Resource Manager.
            return Json(new JsonObject { ["value"] = new JsonArray(resources.Select(r => (JsonNode)r.DeepClone()).ToArray()) });
        });

        arm.MapGet("/subscriptions/{subscriptionId}/resourcegroups/{group}", (HttpContext context, string subscriptionId, string group) =>
        {
            if (Refuse(context, subscriptionId, out _) is { } refusal) return refusal;
            return Find($"/subscriptions/{subscriptionId}/resourceGroups/{group}") is { } found
                ? Json(found.DeepClone())
                : Error(404, "ResourceGroupNotFound", $"Resource group '{group}' could not be found.");
        });

        arm.MapPut("/subscriptions/{subscriptionId}/resourcegroups/{group}", async (HttpContext context, string subscriptionId, string group) =>
        {
            if (Refuse(context, subscriptionId, out var assignment) is { } refusal) return refusal;
            if (!Allows(assignment!, "Microsoft.Resources/subscriptions/resourceGroups/write"))
                return Error(403, "AuthorizationFailed", "The client may not write resource groups in this subscription.");
            var body = await JsonNode.ParseAsync(context.Request.Body) as JsonObject;
            if (string.IsNullOrWhiteSpace(body?["location"]?.ToString())) return Error(400, "LocationRequired", "The location property is required for this definition.");
            var id = $"/subscriptions/{subscriptionId}/resourceGroups/{group}";
            var (resource, created) = store.Write(() =>
            {
                var existing = Find(id);
                var value = new JsonObject
                {
                    ["id"] = id,
                    ["name"] = group,
                    ["type"] = "Microsoft.Resources/resourceGroups",
                    ["location"] = existing?["location"]?.DeepClone() ?? body!["location"]!.DeepClone(),
                    ["tags"] = body!["tags"]?.DeepClone(),
                    ["properties"] = new JsonObject { ["provisioningState"] = "Succeeded" }
                };
                if (existing is not null) List("Resources").Remove(existing);
                List("Resources").Add(value);
                return (value, existing is null);
            });
            return Json(resource.DeepClone(), created ? 201 : 200);
        });

        arm.MapDelete("/subscriptions/{subscriptionId}/resourcegroups/{group}", (HttpContext context, string subscriptionId, string group) =>
        {
            if (Refuse(context, subscriptionId, out var assignment) is { } refusal) return refusal;
            if (!Allows(assignment!, "Microsoft.Resources/subscriptions/resourceGroups/delete"))
                return Error(403, "AuthorizationFailed", "The client may not delete resource groups in this subscription.");
            var id = $"/subscriptions/{subscriptionId}/resourceGroups/{group}";
            var removed = store.Write(() => List("Resources").OfType<JsonObject>()
                .Where(r => Same(r["id"], id) || r["id"]!.ToString().StartsWith(id + "/", StringComparison.OrdinalIgnoreCase))
                .ToList().Count(r => List("Resources").Remove(r)));
            return removed == 0 ? Results.NoContent() : Results.Ok();
        });

        const string resourcePath = "/subscriptions/{subscriptionId}/resourceGroups/{group}/providers/{provider}/{type}/{name}";

        arm.MapGet(resourcePath, (HttpContext context, string subscriptionId, string group, string provider, string type, string name) =>
        {
            if (Refuse(context, subscriptionId, out _) is { } refusal) return refusal;
            return Find($"/subscriptions/{subscriptionId}/resourceGroups/{group}/providers/{provider}/{type}/{name}") is { } found
                ? Json(View(found))
                : Error(404, "ResourceNotFound", $"The Resource '{provider}/{type}/{name}' under resource group '{group}' was not found.");
        });

        arm.MapPut(resourcePath, async (HttpContext context, string subscriptionId, string group, string provider, string type, string name) =>
        {
            if (Refuse(context, subscriptionId, out var assignment) is { } refusal) return refusal;
            if (!Allows(assignment!, $"{provider}/{type}/write"))
                return Error(403, "AuthorizationFailed", $"The client may not write {provider}/{type} in this subscription.");
            var groupId = $"/subscriptions/{subscriptionId}/resourceGroups/{group}";
            if (Find(groupId) is null) return Error(404, "ResourceGroupNotFound", $"Resource group '{group}' could not be found.");
            if (await JsonNode.ParseAsync(context.Request.Body) is not JsonObject body) return Error(400, "InvalidRequestContent", "The request content is not a JSON object.");
            var properties = body["properties"] as JsonObject ?? new JsonObject();
            var planId = properties["serverFarmId"]?.ToString();
            if (type.Equals("sites", StringComparison.OrdinalIgnoreCase) && (planId is null || Find(planId) is null))
                return Error(404, "ServerFarmNotFound", $"The App Service plan '{planId}' was not found.");

            var id = $"{groupId}/providers/{provider}/{type}/{name}";
            var (resource, created) = store.Write(() =>
            {
                var existing = Find(id);
                var value = (JsonObject)body.DeepClone();
                value["id"] = id;
                value["name"] = name;
                value["type"] = $"{provider}/{type}";
                var props = value["properties"] as JsonObject ?? new JsonObject();
                value["properties"] = props;
                // Each write is finished at once with provisioningState Succeeded, where Azure can
                // answer with a long-running operation that is still in progress and must be
                // polled.
                props["provisioningState"] = "Succeeded";
                // What Azure derives itself on creation is kept across updates: addresses and secrets.
                if (type.Equals("sites", StringComparison.OrdinalIgnoreCase))
                {
                    // Default host names end in .web.localhost and .static.localhost, not in
                    // Azure's azurewebsites.net and azurestaticapps.net.
                    props["defaultHostName"] = existing?["properties"]?["defaultHostName"]?.DeepClone() ?? $"{name}.web.localhost";
                    value["publishingPassword"] = existing?["publishingPassword"]?.DeepClone() ?? Random(40);
                }
                else if (type.Equals("staticSites", StringComparison.OrdinalIgnoreCase))
                {
                    props["defaultHostname"] = existing?["properties"]?["defaultHostname"]?.DeepClone() ?? $"{Random(12)}.static.localhost";
                    value["apiKey"] = existing?["apiKey"]?.DeepClone() ?? Random(56);
                }
                if (existing is not null) List("Resources").Remove(existing);
                List("Resources").Add(value);
                return (value, existing is null);
            });
            return Json(View(resource), created ? 201 : 200);
        });

        arm.MapPatch(resourcePath, async (HttpContext context, string subscriptionId, string group, string provider, string type, string name) =>
        {
            if (Refuse(context, subscriptionId, out var assignment) is { } refusal) return refusal;
            if (!Allows(assignment!, $"{provider}/{type}/write"))
                return Error(403, "AuthorizationFailed", $"The client may not write {provider}/{type} in this subscription.");
            if (Find($"/subscriptions/{subscriptionId}/resourceGroups/{group}/providers/{provider}/{type}/{name}") is not { } found)
                return Error(404, "ResourceNotFound", $"The Resource '{provider}/{type}/{name}' under resource group '{group}' was not found.");
            if (await JsonNode.ParseAsync(context.Request.Body) is not JsonObject body) return Error(400, "InvalidRequestContent", "The request content is not a JSON object.");
            store.Write(() => { Merge(found, body); return 0; });
            return Json(View(found));
        });

        arm.MapDelete(resourcePath, (HttpContext context, string subscriptionId, string group, string provider, string type, string name) =>
        {
            if (Refuse(context, subscriptionId, out var assignment) is { } refusal) return refusal;
            if (!Allows(assignment!, $"{provider}/{type}/delete"))
                return Error(403, "AuthorizationFailed", $"The client may not delete {provider}/{type} in this subscription.");
            var id = $"/subscriptions/{subscriptionId}/resourceGroups/{group}/providers/{provider}/{type}/{name}";
            if (Find(id) is not { } found) return Results.NoContent();
            // A plan that still hosts a web app cannot go, as in Azure.
            if (type.Equals("serverfarms", StringComparison.OrdinalIgnoreCase) &&
                List("Resources").OfType<JsonObject>().Any(r => Same(r["properties"]?["serverFarmId"], id)))
                return Error(409, "Conflict", $"Server farm '{name}' cannot be deleted because it has web app(s) assigned to it.");
            store.Write(() => List("Resources").Remove(found));
            return Results.Ok();
        });

        arm.MapPost(resourcePath + "/{action}", (HttpContext context, string subscriptionId, string group, string provider, string type, string name, string action) =>
        {
            if (Refuse(context, subscriptionId, out var assignment) is { } refusal) return refusal;
            if (!Allows(assignment!, $"{provider}/{type}/{action}/action"))
                return Error(403, "AuthorizationFailed", $"The client may not run {action} on {provider}/{type} in this subscription.");
            if (Find($"/subscriptions/{subscriptionId}/resourceGroups/{group}/providers/{provider}/{type}/{name}") is not { } found)
                return Error(404, "ResourceNotFound", $"The Resource '{provider}/{type}/{name}' under resource group '{group}' was not found.");
            if (type.Equals("staticSites", StringComparison.OrdinalIgnoreCase) && action.Equals("listSecrets", StringComparison.OrdinalIgnoreCase))
                return Json(new JsonObject { ["properties"] = new JsonObject { ["apiKey"] = found["apiKey"]!.DeepClone() } });
            if (type.Equals("sites", StringComparison.OrdinalIgnoreCase) && action.Equals("publishxml", StringComparison.OrdinalIgnoreCase))
            {
                var host = found["properties"]!["defaultHostName"]!.ToString();
                // Only one Web Deploy profile is returned, where the publish profile from Azure
                // also lists FTP and Zip Deploy profiles.
                var xml = $"<publishData><publishProfile profileName=\"{name} - Web Deploy\" publishMethod=\"MSDeploy\" " +
                          $"publishUrl=\"{name}.scm.web.localhost:443\" msdeploySite=\"{name}\" userName=\"${name}\" " +
                          $"userPWD=\"{found["publishingPassword"]}\" destinationAppUrl=\"https://{host}\" /></publishData>";
                return Results.Text(xml, "application/xml");
            }
            return Error(400, "InvalidResourceAction", $"The action '{action}' is not known for {provider}/{type}.");
        });

        // A resource as ARM shows it: the secrets Azure keeps for itself stay out.
        static JsonNode View(JsonObject resource)
        {
            var view = (JsonObject)resource.DeepClone();
            view.Remove("apiKey");
            view.Remove("publishingPassword");
            return view;
        }
    }
}
