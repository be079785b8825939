using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace ValreDor.Helpers;

/// <summary>
/// Fills conditional-format data that the EJ2 JSON lacks by reopening the same XLSX with XlsIO and
/// reading its rules and cached formula values.
/// </summary>
public static class ConditionalFormatEnricher
{
    /// <summary>
    /// Groups: 1 column letters (uppercase only), 2 row digits, 3 operator, 4 right-hand side.
    /// "$B$3 &gt;= 10" gives B, 3, "&gt;=", "10".
    /// </summary>
    private static readonly Regex ExpressionRefRegex = new(
        @"^\s*\$?([A-Z]+)\$?(\d+)\s*(>=|<=|<>|>|<|=)\s*(.+?)\s*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The right-hand side must be a bare number, a quoted string with no quote inside, or
    /// TRUE/FALSE in any case. "-2.5" and "\"Open\"" pass; "A2" and "SUM(A1:A3)" do not.
    /// </summary>
    private static readonly Regex LiteralRhsRegex = new(
        @"^(?:[\-+]?\d+(?:\.\d+)?|""[^""]*""|TRUE|FALSE)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Returns the input string unchanged when it is empty, not JSON, has no sheets, or XlsIO
    /// cannot open the stream. Otherwise returns the edited tree, serialized without indentation.
    /// </summary>
    public static string Enrich(string openJson, Stream xlsxBytes, Microsoft.Extensions.Logging.ILogger? logger = null)
    {
        if (string.IsNullOrEmpty(openJson)) return openJson;

        Newtonsoft.Json.Linq.JObject root;
        try { root = Newtonsoft.Json.Linq.JObject.Parse(openJson); }
        catch (Newtonsoft.Json.JsonException ex)
        {
            logger?.LogWarning(ex, "[CF ENRICH] EJ2 JSON not parseable; returning as-is");
            return openJson;
        }

        // Accepts both a wrapped {"Workbook": {...}} document and a bare workbook object.
        var workbookNode = (root["Workbook"] as Newtonsoft.Json.Linq.JObject) ?? root;
        var sheetsToken = workbookNode["sheets"] as Newtonsoft.Json.Linq.JArray;
        if (sheetsToken == null || sheetsToken.Count == 0) return openJson;

        Syncfusion.XlsIO.ExcelEngine? engine = null;
        Syncfusion.XlsIO.IWorkbook? workbook = null;

        try
        {
            engine = new Syncfusion.XlsIO.ExcelEngine();
            // The caller may already have read the stream. Setting Position needs a seekable
            // stream; the exception if it is not is caught below.
            xlsxBytes.Position = 0;
            workbook = engine.Excel.Workbooks.Open(xlsxBytes);
        }
        catch (Exception ex)
        {
            // The finally further down is not reached from here, so the engine is disposed on this
            // path.
            engine?.Dispose();
            logger?.LogWarning(ex, "[CF ENRICH] XlsIO re-open failed; returning EJ2 JSON as-is");
            return openJson;
        }

        try
        {
            int totalTouched = 0;
            int sheetsWithTouches = 0;
            int injected = 0;
            int dropped = 0;

            foreach (var sheetToken in sheetsToken)
            {
                if (sheetToken is not Newtonsoft.Json.Linq.JObject sheetNode) continue;
                // XlsIO→JSON assigns `index` by iterating workbook.Worksheets,
                // so worksheet.Index alone collides whenever a hidden sheet
                // exists. Name is the only reliable key here.
                string sheetName = (string)sheetNode["name"];
                if (string.IsNullOrEmpty(sheetName)) continue;

                Syncfusion.XlsIO.IWorksheet xlsSheet = null;
                foreach (Syncfusion.XlsIO.IWorksheet ws in workbook.Worksheets)
                {
                    if (ws.Name == sheetName) { xlsSheet = ws; break; }
                }
                if (xlsSheet == null) continue;

                var jsonCfs = sheetNode["conditionalFormats"] as Newtonsoft.Json.Linq.JArray
                              ?? new Newtonsoft.Json.Linq.JArray();
                if (sheetNode["conditionalFormats"] == null)
                {
                    sheetNode["conditionalFormats"] = jsonCfs;
                }

                int touched = 0;
                int cfSheetInjected = 0;
                int cfSheetDropped = 0;
                try
                {
                    (touched, cfSheetDropped) = EnrichExistingEntries(xlsSheet, jsonCfs);
                    cfSheetInjected = InjectDroppedEntries(xlsSheet, jsonCfs);
                }
                catch (Exception ex)
                {
                    logger?.LogWarning(ex, "[CF ENRICH] failed on sheet {Sheet}; leaving its CFs as-is", sheetName);
                    // A failing sheet also skips cached-value injection and is left out of the
                    // totals.
                    continue;
                }

                if (touched > 0 || cfSheetInjected > 0 || cfSheetDropped > 0) sheetsWithTouches++;
                totalTouched += touched;
                injected += cfSheetInjected;
                dropped += cfSheetDropped;

                if (cfSheetDropped > 0)
                {
                    logger?.LogWarning(
                        "[CF ENRICH] dropped {Dropped} untypeable CF entr(ies) on sheet {Sheet}; " +
                        "shipping them would crash the editor's CF pass",
                        cfSheetDropped, sheetName);
                }

                try
                {
                    // This has its own try so a failure here does not skip the remaining sheets or
                    // the CF changes already made.
                    InjectCachedFormulaValues(xlsSheet, sheetNode, logger);
                }
                catch (Exception ex)
                {
                    logger?.LogWarning(ex, "[CF ENRICH] cached-value injection failed on sheet {Sheet}", sheetName);
                }
            }

            if (totalTouched > 0 || injected > 0 || dropped > 0)
            {
                logger?.LogInformation(
                    "[CF ENRICH] enriched {Touched} + injected {Injected} + dropped {Dropped} rule(s) across {Sheets} sheet(s)",
                    totalTouched, injected, dropped, sheetsWithTouches);
            }
        }
        finally
        {
            // Only the JSON tree is used after this point, so the engine can go before
            // serialization.
            engine?.Dispose();
        }

        return root.ToString(Newtonsoft.Json.Formatting.None);
    }

    // Single pass over EJ2's emitted rows, fills in type/value/format/cFColor
    // where they're missing by reading what XlsIO parsed out of the same bytes.
    private static (int touched, int dropped) EnrichExistingEntries(
        Syncfusion.XlsIO.IWorksheet sheet, Newtonsoft.Json.Linq.JArray jsonCfs)
    {
        // Returns the count of entries that got any field filled, and the count removed because
        // they still have no type.
        int touched = 0;
        List<Newtonsoft.Json.Linq.JObject>? untypeable = null;

        foreach (var cfToken in jsonCfs)
        {
            if (cfToken is not Newtonsoft.Json.Linq.JObject cfNode) continue;

            string nodeType = (string)cfNode["type"];
            string nodeRange = (string)cfNode["range"];

            Syncfusion.XlsIO.IConditionalFormats? cfs = null;
            if (!string.IsNullOrEmpty(nodeRange))
            {
                // XlsIO throws on range strings it cannot parse; such an entry is treated as
                // having no rule.
                try { cfs = sheet.Range[nodeRange].ConditionalFormats; }
                catch { cfs = null; }
            }

            if (cfs != null && cfs.Count > 0)
            {
                // The first rule is the default source for colour and format, even if no later
                // rule maps to a type either.
                var bestRule = cfs[0];
                string derivedType = MapType(bestRule);
                // MapType is per-rule. A union range with any mappable rule
                // should still get an editor type.
                for (int i = 1; i < cfs.Count && derivedType == null; i++)
                {
                    var candidate = cfs[i];
                    string t = MapType(candidate);
                    if (t != null) { bestRule = candidate; derivedType = t; }
                }

                bool modified = false;

                // Never overwrite a type EJ2 already picked, only fill nulls.
                if (nodeType == null && derivedType != null)
                {
                    nodeType = derivedType;
                    cfNode["type"] = nodeType;
                    modified = true;
                }

                if (cfNode["cFColor"] == null)
                {
                    string color = MapCFColor(bestRule);
                    if (color != null)
                    {
                        cfNode["cFColor"] = color;
                        modified = true;
                    }
                }

                // nodeType is EJ2's own type when present, otherwise the one just derived.
                if (cfNode["format"] == null && nodeType != null && TypeUsesDxfFormat(nodeType))
                {
                    var format = BuildFormatStyle(bestRule);
                    if (format != null)
                    {
                        cfNode["format"] = format;
                        modified = true;
                    }
                }

                if (modified) touched++;
            }

            // This also catches entries with no range or no matching rule. They are collected and
            // removed after the loop.
            if (nodeType == null)
            {
                (untypeable ??= new List<Newtonsoft.Json.Linq.JObject>()).Add(cfNode);
            }
        }

        // Drop at the source, not at the browser. The JSON tree we just
        // emitted is ours, so mutating it here is safe.
        if (untypeable != null)
        {
            // Removal waits until here because removing from the JArray inside its foreach would
            // break the enumeration.
            foreach (var dead in untypeable)
                dead.Remove();
        }

        return (touched, untypeable?.Count ?? 0);
    }

    /// <summary>
    /// Null parts concatenate as empty, so a null value and an empty value give the same key, e.g.
    /// "A1:A5|GreaterThan|10" or "A1:A5|Duplicate|".
    /// </summary>
    private static string MakeDedupKey(string range, string type, string value) =>
        range + "|" + type + "|" + value;

    /// <summary>
    /// Cells whose rules match on type, operator and both formulas are grouped into one emitted
    /// entry.
    /// </summary>
    private static string MakeRuleIdentity(Syncfusion.XlsIO.IConditionalFormat r)
    {
        return r.FormatType.ToString() + "|"
             + r.Operator.ToString() + "|"
             + r.FirstFormula + "|"
             + r.SecondFormula;
    }

    // EJ2's Open(SaveType.Auto) emits `"value": null` for every formula cell
    // coming out of an XLSX, so the cells stay blank until the user touches
    // one. Instead we pull XlsIO's cached FormulaValue (which Excel wrote
    // into the file) and drop it into EJ2's empty `value` slot.
    private static void InjectCachedFormulaValues(
        Syncfusion.XlsIO.IWorksheet xlsSheet,
        Newtonsoft.Json.Linq.JObject jsonSheet,
        Microsoft.Extensions.Logging.ILogger? logger)
    {
        var jsonRows = jsonSheet["rows"] as Newtonsoft.Json.Linq.JArray;
        if (jsonRows == null) return;

        int injected = 0;
        for (int ri = 0; ri < jsonRows.Count; ri++)
        {
            if (jsonRows[ri] is not Newtonsoft.Json.Linq.JObject rowNode) continue;
            // JSON indices are zero-based; a row without an index falls back to its array
            // position.
            int rowIdx = (int?)rowNode["index"] ?? ri;

            var cells = rowNode["cells"] as Newtonsoft.Json.Linq.JArray;
            if (cells == null) continue;

            // XlsIO's serializer skips empty cells inside a row, and EJ2's
            // reader auto-assigns index = array position. So the live array
            // index drifts behind the actual cell number. Track our own
            // running cell number so we line up with the real column.
            int colCounter = 0;
            foreach (var cellToken in cells)
            {
                if (cellToken is not Newtonsoft.Json.Linq.JObject cellNode)
                {
                    // A non-object token still takes up a column slot.
                    colCounter++;
                    continue;
                }
                int colIdx = (int?)cellNode["index"] ?? colCounter;
                // An explicit index resets the counter: cells [{index:3}, {}] land in columns 3
                // and 4.
                colCounter = colIdx + 1;

                if (cellNode["formula"] == null) continue;
                // Only absent or explicit-null values are filled; any value EJ2 already has is
                // kept.
                if (cellNode["value"] != null && cellNode["value"].Type != Newtonsoft.Json.Linq.JTokenType.Null) continue;

                Syncfusion.XlsIO.IRange xlsCell;
                // XlsIO is one-based, so JSON row 0, column 2 is C1.
                try { xlsCell = xlsSheet.Range[rowIdx + 1, colIdx + 1]; }
                catch { continue; }
                if (xlsCell == null) continue;

                string cached = TryGetCachedValueAsString(xlsCell);
                if (cached != null)
                {
                    cellNode["value"] = cached;
                    injected++;
                }
            }
        }

        if (injected > 0)
        {
            logger?.LogInformation(
                "[CV INJECT] sheet {Sheet}: injected cached values into {Count} formula cell(s)",
                xlsSheet.Name, injected);
        }
    }

    // Accepts every result type XlsIO caches as Excel's FormulaValue slot
    // and emits a string EJ2's cell.value field can hold. If the type is
    // something we don't handle, returns null and the caller leaves the
    // cell alone.
    private static string? TryGetCachedValueAsString(Syncfusion.XlsIO.IRange cell)
    {
        try
        {
            if (!cell.HasFormula) return null;
            if (cell.HasFormulaErrorValue) return null; // let EJ2 recalc

            // Text is checked before the date and number cases, so a cell flagged for several
            // result types takes the first match in this order.
            if (cell.HasFormulaStringValue)
                return cell.FormulaStringValue;
            if (cell.HasFormulaBoolValue)
                return cell.FormulaBoolValue ? "TRUE" : "FALSE";
            // Store as serial number so the editor re-renders with the sheet's
            // own date format instead of a locale-baked string.
            if (cell.HasFormulaDateTime)
                return cell.FormulaDateTime.ToOADate().ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (cell.HasFormulaNumberValue)
                return cell.FormulaNumberValue.ToString("R", System.Globalization.CultureInfo.InvariantCulture);

            return null;
        }
        catch
        {
            // Any XlsIO failure leaves the cell's value untouched.
            return null;
        }
    }

    // Rules that EJ2's own conversion left out of the JSON are recovered
    // here. Walk the worksheet cell-first: for each cell carrying
    // conditional-format metadata, group the cells by rule identity,
    // translate the rule to the editor's type string, and emit one entry
    // per rule with a consolidated multi-area range.
    //
    // Run after EnrichExistingEntries so we don't push duplicate ranges
    // back onto the EJ2 array. The dedup key is range address + type + value.

    private static int InjectDroppedEntries(
        Syncfusion.XlsIO.IWorksheet sheet,
        Newtonsoft.Json.Linq.JArray jsonCfs)
    {
        var used = sheet.UsedRange;
        if (used == null) return 0;

        // Seeded from the array after enrichment. Add returning false below also stops two
        // injected rules that share a key.
        var existingDedupKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var token in jsonCfs)
        {
            if (token is not Newtonsoft.Json.Linq.JObject existing) continue;
            string existingRange = (string)existing["range"];
            string existingType = (string)existing["type"];
            string existingValue = (string)existing["value"];
            existingDedupKeys.Add(MakeDedupKey(existingRange, existingType, existingValue));
        }

        var liveRuleCells = new Dictionary<string, List<Syncfusion.XlsIO.IRange>>(StringComparer.Ordinal);
        var liveRuleExamples = new Dictionary<string, Syncfusion.XlsIO.IConditionalFormat>(StringComparer.Ordinal);
        var ruleOrder = new List<string>();

        // Cost grows with the used range's cell count times the rules per cell.
        foreach (Syncfusion.XlsIO.IRange cell in used.Cells)
        {
            Syncfusion.XlsIO.IConditionalFormats cfs;
            try { cfs = cell.ConditionalFormats; }
            catch { continue; }

            if (cfs == null || cfs.Count == 0) continue;

            for (int i = 0; i < cfs.Count; i++)
            {
                var rule = cfs[i];
                string identity = MakeRuleIdentity(rule);
                if (!liveRuleCells.TryGetValue(identity, out var cellList))
                {
                    cellList = new List<Syncfusion.XlsIO.IRange>();
                    liveRuleCells[identity] = cellList;
                    liveRuleExamples[identity] = rule;
                    // ruleOrder keeps first-seen order so injected entries come out in a stable
                    // order.
                    ruleOrder.Add(identity);
                }
                cellList.Add(cell);
            }
        }

        int added = 0;
        foreach (var identity in ruleOrder)
        {
            var rule = liveRuleExamples[identity];
            var cells = liveRuleCells[identity];

            var type = MapType(rule);
            // Rules with no editor type are skipped, as untyped entries are removed in
            // EnrichExistingEntries.
            if (type == null) continue;

            var valueField = BuildValueField(rule, type);
            var consolidatedRange = BuildConsolidatedRange(cells);
            var dedupKey = MakeDedupKey(consolidatedRange, type, valueField);
            // Ranges match as exact strings: "A1:A3" and "A1:A2 A3" give different keys.
            if (!existingDedupKeys.Add(dedupKey)) continue;

            var entry = new Newtonsoft.Json.Linq.JObject { ["type"] = type };

            string color = MapCFColor(rule);
            if (color != null) entry["cFColor"] = color;
            if (valueField != null) entry["value"] = valueField;
            entry["range"] = consolidatedRange;

            if (TypeUsesDxfFormat(type))
            {
                var format = BuildFormatStyle(rule);
                if (format != null) entry["format"] = format;
            }

            jsonCfs.Add(entry);
            added++;
        }

        return added;
    }

    // Consolidates the per-cell IRange list into a space-joined multi-area
    // form (e.g. "A1:A30 D1:D32"). Cells in Excel often carry the same CF
    // on an entire column, and AddressLocal returns one address per cell.
    // Grouping by column with contiguous-row runs keeps the range compact.
    private static string BuildConsolidatedRange(IReadOnlyList<Syncfusion.XlsIO.IRange> cells)
    {
        // No cells gives an empty range string; one cell gives its address as-is.
        if (cells.Count == 0) return string.Empty;
        if (cells.Count == 1) return cells[0].AddressLocal ?? string.Empty;

        var byColumn = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        foreach (var c in cells)
        {
            string addr = c.AddressLocal ?? string.Empty;
            int letterEnd = 0;
            while (letterEnd < addr.Length && char.IsLetter(addr[letterEnd])) letterEnd++;
            // Addresses without leading letters, without anything after them, or with a
            // non-integer tail are skipped.
            if (letterEnd == 0 || letterEnd >= addr.Length) continue;
            string col = addr.Substring(0, letterEnd);
            if (!int.TryParse(addr.Substring(letterEnd),
                    System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out int row)) continue;
            if (!byColumn.TryGetValue(col, out var rows))
            {
                rows = new List<int>();
                byColumn[col] = rows;
            }
            rows.Add(row);
        }

        var areas = new List<string>();
        var columnsOrdered = byColumn.Keys.ToList();
        // Ordinal order is by string, not column number: "AA" sorts before "B".
        columnsOrdered.Sort(StringComparer.Ordinal);
        foreach (var col in columnsOrdered)
        {
            var rows = byColumn[col];
            // Rows are merged into runs within one column only: C{1,2,3,5} gives "C1:C3 C5", and a
            // 2x2 block A1:B2 gives "A1:A2 B1:B2".
            rows.Sort();
            int runStart = rows[0];
            int runEnd = rows[0];
            for (int k = 1; k < rows.Count; k++)
            {
                if (rows[k] == runEnd + 1)
                {
                    runEnd = rows[k];
                }
                else
                {
                    areas.Add(runStart == runEnd
                        ? $"{col}{runStart.ToString(System.Globalization.CultureInfo.InvariantCulture)}"
                        : $"{col}{runStart.ToString(System.Globalization.CultureInfo.InvariantCulture)}:{col}{runEnd.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
                    runStart = runEnd = rows[k];
                }
            }
            areas.Add(runStart == runEnd
                ? $"{col}{runStart.ToString(System.Globalization.CultureInfo.InvariantCulture)}"
                : $"{col}{runStart.ToString(System.Globalization.CultureInfo.InvariantCulture)}:{col}{runEnd.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
        }

        return string.Join(" ", areas);
    }

    private static string? MapType(Syncfusion.XlsIO.IConditionalFormat r)
    {
        switch (r.FormatType)
        {
            case Syncfusion.XlsIO.ExcelCFType.CellValue:
                // NotEqual, NotBetween and the inclusive operators share names with their plain
                // forms, so the type alone does not tell them apart.
                return r.Operator switch
                {
                    Syncfusion.XlsIO.ExcelComparisonOperator.Greater        => "GreaterThan",
                    Syncfusion.XlsIO.ExcelComparisonOperator.Less           => "LessThan",
                    Syncfusion.XlsIO.ExcelComparisonOperator.Between        => "Between",
                    Syncfusion.XlsIO.ExcelComparisonOperator.Equal          => "EqualTo",
                    Syncfusion.XlsIO.ExcelComparisonOperator.NotEqual       => "EqualTo",
                    Syncfusion.XlsIO.ExcelComparisonOperator.NotBetween     => "Between",
                    Syncfusion.XlsIO.ExcelComparisonOperator.GreaterOrEqual => "GreaterThan",
                    Syncfusion.XlsIO.ExcelComparisonOperator.LessOrEqual    => "LessThan",
                    _ => null,
                };
            case Syncfusion.XlsIO.ExcelCFType.SpecificText:
                return "ContainsText";
            case Syncfusion.XlsIO.ExcelCFType.TimePeriod:
                return MapTimePeriod(r.TimePeriodType);
            case Syncfusion.XlsIO.ExcelCFType.Duplicate:
                return "Duplicate";
            case Syncfusion.XlsIO.ExcelCFType.Unique:
                return "Unique";
            case Syncfusion.XlsIO.ExcelCFType.TopBottom:
                {
                    var tb = r.TopBottom;
                    // A missing sub-object falls back to the default type instead of returning
                    // null.
                    if (tb == null) return "Top10Items";
                    bool isBottom = tb.Type == Syncfusion.XlsIO.ExcelCFTopBottomType.Bottom;
                    bool isPct = tb.Percent;
                    return (isBottom, isPct) switch
                    {
                        (false, false) => "Top10Items",
                        (false, true)  => "Top10Percentage",
                        (true,  false) => "Bottom10Items",
                        (true,  true)  => "Bottom10Percentage",
                    };
                }
            case Syncfusion.XlsIO.ExcelCFType.AboveBelowAverage:
                {
                    var aa = r.AboveBelowAverage;
                    if (aa == null) return "AboveAverage";
                    string avgType = aa.AverageType.ToString();
                    // Decided by enum name, so every average type whose name starts with "Below"
                    // maps to BelowAverage.
                    bool isBelow = avgType.StartsWith("Below", StringComparison.Ordinal);
                    return isBelow ? "BelowAverage" : "AboveAverage";
                }
            case Syncfusion.XlsIO.ExcelCFType.DataBar:
                return MapDataBarColor(r.DataBar);
            case Syncfusion.XlsIO.ExcelCFType.ColorScale:
                // Every colour scale maps to one type, whatever its colours.
                return "GYRColorScale";
            case Syncfusion.XlsIO.ExcelCFType.IconSet:
                return MapIconSet(r.IconSet);
            case Syncfusion.XlsIO.ExcelCFType.Formula:
                {
                    // A formula rule gets a type only if it is a single cell compared with a
                    // literal.
                    var translated = TryTranslateExpression(r);
                    return translated?.Type;
                }
            default:
                return null;
        }
    }

    // Matches `$A$1 <op> literal` or `A1 <op> literal` shapes. LHS is
    // required to be a single cell reference so multi-cell ranges like
    // `A1:A10 > 5` don't get absorbed; those return null and drop.
    //
    // Order matters: `>=` and `<=` MUST come before `>` and `<` so the
    // alternation tries the two-char operators first; otherwise `>=` would
    // match `>` and bind RHS to `=5`.
    private static (string Type, string Literal)? TryTranslateExpression(Syncfusion.XlsIO.IConditionalFormat rule)
    {
        var formula = rule.FirstFormula;
        if (string.IsNullOrEmpty(formula)) return null;

        var m = ExpressionRefRegex.Match(formula);
        if (!m.Success) return null;

        string rhs = m.Groups[4].Value.Trim();
        if (!LiteralRhsRegex.IsMatch(rhs)) return null;

        string op = m.Groups[3].Value;
        string? type = op switch
        {
            ">"  => "GreaterThan",
            "<"  => "LessThan",
            "="  => "EqualTo",
            ">=" => "GreaterThan",
            "<=" => "LessThan",
            "<>" => "EqualTo",
            _    => null,
        };
        if (type == null) return null;

        // The literal keeps its quotes; BuildValueField strips them.
        return (type, rhs);
    }

    private static string? MapTimePeriod(Syncfusion.XlsIO.CFTimePeriods tp) => tp switch
    {
        Syncfusion.XlsIO.CFTimePeriods.Yesterday => "Yesterday",
        Syncfusion.XlsIO.CFTimePeriods.Today     => "Today",
        Syncfusion.XlsIO.CFTimePeriods.Tomorrow  => "Tomorrow",
        Syncfusion.XlsIO.CFTimePeriods.Last7Days => "Last7Days",
        Syncfusion.XlsIO.CFTimePeriods.LastWeek  => "LastWeek",
        Syncfusion.XlsIO.CFTimePeriods.ThisWeek  => "ThisWeek",
        Syncfusion.XlsIO.CFTimePeriods.NextWeek  => "NextWeek",
        Syncfusion.XlsIO.CFTimePeriods.LastMonth => "LastMonth",
        Syncfusion.XlsIO.CFTimePeriods.ThisMonth => "ThisMonth",
        Syncfusion.XlsIO.CFTimePeriods.NextMonth => "NextMonth",
        _ => null
    };

    private static string MapDataBarColor(Syncfusion.XlsIO.IDataBar? db)
    {
        if (db == null) return "BlueDataBar";
        // Matched on the colour's string form, in this order, so a name containing both, such as
        // "OrangeRed", gives RedDataBar; a string with no known name gives BlueDataBar.
        string c = db.BarColor.ToString();
        if (c.Contains("Red",    StringComparison.OrdinalIgnoreCase)) return "RedDataBar";
        if (c.Contains("Green",  StringComparison.OrdinalIgnoreCase)) return "GreenDataBar";
        if (c.Contains("Orange", StringComparison.OrdinalIgnoreCase)) return "OrangeDataBar";
        if (c.Contains("Purple", StringComparison.OrdinalIgnoreCase)) return "PurpleDataBar";
        if (c.Contains("Yellow", StringComparison.OrdinalIgnoreCase)) return "YellowDataBar";
        if (c.Contains("Aqua",   StringComparison.OrdinalIgnoreCase)
            || c.Contains("Cyan",   StringComparison.OrdinalIgnoreCase)
            || c.Contains("Teal",   StringComparison.OrdinalIgnoreCase)) return "LightBlueDataBar";
        return "BlueDataBar";
    }

    private static string MapIconSet(Syncfusion.XlsIO.IIconSet? ic)
    {
        if (ic == null) return "ThreeArrows";
        // XlsIO's enum value strings line up with the editor's type names, any
        // unknown type falls back to ThreeArrows so the editor still gets a
        // valid union member.
        string t = ic.IconSet.ToString();
        return t switch
        {
            "ThreeArrows"         or
            "ThreeArrowsGray"     or
            "ThreeFlags"          or
            "ThreeSigns"          or
            "FourArrows"          or
            "FiveArrows"          or
            "FourRating"          or
            "FiveRating"          or
            "ThreeTrafficLights1" or
            "ThreeTrafficLights2" or
            "ThreeSymbols"        or
            "FiveQuarters"        or
            "ThreeSymbols2"       or
            "FourArrowsGray"      or
            "FourRedToBlack"      or
            "FiveArrowsGray"      or
            "FourTrafficLights"   => t,
            _ => "ThreeArrows",
        };
    }

    // Strips the outer quotes of a text literal and un-doubles embedded
    // quotes. Numeric literals stay bare.
    private static string UnquoteFormulaLiteral(string? formula)
    {
        // Null, one-character and unquoted inputs pass through: "\"a\"\"b\"" becomes a"b, "10"
        // stays 10.
        if (formula == null || formula.Length < 2) return formula;
        if (formula[0] != '"' || formula[formula.Length - 1] != '"') return formula;
        return formula.Substring(1, formula.Length - 2).Replace("\"\"", "\"");
    }

    private static string? BuildValueField(Syncfusion.XlsIO.IConditionalFormat r, string type)
    {
        // Expression rules carry the literal in the rule expression
        // (e.g. "C1 > \"Incoming\""), not as a bare r.FirstFormula value.
        if (r.FormatType == Syncfusion.XlsIO.ExcelCFType.Formula)
        {
            var translated = TryTranslateExpression(r);
            // Returns null when the expression does not translate.
            return UnquoteFormulaLiteral(translated?.Literal);
        }

        switch (type)
        {
            case "GreaterThan":
            case "LessThan":
            case "EqualTo":
                return UnquoteFormulaLiteral(r.FirstFormula);
            case "Between":
                {
                    string a = UnquoteFormulaLiteral(r.FirstFormula) ?? string.Empty;
                    string b = UnquoteFormulaLiteral(r.SecondFormula) ?? string.Empty;
                    // Both bounds joined by a comma: "1" and "9" give "1,9"; a missing bound
                    // leaves its side empty, e.g. "5,".
                    return a + "," + b;
                }
            case "ContainsText":
                {
                    // XlsIO returns containsText rules with an empty Text
                    // plus FirstFormula as `NOT(ISERROR(SEARCH("X",<cell>)))`,
                    // so the user's text lives between the quotes.
                    string text = r.Text;
                    if (string.IsNullOrEmpty(text))
                    {
                        string formula = r.FirstFormula ?? string.Empty;
                        int q1 = formula.IndexOf('"');
                        // Takes the text between the first and last quote:
                        // NOT(ISERROR(SEARCH("late",A1))) gives late.
                        int q2 = formula.LastIndexOf('"');
                        if (q1 >= 0 && q2 > q1) text = formula.Substring(q1 + 1, q2 - q1 - 1);
                    }
                    return text ?? string.Empty;
                }
            case "Top10Items":
            case "Top10Percentage":
            case "Bottom10Items":
            case "Bottom10Percentage":
                {
                    // Rank 10 is used when the rule has no TopBottom data.
                    int rank = r.TopBottom?.Rank ?? 10;
                    return rank.ToString();
                }
            default:
                return null;
        }
    }

    // Decorator `format` is only painted for non-scale, non-databar,
    // non-iconset, non-blanks types. Shipping it on any other union member
    // is wasted payload.
    private static bool TypeUsesDxfFormat(string type) => type switch
    {
        "GreaterThan"        or
        "LessThan"           or
        "NextWeek"           or
        "Tomorrow"           or
        "LastWeek"           or
        "ThisWeek"           or
        "Between"            or
        "EqualTo"            or
        "ContainsText"       or
        "AboveAverage"       or
        "BelowAverage"       or
        "Duplicate"          or
        "Yesterday"          or
        "Last7Days"          or
        "LastMonth"          or
        "ThisMonth"          or
        "NextMonth"          or
        "Unique"             or
        "Top10Items"         or
        "Top10Percentage"    or
        "Bottom10Items"      or
        "Bottom10Percentage" or
        "Today"              => true,
        _ => false,
    };

    // Bold text plus the rule's own font and fill colours, wrapped in the
    // editor's `style` object.
    private static Newtonsoft.Json.Linq.JObject BuildFormatStyle(Syncfusion.XlsIO.IConditionalFormat r)
    {
        var style = new Newtonsoft.Json.Linq.JObject();
        // Bold is set on every rule, whether or not the rule itself sets bold.
        style["fontWeight"] = "Bold";

        string fontColor = ToHexColor(r.FontColorRGB);
        if (fontColor != null) style["color"] = fontColor;

        string backColor = ToHexColor(r.BackColorRGB);
        if (backColor != null) style["backgroundColor"] = backColor;

        return new Newtonsoft.Json.Linq.JObject { ["style"] = style };
    }

    private static string? ToHexColor(Syncfusion.Drawing.Color c)
    {
        // A=0 is Excel's Automatic sentinel, leave the editor's default.
        if (c.IsEmpty || c.A == 0) return null;
        // Alpha is dropped: R=255, G=199, B=206 gives "#FFC7CE".
        return $"#{c.R:X2}{c.G:X2}{c.B:X2}";
    }

    // Colour from the bytes XlsIO parsed out of the same uploaded file, not
    // the type string. Two rules can share a union member with opposite
    // bands, so keying off the JSON type mislabels half of them.
    //
    // Hue is classified per rule: read BackColorRGB first, fall back to
    // FontColorRGB if BackColorRGB is empty. XlsIO reports FontColorRGB as
    // Automatic (A=0) on plenty of files, which counts as no colour.

    private static string MapCFColor(Syncfusion.XlsIO.IConditionalFormat r)
    {
        // Classify by the dominant backdrop hue. Font hue is secondary because
        // users often strike out text whose fill is what tells them the state.
        // Defaults to red when neither colour is readable.
        bool haveBack = TryGetHue(r.BackColorRGB, out var back);
        bool haveFont = TryGetHue(r.FontColorRGB, out var font);

        // A colour that TryGetHue does not classify counts as absent, so a blue fill with no
        // readable font gives RedFT.
        if (!haveBack && !haveFont) return "RedFT";

        // The font hue is used only when the fill has no classified hue.
        var primary = haveBack ? back : font;
        if (primary == Hue.Yellow) return "YellowFT";
        if (primary == Hue.Green)  return "GreenFT";

        // No yellow/green backdrop, pick based on which side carried colour.
        return (haveBack, haveFont) switch
        {
            (true,  true)  => "RedFT",
            (true,  false) => "RedF",
            (false, true)  => "RedT",
            _              => "RedFT",
        };
    }

    private enum Hue { Unknown, Red, Yellow, Green }

    private static bool TryGetHue(Syncfusion.Drawing.Color c, out Hue h)
    {
        // A=0 is Excel's Automatic sentinel.
        if (c.IsEmpty || c.A == 0) { h = Hue.Unknown; return false; }

        int r = c.R, g = c.G, b = c.B;

        // Yellow = high red + mid-to-high green + notably low blue.
        if (r > 80 && g > 50 && b + 30 < Math.Min(r, g)) { h = Hue.Yellow; return true; }

        // Red/orange: red dominates blue by a wide margin.
        if (r > g + 25 && r > b + 25) { h = Hue.Red; return true; }

        // Pure-red fallback: red noticeably brighter than green/blue.
        if (r > 100 && g < 50 && b < 50) { h = Hue.Red; return true; }

        // Green: green dominates red and blue by a wide margin.
        if (g > r + 15 && g > b + 15) { h = Hue.Green; return true; }

        if (g > 60 && r < 60 && b < 60) { h = Hue.Green; return true; }

        h = Hue.Unknown;
        return false;
    }
}
