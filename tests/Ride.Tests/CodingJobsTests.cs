using System.Net;
using System.Text.Json.Nodes;
using Ride.Tests.Support;

namespace Ride.Tests;

/// <summary>
/// App.Local and the cloud stand-in with one project, "shop": the web starter kit committed on main, its Gitea remote
/// (the stand-in's) as origin, and in the cloud the project with two config values and one task.
/// </summary>
public sealed class CodingStack : IAsyncLifetime
{
    public const string ProjectName = "shop";
    /// <summary>
    /// Fixed ids let tests address the seeded project and task without reading them back from the
    /// cloud.
    /// </summary>
    public static readonly Guid ProjectId = Guid.Parse("5c0d1e2f-0000-4000-8000-000000000001");
    public static readonly Guid TaskId = Guid.Parse("5c0d1e2f-0000-4000-8000-000000000002");

    /// <summary>
    /// Created here but started only in InitializeAsync, after the seed file path is placed in
    /// CloudSettings.
    /// </summary>
    public LocalStack Stack { get; } = new();
    public string Root => Path.Combine(Stack.Home, "rIDE", "Projects", ProjectName);
    /// <summary>
    /// The bare repository on disk behind the remote; the clone reads it directly and the commit
    /// test reads its log.
    /// </summary>
    public string Remote => Path.Combine(Stack.Home, "git-remotes", "ada", ProjectName + ".git");

    public async Task InitializeAsync()
    {
        var seed = JsonNode.Parse(File.ReadAllText(Path.Combine(LocalStack.RepoRoot, "stubs", "CloudStandIn", "seed.json")))!;
        // UseVersionFlow is off and there are no environments; of the two config values one is an
        // environment variable and one a back-end setting, neither secret.
        seed["Projects"] = new JsonArray(new JsonObject
        {
            ["Id"] = ProjectId.ToString(), ["Name"] = ProjectName, ["GiteaRepoOwner"] = "ada", ["GiteaRepoName"] = ProjectName,
            ["UseVersionFlow"] = false, ["Environments"] = new JsonArray(),
            ["ConfigValues"] = new JsonArray(
                new JsonObject { ["Name"] = "VITE_TITLE", ["Type"] = "EnvironmentVariable", ["Value"] = "Shop", ["IsSecret"] = false },
                new JsonObject { ["Name"] = "ApiKey", ["Type"] = "BackEnd", ["Value"] = "k1", ["IsSecret"] = false }),
        });
        // The task starts with no config diffs and has main as its base branch.
        seed["Tasks"] = new JsonArray(new JsonObject
        {
            ["Id"] = TaskId.ToString(), ["ProjectId"] = ProjectId.ToString(), ["Name"] = "Checkout", ["BranchName"] = "task/checkout",
            ["BaseBranchName"] = "main", ["ConfigDiffs"] = new JsonArray(),
        });
        var seedFile = Path.Combine(Stack.Home, "coding-seed.json");
        File.WriteAllText(seedFile, seed.ToJsonString());
        Stack.CloudSettings["CloudStandIn:SeedFile"] = seedFile;
        await Stack.InitializeAsync();

        // The remote must exist before the clone below starts from it.
        await ProjectHelpers.CloudAsync(Stack, "ProjectManager", "CreateRemoteRepoAsync",
            new { Owner = "ada", RepoName = ProjectName, UserId = LocalStack.UserId, Description = "Coding jobs" });
        LocalStack.Run("git", $"clone -q {Remote} {Root}");
        // The kit is copied over the clone with overwrite, every file included.
        Copy(Path.Combine(LocalStack.RepoRoot, "006_AppLocal", "StarterKits", "web"), Root);
        // The marker the TypeScript client generator looks for on a manager class.
        Write("Services/App.Api/Managers/IManagerService.cs", "namespace App.Api.Managers;\n\npublic interface IManagerService { }\n");
        // The starter kit and marker become the first commit on main, so every later edit in a
        // test shows as a change against it.
        Git("add -A");
        Git("commit -qm \"Starter kit\"");
        Git("push -q origin main");
        Git($"remote set-url origin {Stack.CloudUrl}/git/ada/{ProjectName}.git");
    }

    /// <summary>
    /// The identity is passed with -c on each call, so commits work without any git config in the
    /// temporary home.
    /// </summary>
    public string Git(string args) => LocalStack.Run("git", "-c user.name=Ada -c user.email=ada@example.test " + args, Root);

