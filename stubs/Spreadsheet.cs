// Stand-in for Syncfusion's EJ2 Spreadsheet server library. Workbook.Open turns an uploaded
// .xlsx/.xlsm into the editor's workbook JSON (sheet names, rows and cells: a formula cell
// carries its formula and no value); Workbook.Save turns the editor's workbook JSON into an
// .xlsx download (values, formulas, cell styles and conditional formats). EPPlus does the
// file work.
using System.Drawing;
using System.Globalization;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using OfficeOpenXml.ConditionalFormatting;
using OfficeOpenXml.ConditionalFormatting.Contracts;
using OfficeOpenXml.Style;

namespace Syncfusion.EJ2.Spreadsheet;

/// <summary>
/// Only Xlsx is defined in this stub, while Syncfusion's SaveType also has Xls, Csv and Pdf.
/// </summary>
public enum SaveType
{
    Xlsx,
}

public class OpenRequest
{
    public IFormFile File { get; set; } = null!;
}

public class SaveSettings
{
    public string JSONData { get; set; } = string.Empty;

    public string FileName { get; set; } = string.Empty;

    public SaveType SaveType { get; set; }

    public string PdfLayoutSettings { get; set; } = string.Empty;
}

public static class Workbook
{
    private const string UnsupportedFile = "\"UnsupportedFile\"";

    // An encrypted workbook is an OLE compound file with this stream in it.
    private static readonly byte[] EncryptionInfoName = Encoding.Unicode.GetBytes("EncryptionInfo");

    // An encrypted workbook throws (EPPlus asks for its password); any other file that is not
    // a workbook gives the quoted UnsupportedFile string.
    public static string Open(OpenRequest openRequest)
    {
        // This stub opens only what EPPlus reads, .xlsx and .xlsm packages, so an .xls or .csv
        // upload gives UnsupportedFile here, while Syncfusion's Open reads those files too. Cell
        // styles are not carried into the JSON, although Syncfusion's Open sends them to the
        // editor.
        using var upload = new MemoryStream();
        openRequest.File.CopyTo(upload);
        upload.Position = 0;
        ExcelPackage package;
        try
        {
            package = new ExcelPackage(upload);
        }
        catch (Exception) when (upload.ToArray().AsSpan().IndexOf(EncryptionInfoName) < 0)
        {
            return UnsupportedFile;
        }

        using (package)
        {
            var sheets = new JArray();
            foreach (ExcelWorksheet sheet in package.Workbook.Worksheets)
            {
                var rows = new JArray();
                if (sheet.Dimension != null)
                {
                    // EPPlus enumerates a range by moving one cell object: read each cell as it comes.
                    var cells = sheet.Cells[sheet.Dimension.Address]
                        .Select(cell => (Row: cell.Start.Row - 1, Column: cell.Start.Column - 1, cell.Formula, cell.Value))
                        .Where(cell => cell.Formula.Length > 0 || cell.Value != null)
                        .ToList();
                    foreach (var row in cells.GroupBy(cell => cell.Row))
                    {
                        rows.Add(new JObject
                        {
                            ["index"] = row.Key,
                            ["cells"] = new JArray(row.Select(cell => cell.Formula.Length > 0
                                ? new JObject { ["index"] = cell.Column, ["formula"] = "=" + cell.Formula }
                                : new JObject { ["index"] = cell.Column, ["value"] = JToken.FromObject(cell.Value is ExcelErrorValue ? cell.Value.ToString()! : cell.Value) })),
                        });
                    }
                }

                sheets.Add(new JObject { ["name"] = sheet.Name, ["rows"] = rows });
            }

            return new JObject { ["Workbook"] = new JObject { ["sheets"] = sheets } }.ToString(Formatting.None);
        }
    }

