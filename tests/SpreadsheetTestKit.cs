/*
 * Builds EPPlus workbooks in memory, wraps them as uploaded form files, and checks what a
 * SpreadsheetController returns. The bytes from Workbook or DataWorkbook go into Form, and the
 * controller's result goes into ErrorCode for failures or Read for returned files.
 */
using System.Drawing;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Primitives;
using OfficeOpenXml;
using ValreDor.Controllers;
using ValreDor.Models;
using Xunit;

namespace IxneNex.Tests;

// Builds the workbooks and forms that the spreadsheet tests send, and reads what comes back.
internal static class SpreadsheetTestKit
{
    /// <summary>
    /// The controller gets a DefaultHttpContext; without one its HttpContext would be null.
    /// </summary>
    internal static SpreadsheetController Controller() =>
        new(null!, NullLogger<SpreadsheetController>.Instance)
        {
            ControllerContext = new ControllerContext { HttpContext = new DefaultHttpContext() },
        };

    internal static byte[] Workbook(Action<ExcelPackage> build, string? password = null)
    {
        using var package = new ExcelPackage();
        build(package);
        package.Workbook.Calculate();
        // Calculate runs before saving so formula results are stored in the file, so B4 in
        // DataWorkbook is saved holding 12.
        using var saved = new MemoryStream();
        // A null password saves an unencrypted package; any other value encrypts it with that
        // password.
        if (password == null)
        {
            package.SaveAs(saved);
        }
        else
        {
            package.SaveAs(saved, password);
        }

        return saved.ToArray();
    }

    // A sheet "Data": Name / 5 / 7 / =SUM(B2:B3) in A1:B4, with "greater than 6" painted red on yellow.
    internal static byte[] DataWorkbook() => Workbook(package =>
    {
        ExcelWorksheet sheet = package.Workbook.Worksheets.Add("Data");
        sheet.Cells["A1"].Value = "Name";
        sheet.Cells["B2"].Value = 5;
        sheet.Cells["B3"].Value = 7;
        sheet.Cells["B4"].Formula = "SUM(B2:B3)";
        // With the formula 6, the rule matches B3 (7) and B4 (12) but not B2 (5).
        var rule = sheet.ConditionalFormatting.AddGreaterThan(new ExcelAddress("B2:B4"));
        rule.Formula = "6";
        rule.Style.Font.Color.Color = Color.Red;
        rule.Style.Fill.BackgroundColor.Color = Color.Yellow;
    });

    internal static FormCollection Form(Dictionary<string, StringValues> fields, params (string Name, string FileName, byte[] Bytes)[] files)
    {
        var collection = new FormFileCollection();
        foreach (var (name, fileName, bytes) in files)
        {
            // Each file gets its own stream and covers all its bytes from offset 0.
            collection.Add(new FormFile(new MemoryStream(bytes), 0, bytes.Length, name, fileName));
        }

        return new FormCollection(fields, collection);
    }

    internal static string ErrorCode(IActionResult result, int status = StatusCodes.Status400BadRequest)
    {
        // Fails the test unless the result is an ObjectResult with the expected status (400 by
        // default) and an ErrorResponse value.
        var error = Assert.IsType<ObjectResult>(result);
        Assert.Equal(status, error.StatusCode);
        return Assert.IsType<ErrorResponse>(error.Value).Error;
    }

    internal static ExcelPackage Read(IActionResult result, string contentType, string? password = null)
    {
        var file = Assert.IsType<FileStreamResult>(result);
        Assert.Equal(contentType, file.ContentType);
        // The returned package reads from the result's stream, so it must be opened with the
        // password the file was saved with.
        return password == null ? new ExcelPackage(file.FileStream) : new ExcelPackage(file.FileStream, password);
    }

    internal const string XlsxType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

    internal const string XlsmType = "application/vnd.ms-excel.sheet.macroEnabled.12";
}