    public string Read(string relative) => File.ReadAllText(Path.Combine(Root, relative));

    /// <summary>
    /// Creates missing parent folders and overwrites an existing file.
    /// </summary>
    public void Write(string relative, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Root, relative))!);
        File.WriteAllText(Path.Combine(Root, relative), content);
    }

    private static void Copy(string from, string to)
    {
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
        }
    }

    public Task DisposeAsync() => Stack.DisposeAsync();
}

/// <summary>
/// The coding jobs (CodingManager) through App.Local's /api/invoke on the "shop" project, one test per job group,
/// each making the changes it reads back.
/// </summary>
public partial class CodingJobsTests : IClassFixture<CodingStack>
{
    /// <summary>
    /// Path of the starter kit's manager, read by ReadFile and the class tools.
    /// </summary>
    private const string Greeting = "Services/App.Api/Managers/GreetingManager.cs";
    private readonly CodingStack _shop;
    private readonly LocalStack _stack;

    public CodingJobsTests(CodingStack shop) => (_shop, _stack) = (shop, shop.Stack);

    /// <summary>
    /// Parameters go as an array: most calls pass one request object, and LoadTaskConfigDiffsAsync
    /// passes two positional ids.
    /// </summary>
    private Task<JsonNode> Coding(string method, params object?[] parameters) => _stack.InvokeJsonAsync("CodingManager", method, parameters);

    /// <summary>
    /// Builds a minimal manager implementing IManagerService with one Get method, and puts any
    /// extra members before the closing brace; doubled braces are literal braces in the
    /// interpolated string.
    /// </summary>
    private static string Manager(string name, string body = "") =>
        $"namespace App.Api.Managers;\n\npublic class {name} : IManagerService\n{{\n" +
        $"    public Task<Contracts.Dto.GreetingResponseDto> Get(Contracts.Dto.GreetingRequestDto request) => Task.FromResult(new Contracts.Dto.GreetingResponseDto());\n{body}}}\n";

    [Fact]
    public async Task FileTrees_ListTheProjectAndMarkWhatChangedSinceMain()
    {
        // Appending a line makes main.ts differ from main, so the tree must mark it Modified.
        _shop.Write("react-app/src/main.ts", _shop.Read("react-app/src/main.ts") + "// tree\n");
        var request = new { ProjectName = CodingStack.ProjectName };

        var tree = await Coding("GetProjectFileTreeAsync", request);
        // Walks from the root to react-app, then to src.
        var src = tree["Subdirectories"]!.AsArray().Single(d => d!["Name"]!.ToString() == "react-app")!["Subdirectories"]!
            .AsArray().Single(d => d!["Name"]!.ToString() == "src")!;
        Assert.Equal("Modified", src["Files"]!.AsArray().Single(f => f!["Name"]!.ToString() == "main.ts")!["DiffState"]!.ToString());

        var at = await Coding("GetProjectFileTreeAtAsync", new { ProjectName = CodingStack.ProjectName, BaseDirectory = "Services/App.Api/Managers" });
        // Paths from a subtree stay relative to the project root, not to BaseDirectory.
        Assert.Equal("Services/App.Api/Managers/GreetingManager.cs", at["Files"]![0]!["FilePath"]!.ToString());

        var focused = await Coding("GetProjectFileTreeFocusedAsync", request);
        Assert.Contains("Back End", focused["Subdirectories"]!.AsArray().Select(d => d!["Name"]!.ToString()));

        var plain = await Coding("GetStructuredPlainTextFileTreeAt", new { ProjectName = CodingStack.ProjectName, BaseDirectory = "Services/App.Api" });
        // Each level adds two spaces of indent, with [D] marking folders and [F] marking files.
        Assert.Contains("  [D] Managers\n    [F] GreetingManager.cs", plain["PlainTextTree"]!.ToString());

        var grouped = await Coding("GetChangedFilesGroupedTree", request);
        // The changed-files tree must list the main.ts edit made at the top of this test.
        Assert.Contains("react-app/src/main.ts", grouped.ToJsonString());
    }

