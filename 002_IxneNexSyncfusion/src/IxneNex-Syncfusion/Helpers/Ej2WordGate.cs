using System.IO;
using System.Threading;
using Syncfusion.EJ2.DocumentEditor;

namespace ValreDor.Helpers
{
    /// <summary>
    /// Process-wide lock around WordDocument.Save(sfdt, FormatType.Docx), so
    /// concurrent requests don't run the conversion at the same time.
    /// </summary>
    public static class Ej2WordGate
    {
        /// <summary>
        /// This is separate from Ej2SpreadsheetGate, so a Word conversion can overlap a spreadsheet
        /// open or save.
        /// </summary>
        private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);

        public static Stream SaveToDocx(string sfdt)
        {
            Gate.Wait();
            try
            {
                // Only the conversion is locked. The returned stream is read after release.
                return WordDocument.Save(sfdt, FormatType.Docx);
            }
            finally
            {
                Gate.Release();
            }
        }
    }
}
