// Stand-in for the Supabase Management API (https://api.supabase.com/v1) at /supabase/v1: organizations, projects
// and their status, API keys, PostgREST config, database password and Auth config, as LocalSupabaseApiAccessor
// calls them. Personal access tokens and the organizations each may reach are seeded under "Supabase" in seed.json;
// what the caller creates is kept there too.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace CloudStandIn;

public static partial class StandInRoutes
{
    static partial void MapSupabase(WebApplication app, CloudStore store)
    {
        var supabase = store.Root["Supabase"] as JsonObject ?? new JsonObject();
        store.Root["Supabase"] = supabase;
        foreach (var name in new[] { "AccessTokens", "Organizations", "Projects" })
            supabase[name] ??= new JsonArray();
        JsonArray List(string name) => supabase[name]!.AsArray();

        // The token's record, or null when Supabase would answer 401.
        JsonObject? Caller(HttpContext context)
        {
            var header = context.Request.Headers.Authorization.ToString();
            var token = header.StartsWith("Bearer ") ? header[7..] : string.Empty;
            return List("AccessTokens").OfType<JsonObject>().FirstOrDefault(t => t["Token"]?.ToString() == token);
        }

        bool Reaches(JsonObject caller, string? organization) =>
            caller["Organizations"]?.AsArray().Any(o => o?.ToString() == organization) == true;

        JsonObject? OwnProject(JsonObject caller, string projectRef) =>
            List("Projects").OfType<JsonObject>().FirstOrDefault(p => p["ref"]?.ToString() == projectRef && Reaches(caller, p["organization_slug"]?.ToString()));

        static IResult Json(JsonNode node, int status = 200) => Results.Text(node.ToJsonString(), "application/json", statusCode: status);
        static IResult Message(int status, string message) => Json(new JsonObject { ["message"] = message }, status);
        static string Random(int length) => RandomNumberGenerator.GetString("abcdefghijklmnopqrstuvwxyz0123456789", length);
        static string Masked(string key) => key[..Math.Min(key.Length, 14)] + new string('\u00b7', 8);

        // A key as the API lists it; secret keys are shown in full only when reveal=true.
        static JsonObject KeyView(JsonObject key, bool reveal)
        {
            var view = (JsonObject)key.DeepClone();
            if (key["type"]?.ToString() == "secret" && !reveal)
                view["api_key"] = Masked(key["api_key"]!.ToString());
            return view;
        }

        var v1 = app.MapGroup("/supabase/v1");

        v1.MapGet("/organizations", (HttpContext context) =>
        {
            if (Caller(context) is not { } caller) return Message(401, "Unauthorized");
            var visible = List("Organizations").OfType<JsonObject>().Where(o => Reaches(caller, o["slug"]?.ToString()))
                .Select(o => (JsonNode)o.DeepClone());
            return Json(new JsonArray(visible.ToArray()));
        });

        v1.MapPost("/organizations", async (HttpContext context) =>
        {
            if (Caller(context) is not { } caller) return Message(401, "Unauthorized");
            var body = await JsonNode.ParseAsync(context.Request.Body) as JsonObject;
            var name = body?["name"]?.ToString();
            if (string.IsNullOrWhiteSpace(name)) return Message(400, "name is required");
            var slug = Random(20);
            var organization = new JsonObject { ["id"] = slug, ["slug"] = slug, ["name"] = name };
            store.Write(() =>
            {
                List("Organizations").Add(organization);
                caller["Organizations"]!.AsArray().Add(slug);
                return 0;
            });
            return Json(organization.DeepClone(), 201);
        });

        v1.MapPost("/projects", async (HttpContext context) =>
        {
            if (Caller(context) is not { } caller) return Message(401, "Unauthorized");
            var body = await JsonNode.ParseAsync(context.Request.Body) as JsonObject;
            var name = body?["name"]?.ToString();
            var organization = body?["organization_slug"]?.ToString();
            var password = body?["db_pass"]?.ToString();
            if (string.IsNullOrWhiteSpace(name)) return Message(400, "project name is required");
            if (string.IsNullOrWhiteSpace(password) || password.Length < 8) return Message(400, "db_pass must be at least 8 characters");
            if (!Reaches(caller, organization)) return Message(403, "You do not have permission to create projects in organization_slug " + organization);
            if (List("Projects").OfType<JsonObject>().Any(p => p["organization_slug"]?.ToString() == organization && p["name"]?.ToString() == name))
                return Message(409, "A project named " + name + " already exists in this organization");

            var projectRef = Random(20);
            var project = store.Write(() =>
            {
                // The anon and service_role keys made here are eyJ plus a tag and random
                // characters, not JWTs signed with jwt_secret as Supabase's legacy keys are, so
                // nothing can verify them against that secret.
                var created = new JsonObject
                {
                    ["number"] = List("Projects").Count + 1,
                    ["ref"] = projectRef,
                    ["name"] = name,
                    ["organization_slug"] = organization,
                    ["region"] = body?["region"]?.ToString(),
                    ["created_at"] = DateTime.UtcNow.ToString("O"),
                    // Nothing has to boot here, so a new project is healthy at once.
                    ["status"] = "ACTIVE_HEALTHY",
                    ["db_pass"] = password,
                    ["jwt_secret"] = Random(40),
                    ["auth"] = new JsonObject { ["site_url"] = "http://localhost:3000", ["uri_allow_list"] = string.Empty },
                    ["api_keys"] = new JsonArray(
                        new JsonObject { ["id"] = Guid.NewGuid().ToString(), ["name"] = "anon", ["type"] = "legacy", ["api_key"] = "eyJanon." + Random(40) },
                        new JsonObject { ["id"] = Guid.NewGuid().ToString(), ["name"] = "service_role", ["type"] = "legacy", ["api_key"] = "eyJservice." + Random(40) })
                };
                List("Projects").Add(created);
                return created;
            });
            return Json(new JsonObject
            {
                ["id"] = projectRef,
                ["ref"] = projectRef,
                ["name"] = name,
                ["organization_id"] = organization,
                ["region"] = project["region"]?.DeepClone(),
                ["created_at"] = project["created_at"]!.DeepClone(),
                ["status"] = project["status"]!.DeepClone()
            }, 201);
        });

        v1.MapGet("/projects/{projectRef}", (HttpContext context, string projectRef) =>
        {
            if (Caller(context) is not { } caller) return Message(401, "Unauthorized");
            if (OwnProject(caller, projectRef) is not { } project) return Message(404, "Project not found");
            return Json(new JsonObject
            {
                ["id"] = projectRef,
                ["ref"] = projectRef,
                ["name"] = project["name"]!.DeepClone(),
                ["organization_id"] = project["organization_slug"]!.DeepClone(),
                ["region"] = project["region"]?.DeepClone(),
                ["status"] = project["status"]!.DeepClone()
            });
        });

        v1.MapDelete("/projects/{projectRef}", (HttpContext context, string projectRef) =>
        {
            if (Caller(context) is not { } caller) return Message(401, "Unauthorized");
            if (OwnProject(caller, projectRef) is not { } project) return Message(404, "Project not found");
            store.Write(() => List("Projects").Remove(project));
            return Json(new JsonObject { ["id"] = project["number"]!.DeepClone(), ["ref"] = projectRef, ["name"] = project["name"]!.DeepClone() });
        });

        v1.MapGet("/projects/{projectRef}/config/database/pooler", (HttpContext context, string projectRef) =>
        {
            if (Caller(context) is not { } caller) return Message(401, "Unauthorized");
            if (OwnProject(caller, projectRef) is null) return Message(404, "Project not found");
            // The pooler of this stand-in is this machine.
            return Json(new JsonArray(new JsonObject
            {
                ["identifier"] = projectRef,
                ["database_type"] = "PRIMARY",
                ["db_host"] = "127.0.0.1",
                ["db_port"] = 6543,
                ["db_name"] = "postgres",
                ["db_user"] = "postgres." + projectRef,
                ["pool_mode"] = "transaction"
            }));
        });

        v1.MapGet("/projects/{projectRef}/api-keys", (HttpContext context, string projectRef, bool? reveal) =>
        {
            if (Caller(context) is not { } caller) return Message(401, "Unauthorized");
            if (OwnProject(caller, projectRef) is not { } project) return Message(404, "Project not found");
            return Json(new JsonArray(project["api_keys"]!.AsArray().OfType<JsonObject>().Select(k => (JsonNode)KeyView(k, reveal == true)).ToArray()));
        });

        v1.MapPost("/projects/{projectRef}/api-keys", async (HttpContext context, string projectRef, bool? reveal) =>
        {
            if (Caller(context) is not { } caller) return Message(401, "Unauthorized");
            if (OwnProject(caller, projectRef) is not { } project) return Message(404, "Project not found");
            var body = await JsonNode.ParseAsync(context.Request.Body) as JsonObject;
            var type = body?["type"]?.ToString();
            var name = body?["name"]?.ToString();
            if (type is not ("secret" or "publishable")) return Message(400, "type must be secret or publishable");
            if (string.IsNullOrWhiteSpace(name)) return Message(400, "name is required");
            var keys = project["api_keys"]!.AsArray();
            if (keys.OfType<JsonObject>().Any(k => k["name"]?.ToString() == name)) return Message(409, "An API key named " + name + " already exists");
            var key = new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString(),
                ["name"] = name,
                ["type"] = type,
                ["description"] = body?["description"]?.DeepClone(),
                ["api_key"] = $"sb_{type}_{Random(32)}",
                ["inserted_at"] = DateTime.UtcNow.ToString("O")
            };
            store.Write(() => { keys.Add(key); return 0; });
            return Json(KeyView(key, reveal == true), 201);
        });