    [Fact]
    public async Task ReadFile_ReturnsNumberedLines_ReadFilesReportsEachMissingOrOutsideFile()
    {
        var slice = await Coding("ReadFile", new { ProjectName = CodingStack.ProjectName, RelativeFilePath = Greeting, StartLine = 3, EndLine = 5, IncludeLineNumber = true });
        Assert.Equal("3 namespace App.Api.Managers;\n4 \n5 public class GreetingManager", slice["Content"]!.ToString());
        Assert.True(slice["IsTruncated"]!.GetValue<bool>());

        // Results follow request order: an existing file, a missing one, and a path climbing out
        // of the project, which reports an error message instead of content.
        var many = await Coding("ReadFiles", new
        {
            ProjectName = CodingStack.ProjectName,
            Requests = new[] { new { RelativeFilePath = ".gitignore" }, new { RelativeFilePath = "missing.txt" }, new { RelativeFilePath = "../../secret.txt" } },
        });
        var results = many["Results"]!.AsArray();
        Assert.Equal([true, false, false], results.Select(r => r!["FileExists"]!.GetValue<bool>()));
        Assert.Contains("node_modules/", results[0]!["Content"]!.ToString());
        Assert.Equal("Invalid relative file path.", results[2]!["ErrorMessage"]!.ToString());
    }

    [Fact]
    public async Task Search_FindsLinesInTheProjectWithinTheGivenScope()
    {
        var all = await Coding("FullTextSearch", new { ProjectName = CodingStack.ProjectName, Query = "GreetingTone" });
        // An unscoped search must reach the enum's declaring file.
        Assert.Contains(all["Results"]!.AsArray(), r => r!["FilePath"]!.ToString() == "Services/Contracts.Domain/Enums/GreetingTone.cs");

        var scoped = await Coding("FindInCodebase", new { ProjectName = CodingStack.ProjectName, Query = "GreetingTone", FilePath = "Services/Contracts.Dto" });
        // FilePath limits the search to that folder, where one file uses the enum.
        Assert.Equal(["Services/Contracts.Dto/GreetingRequestDto.cs"], scoped["Results"]!.AsArray().Select(r => r!["FilePath"]!.ToString()));

        var batch = await Coding("FindInCodebaseBatch", new
        {
            ProjectName = CodingStack.ProjectName,
            Requests = new object[] { new { Query = "Hello, {request.Name}" }, new { Query = "no-such-text-anywhere" }, new { Query = "root", FilePath = "../.." } },
        });
        // Each batch query gets its own answer in order: a hit with line number 8, an empty list
        // for no match, and a message rather than a failed call for a path outside the project.
        var answers = batch["Results"]!.AsArray();
        Assert.Equal(8, answers[0]!["Results"]![0]!["LineNumber"]!.GetValue<int>());
        Assert.Empty(answers[1]!["Results"]!.AsArray());
        Assert.Equal("Path '../..' is outside the project.", answers[2]!["Message"]!.ToString());
    }

    [Fact]
    public async Task Diffs_ShowFileChangesAgainstTheTaskBaseBranch_WithoutGeneratedConfigFiles()
    {
        // Three local edits are made: to a tracked DTO, to the front end's .env and to the back
        // end's appsettings.Development.json; only the DTO may appear among the file diffs.
        _shop.Write("Services/Contracts.Dto/GreetingResponseDto.cs", _shop.Read("Services/Contracts.Dto/GreetingResponseDto.cs") + "// diff\n");
        _shop.Write("react-app/.env", _shop.Read("react-app/.env") + "VITE_LOCAL=1\n");
        _shop.Write("Services/App.Api/appsettings.Development.json", "{}\n");
        var request = new { ProjectName = CodingStack.ProjectName, CodingStack.ProjectId, CodingStack.TaskId };

        var current = await Coding("GetCurrentDiffs", request);
        var paths = current["FileDiffs"]!.AsArray().Select(d => d!["RelativePath"]!.ToString()).ToList();
        Assert.Contains("Services/Contracts.Dto/GreetingResponseDto.cs", paths);
        Assert.DoesNotContain("react-app/.env", paths);
        Assert.DoesNotContain("Services/App.Api/appsettings.Development.json", paths);
        // ConfigDiffs only has to be present; its content is not checked here.
        Assert.NotNull(current["ConfigDiffs"]);

        var files = await Coding("GetFileDiffs", new { ProjectName = CodingStack.ProjectName, FilePaths = new[] { "Services/Contracts.Dto/GreetingResponseDto.cs", "react-app/.env" } });
        // Asking for the .env by name still yields only the DTO diff.
        var only = Assert.Single(files["FileDiffs"]!.AsArray())!;
        Assert.Contains("+// diff", only["DiffContent"]!.ToString());

        // ListChangedFiles takes only the ids, with no project name, and must also leave the .env
        // out.
        var changed = await Coding("ListChangedFiles", new { CodingStack.ProjectId, CodingStack.TaskId });
        Assert.Contains(changed["ChangedFiles"]!.AsArray(), c => c!["RelativePath"]!.ToString() == "Services/Contracts.Dto/GreetingResponseDto.cs" && c["DiffType"]!.ToString() == "Modified");
        Assert.DoesNotContain("react-app/.env", changed.ToJsonString());
    }

