/*
 * Checks the editor's Open and Save actions and three helpers used around them. Open posts a file
 * and answers JSON whose Workbook holds sheets, rows, cached values and conditional formats; Save
 * posts editor JSON and returns a file. SaveXlsxDxfFixer rewrites differential styles inside a
 * saved xlsx, SaveJsonScrubber tidies conditional-format ranges, and ConditionalFormatEnricher
 * fills rules and formula values into the editor JSON from the workbook stream.
 */
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using OfficeOpenXml.ConditionalFormatting;
using ValreDor.Helpers;
using Xunit;
using static IxneNex.Tests.SpreadsheetTestKit;

namespace IxneNex.Tests;

public class SpreadsheetOpenSaveTests
{
    /// <summary>
    /// The form carries only the uploaded file part.
    /// </summary>
    private static IActionResult Open(string fileName, byte[] bytes) =>
        Controller().Open(Form(new Dictionary<string, StringValues>(), ("file", fileName, bytes)));

    /// <summary>
    /// Every save uses the same fixed file name, and only the save type varies.
    /// </summary>
    private static IActionResult Save(string json, string saveType = "Xlsx") =>
        Controller().Save(Form(new Dictionary<string, StringValues> { ["JSONData"] = json, ["fileName"] = "out.xlsx", ["saveType"] = saveType }));

    /// <summary>
    /// Rows and cells are found by their "index" properties, not by array position, and Single
    /// throws if one is absent or duplicated.
    /// </summary>
    private static JObject Cell(JObject sheet, int row, int column) =>
        (JObject)sheet["rows"]!.Single(r => (int)r["index"]! == row)["cells"]!.Single(c => (int)c["index"]! == column);

    [Fact]
    public void Open_answers_the_editor_workbook_with_cached_values_and_conditional_formats()
    {
        var content = Assert.IsType<ContentResult>(Open("book.xlsx", DataWorkbook()));

        Assert.Equal("application/json", content.ContentType);
        var sheet = (JObject)JObject.Parse(content.Content!)["Workbook"]!["sheets"]!.Single();
        Assert.Equal("Data", (string)sheet["name"]!);
        Assert.Equal("Name", (string)Cell(sheet, 0, 0)["value"]!);
        // A plain number comes back as a JSON number, while the formula cell's cached result comes
        // back as the string "12".
        Assert.Equal(5, (double)Cell(sheet, 1, 1)["value"]!);
        Assert.Equal("=SUM(B2:B3)", (string)Cell(sheet, 3, 1)["formula"]!);
        Assert.Equal("12", (string)Cell(sheet, 3, 1)["value"]!);

        var format = (JObject)sheet["conditionalFormats"]!.Single();
        // The rule is translated into the editor's vocabulary: a type name, a threshold value, a
        // range and a colour tag.
        Assert.Equal(("GreaterThan", "6", "B2:B4", "YellowFT"), ((string)format["type"]!, (string)format["value"]!, (string)format["range"]!, (string)format["cFColor"]!));
        Assert.Equal(new JObject { ["fontWeight"] = "Bold", ["color"] = "#FF0000", ["backgroundColor"] = "#FFFF00" }, format["format"]!["style"]);
    }

    [Fact]
    public void Open_reports_each_kind_of_bad_upload()
    {
        // A missing file part and empty bytes both count as an invalid template, a .csv name is
        // unsupported, and a password-protected workbook is reported separately.
        Assert.Equal("INVALID_TEMPLATE", ErrorCode(Controller().Open(Form(new Dictionary<string, StringValues>()))));
        Assert.Equal("INVALID_TEMPLATE", ErrorCode(Open("book.xlsx", Array.Empty<byte>())));
        Assert.Equal("UNSUPPORTED_FORMAT", ErrorCode(Open("book.csv", Encoding.UTF8.GetBytes("a,b\n1,2"))));
        Assert.Equal("ENCRYPTED_TEMPLATE", ErrorCode(Open("book.xlsx", Workbook(p => p.Workbook.Worksheets.Add("S"), password: "pw"))));

        // Bytes that are not a workbook but carry an .xlsx name get no error code, only the JSON
        // string "UnsupportedFile".
        var notAWorkbook = Assert.IsType<ContentResult>(Open("book.xlsx", Encoding.UTF8.GetBytes("plain text")));
        Assert.Equal("\"UnsupportedFile\"", notAWorkbook.Content);
    }

