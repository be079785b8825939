/*
 * Two plain property holders: one carries a nullable fileName, the other adds a nullable
 * documentData string alongside it.
 */
using Syncfusion.EJ2.DocumentEditor;
using Syncfusion.EJ2.SpellChecker;
using Syncfusion.EJ2.Spreadsheet;

namespace ValreDor.Models;
public class CustomParams
{
    public string? fileName { get; set; }
}
public class CustomParameter
{
    public string? fileName { get; set; }
    public string? documentData { get; set; }
}
