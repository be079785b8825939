using Microsoft.Extensions.Logging;

namespace ValreDor.Helpers;

/// <summary>
/// Lets only one large merge run at a time in this process. Merges at or below
/// <see cref="LargeRowThreshold"/> rows are not gated.
/// </summary>
public static class LargeMergeGate
{
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// Row count above which a merge is treated as large enough to matter.
    /// Below this the gate is bypassed entirely, so small interactive merges are unaffected.
    /// </summary>
    public const int LargeRowThreshold = 250;

    /// <summary>
    /// Runs <paramref name="work"/> while holding the instance-wide large-merge gate when
    /// <paramref name="rowCount"/> exceeds <see cref="LargeRowThreshold"/>; otherwise runs it
    /// immediately.
    /// </summary>
    public static T Run<T>(int rowCount, Func<T> work, ILogger? logger = null)
    {
        // A row count of exactly 250, or zero or negative, runs ungated; only 251 and above take
        // the gate.
        if (rowCount <= LargeRowThreshold)
            return work();

        // Tries without blocking first so the log line is written only when another large merge
        // actually holds the gate.
        if (!Gate.Wait(0))
        {
            logger?.LogInformation(
                "LargeMergeGate: {rowCount}-row merge waiting for the instance to finish the merge already in progress.",
                rowCount);
            Gate.Wait();
        }
        // The gate is acquired before the try, so Release runs only after a successful Wait,
        // including when work throws.
        try
        {
            return work();
        }
        finally
        {
            Gate.Release();
        }
    }
}