        v1.MapGet("/projects/{projectRef}/postgrest", (HttpContext context, string projectRef) =>
        {
            if (Caller(context) is not { } caller) return Message(401, "Unauthorized");
            if (OwnProject(caller, projectRef) is not { } project) return Message(404, "Project not found");
            // Schema list, row limit and search path are the same fixed values for every project
            // and only jwt_secret comes from the project, whereas Supabase answers with each
            // project's own PostgREST settings.
            return Json(new JsonObject
            {
                ["db_schema"] = "public,storage,graphql_public",
                ["max_rows"] = 1000,
                ["db_extra_search_path"] = "public,extensions",
                ["jwt_secret"] = project["jwt_secret"]!.DeepClone()
            });
        });

        v1.MapPatch("/projects/{projectRef}/database/password", async (HttpContext context, string projectRef) =>
        {
            if (Caller(context) is not { } caller) return Message(401, "Unauthorized");
            if (OwnProject(caller, projectRef) is not { } project) return Message(404, "Project not found");
            var password = (await JsonNode.ParseAsync(context.Request.Body))?["password"]?.ToString();
            if (string.IsNullOrWhiteSpace(password) || password.Length < 8) return Message(400, "password must be at least 8 characters");
            store.Write(() => project["db_pass"] = password);
            return Json(new JsonObject { ["message"] = "Password updated" });
        });

        v1.MapGet("/projects/{projectRef}/config/auth", (HttpContext context, string projectRef) =>
        {
            if (Caller(context) is not { } caller) return Message(401, "Unauthorized");
            if (OwnProject(caller, projectRef) is not { } project) return Message(404, "Project not found");
            // Only the fields stored for the project come back (site_url and uri_allow_list from
            // creation, plus whatever PATCH has added), unlike Supabase, which answers with its
            // whole Auth config.
            return Json(project["auth"]!.DeepClone());
        });

        v1.MapPatch("/projects/{projectRef}/config/auth", async (HttpContext context, string projectRef) =>
        {
            if (Caller(context) is not { } caller) return Message(401, "Unauthorized");
            if (OwnProject(caller, projectRef) is not { } project) return Message(404, "Project not found");
            if (await JsonNode.ParseAsync(context.Request.Body) is not JsonObject body) return Message(400, "A JSON object is required");
            var auth = project["auth"]!.AsObject();
            store.Write(() =>
            {
                foreach (var (name, value) in body)
                    auth[name] = value?.DeepClone();
                return 0;
            });
            return Json(auth.DeepClone());
        });
    }
}
