/*
 * Drives coding jobs through the Coding helper and the _shop working copy that the CodingJobsTests
 * partial class shares, then checks both the JSON reply and the files on disk. Each test pairs a
 * refused or partial request with file checks proving nothing beyond the allowed change landed.
 * The cases cover a patch whose context is stale, generated client files, paths that climb out of
 * the project, a batch with declined operations, and a secret config value.
 */
using System.Text.Json.Nodes;

namespace Ride.Tests;

/// <summary>
/// The rules the coding jobs rest on, on the same stack and project as the jobs (CodingJobsTests.cs): what an edit
/// refuses, what a batch does when one of its operations cannot run, and what never leaves for the cloud.
/// </summary>
public partial class CodingJobsTests
{
    [Fact]
    public async Task UpdateFile_RefusesAPatchWhoseContextDoesNotMatch_DryRunOnlyPreviews()
    {
        // Read before any call, so the dry run can be compared at the end against the file as it
        // was.
        var before = _shop.Read("react-app/tsconfig.json");
        var stale = "@@ -1,2 +1,2 @@\n {\n-  \"no-such-option\": true,\n+  \"strict\": false,\n";
        var refused = await Coding("UpdateFile", new { ProjectName = CodingStack.ProjectName, RelativeFilePath = "react-app/tsconfig.json", UnifiedDiff = stale });
        Assert.False(refused["Success"]!.GetValue<bool>());
        Assert.Matches("failed to match deletion line .*no-such-option.* at line 2", refused["Message"]!.ToString());

        // With DryRun the would-be text comes back in PreviewContent, and the file must still
        // equal the copy taken at the start.
        var dryRun = await Coding("UpdateFile", new { ProjectName = CodingStack.ProjectName, RelativeFilePath = "react-app/tsconfig.json", NewContent = "{}\n", DryRun = true });
        Assert.Equal("{}\n", dryRun["PreviewContent"]!.ToString());
        Assert.Equal(before, _shop.Read("react-app/tsconfig.json"));
    }

    [Theory]
    [InlineData("UpdateFile", "react-app/src/api/Enums.ts", "from the backend C# enums")]
    [InlineData("AddNewFile", "react-app/src/api/ShopManager.ts", "from the backend C# managers")]
    [InlineData("DeleteFile", "react-app/src/api/AppDtos.ts", "from the backend C# contracts")]
    [InlineData("RenameFile", "react-app/src/api/Enums.ts", "from the backend C# enums")]
    public async Task GeneratedClientFiles_AreRefusedForHandEdits(string method, string path, string reason)
    {
        // Seeds the two generated files that the DeleteFile and RenameFile cases must leave alone;
        // ShopManager.ts is never written, so AddNewFile's refusal shows as its absence.
        _shop.Write("react-app/src/api/Enums.ts", "export enum Kept { A = \"A\" }\n");
        _shop.Write("react-app/src/api/AppDtos.ts", "export interface Kept { }\n");
        // One request shape carries the fields of all four methods (NewContent, Content, source
        // and target paths), so every InlineData case sends the same object.
        var result = await Coding(method, new
        {
            ProjectName = CodingStack.ProjectName, RelativeFilePath = path, NewContent = "x", Content = "x",
            SourceRelativeFilePath = path, TargetRelativeFilePath = "react-app/src/enums-copy.ts",
        });

        Assert.False(result["Success"]!.GetValue<bool>());
        Assert.Contains(reason, result["Message"]!.ToString());
        // All three file checks run for every case, so no refused call may touch any of the
        // generated files, not only the one it named.
        Assert.Equal("export enum Kept { A = \"A\" }\n", _shop.Read("react-app/src/api/Enums.ts"));
        Assert.True(File.Exists(Path.Combine(_shop.Root, "react-app/src/api/AppDtos.ts")));
        Assert.False(File.Exists(Path.Combine(_shop.Root, "react-app/src/api/ShopManager.ts")));
    }

