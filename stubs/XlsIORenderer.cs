// Stand-in for Syncfusion's XlsIORenderer. A renderer is not rebuilt: this plain stand-in lays
// out each sheet's print area (else its used range) as the cells' display text on PDF pages of
// the sheet's paper size and orientation, all columns fitted to the page width, and writes them
// with SkiaSharp, which embeds the fonts it draws with. Helvetica, Times and Courier are drawn in
// the installed sans-serif, serif and monospace fonts; for any other font it raises
// IApplication.SubstituteFont and draws with the font stream it is handed, else with the installed
// font of the alternate name (or the system's default font).
using OfficeOpenXml;
using SkiaSharp;
using Syncfusion.Pdf;
using Syncfusion.XlsIO;

namespace Syncfusion.XlsIORenderer;

public enum LayoutOptions
{
    FitAllColumnsOnOnePage,
}

public class XlsIORendererSettings
{
    public LayoutOptions LayoutOptions { get; set; }
}

public class XlsIORenderer
{
    private const double Margin = 36;

    // Points in one unit of column width (the width of a '0' in the default font).
    private const double PointsPerCharacter = 5.7;

    // The standard PDF fonts, and the generic families they are drawn in.
    private static readonly Dictionary<string, string> StandardFamilies = new()
    {
        ["Helvetica"] = "sans-serif",
        ["Times"] = "serif",
        ["Courier"] = "monospace",
    };

    // Portrait page sizes in points.
    private static readonly Dictionary<ePaperSize, (double Width, double Height)> PaperSizes = new()
    {
        [ePaperSize.Letter] = (612, 792),
        [ePaperSize.Tabloid] = (792, 1224),
        [ePaperSize.Legal] = (612, 1008),
        [ePaperSize.Statement] = (396, 612),
        [ePaperSize.Executive] = (522, 756),
        [ePaperSize.A3] = (842, 1191),
        [ePaperSize.A4] = (595, 842),
        [ePaperSize.A5] = (420, 595),
        [ePaperSize.B4] = (729, 1032),
        [ePaperSize.B5] = (516, 729),
        [ePaperSize.Folio] = (612, 936),
        [ePaperSize.Quarto] = (610, 780),
        [ePaperSize.A2] = (1191, 1684),
    };

    public PdfDocument ConvertToPDF(IWorkbook workbook, XlsIORendererSettings settings)
    {
        using var output = new MemoryStream();
        using var document = SKDocument.CreatePdf(output);
        using var paint = new SKPaint { IsAntialias = true };
        var fonts = new Fonts(((Workbook)workbook).Application);
        int pages = 0;
        foreach (Worksheet worksheet in workbook.Worksheets)
        {
            ExcelWorksheet sheet = worksheet.Sheet;
            ExcelAddressBase? area = sheet.PrinterSettings.PrintArea ?? sheet.Dimension;
            if (area == null)
            {
                continue;
            }

            // EPPlus cannot read back a page setup that the file leaves out, so it is read from the sheet's XML.
            var pageSetup = sheet.WorksheetXml.GetElementsByTagName("pageSetup").Cast<System.Xml.XmlElement>().FirstOrDefault();
            var paperSize = (ePaperSize)(int.TryParse(pageSetup?.GetAttribute("paperSize"), out int code) ? code : (int)ePaperSize.Letter);
            var (width, height) = PaperSizes.GetValueOrDefault(paperSize, PaperSizes[ePaperSize.Letter]);
            if (pageSetup?.GetAttribute("orientation") == "landscape")
            {
                (width, height) = (height, width);
            }

            double[] columnWidths = Enumerable.Range(area.Start.Column, area.End.Column - area.Start.Column + 1)
                .Select(column => sheet.Column(column).Width * PointsPerCharacter).ToArray();
            double scale = Math.Min(1, (width - 2 * Margin) / columnWidths.Sum());

            // Skia's page coordinates run down from the top left corner.
            SKCanvas? page = null;
            double top = 0;
            for (int row = area.Start.Row; row <= area.End.Row; row++)
            {
                double rowHeight = sheet.Row(row).Height * scale;
                if (page == null || top + rowHeight > height - Margin)
                {
                    if (page != null)
                    {
                        document.EndPage();
                    }

                    page = document.BeginPage((float)width, (float)height);
                    pages++;
                    top = Margin;
                }

                top += rowHeight;
                double left = Margin;
                for (int i = 0; i < columnWidths.Length; i++)
                {
                    ExcelRange cell = sheet.Cells[row, area.Start.Column + i];
                    if (cell.Text.Length > 0)
                    {
                        using var font = new SKFont(fonts.Get(cell.Style.Font.Name, cell.Style.Font.Bold), (float)(cell.Style.Font.Size * scale));
                        page.DrawText(cell.Text, (float)(left + 2 * scale), (float)(top - rowHeight / 4), SKTextAlign.Left, font, paint);
                    }

                    left += columnWidths[i] * scale;
                }
            }

            if (page != null)
            {
                document.EndPage();
            }
        }

        // Skia writes nothing for a document without pages, so one with nothing to print gets a blank page.
        if (pages == 0)
        {
            var (width, height) = PaperSizes[ePaperSize.Letter];
            document.BeginPage((float)width, (float)height);
            document.EndPage();
        }

        document.Close();
        return new PdfDocument(output.ToArray());
    }

    // The typefaces drawn with, and the substitutions asked for, once each.
    private sealed class Fonts
    {
        private readonly Application application;
        private readonly Dictionary<string, (SKTypeface? Handed, string Family)> substitutions = new();
        private readonly Dictionary<(string Family, bool Bold), SKTypeface> installed = new();

        internal Fonts(Application application)
        {
            this.application = application;
        }

        internal SKTypeface Get(string name, bool bold)
        {
            string? family = StandardFamilies.FirstOrDefault(standard => name.StartsWith(standard.Key, StringComparison.OrdinalIgnoreCase)).Value;
            if (family == null)
            {
                if (!substitutions.TryGetValue(name, out var substitution))
                {
                    var args = application.RaiseSubstituteFont(name);
                    SKTypeface? handed = args.AlternateFontStream != null ? SKTypeface.FromStream(args.AlternateFontStream) : null;
                    substitution = substitutions[name] = (handed, args.AlternateFontName ?? name);
                }

                if (substitution.Handed is { } typeface)
                {
                    return typeface;
                }

                family = substitution.Family;
            }

            if (!installed.TryGetValue((family, bold), out var match))
            {
                var style = bold ? SKFontStyle.Bold : SKFontStyle.Normal;
                match = installed[(family, bold)] = SKFontManager.Default.MatchFamily(family, style) ?? SKTypeface.FromFamilyName(null, style);
            }

            return match;
        }
    }
}