    /// <summary>
    /// The first row has no index and becomes Excel row 1, its cells filling A and B in order. The
    /// second row has index 2, so it is row 3: B3 has index 1 and the following cell falls into C3.
    /// The conditional-format range is space-separated.
    /// </summary>
    private const string EditorJson = """
        {"sheets":[{"name":"Data","rows":[
          {"cells":[{"value":"Total","style":{"fontWeight":"bold","color":"#0000FF","backgroundColor":"#00FF00"}},{"value":"5"}]},
          {"index":2,"cells":[{"index":1,"formula":"=B1*2"},{"formula":"=#REF!+1","value":"#REF!"}]}],
          "conditionalFormats":[{"type":"GreaterThan","value":"4","range":"B1 B3","format":{"style":{"color":"#FF0000","backgroundColor":"#FFFF00"}}}]}]}
        """;

    [Fact]
    public void Save_gives_an_xlsx_of_the_editor_workbook()
    {
        using ExcelPackage saved = Read(Save(EditorJson), XlsxType);

        ExcelWorksheet sheet = saved.Workbook.Worksheets["Data"];
        Assert.Equal("Total", sheet.Cells["A1"].Value);
        Assert.True(sheet.Cells["A1"].Style.Font.Bold);
        Assert.Equal("FF0000FF", sheet.Cells["A1"].Style.Font.Color.Rgb);
        Assert.Equal("FF00FF00", sheet.Cells["A1"].Style.Fill.BackgroundColor.Rgb);
        // The string "5" is stored as a number.
        Assert.Equal(5.0, sheet.Cells["B1"].Value);
        Assert.Equal("B1*2", sheet.Cells["B3"].Formula);
        // The cell with the #REF! formula and value ends up with neither a formula nor text.
        Assert.Equal(string.Empty, sheet.Cells["C3"].Formula);
        Assert.Equal(string.Empty, sheet.Cells["C3"].Text);

        var rule = (ExcelConditionalFormattingRule)sheet.ConditionalFormatting.Single();
        // The space-separated "B1 B3" is saved as the range B1:B3.
        Assert.Equal((eExcelConditionalFormattingRuleType.GreaterThan, "B1:B3", "4"), (rule.Type, rule.Address.Address, rule.Formula));
        Assert.Equal(System.Drawing.Color.Red.ToArgb(), rule.Style.Font.Color.Color!.Value.ToArgb());
    }

    [Fact]
    public void Save_as_Xlsm_gives_a_macro_enabled_workbook_and_needs_JSONData()
    {
        // Xlsm changes the content type, but the download keeps the requested out.xlsx name.
        var file = Assert.IsType<FileStreamResult>(Save(EditorJson, "Xlsm"));

        Assert.Equal(XlsmType, file.ContentType);
        Assert.Equal("out.xlsx", file.FileDownloadName);
        using var zip = new ZipArchive(file.FileStream);
        using var types = new StreamReader(zip.GetEntry("[Content_Types].xml")!.Open());
        Assert.Contains("application/vnd.ms-excel.sheet.macroEnabled.main+xml", types.ReadToEnd());

        Assert.Equal("MISSING_FIELD", ErrorCode(Controller().Save(Form(new Dictionary<string, StringValues>()))));
        // Malformed JSON throws instead of answering, and the shared exception filter turns that
        // into INTERNAL_ERROR.
        var malformed = Assert.ThrowsAny<Exception>(() => Save("{\"sheets\":["));
        Assert.Equal("INTERNAL_ERROR", ServiceGateTests.Filter(malformed).Body.Error);
    }

