using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ValreDor.Helpers;

/// <summary>
/// Cleans spreadsheet JSON before it is saved: cell formulas containing <c>#REF!</c> are
/// removed and their value blanked, and conditional-format ranges made of several
/// space-separated parts are collapsed into one covering range.
/// </summary>
public static class SaveJsonScrubber
{
    /// <summary>Returns <paramref name="jsonData"/> with every cell formula holding a literal
    /// '#REF!' removed (the cell's value is set to an empty string) and every multi-part
    /// conditional-format range collapsed. Malformed or unrecognised input is returned
    /// unchanged.</summary>
    public static string Scrub(string? jsonData, ILogger? logger = null)
    {
        if (string.IsNullOrEmpty(jsonData)) return jsonData!;
        // Clean workbooks carry NEITHER marker, so the common path never parses the document.
        const StringComparison Ordinal = StringComparison.Ordinal;
        // These ordinal probes only decide whether to parse at all; a hit may sit in any string,
        // such as a cell value. Once the document is parsed, range collapsing runs whatever the
        // second probe found.
        bool mayHaveRefFormula            = jsonData.IndexOf("#REF!", Ordinal) >= 0;
        bool mayHaveConditionalFormatting = jsonData.IndexOf("conditionalFormats", Ordinal)    >= 0;
        if (!mayHaveRefFormula && !mayHaveConditionalFormatting) return jsonData;

        JObject root;
        // JSON that cannot be parsed, or whose root is not an object, is returned unchanged
        // instead of failing the save.
        try { root = JObject.Parse(jsonData); }
        catch (JsonException) { return jsonData; }

        int scrubbed = 0;
        int normalized = 0;
        var samples = new List<string>();
        var rangeSamples = new List<string>();

        if (root["sheets"] is JArray sheets)
        {
            foreach (JObject sheet in sheets.OfType<JObject>())
            {
                string sheetName = (string?)sheet["name"] ?? "<unnamed>";

                // (1) cell formula strip.
                if (mayHaveRefFormula && sheet["rows"] is JArray rows)
                foreach (JObject row in rows.OfType<JObject>())
                {
                    if (row["cells"] is not JArray cells) continue;
                    foreach (JObject cell in cells.OfType<JObject>())
                    {
                        string? formula = (string?)cell["formula"];
                        if (string.IsNullOrEmpty(formula)
                            || formula.IndexOf("#REF!", StringComparison.Ordinal) < 0)
                        {
                            continue;
                        }

                        // Sampling stops at the limit but counting continues. Formulas longer than
                        // 40 characters are cut and given an ellipsis.
                        if (scrubbed < SampleLimit)
                        {
                            string shown = formula.Length <= 40
                                ? formula
                                : formula[..40] + "…";
                            samples.Add($"{sheetName}='{shown}'");
                        }
                        // The key is removed and the value blanked, so the cell keeps no value
                        // computed by the removed formula.
                        cell.Remove("formula");
                        cell["value"] = string.Empty;
                        scrubbed++;
                    }
                }

                // (2) collapse every multi-part conditional-format range.
                if (sheet["conditionalFormats"] is not JArray cfs) continue;
                foreach (JObject cf in cfs.OfType<JObject>())
                {
                    JToken? rangeToken = cf["range"];
                    if (rangeToken is null || rangeToken.Type != JTokenType.String) continue;
                    string? raw = (string?)rangeToken;
                    if (raw is null) continue;
                    string normalizedRange = NormalizeRange(raw);
                    // An unchanged range is neither rewritten nor counted.
                    if (string.Equals(normalizedRange, raw, StringComparison.Ordinal)) continue;
                    if (rangeSamples.Count < SampleLimit)
                        rangeSamples.Add($"{sheetName}:{Escape(raw)}->{Escape(normalizedRange)}");
                    cf["range"] = normalizedRange;
                    normalized++;
                }
            }
        }

        // When nothing changed, the original string is returned, keeping its formatting unchanged.
        // Otherwise the output is re-serialized without indentation.
        if (scrubbed == 0 && normalized == 0) return jsonData;
        if (scrubbed  > 0 && logger is not null)
            logger.LogInformation(
                "[save STRIP] cleared {Count} broken (#REF!) formula(s). Samples: [{Samples}]",
                scrubbed, string.Join(" | ", samples));
        if (normalized > 0 && logger is not null)
            logger.LogInformation(
                "[save TRIM] trimmed {Count} CF rule range(s). Samples: [{Samples}]",
                normalized, string.Join(" | ", rangeSamples));

        return root.ToString(Formatting.None);
    }

