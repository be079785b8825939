/*
 * Checks the merge endpoint end to end and, directly, several static helpers of
 * SpreadsheetMergeMethods and DocumentMethods. Template builds a workbook with @Field
 * placeholders, formulas and a binding meta sheet, and Merge posts it with a default row to
 * MergeAndRender. The resulting file is read back with EPPlus, or with PdfPig for PDF output. The
 * helper tests load a workbook into Syncfusion through Open, call one helper, then reopen the
 * result with EPPlus through Saved. The font test changes a process-wide environment variable and
 * puts it back in a finally block.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using OfficeOpenXml;
using Syncfusion.XlsIO;
using ValreDor.Helpers;
using Xunit;
using static IxneNex.Tests.SpreadsheetTestKit;
using PdfReader = UglyToad.PdfPig.PdfDocument;

namespace IxneNex.Tests;

public class SpreadsheetMergeTests
{
    /// <summary>
    /// Default row: every value is a string, and Amount carries a currency sign and a thousands
    /// separator, so tests can check that it lands in a cell as the number 1234.5.
    /// </summary>
    private const string Row = """{"Name":"Acme","Amount":"$1,234.50","City":"Paris"}""";

    // "Invoice" with @Field references, a formula on a merged value and one on the "Other" sheet;
    // the meta sheet binds D1 to City.
    private static byte[] Template(string? macro = null) => Workbook(package =>
    {
        // A macro module is added only when a macro is given, and CreateVBAProject has to run
        // first so that VbaProject has a project to add the module to.
        if (macro != null)
        {
            package.Workbook.CreateVBAProject();
            package.Workbook.VbaProject.Modules.AddModule("Greeting").Code = macro;
        }

        ExcelWorksheet invoice = package.Workbook.Worksheets.Add("Invoice");
        invoice.Cells["A1"].Value = "Customer: @Name";
        invoice.Cells["A2"].Value = "Amount";
        invoice.Cells["B2"].Value = "@Amount";
        // This formula reads the merged B2, so once B2 holds 1234.5 the tests expect 2469.
        invoice.Cells["B3"].Formula = "B2*2";
        // This reference points to a sheet that the xlsx test leaves out, and that test expects
        // the formula gone and its value 42 kept.
        invoice.Cells["B4"].Formula = "Other!A1";
        // Row has no Missing key, so this placeholder is expected to stay literal.
        invoice.Cells["C1"].Value = "@Missing";
        package.Workbook.Worksheets.Add("Other").Cells["A1"].Value = 42;
        // The meta sheet has a header row and one binding row, which tells the merge to write the
        // City field into D1 of Invoice.
        ExcelWorksheet meta = package.Workbook.Worksheets.Add(SpreadsheetMergeMethods.MetaSheetName);
        meta.Cells["A1:C2"].LoadFromArrays(new[] { new object[] { "address", "sheet", "field" }, new object[] { "D1", "Invoice", "City" } });
    });

    /// <summary>
    /// The file name's extension decides which template format the controller accepts, and the
    /// template defaults to Template().
    /// </summary>
    private static IActionResult Merge(Dictionary<string, StringValues> fields, byte[]? template = null, string fileName = "invoice.xlsx")
    {
        // TryAdd keeps any row the caller supplied, so tests such as the malformed-row cases send
        // their own value instead of Row.
        fields.TryAdd("row", Row);
        return Controller().MergeAndRender(Form(fields, ("template", fileName, template ?? Template())));
    }

    [Fact]
    public void Merge_to_xlsx_fills_fields_drops_the_meta_sheet_and_keeps_the_included_sheets()
    {
        // includeSheets keeps only Invoice, so Other is dropped and the meta sheet is expected to
        // be removed as well.
        var result = Merge(new() { ["output"] = "xlsx", ["includeSheets"] = """["Invoice"]""", ["watermark"] = "free-plan" });

        Assert.Equal("invoice.xlsx", Assert.IsType<FileStreamResult>(result).FileDownloadName);
        using ExcelPackage merged = Read(result, XlsxType);
        ExcelWorksheet sheet = Assert.Single(merged.Workbook.Worksheets);
        Assert.Equal("Invoice", sheet.Name);
        Assert.Equal("Customer: Acme", sheet.Cells["A1"].Value);
        // The currency string "$1,234.50" is stored as the number 1234.5, not as text.
        Assert.Equal(1234.5, sheet.Cells["B2"].Value);
        Assert.Equal(("B2*2", 2469.0), (sheet.Cells["B3"].Formula, Convert.ToDouble(sheet.Cells["B3"].Value)));
        // An empty formula with value 42 shows the cross-sheet formula was replaced by its result.
        Assert.Equal((string.Empty, 42.0), (sheet.Cells["B4"].Formula, Convert.ToDouble(sheet.Cells["B4"].Value)));
        Assert.Equal("@Missing", sheet.Cells["C1"].Value);
        Assert.Equal("Paris", sheet.Cells["D1"].Value);
        // "&G" is the header code for a picture, so the watermark arrives as one image in the
        // centred header.
        Assert.Equal("&G", sheet.HeaderFooter.OddHeader.CenteredText);
        Assert.Single(sheet.HeaderFooter.Pictures);
    }

    [Fact]
    public void Merge_to_pdf_renders_the_merged_values_on_the_requested_page()
    {
        // No output field is sent here, and the response is still a PDF.
        var result = Merge(new()
        {
            ["pageOrientationPerSheet"] = """{"Invoice":"landscape"}""",
            ["paperSizePerSheet"] = """{"Invoice":"A4"}""",
            ["watermark"] = "free-plan",
        });

        var file = Assert.IsType<FileStreamResult>(result);
        Assert.Equal(("application/pdf", "invoice.pdf"), (file.ContentType, file.FileDownloadName));
        using var pdf = PdfReader.Open(file.FileStream);
        var pages = pdf.GetPages().ToList();
        // A4 is 595 by 842 points, so a width of 842 and a height of 595 confirm landscape.
        Assert.Equal((842, 595), ((int)pages[0].Width, (int)pages[0].Height));
        string text = string.Join("\n", pages.Select(page => page.Text));
        Assert.Contains("Customer: Acme", text);
        Assert.Contains("1234.5", text);
        Assert.Contains("2469", text);
        Assert.Contains("Paris", text);
        // No placeholder text may survive into the rendered page.
        Assert.DoesNotContain("@Name", text);
    }

    [Fact]
    public void Merge_to_pdf_writes_non_ascii_text_in_the_font_that_IXNENEX_FONT_DIR_hands_over()
    {
        string fontDir = Directory.CreateTempSubdirectory().FullName;
        // The test needs this Carlito font installed at the given system path.
        File.Copy("/usr/share/fonts/truetype/crosextra/Carlito-Regular.ttf", Path.Combine(fontDir, "Carlito.ttf"));
        // The old value is kept so that the finally block can restore it; passing null to
        // SetEnvironmentVariable removes the variable.
        string? saved = Environment.GetEnvironmentVariable("IXNENEX_FONT_DIR");
        Environment.SetEnvironmentVariable("IXNENEX_FONT_DIR", fontDir);
        try
        {
            var template = Workbook(package => package.Workbook.Worksheets.Add("Sheet1").Cells["A1"].Value = "Customer: @Customer");
            // This row replaces the default, and the template only refers to Customer.
            var result = Merge(new() { ["row"] = """{"Customer":"Zürich Café — Ødegård"}""" }, template);

            using var pdf = PdfReader.Open(Assert.IsType<FileStreamResult>(result).FileStream);
            var page = pdf.GetPage(1);
            Assert.Contains("Customer: Zürich Café — Ødegård", page.Text);
            // PDF font names can carry a subset tag before the family name, so each glyph's font
            // is checked with EndsWith.
            Assert.All(page.Letters, letter => Assert.EndsWith("Carlito", letter.FontName));
        }
        finally
        {
            Environment.SetEnvironmentVariable("IXNENEX_FONT_DIR", saved);
            Directory.Delete(fontDir, true);
        }
    }

    [Fact]
    public void Merge_to_xlsm_keeps_the_macros_and_the_passwords_encrypt_and_reserve_writing()
    {
        const string macro = "Sub Hello()\r\nEnd Sub\r\n";
        // Both passwords are sent with a macro template and an .xlsm name, so the response keeps
        // that name.
        var result = Merge(new() { ["output"] = "xlsm", ["passwordToOpen"] = "open-sesame", ["passwordToModify"] = "test" }, Template(macro), "invoice.xlsm");

        var file = Assert.IsType<FileStreamResult>(result);
        Assert.Equal("invoice.xlsm", file.FileDownloadName);
        // The stream is read into bytes so that it can be opened twice, once without a password
        // and once with one.
        byte[] bytes = new BinaryReader(file.FileStream).ReadBytes((int)file.FileStream.Length);
        // Opening without the password fails, which shows the file is encrypted.
        Assert.ThrowsAny<Exception>(() => new ExcelPackage(new MemoryStream(bytes)));
        using var opened = new ExcelPackage(new MemoryStream(bytes), "open-sesame");
        Assert.Equal("Customer: Acme", opened.Workbook.Worksheets["Invoice"].Cells["A1"].Value);
        Assert.Contains("Sub Hello()", opened.Workbook.VbaProject.Modules["Greeting"].Code);
        var sharing = opened.Workbook.WorkbookXml.GetElementsByTagName("fileSharing")[0]!;
        // The modify password becomes the reservation value on the fileSharing element, and the
        // test compares the stored value as given.
        Assert.Equal("CBEB", sharing.Attributes!["reservationPassword"]!.Value);
    }

    [Fact]
    public void Merge_rejects_each_missing_or_malformed_field()
    {
        // This goes straight to the controller because Merge would add a row; the first call has
        // no template, the second has no row.
        Assert.Equal("MISSING_FIELD", ErrorCode(Controller().MergeAndRender(Form(new() { ["row"] = Row }))));
        Assert.Equal("MISSING_FIELD", ErrorCode(Controller().MergeAndRender(Form(new(), ("template", "t.xlsx", Template())))));
        // A .csv name is refused even though the bytes are a valid workbook.
        Assert.Equal("UNSUPPORTED_FORMAT", ErrorCode(Merge(new(), fileName: "t.csv")));
        Assert.Equal("INVALID_TEMPLATE", ErrorCode(Merge(new(), template: "not a workbook"u8.ToArray())));
        // The row must be a JSON object of flat values, so an array, truncated JSON and a nested
        // object are each rejected.
        Assert.Equal("INVALID_ROW_DATA", ErrorCode(Merge(new() { ["row"] = "[1]" })));
        Assert.Equal("INVALID_ROW_DATA", ErrorCode(Merge(new() { ["row"] = "{\"Name\":" })));
        Assert.Equal("INVALID_ROW_DATA", ErrorCode(Merge(new() { ["row"] = """{"Name":{"first":"A"}}""" })));
        Assert.Equal("INVALID_INCLUDE_SHEETS", ErrorCode(Merge(new() { ["includeSheets"] = "[1]" })));
        // Each per-sheet map must be a JSON object of non-blank strings, so an array, a number and
        // a blank value each get their own code.
        Assert.Equal("INVALID_PRINT_AREA_PER_SHEET", ErrorCode(Merge(new() { ["printAreaPerSheet"] = "[]" })));
        Assert.Equal("INVALID_PAGE_ORIENTATION_PER_SHEET", ErrorCode(Merge(new() { ["pageOrientationPerSheet"] = """{"Invoice":1}""" })));
        Assert.Equal("INVALID_PAPER_SIZE_PER_SHEET", ErrorCode(Merge(new() { ["paperSizePerSheet"] = """{"Invoice":" "}""" })));
        Assert.Equal("INVALID_BINDINGS", ErrorCode(Merge(new() { ["bindings"] = "{" })));
    }

    [Fact]
    public void Wire_bindings_fill_their_cells_and_skip_malformed_entries()
    {
        // Three bindings: one complete, one missing address and field, and one bare number. Only
        // the complete one fills a cell, and the others raise no error.
        var result = Merge(new() { ["output"] = "xlsx", ["bindings"] = """[{"sheet":"Invoice","address":"E1","field":"Name"},{"sheet":"Invoice"},7]""" });

        using ExcelPackage merged = Read(result, XlsxType);
        Assert.Equal("Acme", merged.Workbook.Worksheets["Invoice"].Cells["E1"].Value);
    }

    private static IWorkbook Open(byte[] bytes) => new ExcelEngine().Excel.Workbooks.Open(new MemoryStream(bytes));

    /// <summary>
    /// The Syncfusion workbook is saved to memory, rewound so that EPPlus reads from the start, and
    /// reopened with EPPlus.
    /// </summary>
    private static ExcelPackage Saved(IWorkbook workbook)
    {
        var saved = new MemoryStream();
        workbook.SaveAs(saved, ExcelSaveType.SaveAsXLS);
        saved.Position = 0;
        return new ExcelPackage(saved);
    }

    [Fact]
    public void WriteCellValue_writes_text_formats_as_text_and_numbers_as_numbers()
    {
        IWorkbook workbook = Open(Workbook(package =>
        {
            ExcelWorksheet sheet = package.Workbook.Worksheets.Add("S");
            // The "@" number format makes A1 a text cell.
            sheet.Cells["A1"].Style.Numberformat.Format = "@";
        }));
        IRange cells = workbook.Worksheets.Single().Range;

        // The cases are a text-formatted cell, a plain decimal, grouped currency, a percent in
        // parentheses, exponent notation and an empty string.
        foreach (var (address, value) in new[] { ("A1", "00123"), ("A2", "12.5"), ("A3", "$1,234.50"), ("A4", "(12%)"), ("A5", "1e5"), ("A6", "") })
        {
            SpreadsheetMergeMethods.WriteCellValue(cells[address], value);
        }

        using ExcelPackage saved = Saved(workbook);
        var values = Enumerable.Range(1, 6).Select(row => saved.Workbook.Worksheets["S"].Cells[row, 1].Value);
        // "(12%)" becomes -0.12, because the parentheses make it negative and the percent divides
        // by 100. "00123" keeps its zeros in the text cell, and "1e5" stays text.
        Assert.Equal(new object?[] { "00123", 12.5, 1234.5, -0.12, "1e5", string.Empty }, values);

        // This only accepts strings that carry formatting: "1,234" gives 1234, while a plain "12",
        // trailing words and a lone "$" return false.
        Assert.True(SpreadsheetMergeMethods.TryParseFormattedNumber("1,234", out double grouped));
        Assert.Equal(1234, grouped);
        Assert.False(SpreadsheetMergeMethods.TryParseFormattedNumber("12", out _));
        Assert.False(SpreadsheetMergeMethods.TryParseFormattedNumber("12 apples%", out _));
        Assert.False(SpreadsheetMergeMethods.TryParseFormattedNumber("$", out _));
    }

    [Fact]
    public void ReplaceFieldRefs_replaces_known_fields_that_start_a_word()
    {
        var row = new Dictionary<string, string> { ["Name"] = "Acme", ["Due_2"] = "May" };

        // A reference is replaced only when the field is known and the @ starts a word, so
        // "mail@Name" and the unknown "@Other" stay; underscores and digits count as part of a
        // name.
        Assert.Equal("Acme pays in May; mail@Name, @Other", SpreadsheetMergeMethods.ReplaceFieldRefs("@Name pays in @Due_2; mail@Name, @Other", row));
    }

    [Fact]
    public void Page_setup_overrides_apply_to_named_sheets_and_skip_bad_values()
    {
        IWorkbook workbook = Open(Workbook(package =>
        {
            package.Workbook.Worksheets.Add("A").Cells["A1"].Value = 1;
            package.Workbook.Worksheets.Add("B").Cells["A1"].Value = 1;
        }));

        // A's reversed lowercase range is expected to come back as $A$1:$C$5, and B's single cell
        // is expected to leave no print area.
        SpreadsheetMergeMethods.ApplyPrintAreaOverrides(workbook, new Dictionary<string, string> { ["A"] = "c5:a1", ["B"] = "A1" });
        // Only the lowercase "landscape" for A takes effect; B's capitalised value is skipped, and
        // sheet C does not exist.
        SpreadsheetMergeMethods.ApplyPageOrientationOverrides(workbook, new Dictionary<string, string> { ["A"] = "landscape", ["B"] = "Landscape", ["C"] = "portrait" });
        SpreadsheetMergeMethods.ApplyPaperSizeOverrides(workbook, new Dictionary<string, string> { ["A"] = "A4", ["B"] = "A1" });

        using ExcelPackage saved = Saved(workbook);
        ExcelPrinterSettings a = saved.Workbook.Worksheets["A"].PrinterSettings;
        Assert.Equal(("'A'!$A$1:$C$5", eOrientation.Landscape, ePaperSize.A4), (a.PrintArea.Address, a.Orientation, a.PaperSize));
        Assert.Null(saved.Workbook.Worksheets["B"].PrinterSettings.PrintArea);
        // B ends up with no pageSetup element at all, so none of its values were written.
        Assert.DoesNotContain("<pageSetup", saved.Workbook.Worksheets["B"].WorksheetXml.OuterXml);
    }

    [Fact]
    public void FlattenConditionalFormats_styles_only_the_cells_a_rule_matches()
    {
        IWorkbook workbook = Open(Workbook(package =>
        {
            ExcelWorksheet sheet = package.Workbook.Worksheets.Add("S");
            sheet.Cells["A1:A4"].LoadFromArrays(new[] { new object[] { 3 }, new object[] { 9 }, new object[] { "overdue" }, new object[] { "paid" } });
            // A1:A2 turn red on yellow when greater than 5, and A3:A4 get a white fill when they
            // contain "due".
            var greater = sheet.ConditionalFormatting.AddGreaterThan(new ExcelAddress("A1:A2"));
            greater.Formula = "5";
            greater.Style.Font.Color.Color = System.Drawing.Color.Red;
            greater.Style.Fill.BackgroundColor.Color = System.Drawing.Color.Yellow;
            var text = sheet.ConditionalFormatting.AddContainsText(new ExcelAddress("A3:A4"));
            text.Text = "due";
            text.Style.Fill.BackgroundColor.Color = System.Drawing.Color.White;
        }));

        SpreadsheetMergeMethods.FlattenConditionalFormats(workbook);

        using ExcelPackage saved = Saved(workbook);
        ExcelWorksheet sheet = saved.Workbook.Worksheets["S"];
        // A1 holds 3 and does not match. A2 holds 9 and gets bold plus the rule's colours. A3
        // contains "due" and is bolded with no fill pattern. A4 does not match.
        Assert.False(sheet.Cells["A1"].Style.Font.Bold);
        Assert.Equal((true, "FFFF0000", "FFFFFF00"), (sheet.Cells["A2"].Style.Font.Bold, sheet.Cells["A2"].Style.Font.Color.Rgb, sheet.Cells["A2"].Style.Fill.BackgroundColor.Rgb));
        Assert.Equal((true, OfficeOpenXml.Style.ExcelFillStyle.None), (sheet.Cells["A3"].Style.Font.Bold, sheet.Cells["A3"].Style.Fill.PatternType));
        Assert.False(sheet.Cells["A4"].Style.Font.Bold);
    }

    [Fact]
    public void ResolveMissingFontFallback_maps_names_then_families_and_leaves_installed_and_symbol_fonts()
    {
        // Calibri maps by name. Arial Black, Consolas and Garamond Pro fall back by family, and
        // Futura and Noto Sans Serif go to Carlito. The installed Carlito, the symbol font and a
        // blank name return null.
        Assert.Equal("Carlito", DocumentMethods.ResolveMissingFontFallback("Calibri"));
        Assert.Equal("Arimo", DocumentMethods.ResolveMissingFontFallback("Arial Black"));
        Assert.Null(DocumentMethods.ResolveMissingFontFallback("Carlito"));
        Assert.Null(DocumentMethods.ResolveMissingFontFallback("Wingdings 3"));
        Assert.Equal("Cousine", DocumentMethods.ResolveMissingFontFallback("Consolas"));
        Assert.Equal("Carlito", DocumentMethods.ResolveMissingFontFallback("Noto Sans Serif"));
        Assert.Equal("Tinos", DocumentMethods.ResolveMissingFontFallback("Garamond Pro"));
        Assert.Equal("Carlito", DocumentMethods.ResolveMissingFontFallback("Futura"));
        Assert.Null(DocumentMethods.ResolveMissingFontFallback(" "));
    }
}