    [Fact]
    public async Task EditSingleFiles_WriteTheFileAndKeepTheGeneratedClientInStep()
    {
        var project = CodingStack.ProjectName;
        var patch = "--- a/react-app/index.html\n+++ b/react-app/index.html\n@@ -1,1 +1,2 @@\n <!doctype html>\n+<!-- patched -->\n";
        var update = await Coding("UpdateFile", new { ProjectName = project, RelativeFilePath = "react-app/index.html", UnifiedDiff = patch });
        Assert.True(update["Success"]!.GetValue<bool>(), update.ToJsonString());
        // StartsWith shows the added line sits directly after the first line.
        Assert.StartsWith("<!doctype html>\n<!-- patched -->\n", _shop.Read("react-app/index.html"));

        var added = await Coding("AddNewFile", new { ProjectName = project, RelativeFilePath = "Services/App.Api/Managers/CartManager.cs", Content = Manager("CartManager") });
        // Adding a manager regenerates its TypeScript client; the changed path is relative to
        // react-app.
        Assert.Equal(["src/api/CartManager.ts"], added["ChangedFiles"]!.AsArray().Select(f => f!.ToString()));
        Assert.Contains("ManagerName: \"CartManager\"", _shop.Read("react-app/src/api/CartManager.ts"));

        var renamed = await Coding("RenameFile", new { ProjectName = project, SourceRelativeFilePath = "Services/App.Api/Managers/CartManager.cs", TargetRelativeFilePath = "Services/App.Api/Managers/Basket.cs" });
        Assert.True(renamed["Success"]!.GetValue<bool>(), renamed.ToJsonString());
        var moved = await Coding("MoveFile", new { ProjectName = project, SourceRelativeFilePath = "react-app/public/site.webmanifest", TargetRelativeFilePath = "react-app/site.webmanifest" });
        Assert.True(moved["Success"]!.GetValue<bool>(), moved.ToJsonString());
        Assert.True(File.Exists(Path.Combine(_shop.Root, "react-app/site.webmanifest")));

        // The renamed file still declares class CartManager, and deleting it must remove the
        // CartManager.ts client generated when it was added.
        var deleted = await Coding("DeleteFile", new { ProjectName = project, RelativeFilePath = "Services/App.Api/Managers/Basket.cs" });
        Assert.True(deleted["Success"]!.GetValue<bool>(), deleted.ToJsonString());
        Assert.False(File.Exists(Path.Combine(_shop.Root, "react-app/src/api/CartManager.ts")));

        // Undo restores index.html to its committed text, dropping the patched line.
        var undo = await Coding("UndoFileChanges", new { ProjectName = project, RelativeFilePath = "react-app/index.html" });
        Assert.True(undo["Success"]!.GetValue<bool>(), undo.ToJsonString());
        Assert.DoesNotContain("patched", _shop.Read("react-app/index.html"));
    }

    [Fact]
    public async Task DirectoryOps_AddMoveAndDeleteOnlyWhenConfirmed()
    {
        var project = CodingStack.ProjectName;
        Assert.True((await Coding("AddDirectory", new { ProjectName = project, RelativeDirectoryPath = "react-app/src/views" }))["Success"]!.GetValue<bool>());
        // A file is written into the new folder so the move carries content.
        _shop.Write("react-app/src/views/Home.ts", "export {};\n");
        Assert.True((await Coding("MoveDirectory", new { ProjectName = project, SourceRelativeDirectoryPath = "react-app/src/views", TargetRelativeDirectoryPath = "react-app/src/pages" }))["Success"]!.GetValue<bool>());
        Assert.True(File.Exists(Path.Combine(_shop.Root, "react-app/src/pages/Home.ts")));

        // Without ConfirmDelete the call answers with a message and the folder stays.
        var unconfirmed = await Coding("DeleteDirectory", new { ProjectName = project, RelativeDirectoryPath = "react-app/src/pages" });
        Assert.Equal("Confirmation required to delete directory (set ConfirmDelete = true).", unconfirmed["Message"]!.ToString());
        Assert.True(Directory.Exists(Path.Combine(_shop.Root, "react-app/src/pages")));

        var confirmed = await Coding("DeleteDirectory", new { ProjectName = project, RelativeDirectoryPath = "react-app/src/pages", ConfirmDelete = true });
        Assert.True(confirmed["Success"]!.GetValue<bool>(), confirmed.ToJsonString());
        Assert.False(Directory.Exists(Path.Combine(_shop.Root, "react-app/src/pages")));
    }

