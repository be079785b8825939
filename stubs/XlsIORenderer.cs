// Stand-in for Syncfusion's XlsIORenderer. A renderer is not rebuilt: this plain stand-in lays
// out each sheet's print area (else its used range) as the cells' display text on PDF pages of
// the sheet's paper size and orientation, all columns fitted to the page width, and writes them
// with PdfPig. It has the standard PDF fonts (Helvetica, Times, Courier); for any other font it
// raises IApplication.SubstituteFont and draws with the font stream it is handed, else with a
// standard font (which writes only printable ASCII: other characters become '?').
using OfficeOpenXml;
using Syncfusion.Pdf;
using Syncfusion.XlsIO;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using AddedFont = UglyToad.PdfPig.Writer.PdfDocumentBuilder.AddedFont;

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

    private static readonly string[] StandardFamilies = { "Helvetica", "Times", "Courier" };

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
        var builder = new PdfDocumentBuilder();
        var fonts = new Fonts(builder, ((Workbook)workbook).Application);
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

            PdfPageBuilder? page = null;
            double top = 0;
            for (int row = area.Start.Row; row <= area.End.Row; row++)
            {
                double rowHeight = sheet.Row(row).Height * scale;
                if (page == null || top - rowHeight < Margin)
                {
                    page = builder.AddPage(width, height);
                    top = height - Margin;
                }

                top -= rowHeight;
                double left = Margin;
                for (int i = 0; i < columnWidths.Length; i++)
                {
                    ExcelRange cell = sheet.Cells[row, area.Start.Column + i];
                    if (cell.Text.Length > 0)
                    {
                        var (font, standard) = fonts.Get(cell.Style.Font.Name, cell.Style.Font.Bold);
                        string text = standard ? new string(cell.Text.Select(c => c is >= ' ' and <= '~' ? c : '?').ToArray()) : cell.Text;
                        page.AddText(text, cell.Style.Font.Size * scale, new PdfPoint(left + 2 * scale, top + rowHeight / 4), font);
                    }

                    left += columnWidths[i] * scale;
                }
            }
        }

        return new PdfDocument(builder.Build());
    }

    // The fonts added to the document, and the substitutions asked for, once each.
    private sealed class Fonts
    {
        private readonly PdfDocumentBuilder builder;
        private readonly Application application;
        private readonly Dictionary<string, (AddedFont? TrueType, string Family)> substitutions = new();
        private readonly Dictionary<Standard14Font, AddedFont> standardFonts = new();

        internal Fonts(PdfDocumentBuilder builder, Application application)
        {
            this.builder = builder;
            this.application = application;
        }

        internal (AddedFont Font, bool Standard) Get(string name, bool bold)
        {
            if (StandardFamilies.Any(family => name.StartsWith(family, StringComparison.OrdinalIgnoreCase)))
            {
                return (Standard(name, bold), true);
            }

            if (!substitutions.TryGetValue(name, out var substitution))
            {
                var args = application.RaiseSubstituteFont(name);
                using var bytes = new MemoryStream();
                args.AlternateFontStream?.CopyTo(bytes);
                AddedFont? trueType = args.AlternateFontStream != null ? builder.AddTrueTypeFont(bytes.ToArray()) : null;
                substitution = substitutions[name] = (trueType, args.AlternateFontName ?? name);
            }

            return substitution.TrueType is { } font ? (font, false) : (Standard(substitution.Family, bold), true);
        }

        private AddedFont Standard(string family, bool bold)
        {
            Standard14Font standard = family.StartsWith("Times", StringComparison.OrdinalIgnoreCase) ? (bold ? Standard14Font.TimesBold : Standard14Font.TimesRoman)
                : family.StartsWith("Courier", StringComparison.OrdinalIgnoreCase) ? (bold ? Standard14Font.CourierBold : Standard14Font.Courier)
                : (bold ? Standard14Font.HelveticaBold : Standard14Font.Helvetica);
            if (!standardFonts.TryGetValue(standard, out var font))
            {
                font = standardFonts[standard] = builder.AddStandard14Font(standard);
            }

            return font;
        }
    }
}
