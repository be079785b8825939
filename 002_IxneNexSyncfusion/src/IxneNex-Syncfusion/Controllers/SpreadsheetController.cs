/*
 * Serves three HTTP endpoints around Syncfusion spreadsheets: opening an uploaded workbook as
 * editor JSON, saving editor JSON back to a file, and merging one row of field values into a
 * template. Open converts the upload through Ej2SpreadsheetGate and then enriches the JSON with
 * conditional formats read from the same upload. Save scrubs the JSON, exports it as xlsx, repairs
 * the dxf parts, and optionally re-saves the bytes as xlsm through XlsIO. Merge parses every form
 * field first, then opens the template and runs the SpreadsheetMergeMethods steps in a fixed order
 * before serializing to pdf, xlsx or xlsm. Every input or open failure becomes an
 * ApiError.BadRequest response with its own error code instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ValreDor.Helpers;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Syncfusion.EJ2.Spreadsheet;
using Syncfusion.Pdf;
using Syncfusion.XlsIO;
using Syncfusion.XlsIORenderer;

namespace ValreDor.Controllers
{
    /// <summary>
    /// API controller for Excel / spreadsheet merge & export. The merge path is
    /// XlsIO + Syncfusion.EJ2.Spreadsheet, logo watermark included, with the merge
    /// steps delegated to the shared helpers in SpreadsheetMergeMethods.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    public class SpreadsheetController : ControllerBase
    {
        private readonly IWebHostEnvironment _hostEnvironment;
        /// <summary>
        /// Used for the controller's own warnings and passed into every helper that logs, so helper
        /// messages share this category.
        /// </summary>
        private readonly ILogger<SpreadsheetController> _logger;

        public SpreadsheetController(IWebHostEnvironment environment, ILogger<SpreadsheetController> logger)
        {
            _hostEnvironment = environment;
            _logger = logger;
        }

        // POST api/spreadsheet/open
        // Open an .xlsx/.xlsm template and return its workbook JSON for the
        // front-end spreadsheet editor. Failures become a 400 response.
        [HttpPost("open")]
        public IActionResult Open(IFormCollection openRequest)
        {
            // A zero-length first file counts the same as no file. Only Files[0] is ever read, and
            // any further uploaded files are ignored.
            if (openRequest.Files.Count == 0 || openRequest.Files[0].Length == 0)
            {
                return ApiError.BadRequest(HttpContext, _logger, "INVALID_TEMPLATE", "Missing or empty file in 'open' request.");
            }

            var uploaded = openRequest.Files[0];
            var ext = Path.GetExtension(uploaded.FileName).ToLowerInvariant();
            // The extension is lower-cased, so ".XLSX" passes, and a name with no extension at all
            // also passes. "data.xls", for example, is rejected with UNSUPPORTED_FORMAT.
            if (ext != ".xlsx" && ext != ".xlsm" && ext != string.Empty)
            {
                return ApiError.BadRequest(HttpContext, _logger, "UNSUPPORTED_FORMAT", $"Unsupported template extension '{ext}'. Expected .xlsx or .xlsm.");
            }

            // Password failures get their own error code so the front-end can ask for
            // the password; every other failure includes the upstream message.
            var openArgs = new OpenRequest { File = uploaded };
            string initialWorkbookJson;
            try
            {
                // The gate converts the upload into the JSON string the front-end editor loads.
                // Any exception it throws is sorted by the two catch clauses below.
                initialWorkbookJson = Ej2SpreadsheetGate.Open(openArgs, _logger);
            }
            catch (Exception ex) when (IsPasswordRequired(ex))
            {
                // The filtered clause is tested first. An exception whose message mentions a
                // password or encryption maps to ENCRYPTED_TEMPLATE, and anything else falls
                // through to INVALID_TEMPLATE with the original message.
                return ApiError.BadRequest(HttpContext, _logger, "ENCRYPTED_TEMPLATE", "Password required");
            }
            catch (Exception ex)
            {
                return ApiError.BadRequest(HttpContext, _logger, "INVALID_TEMPLATE",
                    $"Failed to open template: {ex.Message}");
            }

            // Post-process: enrich the EJ2 JSON with conditional-format entries lifted
            // from the source bytes.
            try
            {
                // A fresh read stream is opened on the form file, so the enricher reads the
                // original uploaded bytes rather than anything the gate produced.
                using var uploadStream = uploaded.OpenReadStream();
                initialWorkbookJson = ConditionalFormatEnricher.Enrich(initialWorkbookJson, uploadStream, _logger);
            }
            catch (Exception ex)
            {
                // Enrichment is best-effort. A failure is only logged, and the unenriched JSON is
                // still returned with a success status.
                _logger.LogWarning(ex, "Conditional-format enrichment threw; returning EJ2 JSON unmodified");
            }

            // The JSON string is written as-is, without being parsed or re-serialized.
            return Content(initialWorkbookJson, "application/json");
        }

        /// <summary>
        /// Case-insensitive substring test on the exception message. "File is Encrypted", for
        /// example, matches, while a null message becomes empty and never matches.
        /// </summary>
        private static bool IsPasswordRequired(Exception ex)
        {
            var msg = ex.Message ?? string.Empty;
            return msg.Contains("password", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("encrypted", StringComparison.OrdinalIgnoreCase);
        }

        // POST api/spreadsheet/save
        // Export the passed data to a byte stream. It is saved as an xlsx file, or
        // re-saved as a macro-enabled xlsm file when saveType is "Xlsm".
        [HttpPost("save")]
        public IActionResult Save(IFormCollection saveRequest)
        {
            // A missing form key gives an empty string here, so an absent field and a blank field
            // both reach MISSING_FIELD.
            string initialWorkbookJson = saveRequest["JSONData"].ToString();
            if (string.IsNullOrWhiteSpace(initialWorkbookJson))
            {
                return ApiError.BadRequest(HttpContext, _logger, "MISSING_FIELD", "Missing required form field 'JSONData' (workbook JSON).");
            }

            string fileName = saveRequest["fileName"].ToString();
            if (string.IsNullOrWhiteSpace(fileName))
            {
                // The fallback name is used both as the download name and, without its extension,
                // as the export file name.
                fileName = "workbook.xlsx";
            }

            // Only the value "Xlsm", in any letter case, selects the macro path. A missing or
            // different saveType yields a plain xlsx.
            bool saveAsMacroEnabled = saveRequest["saveType"].ToString().Equals("Xlsm", StringComparison.OrdinalIgnoreCase);

            // The JSON is scrubbed before export, so the gate only ever sees the scrubbed
            // workbook.
            initialWorkbookJson = SaveJsonScrubber.Scrub(initialWorkbookJson, _logger);

            // The export format is always Xlsx, even when macro output is requested; the xlsm is
            // produced afterwards from these bytes. FileName drops the extension, so "report.xlsm"
            // is passed as "report".
            var ej2SaveArgs = new SaveSettings
            {
                JSONData = initialWorkbookJson,
                FileName = Path.GetFileNameWithoutExtension(fileName),
                SaveType = Syncfusion.EJ2.Spreadsheet.SaveType.Xlsx,
                PdfLayoutSettings = "{}",
            };

            var ej2Stream = Ej2SpreadsheetGate.Save(ej2SaveArgs);

            // Capture the saved bytes into an in-memory buffer and apply the
            // <dxf> fix-up pass before returning them.
            byte[] savedBytes;
            using (var capture = new MemoryStream())
            {
                // The export stream is rewound before copying, so CopyTo captures the whole file
                // whatever position the stream was left at.
                ej2Stream.FileStream.Position = 0;
                ej2Stream.FileStream.CopyTo(capture);
                savedBytes = capture.ToArray();
            }
            // The dxf repair runs before the branch, so both the xlsx response and the macro
            // re-save start from the repaired bytes.
            savedBytes = SaveXlsxDxfFixer.FixDxfShape(savedBytes, _logger);

            if (!saveAsMacroEnabled)
            {
                // The download name is the caller's fileName unchanged, not adjusted to match the
                // content type.
                return new FileStreamResult(new MemoryStream(savedBytes), ej2Stream.ContentType)
                {
                    FileDownloadName = fileName,
                };
            }

            // The repaired bytes are reopened in XlsIO and saved with SaveAsMacro. macroStream is
            // filled completely before the engine is disposed at the end of the using block, and
            // the returned FileStreamResult takes over the stream.
            using (var excelEngine = new ExcelEngine())
            {
                IApplication application = excelEngine.Excel;
                application.DefaultVersion = ExcelVersion.Xlsx;
                IWorkbook workbook = application.Workbooks.Open(new MemoryStream(savedBytes));
                workbook.Version = ExcelVersion.Xlsx;
                var macroStream = new MemoryStream();
                workbook.SaveAs(macroStream, ExcelSaveType.SaveAsMacro);
                macroStream.Position = 0;
                return new FileStreamResult(macroStream, "application/vnd.ms-excel.sheet.macroEnabled.12")
                {
                    FileDownloadName = fileName,
                };
            }
        }

        // POST api/spreadsheet/merge
        // Merge one row of field values into an uploaded template and render it
        // as pdf (default), xlsx or xlsm.
        [HttpPost("merge")]
        public IActionResult MergeAndRender(IFormCollection data)
        {
            // A file part named "template" is preferred. Otherwise the first uploaded file of any
            // name is used.
            IFormFile? template = data.Files.GetFile("template");
            if (template == null && data.Files.Count > 0)
            {
                template = data.Files[0];
            }
            if (template == null || template.Length == 0)
            {
                return ApiError.BadRequest(HttpContext, _logger, "MISSING_FIELD", "Missing required form field 'template' (XLSX/XLSM file).");
            }

            var ext = Path.GetExtension(template.FileName).ToLowerInvariant();
            // Same extension rule as Open: .xlsx, .xlsm or no extension, compared in lower case.
            if (ext != ".xlsx" && ext != ".xlsm" && ext != string.Empty)
            {
                return ApiError.BadRequest(HttpContext, _logger, "UNSUPPORTED_FORMAT", $"Unsupported template extension '{ext}'. Expected .xlsx or .xlsm.");
            }

            string rowJson = data["row"].ToString();
            if (string.IsNullOrWhiteSpace(rowJson))
            {
                return ApiError.BadRequest(HttpContext, _logger, "MISSING_FIELD", "Missing required form field 'row' (JSON object of field values).");
            }

            IReadOnlyDictionary<string, string> row;
            try
            {
                // ParseRowJson throws JsonException for malformed text and ArgumentException for a
                // non-object root or a non-scalar value. Both map to INVALID_ROW_DATA with
                // different messages.
                row = ParseRowJson(rowJson);
            }
            catch (JsonException ex)
            {
                return ApiError.BadRequest(HttpContext, _logger, "INVALID_ROW_DATA", $"Form field 'row' is not valid JSON: {ex.Message}");
            }
            catch (ArgumentException ex)
            {
                return ApiError.BadRequest(HttpContext, _logger, "INVALID_ROW_DATA", $"Form field 'row' is invalid: {ex.Message}");
            }

            // An unknown output value never fails the request; it falls back to pdf with a logged
            // warning.
            string output = ParseOutputFormat(data);

            // Each optional field below follows the same pattern. Absent or blank input yields an
            // empty collection, and bad JSON or a wrong shape returns that field's own error code.
            List<string> includeSheets;
            try
            {
                includeSheets = ParseIncludeSheets(data);
            }
            catch (JsonException ex)
            {
                return ApiError.BadRequest(HttpContext, _logger, "INVALID_INCLUDE_SHEETS", $"Form field 'includeSheets' is not valid JSON: {ex.Message}");
            }
            catch (ArgumentException ex)
            {
                return ApiError.BadRequest(HttpContext, _logger, "INVALID_INCLUDE_SHEETS", $"Form field 'includeSheets' is invalid: {ex.Message}");
            }

            Dictionary<string, string> printAreaPerSheet;
            try
            {
                printAreaPerSheet = ParseStringMapField(data, "printAreaPerSheet");
            }
            catch (JsonException ex)
            {
                return ApiError.BadRequest(HttpContext, _logger, "INVALID_PRINT_AREA_PER_SHEET", $"Form field 'printAreaPerSheet' is not valid JSON: {ex.Message}");
            }
            catch (ArgumentException ex)
            {
                return ApiError.BadRequest(HttpContext, _logger, "INVALID_PRINT_AREA_PER_SHEET", $"Form field 'printAreaPerSheet' is invalid: {ex.Message}");
            }

            Dictionary<string, string> pageOrientationPerSheet;
            try
            {
                pageOrientationPerSheet = ParseStringMapField(data, "pageOrientationPerSheet");
            }
            catch (JsonException ex)
            {
                return ApiError.BadRequest(HttpContext, _logger, "INVALID_PAGE_ORIENTATION_PER_SHEET", $"Form field 'pageOrientationPerSheet' is not valid JSON: {ex.Message}");
            }
            catch (ArgumentException ex)
            {
                return ApiError.BadRequest(HttpContext, _logger, "INVALID_PAGE_ORIENTATION_PER_SHEET", $"Form field 'pageOrientationPerSheet' is invalid: {ex.Message}");
            }

            Dictionary<string, string> paperSizePerSheet;
            try
            {
                paperSizePerSheet = ParseStringMapField(data, "paperSizePerSheet");
            }
            catch (JsonException ex)
            {
                return ApiError.BadRequest(HttpContext, _logger, "INVALID_PAPER_SIZE_PER_SHEET", $"Form field 'paperSizePerSheet' is not valid JSON: {ex.Message}");
            }
            catch (ArgumentException ex)
            {
                return ApiError.BadRequest(HttpContext, _logger, "INVALID_PAPER_SIZE_PER_SHEET", $"Form field 'paperSizePerSheet' is invalid: {ex.Message}");
            }

            // The watermark text is passed through raw and may be empty. ApplyWatermark also
            // receives the output format and the logo path.
            string watermark = data["watermark"].ToString();
            // Blank passwords become null, which makes ApplyPasswordProtection skip them entirely.
            string? passwordToOpen = NullIfBlank(data["passwordToOpen"].ToString());
            string? passwordToModify = NullIfBlank(data["passwordToModify"].ToString());

            List<SpreadsheetMergeMethods.MetaBinding> wireBindings;
            try
            {
                // ParseBindings rejects only invalid JSON or a non-array root. Malformed entries
                // inside the array are dropped and counted in a warning rather than failing the
                // request.
                wireBindings = ParseBindings(data);
            }
            catch (JsonException ex)
            {
                return ApiError.BadRequest(HttpContext, _logger, "INVALID_BINDINGS", $"Form field 'bindings' is not valid JSON: {ex.Message}");
            }
            catch (ArgumentException ex)
            {
                return ApiError.BadRequest(HttpContext, _logger, "INVALID_BINDINGS", $"Form field 'bindings' is invalid: {ex.Message}");
            }

            // The upload is copied into a MemoryStream and rewound, so XlsIO reads a seekable
            // stream from the start.
            using var templateStream = new MemoryStream();
            template.CopyTo(templateStream);
            templateStream.Position = 0;

            using var excelEngine = new ExcelEngine();
            IApplication application = excelEngine.Excel;
            application.DefaultVersion = ExcelVersion.Xlsx;
            // The font substitution handler is attached before the workbook is opened and
            // rendered, so it is in place for every later step that needs fonts.
            application.SubstituteFont += DocumentMethods.Spreadsheet_SubstituteFont;

            IWorkbook workbook;
            try
            {
                // Automatic lets XlsIO detect the file format itself, which fits the extension
                // check accepting files without an extension.
                workbook = application.Workbooks.Open(templateStream, ExcelOpenType.Automatic);
            }
            catch (Exception ex)
            {
                return ApiError.BadRequest(HttpContext, _logger, "INVALID_TEMPLATE", $"Failed to open template: {ex.Message}");
            }

            // If a meta sheet exists but TryReadMetaBindings returns null, metaSheet is reset to
            // null. The sheet then stays in the workbook as an ordinary sheet: it is not passed to
            // the cell scan and not dropped.
            IWorksheet? metaSheet = SpreadsheetMergeMethods.FindMetaSheet(workbook);
            List<SpreadsheetMergeMethods.MetaBinding>? metaBindings = null;
            if (metaSheet != null)
            {
                metaBindings = SpreadsheetMergeMethods.TryReadMetaBindings(metaSheet);
                if (metaBindings == null)
                {
                    metaSheet = null;
                }
            }

            // boundCells collects the (sheet, row, column) keys written by explicit bindings.
            // Meta-sheet bindings are applied first and wire bindings from the form second, and
            // the union is handed to the cell scan.
            HashSet<(string, int, int)> boundCells = metaBindings != null
                ? SpreadsheetMergeMethods.ApplyBindings(workbook, metaBindings, row)
                : new HashSet<(string, int, int)>();

            if (wireBindings.Count > 0)
            {
                var wireBoundCells = SpreadsheetMergeMethods.ApplyWireBindings(workbook, wireBindings, row);
                foreach (var cell in wireBoundCells)
                {
                    boundCells.Add(cell);
                }
            }

            // The cell scan runs while the meta sheet still exists, because it receives that
            // sheet. DropMetaSheet only runs afterwards.
            SpreadsheetMergeMethods.ApplyCellScan(workbook, metaSheet, boundCells, row);
            if (metaSheet != null)
            {
                SpreadsheetMergeMethods.DropMetaSheet(workbook, metaSheet);
            }

            // Sheets are removed before the per-sheet print area, orientation and paper size
            // overrides are applied, so the overrides only meet sheets that remain.
            SpreadsheetMergeMethods.RemoveExcludedSheets(workbook, includeSheets, _logger);
            SpreadsheetMergeMethods.ApplyPrintAreaOverrides(workbook, printAreaPerSheet, _logger);
            SpreadsheetMergeMethods.ApplyPageOrientationOverrides(workbook, pageOrientationPerSheet, _logger);
            SpreadsheetMergeMethods.ApplyPaperSizeOverrides(workbook, paperSizePerSheet, _logger);
            // The logo path is built from the application base directory, not from the injected
            // host environment.
            SpreadsheetMergeMethods.ApplyWatermark(workbook, watermark, output, Path.Combine(AppContext.BaseDirectory, "Assets", "logo.png"), _logger);
            // Broken formulas are stripped before recalculation is enabled, and conditional
            // formats are flattened last, just before serialization.
            SpreadsheetMergeMethods.StripBrokenFormulas(workbook, _logger);
            SpreadsheetMergeMethods.EnableRecalculation(workbook);
            SpreadsheetMergeMethods.FlattenConditionalFormats(workbook, _logger);

            try
            {
                FileStreamResult result;
                // output has already been limited to pdf, xlsx or xlsm by ParseOutputFormat, so
                // the default branch is the pdf case.
                switch (output)
                {
                    case "xlsx":
                        result = SerializeXlsx(workbook, template.FileName, passwordToOpen, passwordToModify);
                        break;
                    case "xlsm":
                        result = SerializeXlsm(workbook, template.FileName, passwordToOpen, passwordToModify);
                        break;
                    default:
                        result = SerializePdf(workbook, template.FileName);
                        break;
                }
                return result;
            }
            catch (Exception ex)
            {
                // Any serialization or rendering failure is reported as INVALID_TEMPLATE, with the
                // target format named in the message.
                return ApiError.BadRequest(HttpContext, _logger, "INVALID_TEMPLATE", $"Failed to render template to {output}: {ex.Message}");
            }
        }

        /// <summary>
        /// Matching is exact and case-sensitive: "PDF" logs a warning and becomes pdf, while an
        /// empty value becomes pdf with no warning.
        /// </summary>
        private string ParseOutputFormat(IFormCollection data)
        {
            string output = data["output"].ToString();
            if (string.IsNullOrEmpty(output))
            {
                return "pdf";
            }

            if (output == "pdf" || output == "xlsx" || output == "xlsm")
            {
                return output;
            }

            _logger.LogWarning("Unrecognised 'output' form-field value '{Output}'; defaulting to 'pdf' [CorrelationId={CorrelationId}]",
                output, ApiError.GetCorrelationId(HttpContext));
            return "pdf";
        }

        private FileStreamResult SerializePdf(IWorkbook workbook, string templateFileName)
        {
            // PDF rendering fits all columns of each sheet onto one page width. No password
            // options reach this path.
            var renderer = new XlsIORenderer();
            var settings = new XlsIORendererSettings { LayoutOptions = LayoutOptions.FitAllColumnsOnOnePage };
            PdfDocument pdfDocument = renderer.ConvertToPDF(workbook, settings);
            var pdfStream = new MemoryStream();
            pdfDocument.Save(pdfStream);
            // The PDF document is saved into the stream and closed, and the stream is rewound so
            // the response body starts at byte zero.
            pdfDocument.Close();
            pdfStream.Position = 0;
            return new FileStreamResult(pdfStream, "application/pdf")
            {
                FileDownloadName = BuildDownloadName(templateFileName, "pdf"),
            };
        }

        private FileStreamResult SerializeXlsx(IWorkbook workbook, string templateFileName, string? passwordToOpen, string? passwordToModify)
        {
            // Version is set and the passwords are applied before SaveAs, so both are part of the
            // written file.
            workbook.Version = ExcelVersion.Xlsx;
            ApplyPasswordProtection(workbook, passwordToOpen, passwordToModify);
            var xlsxStream = new MemoryStream();
            workbook.SaveAs(xlsxStream, ExcelSaveType.SaveAsXLS);
            xlsxStream.Position = 0;
            return new FileStreamResult(xlsxStream, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet")
            {
                FileDownloadName = BuildDownloadName(templateFileName, "xlsx"),
            };
        }

        private FileStreamResult SerializeXlsm(IWorkbook workbook, string templateFileName, string? passwordToOpen, string? passwordToModify)
        {
            // Same sequence as SerializeXlsx, but saved with SaveAsMacro and returned under the
            // macro-enabled content type.
            workbook.Version = ExcelVersion.Xlsx;
            ApplyPasswordProtection(workbook, passwordToOpen, passwordToModify);
            var xlsmStream = new MemoryStream();
            workbook.SaveAs(xlsmStream, ExcelSaveType.SaveAsMacro);
            xlsmStream.Position = 0;
            return new FileStreamResult(xlsmStream, "application/vnd.ms-excel.sheet.macroEnabled.12")
            {
                FileDownloadName = BuildDownloadName(templateFileName, "xlsm"),
            };
        }

        /// <summary>
        /// The two passwords are applied independently. Either, both or neither may be set, and a
        /// null one leaves that protection untouched.
        /// </summary>
        private static void ApplyPasswordProtection(IWorkbook workbook, string? passwordToOpen, string? passwordToModify)
        {
            if (passwordToOpen != null)
            {
                workbook.PasswordToOpen = passwordToOpen;
            }
            if (passwordToModify != null)
            {
                workbook.SetWriteProtectionPassword(passwordToModify);
            }
        }

        private static string? NullIfBlank(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }

        /// <summary>
        /// Only the extension changes: "Invoice.xlsm" with "pdf" becomes "Invoice.pdf", and an
        /// empty template name becomes "merged.pdf".
        /// </summary>
        private static string BuildDownloadName(string templateFileName, string ext)
        {
            string baseName = string.IsNullOrEmpty(templateFileName) ? "merged.xlsx" : templateFileName;
            return Path.ChangeExtension(baseName, ext);
        }

        /// <summary>
        /// Keys are compared ordinally, so field names are case-sensitive, and each value is
        /// reduced to a string by CoerceToString.
        /// </summary>
        private static IReadOnlyDictionary<string, string> ParseRowJson(string json)
        {
            JToken root = JToken.Parse(json);
            if (root.Type != JTokenType.Object)
            {
                throw new ArgumentException("Expected a JSON object at the top level.");
            }

            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (JProperty property in ((JObject)root).Properties())
            {
                values[property.Name] = CoerceToString(property.Value);
            }
            return values;
        }

        /// <summary>
        /// The root must be an array of strings, and any non-string item rejects the whole field.
        /// Whitespace-only names are skipped, so ["Sheet1"," ","Summary"] yields Sheet1 and
        /// Summary.
        /// </summary>
        private static List<string> ParseIncludeSheets(IFormCollection data)
        {
            string json = data["includeSheets"].ToString();
            if (string.IsNullOrWhiteSpace(json))
            {
                return new List<string>();
            }

            JToken root = JToken.Parse(json);
            if (root.Type != JTokenType.Array)
            {
                throw new ArgumentException("Expected a JSON array of worksheet names.");
            }

            var sheets = new List<string>();
            foreach (JToken item in (JArray)root)
            {
                if (item.Type != JTokenType.String)
                {
                    throw new ArgumentException($"Expected string worksheet names, got {item.Type}.");
                }
                string? name = item.Value<string>();
                if (!string.IsNullOrWhiteSpace(name))
                {
                    sheets.Add(name);
                }
            }
            return sheets;
        }

        /// <summary>
        /// Stricter than ParseIncludeSheets: a whitespace-only value throws instead of being
        /// skipped. For example, {"Sheet1":""} fails with "Empty value for key 'Sheet1'".
        /// </summary>
        private static Dictionary<string, string> ParseStringMapField(IFormCollection data, string fieldName)
        {
            string json = data[fieldName].ToString();
            if (string.IsNullOrWhiteSpace(json))
            {
                return new Dictionary<string, string>(StringComparer.Ordinal);
            }

            JToken root = JToken.Parse(json);
            if (root.Type != JTokenType.Object)
            {
                throw new ArgumentException("Expected a JSON object of { sheetName: value } entries.");
            }

            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (JProperty property in ((JObject)root).Properties())
            {
                if (property.Value.Type != JTokenType.String)
                {
                    throw new ArgumentException($"Expected string values, got {property.Value.Type} for key '{property.Name}'.");
                }
                string? value = property.Value.Value<string>();
                if (string.IsNullOrWhiteSpace(value))
                {
                    throw new ArgumentException($"Empty value for key '{property.Name}'.");
                }
                map[property.Name] = value;
            }
            return map;
        }

        /// <summary>
        /// Each entry must be an object whose sheet, address and field are non-empty strings. For
        /// example, [{"sheet":"S","address":"A1","field":"name"}, 5, {"sheet":"S"}] yields one
        /// binding and one warning reporting 2 dropped.
        /// </summary>
        private List<SpreadsheetMergeMethods.MetaBinding> ParseBindings(IFormCollection data)
        {
            string json = data["bindings"].ToString();
            if (string.IsNullOrWhiteSpace(json))
            {
                return new List<SpreadsheetMergeMethods.MetaBinding>();
            }

            JToken root = JToken.Parse(json);
            if (root.Type != JTokenType.Array)
            {
                throw new ArgumentException("Expected a JSON array of {sheet, address, field} entries.");
            }

            var bindings = new List<SpreadsheetMergeMethods.MetaBinding>();
            int dropped = 0;
            foreach (JToken item in (JArray)root)
            {
                if (item.Type != JTokenType.Object)
                {
                    dropped++;
                    continue;
                }

                var entry = (JObject)item;
                string? sheet = StringOrNull(entry["sheet"]);
                string? address = StringOrNull(entry["address"]);
                string? field = StringOrNull(entry["field"]);
                // IsNullOrEmpty lets whitespace-only strings through as valid values. A non-string
                // value, such as a numeric address, was already turned into null by StringOrNull
                // and is dropped here.
                if (string.IsNullOrEmpty(sheet) || string.IsNullOrEmpty(address) || string.IsNullOrEmpty(field))
                {
                    dropped++;
                    continue;
                }

                bindings.Add(new SpreadsheetMergeMethods.MetaBinding(sheet, address, field));
            }

            if (dropped > 0)
            {
                _logger.LogWarning("Dropped {Count} malformed entry/entries from 'bindings' form field (missing sheet/address/field, wrong types, or empty strings) [CorrelationId={CorrelationId}]",
                    dropped, ApiError.GetCorrelationId(HttpContext));
            }
            return bindings;
        }

        /// <summary>
        /// Only JSON string tokens are accepted. Numbers and other types return null rather than
        /// being converted.
        /// </summary>
        private static string? StringOrNull(JToken? token)
        {
            if (token == null || token.Type != JTokenType.String)
            {
                return null;
            }
            return token.Value<string>();
        }

        /// <summary>
        /// Every scalar is formatted with the invariant culture: 3 becomes "3", 2.5 becomes "2.5"
        /// through round-trip "R", true becomes "true", and null becomes empty. Date tokens, which
        /// Newtonsoft's default date parsing can produce from date-like strings, are written in
        /// round-trip "o" form.
        /// </summary>
        private static string CoerceToString(JToken value)
        {
            switch (value.Type)
            {
                case JTokenType.Null:
                    return string.Empty;
                case JTokenType.String:
                    return value.Value<string>() ?? string.Empty;
                case JTokenType.Integer:
                    return value.Value<long>().ToString(CultureInfo.InvariantCulture);
                case JTokenType.Float:
                    return value.Value<double>().ToString("R", CultureInfo.InvariantCulture);
                case JTokenType.Boolean:
                    return value.Value<bool>() ? "true" : "false";
                case JTokenType.Date:
                    return value.Value<DateTime>().ToString("o", CultureInfo.InvariantCulture);
                default:
                    // Arrays and objects throw an ArgumentException, which MergeAndRender reports
                    // as INVALID_ROW_DATA.
                    throw new ArgumentException($"Unsupported value type for field — expected scalar, got {value.Type}.");
            }
        }
    }
}