    [Fact]
    public async Task BatchedRepoFs_PreviewsWithoutWriting_ThenAppliesAndRegeneratesOnce()
    {
        // The same request serves both preview and apply: it adds an enum in Contracts.Domain,
        // replaces vite.config.ts wholesale and adds a folder.
        var request = new
        {
            ProjectName = CodingStack.ProjectName,
            Operations = new object[]
            {
                new { Operation = "AddFile", Args = new { FilePath = "Services/Contracts.Domain/Enums/Size.cs", NewContent = "namespace Contracts.Domain.Enums;\n\npublic enum Size\n{\n    Small,\n    Large,\n}\n" } },
                new { Operation = "EditFile", Args = new { FilePath = "react-app/vite.config.ts", NewContent = "export default {};\n" } },
                new { Operation = "AddDirectory", Args = new { DirectoryPath = "react-app/src/stores" } },
            },
        };

        var preview = await Coding("PreviewBatchedRepoFs", request);
        // The preview gives one ActionTag per operation in request order, and no file is written
        // yet.
        Assert.Equal(["Add", "Edit", "Add"], preview["Items"]!.AsArray().Select(i => i!["ActionTag"]!.ToString()));
        Assert.False(File.Exists(Path.Combine(_shop.Root, "Services/Contracts.Domain/Enums/Size.cs")));

        var applied = await Coding("BatchedRepoFs", request);
        Assert.True(applied["Success"]!.GetValue<bool>(), applied.ToJsonString());
        // The new enum brings Enums.ts into the first result's RegeneratedFiles and puts its
        // TypeScript form into that file.
        Assert.Contains("Enums.ts", applied["Results"]![0]!["RegeneratedFiles"]!.AsArray().Select(f => f!.ToString()));
        Assert.Contains("export enum Size {", _shop.Read("react-app/src/api/Enums.ts"));
        Assert.Equal("export default {};\n", _shop.Read("react-app/vite.config.ts"));
        Assert.True(Directory.Exists(Path.Combine(_shop.Root, "react-app/src/stores")));
    }

    [Fact]
    public async Task SemanticNavigation_ReadsClassesCallsImplementationsAndReferences()
    {
        var project = CodingStack.ProjectName;
        // WelcomeManager.Welcome calls GreetingManager.Greet, which gives the call stack and
        // reference lookups a caller to find.
        var added = await Coding("AddNewFile", new
        {
            ProjectName = project, RelativeFilePath = "Services/App.Api/Managers/WelcomeManager.cs",
            Content = Manager("WelcomeManager", "    public Task<Contracts.Dto.GreetingResponseDto> Welcome(Contracts.Dto.GreetingRequestDto request) => new GreetingManager().Greet(request);\n"),
        });
        Assert.True(added["Success"]!.GetValue<bool>(), added.ToJsonString());

        var overview = await Coding("SemanticClassReadOperation", new { ProjectName = project, ClassNames = new[] { "GreetingManager" }, Operation = "GetOverview" });
        Assert.Contains("Class: App.Api.Managers.GreetingManager", overview["OutputText"]!.ToString());
        var methods = await Coding("SemanticClassReadOperation", new { ProjectName = project, ClassNames = new[] { "GreetingManager" }, Operation = "GetMethods", TargetMethods = new[] { "Greet" } });
        Assert.Equal(7, methods["Blocks"]![0]!["StartLine"]!.GetValue<int>());

        var stack = await Coding("ReadCallStack", new { ProjectName = project, ClassName = "WelcomeManager", MethodName = "Welcome" });
        // The first block of Welcome's call stack must name the callee with its full namespace.
        Assert.Contains("App.Api.Managers.GreetingManager.Greet", stack["Blocks"]![0]!["Text"]!.ToString());

        var impls = await Coding("ListInterfaceImplementations", new { ProjectName = project, Name = "IManagerService" });
        Assert.Contains("Implementation: App.Api.Managers.WelcomeManager", impls["OutputText"]!.ToString());

        var refs = await Coding("GetReferences", new { ProjectName = project, ClassName = "GreetingManager", MemberName = "Greet" });
        Assert.Contains(refs["Blocks"]!.AsArray(), b => b!["Kind"]!.ToString() == "Reference" && b["FilePath"]!.ToString() == "Services/App.Api/Managers/WelcomeManager.cs");
    }