    /// <summary>
    /// The result is always an .xlsx download, because SaveType and PdfLayoutSettings are never
    /// read. Syncfusion's Save writes the type asked for, PDF included. Of the cell styles, only
    /// bold, font colour and fill colour are kept.
    /// </summary>
    public static T Save<T>(SaveSettings saveSettings)
    {
        JObject workbook = JObject.Parse(saveSettings.JSONData);
        using var package = new ExcelPackage();
        foreach (JObject sheetNode in workbook["sheets"]!.OfType<JObject>())
        {
            ExcelWorksheet sheet = package.Workbook.Worksheets.Add((string)sheetNode["name"]!);
            ForEachIndexed(sheetNode["rows"], (row, rowNode) =>
                ForEachIndexed(rowNode["cells"], (column, cellNode) => WriteCell(sheet.Cells[row + 1, column + 1], cellNode)));
            foreach (JObject format in sheetNode["conditionalFormats"]?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
            {
                AddConditionalFormat(sheet, format);
            }
        }

        var saved = new MemoryStream(package.GetAsByteArray());
        return (T)(object)new FileStreamResult(saved, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet")
        {
            FileDownloadName = saveSettings.FileName + ".xlsx",
        };
    }

    // Rows and cells carry their index, or else follow the one before them.
    private static void ForEachIndexed(JToken? items, Action<int, JObject> action)
    {
        int next = 0;
        foreach (JToken item in items?.Children() ?? Enumerable.Empty<JToken>())
        {
            if (item is JObject node)
            {
                next = (int?)node["index"] ?? next;
                action(next, node);
            }

            next++;
        }
    }

    private static void WriteCell(ExcelRange cell, JObject node)
    {
        string? formula = (string?)node["formula"];
        if (!string.IsNullOrEmpty(formula))
        {
            cell.Formula = formula.TrimStart('=');
        }
        else if (node["value"] is JValue { Value: not null } value)
        {
            cell.Value = value.Type switch
            {
                JTokenType.Integer or JTokenType.Float => (double)value,
                JTokenType.Boolean => (bool)value,
                _ => double.TryParse((string?)value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) ? number : (string?)value,
            };
        }

        if (node["style"] is JObject style)
        {
            cell.Style.Font.Bold = IsBold(style);
            if (ToColor(style["color"]) is { } color)
            {
                cell.Style.Font.Color.SetColor(color);
            }

            if (ToColor(style["backgroundColor"]) is { } fill)
            {
                cell.Style.Fill.PatternType = ExcelFillStyle.Solid;
                cell.Style.Fill.BackgroundColor.SetColor(fill);
            }
        }
    }

    private static void AddConditionalFormat(ExcelWorksheet sheet, JObject format)
    {
        var formats = sheet.ConditionalFormatting;
        var range = new ExcelAddress((string)format["range"]!);
        IExcelConditionalFormattingRule? rule = (string?)format["type"] switch
        {
            "GreaterThan" => formats.AddGreaterThan(range),
            "LessThan" => formats.AddLessThan(range),
            "Between" => formats.AddBetween(range),
            "EqualTo" => formats.AddEqual(range),
            "ContainsText" => formats.AddContainsText(range),
            "Duplicate" => formats.AddDuplicateValues(range),
            "Unique" => formats.AddUniqueValues(range),
            "Top10Items" => formats.AddTop(range),
            "Top10Percentage" => formats.AddTopPercent(range),
            "Bottom10Items" => formats.AddBottom(range),
            "Bottom10Percentage" => formats.AddBottomPercent(range),
            "AboveAverage" => formats.AddAboveAverage(range),
            "BelowAverage" => formats.AddBelowAverage(range),
            "Today" => formats.AddToday(range),
            "Yesterday" => formats.AddYesterday(range),
            "Tomorrow" => formats.AddTomorrow(range),
            "Last7Days" => formats.AddLast7Days(range),
            "LastWeek" => formats.AddLastWeek(range),
            "ThisWeek" => formats.AddThisWeek(range),
            "NextWeek" => formats.AddNextWeek(range),
            "LastMonth" => formats.AddLastMonth(range),
            "ThisMonth" => formats.AddThisMonth(range),
            "NextMonth" => formats.AddNextMonth(range),
            _ => null,
        };

        string value = (string?)format["value"] ?? string.Empty;
        switch (rule)
        {
            case null:
                return;
            case IExcelConditionalFormattingContainsText text:
                text.Text = value;
                break;
            case IExcelConditionalFormattingWithRank ranked when ushort.TryParse(value, out ushort rank):
                ranked.Rank = rank;
                break;
            case IExcelConditionalFormattingWithFormula2 between:
                string[] bounds = value.Split(',');
                between.Formula = FormulaOf(bounds[0]);
                between.Formula2 = FormulaOf(bounds[^1]);
                break;
            case IExcelConditionalFormattingWithFormula compared:
                compared.Formula = FormulaOf(value);
                break;
        }

        if (format["format"]?["style"] is JObject style)
        {
            rule.Style.Font.Bold = IsBold(style);
            rule.Style.Font.Color.Color = ToColor(style["color"]);
            rule.Style.Fill.BackgroundColor.Color = ToColor(style["backgroundColor"]);
        }
    }

    // A number is its own formula; text is quoted.
    private static string FormulaOf(string value) =>
        double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _) ? value : "\"" + value.Replace("\"", "\"\"") + "\"";

    private static bool IsBold(JObject style) => string.Equals((string?)style["fontWeight"], "bold", StringComparison.OrdinalIgnoreCase);

    private static Color? ToColor(JToken? token) => (string?)token is { Length: > 0 } html ? ColorTranslator.FromHtml(html) : null;
}
