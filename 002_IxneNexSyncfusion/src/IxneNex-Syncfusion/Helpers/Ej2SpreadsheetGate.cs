using System.Threading;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Syncfusion.EJ2.Spreadsheet;

namespace ValreDor.Helpers
{
    /// <summary>
    /// Process-wide lock around EJ2 Workbook open/save, so concurrent requests
    /// don't run them at the same time. When Workbook.Open returns the short
    /// UnsupportedFile sentinel instead of workbook JSON, the open is retried
    /// (up to 2 retries) before the sentinel is returned.
    /// </summary>
    public static class Ej2SpreadsheetGate
    {
        /// <summary>
        /// One permit is shared by Open and Save, so neither overlaps the other anywhere in the
        /// process. Wait blocks the calling thread.
        /// </summary>
        private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
        private const int OpenAttempts = 3;

        public static string Open(OpenRequest openRequest, ILogger logger = null)
        {
            string json;
            // The lock is released between attempts, with no delay, so other waiting requests can
            // run in between.
            for (int attempt = 1; ; attempt++)
            {
                Gate.Wait();
                try
                {
                    json = Workbook.Open(openRequest);
                }
                finally
                {
                    Gate.Release();
                }
                // After the third sentinel the sentinel itself is returned, so callers must check
                // for it.
                if (!IsUnsupportedFileSentinel(json) || attempt >= OpenAttempts)
                {
                    return json;
                }
                logger?.LogWarning(
                    "[EJ2 GATE] Workbook.Open returned the UnsupportedFile sentinel (attempt {Attempt}/{Max}) — retrying",
                    attempt, OpenAttempts);
            }
        }

        public static FileStreamResult Save(SaveSettings saveSettings)
        {
            Gate.Wait();
            try
            {
                return Workbook.Save<FileStreamResult>(saveSettings);
            }
            finally
            {
                Gate.Release();
            }
        }

        /// <summary>
        /// Detects the short, quoted JSON string containing "UnsupportedFile"
        /// that Workbook.Open returns when it rejects the request. Real
        /// workbook JSON is never a quoted short string.
        /// </summary>
        internal static bool IsUnsupportedFileSentinel(string json)
        {
            return json != null
                && json.Length < 128
                && json.TrimStart().StartsWith("\"", System.StringComparison.Ordinal)
                && json.Contains("UnsupportedFile", System.StringComparison.Ordinal);
        }
    }
}
