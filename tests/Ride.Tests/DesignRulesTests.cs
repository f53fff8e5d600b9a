using App.Local.Engines;
using Contracts.Domain.Enums;
using Ride.Tests.Support;

namespace Ride.Tests;

/// <summary>
/// The rules a design is laid over an experiment by: what each file's three-way merge gives (DesignMergeEngine,
/// with git merge-file) and the readable diff shown for a design file (DesignDiffEngine).
/// </summary>
public class DesignRulesTests
{
    [Theory]
    // The design equals the current file apart from line endings, or is unchanged since its base: the current text stays.
    [InlineData("a\r\nb\r\n", "a\n", "a\nb\n", false, DesignMergeOutcome.Built, "a\nb\n")]
    [InlineData("a\nlocal\n", "a\n", "a\n", false, DesignMergeOutcome.Built, "a\nlocal\n")]
    [InlineData(null, "a\n", null, false, DesignMergeOutcome.Built, null)]
    // The design deleted the file: it goes only while the current copy still equals the base.
    [InlineData("a\n", "a\n", null, false, DesignMergeOutcome.Remaining, null)]
    [InlineData("a\nlocal\n", "a\n", null, false, DesignMergeOutcome.Conflict, "a\nlocal\n")]
    // The design changed a file the user deleted.
    [InlineData(null, "a\n", "a\nb\n", false, DesignMergeOutcome.Conflict, null)]
    // git merge-file: the current file already holds the design's change, edits on both sides merge, a file only the
    // design has is added, overlapping edits conflict with markers unless the design is favoured.
    [InlineData("a\nB\nc\nd\nE\n", "a\nb\nc\nd\ne\n", "a\nB\nc\nd\ne\n", false, DesignMergeOutcome.Accepted, "a\nB\nc\nd\nE\n")]
    [InlineData("a\nb\nc\nX\n", "a\nb\nc\nd\n", "A\nb\nc\nd\n", false, DesignMergeOutcome.Merged, "A\nb\nc\nX\n")]
    [InlineData(null, null, "new\r\n", false, DesignMergeOutcome.Merged, "new\n")]
    [InlineData("a\nX\nc\n", "a\nb\nc\n", "a\nY\nc\n", false, DesignMergeOutcome.Conflict, "a\n<<<<<<< main\nX\n=======\nY\n>>>>>>> design\nc\n")]
    [InlineData("a\nX\nc\n", "a\nb\nc\n", "a\nY\nc\n", true, DesignMergeOutcome.Merged, "a\nY\nc\n")]
    public void MergeFile_GivesTheOutcomeAndTextTheThreeSidesCallFor(
        string? current, string? baseContent, string? design, bool favorDesign, DesignMergeOutcome outcome, string? merged)
    {
        var result = DesignMergeEngine.MergeFile("react-app/src/App.tsx", current, baseContent, design, favorDesign);

        Assert.Equal(new DesignFileMerge("react-app/src/App.tsx", outcome, merged), result);
    }

    [Theory]
    [InlineData("a\r\nb\r\n", "a\nb\n", 6)]
    [InlineData("1\n2\n3\n4\n5\n6\n7\n8\n9\n", "1\nX\n3\n4\n5\n6\n7\nY\n9\n", 1)]
    [InlineData("1\n2\n3\n4\n5\n6\n7\n8\n9\n", "0\n1\n2\n3\n4\n5\n6\n7\n8\n", 2)]
    [InlineData("1\n2\n3\n4\n5\n", "1\nX\n3\nY\n5\n", 1)]
    [InlineData("a\nb", "a\nb\n", 6)]
    [InlineData("a\nb\n", "a\n\nb", 6)]
    [InlineData(null, "x\ny", 6)]
    [InlineData("1\n2\n3\n", null, 6)]
    public void ReadableDiff_IsAPatchThatTurnsTheBaseIntoTheDesign_AndEmptyWhenOnlyLineEndingsDiffer(
        string? baseContent, string? design, int contextLines)
    {
        var diff = DesignDiffEngine.ReadableDiff("src/f.txt", baseContent, design, contextLines);

        Assert.Equal(baseContent?.ReplaceLineEndings("\n") == design?.ReplaceLineEndings("\n"), diff.Length == 0);
        if (diff.Length == 0) return;
        var folder = Directory.CreateTempSubdirectory("design-diff-").FullName;
        var file = Path.Combine(folder, "src", "f.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        if (baseContent is not null) File.WriteAllText(file, baseContent);
        File.WriteAllText(Path.Combine(folder, "design.patch"), diff);

        var output = LocalStack.Run("git", "apply design.patch", folder);

        Assert.Equal(design, File.Exists(file) ? File.ReadAllText(file) : null);
        Assert.True(output.Length == 0, output);
    }
}
