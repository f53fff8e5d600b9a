using System.Collections.Immutable;
using DiffPlex;
using Contracts.Domain.Enums;

namespace App.Local.Engines;

/// <summary>
/// Outcome of merging a single file, with the merged content when one was produced.
/// </summary>
public sealed record DesignFileMerge(string Path, DesignMergeOutcome Outcome, string? MergedContent);
