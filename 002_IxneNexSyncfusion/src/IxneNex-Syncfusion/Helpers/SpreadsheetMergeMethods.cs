/*
 * Fills an XlsIO workbook from one row of field values and then prepares it for output. Values
 * reach cells in two ways: rows of a meta sheet that bind an address on a named sheet to a field
 * (read by TryReadMetaBindings, written by ApplyBindings or ApplyWireBindings), and a scan of text
 * cells for @Field tokens. The binding methods return the cells they cover, and ApplyCellScan
 * needs that set so it leaves those cells alone. Later steps can drop the meta sheet, remove
 * sheets outside an include list, recalculate, bake matching conditional formats into direct
 * styles, and apply per-sheet print area, orientation, paper size and a header-image watermark.
 * Every value write goes through WriteCellValue, which chooses between number and text.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Syncfusion.XlsIO;

namespace ValreDor.Helpers;

public static class SpreadsheetMergeMethods
{
    /// <summary>
    /// Matched ordinally by FindMetaSheet, so a sheet whose name differs only in case is not
    /// treated as the meta sheet.
    /// </summary>
    public const string MetaSheetName = "_ixnenex_meta";

    private static readonly Regex FieldRefRegex = new(
        @"(^|[^\p{L}\p{N}_])@(\p{L}[\p{L}\p{N}_]*)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Parses simple formula rules such as "$D5&gt;=100" into a cell reference, an operator and a
    /// right-hand side; two-character operators come first in the alternation so "&gt;=" is not
    /// read as "&gt;" followed by "=100". Column letters must be uppercase.
    /// </summary>
    private static readonly Regex CfExpressionRegex = new(
        @"^\s*\$?([A-Z]+)\$?(\d+)\s*(>=|<=|<>|>|<|=)\s*(.+?)\s*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Two corners, one to three letters in either case and a row with no leading zero, with no '$'
    /// signs: "a1:C20" matches, "$A$1:$C$20" and "A0:B2" do not.
    /// </summary>
    private static readonly Regex A1RangeRegex = new(
        @"^\s*([A-Za-z]{1,3})([1-9]\d*):([A-Za-z]{1,3})([1-9]\d*)\s*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Keys compare ordinally, so labels are case-sensitive: "A4" maps to a paper size while "a4"
    /// is reported as unknown.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ExcelPaperSize> PaperSizeByLabel =
        new Dictionary<string, ExcelPaperSize>(StringComparer.Ordinal)
        {
            ["A2"]        = ExcelPaperSize.A2Paper,
            ["A3"]        = ExcelPaperSize.PaperA3,
            ["A4"]        = ExcelPaperSize.PaperA4,
            ["A5"]        = ExcelPaperSize.PaperA5,
            ["B4"]        = ExcelPaperSize.PaperB4,
            ["B5"]        = ExcelPaperSize.PaperB5,
            ["Letter"]    = ExcelPaperSize.PaperLetter,
            ["Legal"]     = ExcelPaperSize.PaperLegal,
            ["Tabloid"]   = ExcelPaperSize.PaperTabloid,
            ["Executive"] = ExcelPaperSize.PaperExecutive,
            ["Statement"] = ExcelPaperSize.PaperStatement,
            ["Folio"]     = ExcelPaperSize.PaperFolio,
            ["Quarto"]    = ExcelPaperSize.PaperQuarto,
        };

    /// <summary>
    /// Any character in the Unicode currency-symbol category, such as $, € or £.
    /// </summary>
    private static readonly Regex CurrencySymbolRegex = new(@"\p{Sc}", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// After currency symbols are removed, only digits, '.', ',', parentheses, whitespace, '%' and
    /// '-' may remain.
    /// </summary>
    private static readonly Regex FormattedNumberAlphabetRegex = new(@"^[\d.,()\s%-]+$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Linear scan by exact ordinal name, returning the first match or null; unlike FindSheetByName
    /// there is no Unicode normalization here.
    /// </summary>
    public static IWorksheet? FindMetaSheet(IWorkbook workbook)
    {
        foreach (IWorksheet sheet in workbook.Worksheets)
        {
            if (string.Equals(sheet.Name, MetaSheetName, StringComparison.Ordinal))
            {
                return sheet;
            }
        }
        return null;
    }

    /// <summary>
    /// One meta-sheet row: the target sheet's name, an A1 address on it, and the key looked up in
    /// the row dictionary.
    /// </summary>
    public sealed record MetaBinding(string SheetName, string Address, string Field);

    /// <summary>
    /// Returns null when A1..C1 are not "address", "sheet", "field" (ignoring case and surrounding
    /// spaces), so a caller can tell a sheet that is not a meta sheet from one with no bindings,
    /// which gives an empty list. Data starts on row 2; a row with any blank column is skipped, and
    /// duplicate rows are kept in order.
    /// </summary>
    public static List<MetaBinding>? TryReadMetaBindings(IWorksheet metaSheet)
    {
        string a1 = ReadString(metaSheet, "A1").Trim().ToLowerInvariant();
        string b1 = ReadString(metaSheet, "B1").Trim().ToLowerInvariant();
        string c1 = ReadString(metaSheet, "C1").Trim().ToLowerInvariant();
        if (a1 != "address" || b1 != "sheet" || c1 != "field")
        {
            return null;
        }

        List<MetaBinding> bindings = new();
        IRange? used = metaSheet.UsedRange;
        // With no used range, lastRow is 1, the loop body never runs and an empty list is
        // returned.
        int lastRow = used?.LastRow ?? 1;
        for (int r = 2; r <= lastRow; r++)
        {
            string address = ReadString(metaSheet, "A" + r).Trim();
            string sheetName = ReadString(metaSheet, "B" + r).Trim();
            string field = ReadString(metaSheet, "C" + r).Trim();
            if (address.Length == 0 || sheetName.Length == 0 || field.Length == 0)
            {
                continue;
            }
            bindings.Add(new MetaBinding(sheetName, address, field));
        }
        return bindings;
    }

    /// <summary>
    /// Each binding resolves its sheet through FindSheetByName and its cell through the address; a
    /// binding whose sheet or address cannot be resolved is skipped. A field missing from the row
    /// writes an empty string, clearing the template cell. The returned set of (sheet name, row,
    /// column) tells ApplyCellScan which cells not to rescan, so an '@' inside a bound value is
    /// never expanded. When two bindings hit the same cell, the later one's value stays.
    /// </summary>
    public static HashSet<(string SheetName, int Row, int Column)> ApplyBindings(
        IWorkbook workbook,
        IReadOnlyList<MetaBinding> bindings,
        IReadOnlyDictionary<string, string> row)
    {
        HashSet<(string SheetName, int Row, int Column)> set = new();
        foreach (MetaBinding binding in bindings)
        {
            IWorksheet? sheet = FindSheetByName(workbook, binding.SheetName);
            if (sheet == null)
            {
                continue;
            }
            IRange? cell;
            // Any exception from the address lookup, such as a malformed address, skips only this
            // binding instead of failing the whole merge.
            try
            {
                cell = sheet.Range[binding.Address];
            }
            catch
            {
                continue;
            }

            // An absent key and a null value both become an empty string.
            string text = row.TryGetValue(binding.Field, out string? raw) ? (raw ?? string.Empty) : string.Empty;
            WriteCellValue(cell, text);
            set.Add((sheet.Name, cell.Row, cell.Column));
        }
        return set;
    }

    public static HashSet<(string SheetName, int Row, int Column)> ApplyWireBindings(
        IWorkbook workbook,
        IReadOnlyList<MetaBinding> bindings,
        IReadOnlyDictionary<string, string> row)
    {
        HashSet<(string SheetName, int Row, int Column)> set = new();
        foreach (MetaBinding binding in bindings)
        {
            IWorksheet? sheet = FindSheetByName(workbook, binding.SheetName);
            if (sheet == null)
            {
                continue;
            }
            IRange? cell;
            try
            {
                cell = sheet.Range[binding.Address];
            }
            catch
            {
                continue;
            }

            // Recorded before the field check, so the cell is protected from the scan even when
            // nothing is written to it.
            set.Add((sheet.Name, cell.Row, cell.Column));

            if (!row.TryGetValue(binding.Field, out string? raw))
            {
                continue;
            }
            WriteCellValue(cell, raw ?? string.Empty);
        }
        return set;
    }

    public static void ApplyCellScan(
        IWorkbook workbook,
        IWorksheet? metaSheet,
        HashSet<(string SheetName, int Row, int Column)> metaWritten,
        IReadOnlyDictionary<string, string> row)
    {
        foreach (IWorksheet sheet in workbook.Worksheets)
        {
            // Compared by reference, not by name; a null metaSheet means every sheet is scanned.
            if (metaSheet != null && ReferenceEquals(sheet, metaSheet))
            {
                continue;
            }
            IRange? used = sheet.UsedRange;
            if (used == null)
            {
                continue;
            }

            foreach (IRange cell in used.Cells)
            {
                if (cell.HasFormula)
                {
                    continue;
                }
                if (!cell.HasString)
                {
                    continue;
                }
                string text = cell.Value;
                if (string.IsNullOrEmpty(text) || text.IndexOf('@') < 0)
                {
                    continue;
                }
                // Keyed on sheet.Name, which matches the resolved sheet's Name that the binding
                // methods stored.
                if (metaWritten.Contains((sheet.Name, cell.Row, cell.Column)))
                {
                    continue;
                }
                string replaced = ReplaceFieldRefs(text, row);
                // WriteCellValue may turn the result into a number: "@Qty" with Qty "42" becomes
                // the number 42, not the text "42".
                if (replaced != text)
                {
                    WriteCellValue(cell, replaced);
                }
            }
        }
    }

    public static string ReplaceFieldRefs(string text, IReadOnlyDictionary<string, string> row)
    {
        return FieldRefRegex.Replace(text, m =>
        {
            string prefix = m.Groups[1].Value;
            string fieldName = m.Groups[2].Value;
            if (row.TryGetValue(fieldName, out string? v))
            {
                return prefix + (v ?? string.Empty);
            }
            return prefix + "@" + fieldName;
        });
    }

    /// <summary>
    /// Captures the name first so the check afterwards does not read the removed sheet, then throws
    /// InvalidOperationException if any sheet with that exact name is still present, so a surviving
    /// bindings sheet stops the run instead of going into the output.
    /// </summary>
    public static void DropMetaSheet(IWorkbook workbook, IWorksheet metaSheet)
    {
        string metaName = metaSheet.Name;
        metaSheet.Remove();
        foreach (IWorksheet s in workbook.Worksheets)
        {
            if (string.Equals(s.Name, metaName, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    $"Meta sheet '{metaName}' was not removed from the workbook after Remove(); "
                    + "Syncfusion API contract may have changed.");
            }
        }
    }

    /// <summary>
    /// An empty include list keeps every sheet, and if no sheet name matches the list nothing is
    /// removed, so the workbook never ends up with zero sheets. Names compare ordinally without
    /// normalization. The order matters: formulas that read doomed sheets are frozen to their
    /// cached values while those sheets still exist, the sheets are removed, and then any formula
    /// left showing #REF! is cleared.
    /// </summary>
    public static void RemoveExcludedSheets(IWorkbook workbook, IReadOnlyCollection<string> includeSheets, ILogger? logger = null)
    {
        if (includeSheets.Count == 0)
        {
            return;
        }

        HashSet<string> keep = new(includeSheets, StringComparer.Ordinal);
        // Sheets are collected here and removed after the loop, so the Worksheets collection is
        // not changed while it is enumerated.
        List<IWorksheet> toRemove = new();
        bool anyKept = false;
        foreach (IWorksheet sheet in workbook.Worksheets)
        {
            if (keep.Contains(sheet.Name))
            {
                anyKept = true;
                continue;
            }
            toRemove.Add(sheet);
        }

        if (!anyKept)
        {
            return;
        }

        FreezeFormulasReferencingExcludedSheets(workbook, toRemove, keep, logger);

        foreach (IWorksheet toDelete in toRemove)
        {
            toDelete.Remove();
        }
        StripBrokenFormulas(workbook, logger);
    }

    /// <summary>
    /// Enables calculation on all sheets, builds reference patterns for each excluded sheet, then
    /// in kept sheets replaces every formula whose text contains a pattern with its cached result.
    /// Matching is a plain ordinal substring test on the formula text. Formulas with an error
    /// result, or with no cached value of a recognised type, stay as formulas, and
    /// StripBrokenFormulas later clears them if they turn into #REF!.
    /// </summary>
    private static void FreezeFormulasReferencingExcludedSheets(
        IWorkbook workbook,
        IReadOnlyList<IWorksheet> toRemove,
        HashSet<string> keep,
        ILogger? logger)
    {
        if (toRemove.Count == 0)
        {
            return;
        }

        foreach (IWorksheet sheet in workbook.Worksheets)
        {
            sheet.EnableSheetCalculations();
        }

        List<string> excludedNames = new(toRemove.Count);
        List<string> referencePatterns = new(toRemove.Count * 2);
        foreach (IWorksheet s in toRemove)
        {
            excludedNames.Add(s.Name);
            // Two forms per sheet, quoted with inner apostrophes doubled and bare: a sheet named
            // Q1's Data gives "'Q1''s Data'!" and "Q1's Data!".
            referencePatterns.Add("'" + s.Name.Replace("'", "''") + "'!");
            referencePatterns.Add(s.Name + "!");
        }

        int frozen = 0;
        List<string> samples = new();
        foreach (IWorksheet sheet in workbook.Worksheets)
        {
            if (!keep.Contains(sheet.Name))
            {
                continue;
            }
            IRange? used = sheet.UsedRange;
            if (used == null)
            {
                continue;
            }
            foreach (IRange cell in used.Cells)
            {
                if (!cell.HasFormula)
                {
                    continue;
                }
                string formula = cell.Formula ?? string.Empty;
                bool refsExcluded = false;
                foreach (string pattern in referencePatterns)
                {
                    if (formula.IndexOf(pattern, StringComparison.Ordinal) >= 0)
                    {
                        refsExcluded = true;
                        break;
                    }
                }
                if (!refsExcluded)
                {
                    continue;
                }

                if (cell.HasFormulaErrorValue)
                {
                    continue;
                }
                object? cached;
                // The first cached type found, in the order number, bool, date, string, is taken.
                if (cell.HasFormulaNumberValue) cached = cell.FormulaNumberValue;
                else if (cell.HasFormulaBoolValue) cached = cell.FormulaBoolValue;
                else if (cell.HasFormulaDateTime) cached = cell.FormulaDateTime;
                else if (cell.HasFormulaStringValue) cached = cell.FormulaStringValue;
                else continue;

                // Only the first five frozen cells go into the log sample, with formulas longer
                // than 40 characters cut and marked with an ellipsis.
                if (samples.Count < 5)
                {
                    string preview = formula.Length <= 40
                        ? formula
                        : formula.Substring(0, 40) + "…";
                    samples.Add($"{sheet.Name}!{cell.AddressLocal}='{preview}'→{cached}");
                }
                // Writing Value2 replaces the formula with the plain cached value.
                cell.Value2 = cached;
                frozen++;
            }
        }
        if (frozen > 0 && logger != null)
        {
            logger.LogInformation(
                "[merge FREEZE] froze {Count} formula(s) referencing excluded sheet(s) [{Excluded}]. Samples: [{Samples}]",
                frozen, string.Join(", ", excludedNames), string.Join(" | ", samples));
        }
    }

    /// <summary>
    /// Enables calculation on every sheet, then makes two full passes over all sheets in order,
    /// reading CalculatedValue of each formula cell and discarding it; the discard assignment
    /// exists only to force that read. Sheets with no used range are skipped.
    /// </summary>
    public static void EnableRecalculation(IWorkbook workbook)
    {
        foreach (IWorksheet sheet in workbook.Worksheets)
        {
            sheet.EnableSheetCalculations();
        }

        const int prewarmPasses = 2;
        for (int pass = 0; pass < prewarmPasses; pass++)
        {
            foreach (IWorksheet sheet in workbook.Worksheets)
            {
                IRange? used = sheet.UsedRange;
                if (used == null)
                {
                    continue;
                }
                foreach (IRange cell in used.Cells)
                {
                    if (!cell.HasFormula)
                    {
                        continue;
                    }
                    _ = cell.CalculatedValue;
                }
            }
        }
    }

    /// <summary>
    /// For each used cell, rules are tried in collection order and only the first matching rule has
    /// its colours copied into the cell's own style, after which the loop stops. Rule types
    /// CfRuleMatches does not handle never match. The rules themselves are left in place; only the
    /// count is logged.
    /// </summary>
    public static void FlattenConditionalFormats(IWorkbook workbook, ILogger? logger = null)
    {
        int flattened = 0;
        foreach (IWorksheet sheet in workbook.Worksheets)
        {
            IRange? used = sheet.UsedRange;
            if (used == null)
            {
                continue;
            }

            foreach (IRange cell in used.Cells)
            {
                IConditionalFormats? cfs;
                // Any exception while reading a cell's conditional formats skips that cell.
                try
                {
                    cfs = cell.ConditionalFormats;
                }
                catch
                {
                    continue;
                }
                if (cfs == null || cfs.Count == 0)
                {
                    continue;
                }
                for (int i = 0; i < cfs.Count; i++)
                {
                    IConditionalFormat cf = cfs[i];
                    if (CfRuleMatches(cf, cell))
                    {
                        ApplyDxfDirectlyToCell(cf, cell);
                        flattened++;
                        break;
                    }
                }
            }
        }
        if (flattened > 0 && logger != null)
        {
            logger.LogInformation("[CF FLATTEN] materialised CF dxf into direct style on {Count} cell(s)", flattened);
        }
    }

    /// <summary>
    /// Handles three rule types. CellValue compares using the rule's operator and formulas.
    /// SpecificText checks only for case-insensitive containment, whatever the rule's text
    /// operator. Formula accepts just the "reference operator value" shape and compares this cell's
    /// own value with the right-hand side. Every other type returns false.
    /// </summary>
    private static bool CfRuleMatches(IConditionalFormat rule, IRange cell)
    {
        object? cellVal = GetCellEffectiveValue(cell);
        switch (rule.FormatType)
        {
            case ExcelCFType.CellValue:
                return CompareWithOperator(cellVal, OperatorOf(rule), rule.FirstFormula, rule.SecondFormula);
            case ExcelCFType.SpecificText:
                string? needle = rule.Text;
                if (string.IsNullOrEmpty(needle))
                {
                    return false;
                }
                string haystack = cellVal?.ToString() ?? string.Empty;
                return haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
            case ExcelCFType.Formula:
                string? expr = rule.FirstFormula;
                if (string.IsNullOrEmpty(expr))
                {
                    return false;
                }
                // "$D5>100" gives operator ">" and right side "100"; "AND(A1>1,B1<2)" does not
                // match, so the rule is treated as not matching.
                Match m = CfExpressionRegex.Match(expr);
                if (!m.Success)
                {
                    return false;
                }
                string op = m.Groups[3].Value;
                string rhs1 = m.Groups[4].Value.Trim();
                return CompareWithOperator(cellVal, op, rhs1, null);
            default:
                return false;
        }
    }

    /// <summary>
    /// Plain cells give Value2. Formula cells give their cached result by type, with an error
    /// result returned as null so no rule can match it; if no cached-type flag is set or one of the
    /// reads throws, it falls back to Value2.
    /// </summary>
    private static object? GetCellEffectiveValue(IRange cell)
    {
        if (!cell.HasFormula)
        {
            return cell.Value2;
        }
        try
        {
            if (cell.HasFormulaErrorValue) return null;
            if (cell.HasFormulaStringValue) return cell.FormulaStringValue;
            if (cell.HasFormulaNumberValue) return cell.FormulaNumberValue;
            if (cell.HasFormulaBoolValue) return cell.FormulaBoolValue;
            if (cell.HasFormulaDateTime) return cell.FormulaDateTime;
        }
        catch
        {
        }
        return cell.Value2;
    }

    /// <summary>
    /// Maps the rule's operator to the tokens CompareWithOperator understands; any other operator
    /// becomes "?", which matches nothing.
    /// </summary>
    private static string OperatorOf(IConditionalFormat r) => r.Operator switch
    {
        ExcelComparisonOperator.Greater => ">",
        ExcelComparisonOperator.Less => "<",
        ExcelComparisonOperator.Between => "between",
        ExcelComparisonOperator.Equal => "=",
        ExcelComparisonOperator.NotEqual => "<>",
        ExcelComparisonOperator.GreaterOrEqual => ">=",
        ExcelComparisonOperator.LessOrEqual => "<=",
        ExcelComparisonOperator.NotBetween => "notbetween",
        _ => "?",
    };

    /// <summary>
    /// Null on either side never matches. A right side wrapped in double quotes is compared as
    /// text, ordinal and case-sensitive, and supports only "=" and "&lt;&gt;". Otherwise both sides
    /// must parse as numbers with the invariant culture and NumberStyles.Any, so "1,000" reads as
    /// 1000. Between bounds are inclusive and order-free: cell 5 with "10" and "1" gives lo 1, hi
    /// 10, so between is true and notbetween false.
    /// </summary>
    private static bool CompareWithOperator(object? cellVal, string op, string? rhs1, string? rhs2)
    {
        if (cellVal == null || rhs1 == null)
        {
            return false;
        }

        rhs1 = rhs1.Trim();
        if (rhs1.Length >= 2 && rhs1[0] == '"' && rhs1[^1] == '"')
        {
            string stringLit = rhs1.Substring(1, rhs1.Length - 2);
            string cellText = cellVal.ToString() ?? string.Empty;
            return op switch
            {
                "=" => cellText == stringLit,
                "<>" => cellText != stringLit,
                _ => false,
            };
        }

        if (!TryAsDouble(cellVal, out double cellNum)) return false;
        if (!double.TryParse(rhs1, NumberStyles.Any, CultureInfo.InvariantCulture, out double r1)) return false;

        if (op == "between" || op == "notbetween")
        {
            if (rhs2 == null) return false;
            if (!double.TryParse(rhs2, NumberStyles.Any, CultureInfo.InvariantCulture, out double r2)) return false;
            double lo = Math.Min(r1, r2), hi = Math.Max(r1, r2);
            bool inside = cellNum >= lo && cellNum <= hi;
            return op == "between" ? inside : !inside;
        }

        return op switch
        {
            ">" => cellNum > r1,
            "<" => cellNum < r1,
            ">=" => cellNum >= r1,
            "<=" => cellNum <= r1,
            "=" => cellNum == r1,
            "<>" => cellNum != r1,
            _ => false,
        };
    }

    /// <summary>
    /// bool maps to 1 or 0 and strings parse with the invariant culture; any other type, such as
    /// DateTime, returns false, so a date value never satisfies a numeric rule.
    /// </summary>
    private static bool TryAsDouble(object? v, out double d)
    {
        switch (v)
        {
            case double dd: d = dd; return true;
            case int i: d = i; return true;
            case long l: d = l; return true;
            case float f: d = f; return true;
            case decimal m: d = (double)m; return true;
            case string s: return double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out d);
            case bool b: d = b ? 1 : 0; return true;
            default: d = 0; return false;
        }
    }

    /// <summary>
    /// Copies the rule's font colour when it is set with non-zero alpha, and its fill as a solid
    /// pattern only when set, non-zero alpha and not near-white; the font is made bold whenever
    /// this point is reached. Any exception is swallowed so one style failure does not stop the
    /// flattening loop.
    /// </summary>
    private static void ApplyDxfDirectlyToCell(IConditionalFormat rule, IRange cell)
    {
        try
        {
            IStyle style = cell.CellStyle;
            Syncfusion.Drawing.Color fontColor = rule.FontColorRGB;
            if (!fontColor.IsEmpty && fontColor.A != 0)
            {
                style.Font.RGBColor = fontColor;
            }
            Syncfusion.Drawing.Color backColor = rule.BackColorRGB;
            if (!backColor.IsEmpty && backColor.A != 0 && !IsEffectivelyWhite(backColor))
            {
                style.FillBackgroundRGB = backColor;
                style.FillForegroundRGB = backColor;
                style.FillPattern = ExcelPattern.Solid;
            }
            style.Font.Bold = true;
        }
        catch
        {
        }
    }

    /// <summary>
    /// All three channels must exceed 240: (245, 245, 245) counts as white, (240, 255, 255) does
    /// not.
    /// </summary>
    private static bool IsEffectivelyWhite(Syncfusion.Drawing.Color c)
    {
        return c.R > 240 && c.G > 240 && c.B > 240;
    }

    /// <summary>
    /// Any formula whose text contains "#REF!", on any sheet, is replaced with an empty string
    /// value; the count and up to five samples are logged. Formulas that evaluate to #REF! without
    /// the literal text in them are not touched.
    /// </summary>
    public static void StripBrokenFormulas(IWorkbook workbook, ILogger? logger = null)
    {
        int stripped = 0;
        List<string> samples = new();
        foreach (IWorksheet sheet in workbook.Worksheets)
        {
            IRange? used = sheet.UsedRange;
            if (used == null)
            {
                continue;
            }
            foreach (IRange cell in used.Cells)
            {
                if (!cell.HasFormula)
                {
                    continue;
                }
                string formula = cell.Formula ?? string.Empty;
                if (formula.IndexOf("#REF!", StringComparison.Ordinal) < 0)
                {
                    continue;
                }
                if (samples.Count < 5)
                {
                    string preview = formula.Length <= 40
                        ? formula
                        : formula.Substring(0, 40) + "…";
                    samples.Add($"{sheet.Name}!{cell.AddressLocal}='{preview}'");
                }
                cell.Value2 = string.Empty;
                stripped++;
            }
        }
        if (stripped > 0 && logger != null)
        {
            logger.LogInformation(
                "[merge STRIP] cleared {Count} broken (#REF!) formula(s). Samples: [{Samples}]",
                stripped, string.Join(" | ", samples));
        }
    }

    /// <summary>
    /// Keys are sheet names, matched after NFC normalization; values are A1 ranges. The two corners
    /// are put in order and written as an absolute uppercase range, so "c20:a1" becomes
    /// "$A$1:$C$20". An unknown sheet, a malformed range or a range XlsIO rejects is logged and
    /// skipped, leaving that sheet's existing print area.
    /// </summary>
    public static void ApplyPrintAreaOverrides(
        IWorkbook workbook,
        IReadOnlyDictionary<string, string> overrides,
        ILogger? logger = null)
    {
        if (overrides.Count == 0)
        {
            return;
        }

        foreach (KeyValuePair<string, string> kvp in overrides)
        {
            IWorksheet? sheet = FindSheetByName(workbook, kvp.Key);
            if (sheet == null)
            {
                LogUnmatchedSheet(logger, "printAreaPerSheet", kvp.Key, workbook);
                continue;
            }

            Match m = A1RangeRegex.Match(kvp.Value ?? string.Empty);
            if (!m.Success)
            {
                if (logger != null)
                {
                    logger.LogWarning(
                        "Ignoring malformed printAreaPerSheet entry for sheet '{Sheet}': '{Value}'",
                        kvp.Key, kvp.Value);
                }
                continue;
            }

            string colA = m.Groups[1].Value;
            int rowA = int.Parse(m.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture);
            string colB = m.Groups[3].Value;
            int rowB = int.Parse(m.Groups[4].Value, NumberStyles.Integer, CultureInfo.InvariantCulture);
            (string normCol1, int normRow1, string normCol2, int normRow2) =
                NormalizeRange(colA, rowA, colB, rowB);
            string normalizedAddress = $"${normCol1.ToUpperInvariant()}${normRow1}:${normCol2.ToUpperInvariant()}${normRow2}";

            try
            {
                sheet.PageSetup.PrintArea = normalizedAddress;
            }
            catch (Exception ex)
            {
                if (logger != null)
                {
                    logger.LogWarning(ex,
                        "XlsIO rejected printArea '{Range}' on sheet '{Sheet}'; leaving existing print area in place.",
                        normalizedAddress, kvp.Key);
                }
            }
        }
    }

    /// <summary>
    /// Only the exact lowercase values "portrait" and "landscape" are accepted; "Portrait" or a
    /// null value is logged and skipped.
    /// </summary>
    public static void ApplyPageOrientationOverrides(
        IWorkbook workbook,
        IReadOnlyDictionary<string, string> overrides,
        ILogger? logger = null)
    {
        if (overrides.Count == 0)
        {
            return;
        }

        foreach (KeyValuePair<string, string> kvp in overrides)
        {
            IWorksheet? sheet = FindSheetByName(workbook, kvp.Key);
            if (sheet == null)
            {
                LogUnmatchedSheet(logger, "pageOrientationPerSheet", kvp.Key, workbook);
                continue;
            }

            ExcelPageOrientation orientation;
            if (string.Equals(kvp.Value, "portrait", StringComparison.Ordinal))
            {
                orientation = ExcelPageOrientation.Portrait;
            }
            else if (string.Equals(kvp.Value, "landscape", StringComparison.Ordinal))
            {
                orientation = ExcelPageOrientation.Landscape;
            }
            else
            {
                if (logger != null)
                {
                    logger.LogWarning(
                        "Ignoring malformed pageOrientationPerSheet entry for sheet '{Sheet}': '{Value}' (expected 'portrait' or 'landscape').",
                        kvp.Key, kvp.Value);
                }
                continue;
            }

            sheet.PageSetup.Orientation = orientation;
        }
    }

    /// <summary>
    /// Labels look up PaperSizeByLabel case-sensitively; a null value is treated as empty and
    /// rejected like any unknown label.
    /// </summary>
    public static void ApplyPaperSizeOverrides(
        IWorkbook workbook,
        IReadOnlyDictionary<string, string> overrides,
        ILogger? logger = null)
    {
        if (overrides.Count == 0)
        {
            return;
        }

        foreach (KeyValuePair<string, string> kvp in overrides)
        {
            IWorksheet? sheet = FindSheetByName(workbook, kvp.Key);
            if (sheet == null)
            {
                LogUnmatchedSheet(logger, "paperSizePerSheet", kvp.Key, workbook);
                continue;
            }

            if (!PaperSizeByLabel.TryGetValue(kvp.Value ?? string.Empty, out ExcelPaperSize paperSize))
            {
                if (logger != null)
                {
                    logger.LogWarning(
                        "Ignoring unknown paperSizePerSheet label for sheet '{Sheet}': '{Value}'.",
                        kvp.Key, kvp.Value);
                }
                continue;
            }

            sheet.PageSetup.PaperSize = paperSize;
        }
    }

    /// <summary>
    /// Acts only when watermark is exactly "free-plan"; any other non-empty value is logged and
    /// ignored, and nothing at all happens when outputFormat is "pdf". The image is loaded once and
    /// set as the centre header picture of every sheet, with "&amp;G" being the header code that
    /// places that picture. A missing or unreadable asset is logged as an error and the workbook is
    /// returned unchanged.
    /// </summary>
    public static void ApplyWatermark(
        IWorkbook workbook,
        string? watermark,
        string? outputFormat,
        string? assetPath,
        ILogger? logger = null)
    {
        if (string.IsNullOrEmpty(watermark))
        {
            return;
        }

        if (!string.Equals(watermark, "free-plan", StringComparison.Ordinal))
        {
            if (logger != null)
            {
                logger.LogWarning(
                    "Ignoring unknown 'watermark' value '{Watermark}' (expected 'free-plan').",
                    watermark);
            }
            return;
        }

        if (string.Equals(outputFormat, "pdf", StringComparison.Ordinal))
        {
            return;
        }

        // File.Exists returns false for a null path, so a null assetPath ends here and the
        // null-forgiving use below only runs with a real path.
        if (!File.Exists(assetPath))
        {
            if (logger != null)
            {
                logger.LogError(
                    "Watermark asset '{Path}' is missing; shipping un-watermarked workbook.",
                    assetPath);
            }
            return;
        }

        Syncfusion.Drawing.Image image;
        try
        {
            // Reading the whole file into memory first means the file is closed before the image
            // is decoded from the stream.
            byte[] bytes = File.ReadAllBytes(assetPath!);
            MemoryStream ms = new(bytes);
            image = Syncfusion.Drawing.Image.FromStream(ms);
        }
        catch (Exception ex)
        {
            if (logger != null)
            {
                logger.LogError(ex,
                    "Failed to load watermark asset '{Path}'; shipping un-watermarked workbook.",
                    assetPath);
            }
            return;
        }

        foreach (IWorksheet sheet in workbook.Worksheets)
        {
            try
            {
                // The same image object is assigned to every sheet; a failure on one sheet is
                // logged and the rest still get the watermark.
                sheet.PageSetup.CenterHeaderImage = image;
                sheet.PageSetup.CenterHeader = "&G";
            }
            catch (Exception ex)
            {
                if (logger != null)
                {
                    logger.LogWarning(ex,
                        "Failed to apply watermark header on sheet '{Sheet}'; continuing.",
                        sheet.Name);
                }
            }
        }
    }

    /// <summary>
    /// Columns and rows are ordered independently, so any two opposite corners give top-left and
    /// bottom-right: ("C", 1, "A", 20) becomes ("A", 1, "C", 20).
    /// </summary>
    private static (string Col1, int Row1, string Col2, int Row2) NormalizeRange(
        string colA, int rowA, string colB, int rowB)
    {
        string col1 = CompareColumnLetters(colA, colB) <= 0 ? colA : colB;
        string col2 = CompareColumnLetters(colA, colB) <= 0 ? colB : colA;
        int row1 = Math.Min(rowA, rowB);
        int row2 = Math.Max(rowA, rowB);
        return (col1, row1, col2, row2);
    }

    /// <summary>
    /// A longer letter string is always a later column, so "Z" sorts before "AA"; equal lengths
    /// compare alphabetically ignoring case.
    /// </summary>
    private static int CompareColumnLetters(string a, string b)
    {
        if (a.Length != b.Length)
        {
            return a.Length.CompareTo(b.Length);
        }
        return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Both names are NFC-normalized, so an accented letter typed as one code point or as letter
    /// plus combining mark still matches, then compared ordinally; a null name becomes empty and
    /// the first match wins.
    /// </summary>
    private static IWorksheet? FindSheetByName(IWorkbook workbook, string name)
    {
        string query = (name ?? string.Empty).Normalize(NormalizationForm.FormC);
        foreach (IWorksheet s in workbook.Worksheets)
        {
            string actual = s.Name.Normalize(NormalizationForm.FormC);
            if (string.Equals(actual, query, StringComparison.Ordinal))
            {
                return s;
            }
        }
        return null;
    }

    /// <summary>
    /// Lists the workbook's actual sheet names in the warning so a mismatched key can be spotted;
    /// does nothing without a logger.
    /// </summary>
    private static void LogUnmatchedSheet(ILogger? logger, string fieldName, string key, IWorkbook workbook)
    {
        if (logger == null)
        {
            return;
        }
        List<string> actualNames = new();
        foreach (IWorksheet s in workbook.Worksheets)
        {
            actualNames.Add(s.Name);
        }
        logger.LogWarning(
            "Sheet name '{Key}' in {Field} did not match any workbook sheet (after Unicode normalization); skipping. Workbook sheets: [{Sheets}]",
            key, fieldName, string.Join(", ", actualNames));
    }

    /// <summary>
    /// Value of the addressed cell, with null turned into an empty string.
    /// </summary>
    private static string ReadString(IWorksheet sheet, string address)
    {
        string? value = sheet.Range[address].Value;
        return value ?? string.Empty;
    }

    /// <summary>
    /// Checks in order: a "@" number format keeps the string as text, so "007" stays "007"; a
    /// string that round-trips exactly becomes a number; a formatted number such as "$1,234.50"
    /// becomes 1234.5; an empty string is written through Value2; anything else is set as text.
    /// Example: "1.50" fails the round-trip and has no currency, comma, percent or parentheses, so
    /// it is written as text.
    /// </summary>
    public static void WriteCellValue(IRange cell, string value)
    {
        string numberFormat = (cell.NumberFormat ?? string.Empty).Trim();
        if (numberFormat == "@")
        {
            cell.Value2 = value;
            return;
        }

        if (TryRoundTripDouble(value, out double number))
        {
            cell.Number = number;
            return;
        }

        if (TryParseFormattedNumber(value, out double formatted))
        {
            cell.Number = formatted;
            return;
        }

        if (value.Length == 0)
        {
            cell.Value2 = value;
            return;
        }

        cell.Text = value;
    }

    /// <summary>
    /// Needs at least one marker, namely a currency symbol, parentheses around the whole value, '%'
    /// or ','; without one it returns false. After the alphabet check only digits, '-' and '.' are
    /// kept, so commas, spaces, parentheses and '%' are dropped before an invariant parse.
    /// Parentheses force a negative result and '%' divides by 100: "$1,234.50" gives 1234.5, "50%"
    /// gives 0.5 and "(12%)" gives -0.12.
    /// </summary>
    public static bool TryParseFormattedNumber(string value, out double result)
    {
        result = 0;

        if (value == null)
        {
            return false;
        }

        string trimmed = value.Trim();
        if (trimmed.Length == 0)
        {
            return false;
        }

        string work = CurrencySymbolRegex.Replace(trimmed, string.Empty);

        if (!FormattedNumberAlphabetRegex.IsMatch(work))
        {
            return false;
        }

        // Tested on the trimmed original, because currency symbols were already stripped from
        // work.
        bool hadCurrency = CurrencySymbolRegex.IsMatch(trimmed);
        bool wasParenthesised = trimmed.Length >= 2 && trimmed[0] == '(' && trimmed[trimmed.Length - 1] == ')';
        bool hadPercent = trimmed.Contains('%');
        bool hadGroupingComma = trimmed.Contains(',');

        if (!hadCurrency && !wasParenthesised && !hadPercent && !hadGroupingComma)
        {
            return false;
        }

        StringBuilder sb = new(work.Length);
        bool sawDigit = false;
        foreach (char c in work)
        {
            if (c >= '0' && c <= '9')
            {
                sawDigit = true;
                sb.Append(c);
            }
            else if (c == '-' || c == '.')
            {
                sb.Append(c);
            }
        }

        // Rejects strings made only of markers and punctuation, such as "(%)".
        if (!sawDigit)
        {
            return false;
        }

        if (!double.TryParse(sb.ToString(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out result))
        {
            return false;
        }
        if (double.IsNaN(result) || double.IsInfinity(result))
        {
            return false;
        }

        if (wasParenthesised)
        {
            result = -Math.Abs(result);
        }
        if (hadPercent)
        {
            result = result / 100.0;
        }

        return true;
    }

    /// <summary>
    /// Succeeds only when the invariant "R" format of the parsed value equals the trimmed input
    /// exactly, so "42" and "-3.5" become numbers while "007", "1.50", "1e3" (formats as "1000")
    /// and "+1" stay text. This keeps digit strings whose exact spelling matters from being
    /// reformatted. NaN and infinity are rejected.
    /// </summary>
    public static bool TryRoundTripDouble(string value, out double result)
    {
        result = 0;
        if (value == null)
        {
            return false;
        }
        string trimmed = value.Trim();
        if (trimmed.Length == 0)
        {
            return false;
        }

        if (!double.TryParse(trimmed, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out result))
        {
            return false;
        }
        if (double.IsNaN(result) || double.IsInfinity(result))
        {
            return false;
        }
        string roundTripped = result.ToString("R", CultureInfo.InvariantCulture);
        return roundTripped == trimmed;
    }
}
