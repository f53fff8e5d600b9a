using Contracts.Dto.Environments;

namespace App.Local.Utilities;

/// <summary>
/// Runs a long-running, slot-provisioning operation as an async stream, and guarantees
/// cleanup: the <paramref name="release"/> action runs after the operation ends,
/// unless a late worker failure is being recovered.
/// </summary>
public static class ProvisioningOperationRunner
{
    /// <param name="provision">
    /// The provisioning routine; receives a report action that records a late worker failure
    /// (observed after the app has come back up — e.g. a post-reconnect cold-start timeout).
    /// </param>
    /// <param name="release">
    /// The cleanup action, run once after the operation ends — unless a worker failure
    /// was reported, in which case provisioning left the app stopped/in limbo and
    /// <paramref name="release"/> is skipped (recovery must run first).
    /// </param>
    /// <param name="recoveryHint">
    /// Recovery guidance appended to the operation's failure message when a worker failure
    /// was reported, so it reaches the UI through the result stream.
    /// </param>
    public static async IAsyncEnumerable<EnvironmentOperationProgressDto> RunAsync(
        Func<Action, IAsyncEnumerable<EnvironmentOperationProgressDto>> provision,
        Func<Task> release,
        string? recoveryHint = null)
    {
        // Set only through the report callback handed to provision; it decides whether the finally
        // block calls release.
        var needsRecovery = false;
        try
        {
            // Disposing the enumerator when the caller stops early still reaches the finally, so
            // release runs on abandoned streams too.
            await using var enumerator = provision(() => needsRecovery = true).GetAsyncEnumerator();
            while (await enumerator.MoveNextAsync())
            {
                var progress = enumerator.Current;
                if (progress.Completed && progress.Success)
                    needsRecovery = false; // provisioning may report [partial] success before worker recovery
                // Only a failed final result gets the hint; a failure without a prior report
                // passes through unchanged.
                if (progress.Completed && !progress.Success
                    && needsRecovery && !string.IsNullOrWhiteSpace(recoveryHint))
                    // Delivered via the progress-stream result the UI renders for any operation end —
                    // a separate event would carry localization keys and never be translated.
                    progress.ErrorMessage = WithHint(progress.ErrorMessage, recoveryHint);
                yield return progress;
            }
        }
        finally
        {
            // Recovery must run before any cleanup the hint directs the caller to — release
            // resets app settings, which would kill the app a recovery redeploy is still syncing.
            if (!needsRecovery)
                await release();
        }
    }

    /// <summary>
    /// Appends the hint to the message as a new sentence, adding a period first when the
    /// message does not already end with sentence-final punctuation. Skips the append
    /// if the message already ends with the hint.
    /// </summary>
    private static string WithHint(string? message, string hint)
    {
        // Null or whitespace-only messages become just the hint.
        var text = message?.Trim();
        if (string.IsNullOrEmpty(text)) return hint;
        // Keeps a message that already carries the hint from getting it twice.
        if (text.EndsWith(hint, StringComparison.Ordinal)) return text;
        // Last sentence-final mark, looking past closing quotes/brackets at the end.
        var body = text.TrimEnd('"', '\'', ')', ']', '}', '”', '’', '»', '」', '』', '）', '】');
        // Example: "Timed out)" trims to "Timed out", no mark, giving "Timed out). Hint"; "Done."
        // gives "Done. Hint".
        const string sentenceEnds = ".!?。！？";
        return body.Length > 0 && sentenceEnds.Contains(body[^1])
            ? text + " " + hint
            : text + ". " + hint;
    }
}
