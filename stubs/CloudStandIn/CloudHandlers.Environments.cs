// Stand-in for the product's cloud: the environment methods App.Local calls — project secrets, version-flow
// provisioning operations, deployments and their status, the hosted-machine (ZensaVex Cloud) lifecycle and the
// Test environment's Supabase keys — kept in CloudStore beside the projects they belong to.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace CloudStandIn;

public sealed partial class CloudHandlers
{
    /// <summary>
    /// Registers the environment handlers in _methods under their Manager.Method names, and every
    /// one runs inside _store.Write. Several return a refusal rather than throwing when the state
    /// does not allow the step, while Env and an unknown deployment run throw CloudUserException.
    /// Only one version-flow setup per project can be running, tracked in
    /// VersionProvisioningOperations. Finishing it moves a not-yet-ready Development environment
    /// from Ready to ReadyForConfiguration, the state CompleteDevelopmentEnvironmentSetupAsync
    /// requires. A deployment run goes from queued to running and then to success or failure over
    /// successive status polls, and each poll reports the status it found before moving it on.
    /// </summary>
    partial void AddEnvironmentMethods()
    {
        _methods["ProjectManager.StoreProjectSecret"] = (p, _) => _store.Write(() =>
        {
            var project = Project(p["ProjectId"]);
            var secretId = AddEnvSecret(project, null, p["Name"]?.ToString(), p["Description"]?.ToString(), p["SecretValue"]?.ToString());
            return new JsonObject { ["Success"] = true, ["SecretId"] = secretId };
        });

        // The value is kept as a secret and the environment gets a secret config row pointing at it.
        _methods["ProjectManager.SetEnvironmentSecretValueAsync"] = (p, _) => _store.Write(() =>
        {
            var project = Project(p["ProjectId"]);
            var environment = Env(project, p["EnvironmentName"]);
            var secretId = SetSecretConfig(project, environment, p["ConfigKey"]?.ToString() ?? string.Empty, p["Type"]?.ToString(), p["SecretValue"]?.ToString());
            return new JsonObject { ["Success"] = true, ["SecretId"] = secretId };
        });

        // One environment at a time is set up in version flow; the operation is what the finish-wait call ends.
        _methods["ProjectManager.BeginVersionEnvironmentProvisioningAsync"] = (p, _) => _store.Write(() =>
        {
            var project = Project(p["ProjectId"]);
            if (project["UseVersionFlow"]?.GetValue<bool>() != true)
                return Refused("This project does not use versions.");
            var operations = _store.Root["VersionProvisioningOperations"] ??= new JsonArray();
            var projectId = project["Id"]!.ToString();
            if (operations.AsArray().OfType<JsonObject>().Any(o => o["ProjectId"]?.ToString() == projectId))
                return Refused("Another environment of this project is being set up.");
            var operationId = Guid.NewGuid();
            operations.AsArray().Add(new JsonObject
            {
                ["OperationId"] = operationId.ToString(),
                ["ProjectId"] = projectId,
                ["EnvironmentName"] = p["EnvironmentName"]?.ToString(),
                ["Role"] = p["Role"]?.ToString(),
                ["StartedUtc"] = DateTime.UtcNow.ToString("O")
            });
            return new JsonObject { ["Success"] = true, ["OperationId"] = operationId.ToString(), ["Message"] = string.Empty };
        });

        // Ends the operation. A Test (Development) environment that finished provisioning still needs its Supabase
        // secret key connected (CompleteDevelopmentEnvironmentSetupAsync), so it waits in ReadyForConfiguration.
        _methods["ProjectManager.FinishVersionEnvironmentProvisioningWaitAsync"] = (p, _) => _store.Write(() =>
        {
            var project = Project(p["ProjectId"]);
            var operations = (_store.Root["VersionProvisioningOperations"] ??= new JsonArray()).AsArray();
            var operation = operations.OfType<JsonObject>().FirstOrDefault(o =>
                o["OperationId"]?.ToString() == p["OperationId"]?.ToString() && o["ProjectId"]?.ToString() == project["Id"]!.ToString());
            if (operation is null)
                return Refused("No environment setup is running for this project.");
            operations.Remove(operation);

            var environment = FindEnv(project, operation["EnvironmentName"]?.ToString());
            if (environment is not null && environment["Role"]?.ToString() == "Development" &&
                environment["LifecycleState"]?.ToString() == "Ready" && project["IsDevelopmentEnvironmentReady"]?.GetValue<bool>() != true)
            {
                environment["LifecycleState"] = "ReadyForConfiguration";
                if (string.IsNullOrWhiteSpace(project["DevelopmentEnvironmentName"]?.ToString()))
                    project["DevelopmentEnvironmentName"] = environment["Name"]!.ToString();
            }
            return Ok();
        });

        // Version flow: the environment was marked Deleting and emptied by App.Local; the record goes now.
        _methods["ProjectManager.FinalizeVersionEnvironmentDeletionAsync"] = (p, _) => _store.Write(() =>
        {
            var project = Project(p["ProjectId"]);
            var environment = Env(project, p["EnvironmentName"]);
            if (environment["LifecycleState"]?.ToString() != "Deleting")
                return Refused("Start deleting the environment before finishing its deletion.");
            project["Environments"]!.AsArray().Remove(environment);
            if (string.Equals(project["DevelopmentEnvironmentName"]?.ToString(), environment["Name"]!.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                project["DevelopmentEnvironmentName"] = null;
                project["IsDevelopmentEnvironmentReady"] = false;
            }
            return Ok();
        });

        // A deployment run of the environment's branch; its status moves on one stage per status poll.
        _methods["ProjectManager.StartDeployEnvironmentAsync"] = (p, _) => _store.Write(() =>
        {
            var project = Project(p["ProjectId"]);
            var environment = Env(project, p["EnvironmentName"]);
            if (environment["LifecycleState"]?.ToString() is not ("Ready" or "Live"))
                return Refused($"Environment {environment["Name"]} is not ready to deploy.");
            var runs = (_store.Root["DeploymentRuns"] ??= new JsonArray()).AsArray();
            var runId = (runs.Count + 1).ToString();
            var commitSha = p["ExpectedCommitSha"]?.ToString() ?? string.Empty;
            runs.Add(new JsonObject
            {
                ["RunId"] = runId,
                ["ProjectId"] = project["Id"]!.ToString(),
                ["EnvironmentName"] = environment["Name"]!.ToString(),
                ["BranchName"] = environment["Name"]!.ToString(),
                ["CommitSha"] = commitSha,
                ["TaskId"] = p["TaskId"]?.DeepClone(),
                ["VersionId"] = p["VersionId"]?.DeepClone(),
                ["RequestId"] = p["RequestId"]?.ToString(),
                ["Status"] = "queued",
                ["StartedUtc"] = DateTime.UtcNow.ToString("O")
            });
            return new JsonObject
            {
                ["Success"] = true,
                ["BranchName"] = environment["Name"]!.ToString(),
                ["RunId"] = runId,
                ["TaskId"] = p["TaskId"]?.DeepClone() ?? Guid.Empty.ToString(),
                ["VersionId"] = p["VersionId"]?.DeepClone(),
                ["CommitSha"] = commitSha
            };
        });

        _methods["ProjectManager.GetDeploymentStatusAsync"] = (p, _) => _store.Write(() =>
        {
            var project = Project(p["ProjectId"]);
            var run = ((_store.Root["DeploymentRuns"] ??= new JsonArray()).AsArray()).OfType<JsonObject>().FirstOrDefault(r =>
                r["RunId"]?.ToString() == p["RunId"]?.ToString() && r["ProjectId"]?.ToString() == project["Id"]!.ToString())
                ?? throw new CloudUserException("Deployment run not found.");
            var status = run["Status"]!.ToString();
            if (status is "queued" or "running")
            {
                // The build succeeds when the commit it was asked for is in the project's repository.
                run["Status"] = status == "queued" ? "running" : (CommitInRepository(project, run["CommitSha"]?.ToString()) ? "success" : "failure");
                if (status == "running")
                {
                    run["FinishedUtc"] = DateTime.UtcNow.ToString("O");
                    var environment = FindEnv(project, run["EnvironmentName"]?.ToString());
                    if (run["Status"]!.ToString() == "success" && environment is not null && !string.IsNullOrWhiteSpace(run["CommitSha"]?.ToString()))
                        environment["CommitSha"] = run["CommitSha"]!.ToString();
                }
            }
            var done = status is not ("queued" or "running");
            return new JsonObject
            {
                ["Completed"] = done,
                ["Success"] = done && status == "success",
                ["Message"] = done ? (status == "success" ? "Deployment finished." : "Deployment failed.") : string.Empty,
                ["WorkflowStatus"] = new JsonObject { ["Status"] = status }
            };
        });

        // The hosted machine: the cloud writes its fields onto the environment itself.
        _methods["ZensaVexCloudManager.ProvisionZensaVexCloudEnvironmentAsync"] = (p, _) => _store.Write(() =>
        {
            var project = Project(p["ProjectId"]);
            var environment = Env(project, p["EnvironmentName"]);
            if (!string.IsNullOrWhiteSpace(environment["ZensaVexCloudMachineId"]?.ToString()))
                return new JsonObject { ["Success"] = true, ["Message"] = "Already provisioned.", ["FrontendDomain"] = environment["ZensaVexCloudDomainName"]?.ToString() ?? string.Empty };
            var machines = (_store.Root["ZensaVexCloudMachines"] ??= new JsonArray()).AsArray();
            var number = machines.Count + 1;
            var slug = MachineSlug(project["Name"]!.ToString()) + "-" + MachineSlug(environment["Name"]!.ToString());
            var domain = $"{slug}.zvc.localhost";
            var sshKeyId = 1000L + number;
            var fingerprintSecret = AddEnvSecret(project, environment["Name"]!.ToString(), "SSH key fingerprint", null, RandomNumberGenerator.GetHexString(32));
            var privateKeySecret = AddEnvSecret(project, environment["Name"]!.ToString(), "SSH private key", null, RandomNumberGenerator.GetHexString(64));
            machines.Add(new JsonObject
            {
                ["MachineId"] = $"m-{number}",
                ["ProjectId"] = project["Id"]!.ToString(),
                ["EnvironmentName"] = environment["Name"]!.ToString(),
                ["Tier"] = p["Tier"]?.DeepClone(),
                ["OperationId"] = p["ProvisioningOperationId"]?.DeepClone()
            });
            environment["ZensaVexCloudMachineId"] = $"m-{number}";
            environment["ZensaVexCloudFirewallId"] = $"fw-{number}";
            environment["ZensaVexCloudSshKeyId"] = sshKeyId;
            environment["ZensaVexCloudSshKeyFingerprintSecretId"] = fingerprintSecret;
            environment["ZensaVexCloudSshPrivateKeySecretId"] = privateKeySecret;
            environment["ZensaVexCloudSizeSlug"] = SizeSlug(p["Tier"]);
            environment["ZensaVexCloudRegion"] = "local";
            environment["ZensaVexCloudMachineIpV4"] = "127.0.0.1";
            environment["ZensaVexCloudDomainName"] = domain;
            return new JsonObject { ["Success"] = true, ["Message"] = string.Empty, ["FrontendDomain"] = domain };
        });

        _methods["ZensaVexCloudManager.DestroyZensaVexCloudEnvironmentAsync"] = (p, _) => _store.Write(() =>
        {
            var project = Project(p["ProjectId"]);
            var environment = Env(project, p["EnvironmentName"]);
            var machines = (_store.Root["ZensaVexCloudMachines"] ??= new JsonArray()).AsArray();
            foreach (var machine in machines.OfType<JsonObject>().Where(m => m["MachineId"]?.ToString() == environment["ZensaVexCloudMachineId"]?.ToString()).ToList())
                machines.Remove(machine);
            var secrets = (_store.Root["ProjectSecrets"] ??= new JsonArray()).AsArray();
            foreach (var secret in secrets.OfType<JsonObject>().Where(s =>
                         s["Id"]?.ToString() == environment["ZensaVexCloudSshKeyFingerprintSecretId"]?.ToString() ||
                         s["Id"]?.ToString() == environment["ZensaVexCloudSshPrivateKeySecretId"]?.ToString()).ToList())
                secrets.Remove(secret);
            foreach (var field in new[] { "ZensaVexCloudMachineId", "ZensaVexCloudFirewallId", "ZensaVexCloudSizeSlug", "ZensaVexCloudRegion", "ZensaVexCloudMachineIpV4", "ZensaVexCloudDomainName" })
                environment[field] = null;
            environment["ZensaVexCloudSshKeyId"] = 0;
            environment["ZensaVexCloudSshKeyFingerprintSecretId"] = Guid.Empty.ToString();
            environment["ZensaVexCloudSshPrivateKeySecretId"] = Guid.Empty.ToString();
            return Ok();
        });

        _methods["ZensaVexCloudManager.ResizeZensaVexCloudEnvironmentAsync"] = (p, _) => _store.Write(() =>
        {
            var project = Project(p["ProjectId"]);
            var environment = Env(project, p["EnvironmentName"]);
            if (string.IsNullOrWhiteSpace(environment["ZensaVexCloudMachineId"]?.ToString()))
                return Refused($"Environment {environment["Name"]} has no hosted machine to resize.");
            var slug = SizeSlug(p["TargetTier"]);
            if (slug == environment["ZensaVexCloudSizeSlug"]?.ToString())
                return Ok("The environment already runs on this tier.");
            environment["ZensaVexCloudSizeSlug"] = slug;
            return Ok("Tier changed.");
        });

        // The Test environment's keys: the publishable key as a plain value, the secret key as a secret; then it is ready.
        _methods["ProjectVersionManager.CompleteDevelopmentEnvironmentSetupAsync"] = (p, _) => _store.Write(() =>
        {
            var project = Project(p["ProjectId"]);
            var environment = Env(project, p["EnvironmentName"]);
            if (environment["LifecycleState"]?.ToString() != "ReadyForConfiguration")
                return Refused("Finish creating the Test environment before connecting its key.");
            if (string.IsNullOrWhiteSpace(p["SupabaseSecretKey"]?.ToString()))
                return Refused("A Supabase secret key is required.");
            SetSecretConfig(project, environment, "SupabaseSecretKey", "Connection", p["SupabaseSecretKey"]!.ToString());
            if (!string.IsNullOrWhiteSpace(p["SupabasePublishableKey"]?.ToString()))
                SetPlainConfig(environment, "SupabasePublishableKey", "SupabaseKey", p["SupabasePublishableKey"]!.ToString());
            environment["LifecycleState"] = "Ready";
            project["IsDevelopmentEnvironmentReady"] = true;
            project["DevelopmentEnvironmentName"] = environment["Name"]!.ToString();
            return Ok("Test environment is ready.");
        });

        _methods["ProjectVersionManager.AddEnvironmentSupabaseKeysAsync"] = (p, _) => _store.Write(() =>
        {
            var project = Project(p["ProjectId"]);
            var environment = Env(project, p["EnvironmentName"]);
            var added = new List<string>();
            if (!string.IsNullOrWhiteSpace(p["SupabasePublishableKey"]?.ToString()))
            {
                SetPlainConfig(environment, "SupabasePublishableKey", "Connection", p["SupabasePublishableKey"]!.ToString());
                added.Add("publishable");
            }
            if (!string.IsNullOrWhiteSpace(p["SupabaseSecretKey"]?.ToString()))
            {
                SetSecretConfig(project, environment, "SupabaseSecretKey", "Connection", p["SupabaseSecretKey"]!.ToString());
                added.Add("secret");
            }
            return added.Count == 0 ? Refused("No Supabase keys were given.") : Ok($"Added the {string.Join(" and ", added)} key.");
        });
    }

    private static JsonObject? FindEnv(JsonObject project, string? name) =>
        project["Environments"]?.AsArray().OfType<JsonObject>()
            .FirstOrDefault(e => string.Equals(e["Name"]?.ToString(), name?.Trim(), StringComparison.OrdinalIgnoreCase));

    private static JsonObject Env(JsonObject project, JsonNode? name) =>
        FindEnv(project, name?.ToString()) ?? throw new CloudUserException($"Environment {name} not found on project {project["Name"]}.");

    private string AddEnvSecret(JsonObject project, string? environmentName, string? name, string? description, string? value)
    {
        var secretId = Guid.NewGuid().ToString();
        ((_store.Root["ProjectSecrets"] ??= new JsonArray()).AsArray()).Add(new JsonObject
        {
            ["Id"] = secretId,
            ["ProjectId"] = project["Id"]!.ToString(),
            ["EnvironmentName"] = environmentName,
            ["Name"] = name,
            ["Description"] = description,
            ["Value"] = value
        });
        return secretId;
    }

    /// <summary>The environment's secret row for the key, its stored value replaced; the row keeps no value itself.</summary>
    private string SetSecretConfig(JsonObject project, JsonObject environment, string key, string? type, string? value)
    {
        var rows = (environment["ConfigValues"] ??= new JsonArray()).AsArray();
        var row = rows.OfType<JsonObject>().FirstOrDefault(r => r["Name"]?.ToString() == key && r["Type"]?.ToString() == type);
        var secrets = (_store.Root["ProjectSecrets"] ??= new JsonArray()).AsArray();
        var existing = secrets.OfType<JsonObject>().FirstOrDefault(s => row is not null && s["Id"]?.ToString() == row["SecretId"]?.ToString());
        string secretId;
        if (existing is not null)
        {
            existing["Value"] = value;
            secretId = existing["Id"]!.ToString();
        }
        else
            secretId = AddEnvSecret(project, environment["Name"]!.ToString(), key, null, value);

        if (row is null)
            rows.Add(row = new JsonObject { ["Name"] = key, ["Type"] = type });
        row["Value"] = string.Empty;
        row["IsSecret"] = true;
        row["SecretId"] = secretId;
        return secretId;
    }

    private static void SetPlainConfig(JsonObject environment, string key, string type, string value)
    {
        var rows = (environment["ConfigValues"] ??= new JsonArray()).AsArray();
        var row = rows.OfType<JsonObject>().FirstOrDefault(r => r["Name"]?.ToString() == key && r["Type"]?.ToString() == type);
        if (row is null)
            rows.Add(row = new JsonObject { ["Name"] = key, ["Type"] = type });
        row["Value"] = value;
        row["IsSecret"] = false;
        row["SecretId"] = null;
    }

    private static string MachineSlug(string text) =>
        new string(text.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');

    // The tier as the caller sent it (a name, or its number when the enum names none); the server's own when none.
    private static string SizeSlug(JsonNode? tier) =>
        string.IsNullOrWhiteSpace(tier?.ToString()) ? "standard" : "tier-" + tier.ToString().ToLowerInvariant();

    private static bool CommitInRepository(JsonObject project, string? commitSha)
    {
        var repository = GitRemotes.PathOf(project["GiteaRepoOwner"]?.ToString() ?? string.Empty, project["GiteaRepoName"]?.ToString() ?? string.Empty);
        return Directory.Exists(repository)
               && RemoteGit(repository, "cat-file", "-e", (string.IsNullOrWhiteSpace(commitSha) ? "main" : commitSha) + "^{commit}").Code == 0;
    }
}