    [Fact]
    public async Task GenerateForFileAsync_WritesEnumsAndDtosFromTheDomainAndDtoProjects()
    {
        // Generating for one enum file rewrites both Enums.ts and AppDtos.ts, in that order.
        var result = await Coding("GenerateForFileAsync", new { ProjectName = CodingStack.ProjectName, RelativeFilePath = "Services/Contracts.Domain/Enums/GreetingTone.cs" });

        Assert.Equal(["Enums.ts", "AppDtos.ts"], result["ChangedFiles"]!.AsArray().Select(f => f!.ToString()));
        // Enum members become string values; DTO properties keep their C# names and are typed with
        // the enum.
        Assert.Contains("export enum GreetingTone {\n  Friendly = \"Friendly\",", _shop.Read("react-app/src/api/Enums.ts"));
        Assert.Contains("export interface GreetingRequestDto {\n  Name: string;\n  Tone: GreetingTone;\n}", _shop.Read("react-app/src/api/AppDtos.ts"));
    }

    [Fact]
    public async Task Configuration_WritesTheLocalFilesRecordsTheTaskDiffAndOverlaysIt()
    {
        // Local helper: each config change must report Success, and the reply goes into the
        // failure message.
        async Task Update(string name, string value, string type, string operation)
        {
            var result = await Coding("UpdateConfigAsync", new { CodingStack.ProjectId, CodingStack.TaskId, Name = name, Value = value, Type = type, Operation = operation, Description = "from test" });
            Assert.True(result["Success"]!.GetValue<bool>(), result.ToJsonString());
        }
        // VITE_TITLE updates an existing environment variable, and CheckoutUrl adds a new back-end
        // setting.
        await Update("VITE_TITLE", "Tea Shop", "EnvironmentVariable", "Update");
        await Update("CheckoutUrl", "http://127.0.0.1:9/pay", "BackEnd", "Add");

        // Environment variables land in react-app/.env; back-end values go into the
        // AppConfiguration section of appsettings.json and become a string property of
        // AppConfiguration.cs.
        Assert.Contains("VITE_TITLE=Tea Shop", _shop.Read("react-app/.env"));
        Assert.Equal("http://127.0.0.1:9/pay", JsonNode.Parse(_shop.Read("Services/App.Api/appsettings.json"))!["AppConfiguration"]!["CheckoutUrl"]!.ToString());
        Assert.Contains("public string CheckoutUrl { get; set; }", _shop.Read("Services/App.Api/AppConfiguration.cs"));

        // With the task id, sent here as a string, the task's diffs are laid over the project's
        // values: VITE_TITLE is changed, ApiKey stays k1 and CheckoutUrl is added; without it only
        // the two seeded values come back.
        var withTask = await Coding("GetAllConfigsAsync", new { CodingStack.ProjectId, TaskId = CodingStack.TaskId.ToString() });
        var values = withTask["Configs"]!.AsArray().ToDictionary(c => c!["Name"]!.ToString(), c => c!["Value"]?.ToString());
        Assert.Equal(("Tea Shop", "k1", "http://127.0.0.1:9/pay"), (values["VITE_TITLE"], values["ApiKey"], values["CheckoutUrl"]));
        var baseOnly = await Coding("GetAllConfigsAsync", new { CodingStack.ProjectId });
        Assert.Equal(2, baseOnly["Configs"]!.AsArray().Count);

        var diffs = await Coding("LoadTaskConfigDiffsAsync", CodingStack.ProjectId, CodingStack.TaskId);
        // Subset, not equality, because the shared task can also hold diffs written by other
        // tests, such as the one given to UndoAllTaskChanges.
        Assert.Subset(diffs.AsArray().Select(d => d!["Value"]!["Name"]!.ToString()).ToHashSet(), new HashSet<string> { "VITE_TITLE", "CheckoutUrl" });
    }

