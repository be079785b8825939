// Stand-in for Syncfusion's XlsIO library: the interfaces that the program calls,
// with only the members it calls. Their implementations hand the work to EPPlus.
using Syncfusion.Drawing;
using Syncfusion.XlsIO.Implementation;

namespace Syncfusion.XlsIO;

public interface IApplication
{
    ExcelVersion DefaultVersion { set; }

    IWorkbooks Workbooks { get; }

    event SubstituteFontEventHandler SubstituteFont;
}

public interface IWorkbooks
{
    IWorkbook Open(Stream stream);

    IWorkbook Open(Stream stream, ExcelOpenType openType);
}

public interface IWorkbook
{
    IEnumerable<IWorksheet> Worksheets { get; }

    ExcelVersion Version { set; }

    string PasswordToOpen { set; }

    void SetWriteProtectionPassword(string password);

    void SaveAs(Stream stream, ExcelSaveType saveType);
}

public interface IWorksheet
{
    string Name { get; }

    IRange? UsedRange { get; }

    IRange Range { get; }

    IPageSetup PageSetup { get; }

    void Remove();

    void EnableSheetCalculations();
}

public interface IRange
{
    IRange this[string address] { get; }

    IRange this[int row, int column] { get; }

    IRange[] Cells { get; }

    int Row { get; }

    int Column { get; }

    int LastRow { get; }

    string AddressLocal { get; }

    string Value { get; }

    object? Value2 { get; set; }

    double Number { set; }

    string Text { set; }

    string NumberFormat { get; }

    bool HasString { get; }

    bool HasFormula { get; }

    string? Formula { get; }

    bool HasFormulaErrorValue { get; }

    bool HasFormulaStringValue { get; }

    bool HasFormulaNumberValue { get; }

    bool HasFormulaBoolValue { get; }

    bool HasFormulaDateTime { get; }

    string FormulaStringValue { get; }

    double FormulaNumberValue { get; }

    bool FormulaBoolValue { get; }

    DateTime FormulaDateTime { get; }

    string? CalculatedValue { get; }

    IConditionalFormats ConditionalFormats { get; }

    IStyle CellStyle { get; }
}

public interface IStyle
{
    IFont Font { get; }

    Color FillBackgroundRGB { set; }

    Color FillForegroundRGB { set; }

    ExcelPattern FillPattern { set; }
}

public interface IFont
{
    Color RGBColor { set; }

    bool Bold { set; }
}

public interface IPageSetup
{
    string PrintArea { set; }

    ExcelPageOrientation Orientation { set; }

    ExcelPaperSize PaperSize { set; }

    Image CenterHeaderImage { set; }

    string CenterHeader { set; }
}

/// <summary>
/// Read-only here; XlsIO's collection also creates conditions with AddCondition.
/// </summary>
public interface IConditionalFormats : IReadOnlyList<IConditionalFormat>
{
}

/// <summary>
/// Every member is get-only, unlike XlsIO, where a condition's type, operator, formulas and colours
/// are set after it is added.
/// </summary>
public interface IConditionalFormat
{
    ExcelCFType FormatType { get; }

    ExcelComparisonOperator Operator { get; }

    string? FirstFormula { get; }

    string? SecondFormula { get; }

    string? Text { get; }

    CFTimePeriods TimePeriodType { get; }

    ITopBottom? TopBottom { get; }

    IAboveBelowAverage? AboveBelowAverage { get; }

    IDataBar? DataBar { get; }

    IIconSet? IconSet { get; }

    Color FontColorRGB { get; }

    Color BackColorRGB { get; }
}

public interface ITopBottom
{
    ExcelCFTopBottomType Type { get; }

    bool Percent { get; }

    int Rank { get; }
}

public interface IAboveBelowAverage
{
    ExcelCFAverageType AverageType { get; }
}

public interface IDataBar
{
    Color BarColor { get; }
}

public interface IIconSet
{
    ExcelIconSetType IconSet { get; }
}