    [Theory]
    [InlineData("UploadAttachments", """{"TargetDirectory":"..","Files":[{"FileName":"outside.txt","Base64Content":"eA=="}]}""")]
    [InlineData("BatchedRepoFs", """{"Operations":[{"Operation":"AddFile","Args":{"FilePath":"ok.txt","NewContent":"x"}},{"Operation":"AddFile","Args":{"FilePath":"../outside.txt","NewContent":"x"}}]}""")]
    public async Task PathsOutsideTheProject_AreRefusedAndNothingIsWritten(string method, string request)
    {
        // The request stays raw JSON so field names match the wire form; ProjectName is added
        // afterwards, which keeps the InlineData free of the project.
        var body = JsonNode.Parse(request)!.AsObject();
        body["ProjectName"] = CodingStack.ProjectName;

        var result = await Coding(method, body);

        // The full reply becomes the failure text.
        Assert.False(result["Success"]!.GetValue<bool>(), result.ToJsonString());
        Assert.False(Path.Exists(Path.Combine(_shop.Root, "..", "outside.txt")));
        // In the batch case the first operation is valid, so a missing ok.txt shows the whole
        // batch was refused rather than applied up to the bad entry.
        Assert.False(File.Exists(Path.Combine(_shop.Root, "ok.txt")));
        // Existing project files must survive the refusal, so it may not clear or rewrite the
        // project folder.
        Assert.True(File.Exists(Path.Combine(_shop.Root, "react-app/index.html")));
        Assert.True(Directory.Exists(Path.Combine(_shop.Root, "react-app/public")));
    }

    [Fact]
    public async Task BatchedRepoFs_AppliesOnlyTheAcceptedOperations_PreviewListsTheOnesThatCannotRun()
    {
        // Indexes 0 and 1 are valid adds; the preview must report index 2, the EditFile on
        // index.html, as the only operation that cannot run.
        var operations = new object[]
        {
            new { Operation = "AddFile", Args = new { FilePath = "react-app/src/accepted.ts", NewContent = "export {};\n" } },
            new { Operation = "AddFile", Args = new { FilePath = "react-app/src/declined.ts", NewContent = "export {};\n" } },
            new { Operation = "EditFile", Args = new { FilePath = "react-app/index.html", UnifiedDiff = "@@ -1,1 +1,1 @@\n-<html>\n+<html lang=\"en\">\n" } },
        };

        var preview = await Coding("PreviewBatchedRepoFs", new { ProjectName = CodingStack.ProjectName, Operations = operations });
        var failure = Assert.Single(preview["Failures"]!.AsArray())!;
        Assert.Equal(2, failure["Index"]!.GetValue<int>());

        // Only index 0 is accepted, so the valid add at index 1 is skipped, and the batch still
        // reports success although index 2 cannot run.
        var applied = await Coding("BatchedRepoFs", new { ProjectName = CodingStack.ProjectName, Operations = operations, AcceptedOperationIndexes = new[] { 0 } });
        Assert.True(applied["Success"]!.GetValue<bool>(), applied.ToJsonString());
        Assert.True(File.Exists(Path.Combine(_shop.Root, "react-app/src/accepted.ts")));
        Assert.False(File.Exists(Path.Combine(_shop.Root, "react-app/src/declined.ts")));
    }

    [Fact]
    public async Task SecretConfig_KeepsItsValueOutOfTheFilesTheTaskDiffAndTheConfigList()
    {
        // The secret is added by project and task id, not by project name, and is then sought in
        // three places: the .env file, the task's config diff and the config list.
        var result = await Coding("UpdateConfigAsync", new
        {
            CodingStack.ProjectId, CodingStack.TaskId, Name = "VITE_SECRET_TOKEN", Value = "s3cr3t", Type = "EnvironmentVariable", IsSecret = true, Operation = "Add",
        });

        Assert.True(result["Success"]!.GetValue<bool>(), result.ToJsonString());
        Assert.DoesNotContain("s3cr3t", _shop.Read("react-app/.env"));
        // LoadTaskConfigDiffsAsync takes its two ids as separate arguments; the secret's diff
        // entry must carry a SecretId but no Value.
        var diff = (await Coding("LoadTaskConfigDiffsAsync", CodingStack.ProjectId, CodingStack.TaskId)).AsArray()
            .Single(d => d!["Value"]!["Name"]!.ToString() == "VITE_SECRET_TOKEN")!;
        Assert.Null(diff["Value"]!["Value"]);
        Assert.NotNull(diff["Value"]!["SecretId"]);
        // TaskId goes as a string here, unlike the Guid passed to the diff call.
        var configs = await Coding("GetAllConfigsAsync", new { CodingStack.ProjectId, TaskId = CodingStack.TaskId.ToString() });
        Assert.Null(configs["Configs"]!.AsArray().Single(c => c!["Name"]!.ToString() == "VITE_SECRET_TOKEN")!["Value"]);
    }
}
