using Microsoft.Extensions.Logging;

namespace ValreDor.Helpers;

/// <summary>
/// An instance-wide mutual exclusion around rendering work: only one caller runs inside
/// the gate at a time.
/// </summary>
public static class PdfRenderGate
{
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// Runs <paramref name="render" /> while holding the instance-wide render gate. Logs once
    /// and then blocks when another render is already in progress.
    /// </summary>
    public static T Run<T>(Func<T> render, ILogger? logger = null)
    {
        // Tries without blocking so the message is logged only under contention. The gate is not
        // reentrant, so a nested Run on the same thread blocks forever.
        if (!Gate.Wait(0))
        {
            logger?.LogInformation("PdfRenderGate: waiting for the render already in progress.");
            Gate.Wait();
        }
        try
        {
            return render();
        }
        finally
        {
            Gate.Release();
        }
    }
}