    [Fact]
    public void SaveXlsxDxfFixer_moves_a_fill_colour_into_a_colourless_font()
    {
        const string main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        // The first dxf has a bold font with no colour and a fill of red foreground on yellow
        // background. The second has an empty font and a green fill. The third already has a blue
        // font and a fill with only a foreground.
        string styles = $"""
            <styleSheet xmlns="{main}"><dxfs count="3">
              <dxf><font><b/></font><fill><patternFill><fgColor rgb="FFFF0000"/><bgColor rgb="FFFFFF00"/></patternFill></fill></dxf>
              <dxf><font/><fill><patternFill><fgColor rgb="FF00B050"/><bgColor rgb="FFFFFFFF"/></patternFill></fill></dxf>
              <dxf><font><color rgb="FF0000FF"/></font><fill><patternFill><fgColor rgb="FFFF0000"/></patternFill></fill></dxf>
            </dxfs></styleSheet>
            """;
        using var xlsx = new MemoryStream();
        using (var zip = new ZipArchive(xlsx, ZipArchiveMode.Create, leaveOpen: true))
        using (var writer = new StreamWriter(zip.CreateEntry("xl/styles.xml").Open()))
        {
            writer.Write(styles);
        }

        // FixDxfShape takes the zip bytes and returns a rewritten package, which is read back
        // below.
        byte[] repaired = SaveXlsxDxfFixer.FixDxfShape(xlsx.ToArray());

        using var result = new ZipArchive(new MemoryStream(repaired));
        XNamespace ns = main;
        var dxfs = XDocument.Load(result.GetEntry("xl/styles.xml")!.Open()).Root!.Element(ns + "dxfs")!.Elements(ns + "dxf").ToList();
        // The colourless font takes the fill's foreground, red, and the fill becomes solid yellow
        // by taking the old background colour as its foreground.
        Assert.Equal("FFFF0000", dxfs[0].Element(ns + "font")!.Element(ns + "color")!.Attribute("rgb")!.Value);
        var fill = dxfs[0].Element(ns + "fill")!.Element(ns + "patternFill")!;
        Assert.Equal(("solid", "FFFFFF00"), (fill.Attribute("patternType")!.Value, fill.Element(ns + "fgColor")!.Attribute("rgb")!.Value));
        // The empty font takes the green foreground, and that dxf's fill is removed.
        Assert.Equal("FF00B050", dxfs[1].Element(ns + "font")!.Element(ns + "color")!.Attribute("rgb")!.Value);
        Assert.Null(dxfs[1].Element(ns + "fill"));
        // A font that already has a colour is left alone, and its fill keeps its single
        // foreground.
        Assert.Equal("FF0000FF", dxfs[2].Element(ns + "font")!.Element(ns + "color")!.Attribute("rgb")!.Value);
        Assert.Equal("FFFF0000", dxfs[2].Descendants(ns + "fgColor").Single().Attribute("rgb")!.Value);
    }

    [Fact]
    public void SaveJsonScrubber_collapses_only_plain_cell_ranges()
    {
        // The range is wrapped in a minimal sheets document, scrubbed, and read back.
        static string Scrubbed(string range) =>
            (string)JObject.Parse(SaveJsonScrubber.Scrub($$"""{"sheets":[{"conditionalFormats":[{"range":"{{range}}"}]}]}"""))["sheets"]![0]!["conditionalFormats"]![0]!["range"]!;

        // A1:A3 and C5 collapse to their bounding box A1:C5. Dollar signs and spaces around the
        // colon are dropped. A sheet-qualified part is only reduced to a single space, and a plain
        // range is left unchanged.
        Assert.Equal("A1:C5", Scrubbed("A1:A3 C5"));
        Assert.Equal("B2:D4", Scrubbed("$B$2 : $D$3  C4"));
        Assert.Equal("A1 Data!B2", Scrubbed("A1  Data!B2"));
        Assert.Equal("A1:B2", Scrubbed("A1:B2"));
    }