    // Collapse a conditional-format rule range's SPACE-SEPARATED segments into its minimal
    // covering rectangle. A range with a segment that is not a plain cell or cell range is
    // returned in its whitespace-normalised form.
    private static string NormalizeRange(string raw)
    {
        // Remove any whitespace around ':' so each "A1 : B2" becomes one "A1:B2" segment.
        string colonJoined = Regex.Replace(raw, @"\s*:\s*", ":");
        // Collapse remaining whitespace runs to single spaces.
        string squeezed = Regex.Replace(colonJoined, @"\s+", " ").Trim();
        if (squeezed.Length == 0) return squeezed;
        // A single segment is already minimal.
        if (squeezed.IndexOf(' ') < 0) return squeezed;

        // "A1 C3:D4" spans rows 1 to 4 and columns A to D, so it becomes "A1:D4"; "B2 B2" becomes
        // "B2".
        string[] segments = squeezed.Split(' ');
        int minRow = int.MaxValue, maxRow = int.MinValue;
        int minCol = int.MaxValue, maxCol = int.MinValue;
        foreach (string segment in segments)
        {
            if (!TryParseRangePart(segment, out int r1, out int c1, out int r2, out int c2))
                return squeezed; // not a plain cell/range part → leave untouched.
            // A segment may name its corners in either order, as in "C3:A1", so both corners are
            // compared.
            if (r1 < minRow) minRow = r1;
            if (r2 < minRow) minRow = r2;
            if (r1 > maxRow) maxRow = r1;
            if (r2 > maxRow) maxRow = r2;
            if (c1 < minCol) minCol = c1;
            if (c2 < minCol) minCol = c2;
            if (c1 > maxCol) maxCol = c1;
            if (c2 > maxCol) maxCol = c2;
        }

        // '$' markers are not carried over; "$A$1 $B$2" becomes "A1:B2".
        string tl = ColumnLetters(minCol) + minRow.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (minRow == maxRow && minCol == maxCol) return tl;
        string br = ColumnLetters(maxCol) + maxRow.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return tl + ":" + br;
    }

    // Parse a segment that is either a single cell "B4" or a range "B1:T12" into 1-based
    // (row,col) bounds for each corner. ("A" alone is not a valid cell — requires letters+digits.)
    // Returns false for anything else so the caller can leave it untouched.
    private static bool TryParseRangePart(string part, out int row1, out int col1, out int row2, out int col2)
    {
        row1 = col1 = row2 = col2 = 0;
        int colon = part.IndexOf(':');
        if (colon < 0)
        {
            if (!TryParseCell(part, out row1, out col1)) return false;
            row2 = row1; col2 = col1;
            return true;
        }
        // "A1:B2:C3" fails, because "B2:C3" is not a single cell.
        return TryParseCell(part[..colon], out row1, out col1)
            && TryParseCell(part[(colon + 1)..], out row2, out col2);
    }

    // Parse a cell ref: optional '$' before the column letters, mandatory upper-case column
    // letters, optional '$' before the row digits, then an integer row. Returns false otherwise.
    private static bool TryParseCell(string cell, out int row, out int col)
    {
        row = col = 0;
        if (string.IsNullOrEmpty(cell)) return false;

        int i = 0;
        if (cell[i] == '$') i++;
        int letterStart = i;
        while (i < cell.Length && cell[i] >= 'A' && cell[i] <= 'Z') i++;
        if (i == letterStart) return false; // no column letters
        string letters = cell.Substring(letterStart, i - letterStart);
        if (i < cell.Length && cell[i] == '$') i++;
        if (i >= cell.Length) return false; // no row digits
        // NumberStyles.None rejects signs, spaces and separators in the row.
        if (!int.TryParse(cell[i..], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out row))
            return false;

        col = 0;
        // Bijective base 26: "AB" gives 1×26 + 2 = 28.
        foreach (char ch in letters)
            col = col * 26 + (ch - 'A' + 1);
        return true;
    }

    /// <summary>
    /// Inverse of the letter parse: 28 gives "AB". Zero or negative input gives "".
    /// </summary>
    private static string ColumnLetters(int col)
    {
        var sb = new System.Text.StringBuilder();
        while (col > 0)
        {
            int d = (col - 1) % 26;
            sb.Insert(0, (char)('A' + d));
            col = (col - 1) / 26;
        }
        return sb.ToString();
    }

    private static string Escape(string s)
    {
        // Quote the range for logging and escape backslashes, quotes and control/whitespace
        // characters other than a plain space.
        var sb = new System.Text.StringBuilder(s.Length + 2);
        sb.Append('\'');
        foreach (char c in s)
        {
            if (c == '\\') sb.Append("\\\\");
            else if (c == '\'') sb.Append("\\'");
            else if (c == ' ') sb.Append(' ');
            else if (c < 0x20 || c == 0x7F || char.IsWhiteSpace(c))
                sb.Append("\\u").Append(((int)c).ToString("X4"));
            else sb.Append(c);
        }
        sb.Append('\'');
        return sb.ToString();
    }

    // Upper bound on sample entries logged per message.
    private const int SampleLimit = 5;
}
