// Stand-in for Syncfusion's XlsIO library: the engine, application, workbook, worksheet
// and page setup, handing the work to EPPlus.
using System.Xml;
using OfficeOpenXml;
using Syncfusion.Drawing;
using Syncfusion.XlsIO.Implementation;

namespace Syncfusion.XlsIO;

public sealed class ExcelEngine : IDisposable
{
    private readonly Application application = new();

    public IApplication Excel => application;

    public void Dispose()
    {
        foreach (Workbook workbook in application.Opened)
        {
            workbook.Package.Dispose();
        }
    }
}

internal sealed class Application : IApplication, IWorkbooks
{
    internal List<Workbook> Opened { get; } = new();

    /// <summary>
    /// This is stored but never read in this stub, while XlsIO uses it as the version of the
    /// workbooks it creates.
    /// </summary>
    public ExcelVersion DefaultVersion { get; set; }

    public IWorkbooks Workbooks => this;

    public event SubstituteFontEventHandler? SubstituteFont;

    public IWorkbook Open(Stream stream) => Open(stream, ExcelOpenType.Automatic);

    /// <summary>
    /// The open type is ignored and EPPlus reads only OOXML packages, so XlsIO's reading of .xls
    /// and .csv files is not matched here.
    /// </summary>
    public IWorkbook Open(Stream stream, ExcelOpenType openType)
    {
        var workbook = new Workbook(this, new ExcelPackage(stream));
        Opened.Add(workbook);
        return workbook;
    }

    internal SubstituteFontEventArgs RaiseSubstituteFont(string fontName)
    {
        var args = new SubstituteFontEventArgs(fontName);
        SubstituteFont?.Invoke(this, args);
        return args;
    }
}

internal sealed class Workbook : IWorkbook
{
    private readonly List<Worksheet> sheets;

    internal Workbook(Application application, ExcelPackage package)
    {
        Application = application;
        Package = package;
        sheets = package.Workbook.Worksheets.Select(sheet => new Worksheet(this, sheet)).ToList();
    }

    internal Application Application { get; }

    internal ExcelPackage Package { get; }

    public IEnumerable<IWorksheet> Worksheets => sheets;

    /// <summary>
    /// This is stored but never read, so SaveAs always writes an OOXML package. XlsIO saves in the
    /// format that Version names.
    /// </summary>
    public ExcelVersion Version { get; set; }

    // EPPlus encrypts the saved package with this password.
    public string PasswordToOpen
    {
        set => Package.Encryption.Password = value;
    }

    // The write-reservation password: Excel's legacy 16-bit password hash in <fileSharing>.
    public void SetWriteProtectionPassword(string password)
    {
        XmlDocument xml = Package.Workbook.WorkbookXml;
        XmlElement root = xml.DocumentElement!;
        string ns = root.NamespaceURI;
        var sharing = root["fileSharing", ns] ?? (XmlElement)root.InsertAfter(xml.CreateElement("fileSharing", ns), root["fileVersion", ns])!;
        sharing.SetAttribute("reservationPassword", LegacyPasswordHash(password).ToString("X4"));
    }

    // A macro-enabled save keeps the template's VBA project, or starts an empty one;
    // an .xlsx save drops it.
    public void SaveAs(Stream stream, ExcelSaveType saveType)
    {
        if (saveType == ExcelSaveType.SaveAsMacro && Package.Workbook.VbaProject == null)
        {
            Package.Workbook.CreateVBAProject();
        }
        else if (saveType == ExcelSaveType.SaveAsXLS)
        {
            Package.Workbook.VbaProject?.Remove();
        }

        Package.SaveAs(stream);
    }

    internal void Remove(Worksheet sheet)
    {
        Package.Workbook.Worksheets.Delete(sheet.Sheet);
        sheets.Remove(sheet);
    }

    internal static int LegacyPasswordHash(string password)
    {
        int hash = 0;
        for (int i = password.Length - 1; i >= 0; i--)
        {
            hash ^= password[i];
            hash = ((hash >> 14) & 0x01) | ((hash << 1) & 0x7FFF);
        }

        return hash ^ password.Length ^ 0xCE4B;
    }
}

internal sealed class Worksheet : IWorksheet
{
    internal Worksheet(Workbook workbook, ExcelWorksheet sheet)
    {
        Workbook = workbook;
        Sheet = sheet;
    }

    internal Workbook Workbook { get; }

    internal ExcelWorksheet Sheet { get; }

    internal bool CalculationsEnabled { get; private set; }

    public string Name => Sheet.Name;

    public IRange? UsedRange => Sheet.Dimension == null ? null : new Range(this, Sheet.Dimension);

    public IRange Range => new Range(this, Sheet.Cells["A1"]);

    public IPageSetup PageSetup => new PageSetup(Sheet);

    public void Remove() => Workbook.Remove(this);

    public void EnableSheetCalculations() => CalculationsEnabled = true;
}

internal sealed class PageSetup : IPageSetup
{
    private readonly ExcelWorksheet sheet;

    internal PageSetup(ExcelWorksheet sheet)
    {
        this.sheet = sheet;
    }

    public string PrintArea
    {
        set => sheet.PrinterSettings.PrintArea = sheet.Cells[value];
    }

    public ExcelPageOrientation Orientation
    {
        set => sheet.PrinterSettings.Orientation = (eOrientation)value;
    }

    public ExcelPaperSize PaperSize
    {
        set => sheet.PrinterSettings.PaperSize = (ePaperSize)value;
    }

    // EPPlus puts the picture in the centre section and writes its "&G" code.
    public Image CenterHeaderImage
    {
        set => sheet.HeaderFooter.OddHeader.InsertPicture(value.Picture, PictureAlignment.Centered);
    }

    public string CenterHeader
    {
        set => sheet.HeaderFooter.OddHeader.CenteredText = value;
    }
}