    [Fact]
    public async Task UndoAllTaskChanges_RevertsTheWorkingTreeAndClearsTheTaskConfigDiffs()
    {
        // A config diff in the cloud and an untracked file give both kinds of change to undo.
        await Coding("UpdateConfigAsync", new { CodingStack.ProjectId, CodingStack.TaskId, Name = "Undone", Value = "1", Type = "BackEnd", Operation = "Add" });
        _shop.Write("react-app/src/scratch.ts", "export {};\n");

        var result = await Coding("UndoAllTaskChanges", new { ProjectName = CodingStack.ProjectName, CodingStack.ProjectId, CodingStack.TaskId });

        Assert.True(result["Success"]!.GetValue<bool>(), result.ToJsonString());
        // An empty porcelain status means untracked files were removed as well as tracked edits
        // reverted; this also reverts edits other tests left in the shared tree.
        Assert.Equal(string.Empty, _shop.Git("status --porcelain").Trim());
        // Tasks[0] is the one task seeded by CodingStack.
        var task = (await _stack.CloudStateAsync())["Tasks"]![0]!;
        Assert.Empty(task["ConfigDiffs"]!.AsArray());
    }

    [Fact]
    public async Task Packages_SearchNuGetAndInstallIntoTheCsprojAndPackageJson()
    {
        var search = await Coding("SearchNugetPackages", new { Query = "serilog", Take = 5 });
        Assert.Contains(search["Packages"]!.AsArray(), p => p!["PackageId"]!.ToString() == "Serilog");

        // The spaces around the package id are trimmed before it is written into the csproj.
        var nuget = await Coding("InstallPackages", new { ProjectName = CodingStack.ProjectName, Ecosystem = "NuGet", Packages = new[] { new { PackageIdentifier = " Serilog ", Version = "4.4.0" } } });
        Assert.True(nuget["Success"]!.GetValue<bool>(), nuget.ToJsonString());
        var csproj = _shop.Read("Services/App.Api/App.Api.csproj");
        Assert.Contains("<PackageReference Include=\"Serilog\" Version=\"4.4.0\" />", csproj);

        var npm = await Coding("InstallPackages", new { ProjectName = CodingStack.ProjectName, Ecosystem = "Npm", Packages = new[] { new { PackageIdentifier = "left-pad", Version = "1.3.0" } } });
        Assert.True(npm["Success"]!.GetValue<bool>(), npm.ToJsonString());
        var package = _shop.Read("react-app/package.json");
        Assert.Contains("\"left-pad\": \"1.3.0\"", package);
        // The npm install also fetches the package into node_modules, not only the manifest entry.
        Assert.True(File.Exists(Path.Combine(_shop.Root, "react-app/node_modules/left-pad/package.json")));
        // The registry search (the stand-in's) finds what the install fetched.
        var npmSearch = await Coding("SearchNpmPackages", new { Query = "left-pad", Take = 5 });
        Assert.Contains(npmSearch["Packages"]!.AsArray(), p => p!["PackageName"]!.ToString() == "left-pad" && p["Description"]!.ToString() == "String left pad");
    }

    [Fact]
    public async Task CommitAndPushChanges_CommitsEverythingAndPushesToTheGiteaRemote()
    {
        _shop.Write("react-app/src/commit.ts", "export const committed = true;\n");

        var result = await Coding("CommitAndPushChanges", new { ProjectName = CodingStack.ProjectName, CommitMessage = "Add commit.ts", AuthorName = "Ada Local", AuthorEmail = "ada@example.test" });

        Assert.True(result["Success"]!.GetValue<bool>(), result.ToJsonString());
        // Reads the bare remote directly: the subject and author of the newest commit on main.
        Assert.Equal("Add commit.ts|Ada Local", LocalStack.Run("git", $"--git-dir={_shop.Remote} log -1 --format=%s|%an main").Trim());
        Assert.Equal(string.Empty, _shop.Git("status --porcelain").Trim());
    }

    [Fact]
    public async Task InitiateChat_CreatesACodingThreadAndLinksItToTheTask()
    {
        var chat = await Coding("InitiateChat", new { CodingStack.ProjectId, CodingStack.TaskId });

        Assert.True(chat["Success"]!.GetValue<bool>(), chat.ToJsonString());
        // The chat is created even though IsOutOfTokens is true.
        Assert.True(chat["IsOutOfTokens"]!.GetValue<bool>());
        var state = await _stack.CloudStateAsync();
        // The new thread is stored with the task id and is also listed on the task's
        // ImplementationThreads.
        var thread = state["Threads"]!.AsArray().Single(t => t!["ThreadId"]!.ToString() == chat["ThreadId"]!.ToString())!;
        Assert.Equal(CodingStack.TaskId.ToString(), thread["TaskId"]!.ToString());
        Assert.Contains(state["Tasks"]![0]!["ImplementationThreads"]!.AsArray(), t => t!["ThreadId"]!.ToString() == chat["ThreadId"]!.ToString());
    }