    [Fact]
    public void ConditionalFormatEnricher_maps_each_rule_to_the_editor_type_value_and_colour()
    {
        // Rows 1 to 6 hold their own row numbers, and each row gets one rule of a different kind.
        byte[] bytes = Workbook(package =>
        {
            ExcelWorksheet sheet = package.Workbook.Worksheets.Add("Rules");
            for (int row = 1; row <= 6; row++)
            {
                sheet.Cells[row, 1].Value = row;
            }

            var between = sheet.ConditionalFormatting.AddBetween(new ExcelAddress("A1"));
            (between.Formula, between.Formula2) = ("1", "3");
            between.Style.Fill.BackgroundColor.Color = System.Drawing.Color.LightGreen;
            sheet.ConditionalFormatting.AddContainsText(new ExcelAddress("A2")).Text = "abc";
            // A bottom-percent rule with rank 15 and a dark red font is expected as
            // Bottom10Percentage "15" with RedT. A rule with no style set, like ContainsText,
            // comes out as RedFT.
            var top = sheet.ConditionalFormatting.AddBottomPercent(new ExcelAddress("A3"));
            top.Rank = 15;
            top.Style.Font.Color.Color = System.Drawing.Color.DarkRed;
            // The expression's ">=" comparison against "x" is expected to map to GreaterThan with
            // value x, and the date and data-bar rules carry no value.
            sheet.ConditionalFormatting.AddExpression(new ExcelAddress("A4")).Formula = "$A4>=\"x\"";
            sheet.ConditionalFormatting.AddLast7Days(new ExcelAddress("A5"));
            sheet.ConditionalFormatting.AddDatabar(new ExcelAddress("A6"), System.Drawing.Color.Red);
        });
        // The JSON gives only the sheet name, and the enricher adds conditionalFormats by matching
        // that name.
        string json = """{"Workbook":{"sheets":[{"name":"Rules","rows":[]}]}}""";

        string enriched = ConditionalFormatEnricher.Enrich(json, new MemoryStream(bytes));

        var formats = JObject.Parse(enriched)["Workbook"]!["sheets"]![0]!["conditionalFormats"]!
            .Select(f => ((string?)f["type"], (string?)f["value"], (string?)f["range"], (string?)f["cFColor"])).ToList();
        Assert.Equal(new (string?, string?, string?, string?)[]
        {
            ("Between", "1,3", "A1", "GreenFT"),
            ("ContainsText", "abc", "A2", "RedFT"),
            ("Bottom10Percentage", "15", "A3", "RedT"),
            ("GreaterThan", "x", "A4", "RedFT"),
            ("Last7Days", null, "A5", "RedFT"),
            ("RedDataBar", null, "A6", "RedFT"),
        }, formats);
    }

    [Fact]
    public void ConditionalFormatEnricher_gives_formula_cells_their_cached_value_by_type()
    {
        byte[] bytes = Workbook(package =>
        {
            ExcelWorksheet sheet = package.Workbook.Worksheets.Add("F");
            // The expected values are text "xy", a boolean "TRUE", the date as an
            // invariant-culture OLE serial number, null for the division error, and "5".
            sheet.Cells["A1"].Formula = "\"x\"&\"y\"";
            sheet.Cells["A2"].Formula = "1>0";
            sheet.Cells["A3"].Formula = "DATE(2024,2,29)";
            sheet.Cells["A3"].Style.Numberformat.Format = "yyyy-mm-dd";
            sheet.Cells["A4"].Formula = "1/0";
            sheet.Cells["A5"].Formula = "2.5*2";
        });
        // Five rows each hold one formula cell with a null value for the enricher to fill in.
        var rows = new JArray(Enumerable.Range(0, 5).Select(row =>
            new JObject { ["index"] = row, ["cells"] = new JArray(new JObject { ["formula"] = "=formula", ["value"] = JValue.CreateNull() }) }));
        string json = new JObject { ["Workbook"] = new JObject { ["sheets"] = new JArray(new JObject { ["name"] = "F", ["rows"] = rows }) } }.ToString();

        string enriched = ConditionalFormatEnricher.Enrich(json, new MemoryStream(bytes));

        var values = JObject.Parse(enriched)["Workbook"]!["sheets"]![0]!["rows"]!.Select(r => (string?)r["cells"]![0]!["value"]);
        Assert.Equal(new[] { "xy", "TRUE", new DateTime(2024, 2, 29).ToOADate().ToString(System.Globalization.CultureInfo.InvariantCulture), null, "5" }, values);
    }
}