    [Fact]
    public async Task UploadAttachments_WritesTheFilesAndRefusesNamesAlreadyThere()
    {
        // The target folder must exist beforehand, so the test creates it.
        Directory.CreateDirectory(Path.Combine(_shop.Root, "data"));
        var request = new { ProjectName = CodingStack.ProjectName, TargetDirectory = "data", Files = new[] { new { FileName = "brief.txt", Base64Content = Convert.ToBase64String("Tea list"u8.ToArray()) } } };

        var first = await Coding("UploadAttachments", request);
        // The same request is sent twice, so the second meets the file written by the first.
        var second = await Coding("UploadAttachments", request);

        Assert.True(first["Success"]!.GetValue<bool>(), first.ToJsonString());
        Assert.Equal("Tea list", _shop.Read("data/brief.txt"));
        // The refusal names the existing file and its folder, and the first upload's content
        // stays.
        Assert.Equal("Conflicts: brief.txt already exist in data.", second["Message"]!.ToString());
    }

    [Fact]
    public async Task Shadcn_SearchesViewsAndAddsComponentsFromTheRegistry()
    {
        // A react-app of its own from the starter kit, with what the kit lacks for shadcn: components.json and "@/*".
        var app = Path.Combine(_stack.Home, "rIDE", "Projects", "ui-kit", "react-app");
        // The ui-kit project has only a react-app folder holding the kit's package.json and
        // tsconfig.json.
        Directory.CreateDirectory(app);
        foreach (var file in new[] { "package.json", "tsconfig.json" })
            File.Copy(Path.Combine(LocalStack.RepoRoot, "006_AppLocal", "StarterKits", "web", "react-app", file), Path.Combine(app, file));
        var tsconfig = JsonNode.Parse(File.ReadAllText(Path.Combine(app, "tsconfig.json")))!;
        tsconfig["compilerOptions"]!["paths"] = new JsonObject { ["@/*"] = new JsonArray("./src/*") };
        File.WriteAllText(Path.Combine(app, "tsconfig.json"), tsconfig.ToJsonString());
        File.WriteAllText(Path.Combine(app, "components.json"), """
            {"style":"new-york","rsc":false,"tsx":true,"tailwind":{"config":"","css":"src/index.css","baseColor":"neutral","cssVariables":true},
             "aliases":{"components":"@/components","utils":"@/lib/utils","ui":"@/components/ui","lib":"@/lib","hooks":"@/hooks"}}
            """);
        Task<JsonNode> Shadcn(string operation, string? query, params string[] components) =>
            Coding("Shadcn", new { ProjectName = "ui-kit", Operation = operation, Query = query, Components = components });
        var card = JsonNode.Parse(File.ReadAllText(Path.Combine(LocalStack.RepoRoot, "stubs", "CloudStandIn", "shadcn", "items", "card.json")))!;
        var cardSource = card["files"]![0]!["content"]!.ToString();

        // Search, View and Add all run, in this order, before any check.
        var search = await Shadcn("Search", "card");
        var view = await Shadcn("View", null, "card");
        var add = await Shadcn("Add", null, "card");

        Assert.True(search["Success"]!.GetValue<bool>(), search.ToJsonString());
        // Output is JSON text and is parsed again; button missing from the hits shows that Search
        // filters by the query.
        var hits = JsonNode.Parse(search["Output"]!.ToString())!["items"]!.AsArray().Select(i => i!["name"]!.ToString());
        Assert.DoesNotContain("button", hits);
        Assert.Contains("card", hits);
        Assert.Equal(cardSource, JsonNode.Parse(view["Output"]!.ToString())![0]!["files"]![0]!["content"]!.ToString());
        Assert.True(add["Success"]!.GetValue<bool>(), add.ToJsonString());
        Assert.Equal(cardSource, File.ReadAllText(Path.Combine(app, "src", "components", "ui", "card.tsx")));
        Assert.True(File.Exists(Path.Combine(app, "src", "lib", "utils.ts")));
        // Add also writes lib/utils.ts and adds clsx to package.json.
        Assert.Contains("\"clsx\"", File.ReadAllText(Path.Combine(app, "package.json")));
    }
}
