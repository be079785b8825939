// Stand-in for Syncfusion's XlsIO library: cell ranges and cell styles over EPPlus cells.
// Single-cell members read and write the range's first cell.
using System.Globalization;
using System.Text.RegularExpressions;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using Syncfusion.Drawing;

namespace Syncfusion.XlsIO;

internal sealed class Range : IRange
{
    // Date and time codes, once quoted text, [sections] and escaped characters are taken out.
    private static readonly Regex DateFormatRegex = new("[dmyhs]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex LiteralFormatPartRegex = new("\"[^\"]*\"|\\[[^\\]]*\\]|\\\\.", RegexOptions.Compiled);

    private readonly Worksheet sheet;
    private readonly ExcelAddressBase address;

    internal Range(Worksheet sheet, ExcelAddressBase address)
    {
        this.sheet = sheet;
        this.address = address;
    }

    private ExcelRange Cell => sheet.Sheet.Cells[Row, Column];

    public IRange this[string name] => new Range(sheet, sheet.Sheet.Cells[name]);

    public IRange this[int row, int column] => new Range(sheet, sheet.Sheet.Cells[row, column]);

    public IRange[] Cells =>
        (from row in Enumerable.Range(Row, LastRow - Row + 1)
         from column in Enumerable.Range(Column, address.End.Column - Column + 1)
         select (IRange)this[row, column]).ToArray();

    public int Row => address.Start.Row;

    public int Column => address.Start.Column;

    public int LastRow => address.End.Row;

    public string AddressLocal => address.Address;

    public string Value => HasFormula ? Formula! : Convert.ToString(Cell.Value, CultureInfo.InvariantCulture) ?? string.Empty;

    // EPPlus drops a cell's formula when its value is set.
    public object? Value2
    {
        get => Cell.Value;
        set => Cell.Value = value;
    }

    /// <summary>
    /// Number and Text can only be set in this stub, while XlsIO's IRange reads them too.
    /// </summary>
    public double Number
    {
        set => Cell.Value = value;
    }

    public string Text
    {
        set => Cell.Value = value;
    }

    /// <summary>
    /// This is read-only here, while XlsIO lets a range's number format be set.
    /// </summary>
    public string NumberFormat => Cell.Style.Numberformat.Format;

    public bool HasString => !HasFormula && Cell.Value is string;

    public bool HasFormula => Cell.Formula.Length > 0;

    public string? Formula => HasFormula ? "=" + Cell.Formula : null;

    public bool HasFormulaErrorValue => HasFormula && Cell.Value is ExcelErrorValue;

    public bool HasFormulaStringValue => HasFormula && Cell.Value is string;

    public bool HasFormulaNumberValue => HasFormula && Cell.Value is IConvertible value && value.GetTypeCode() is >= TypeCode.SByte and <= TypeCode.Decimal;

    public bool HasFormulaBoolValue => HasFormula && Cell.Value is bool;

    public bool HasFormulaDateTime => (HasFormulaNumberValue && DateFormatRegex.IsMatch(LiteralFormatPartRegex.Replace(NumberFormat, string.Empty))) || (HasFormula && Cell.Value is DateTime);

    public string FormulaStringValue => (string)Cell.Value;

    public double FormulaNumberValue => Convert.ToDouble(Cell.Value, CultureInfo.InvariantCulture);

    public bool FormulaBoolValue => (bool)Cell.Value;

    public DateTime FormulaDateTime => Cell.Value as DateTime? ?? DateTime.FromOADate(FormulaNumberValue);

    // Recalculates the formula (and what it depends on) once the sheet's calculations are enabled.
    public string? CalculatedValue
    {
        get
        {
            if (!sheet.CalculationsEnabled)
            {
                return null;
            }

            Cell.Calculate();
            return Convert.ToString(Cell.Value, CultureInfo.InvariantCulture);
        }
    }

    // The sheet's rules whose ranges overlap this range.
    public IConditionalFormats ConditionalFormats
    {
        get
        {
            var formats = new ConditionalFormats();
            foreach (var rule in sheet.Sheet.ConditionalFormatting)
            {
                bool overlaps = rule.Address.Address.Split(' ', ',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(area => new ExcelAddressBase(area))
                    .Any(area => area.Start.Row <= LastRow && area.End.Row >= Row
                        && area.Start.Column <= address.End.Column && area.End.Column >= Column);
                if (overlaps && ConditionalFormat.From(rule) is { } format)
                {
                    formats.Add(format);
                }
            }

            return formats;
        }
    }

    public IStyle CellStyle => new Style(Cell.Style);
}

internal sealed class Style : IStyle, IFont
{
    private readonly ExcelStyle style;

    internal Style(ExcelStyle style)
    {
        this.style = style;
    }

    public IFont Font => this;

    /// <summary>
    /// Font colour and bold can only be set in this stub, while XlsIO's IFont reads them as well.
    /// </summary>
    public Color RGBColor
    {
        set => style.Font.Color.SetColor(value.Value);
    }

    public bool Bold
    {
        set => style.Font.Bold = value;
    }

    // A fill colour needs a fill pattern: setting one makes the fill solid.
    public Color FillBackgroundRGB
    {
        set
        {
            FillPattern = ExcelPattern.Solid;
            style.Fill.BackgroundColor.SetColor(value.Value);
        }
    }

    public Color FillForegroundRGB
    {
        set
        {
            FillPattern = ExcelPattern.Solid;
            style.Fill.PatternColor.SetColor(value.Value);
        }
    }

    /// <summary>
    /// The value is ignored and any pattern makes the fill solid, while XlsIO applies the pattern
    /// it is given.
    /// </summary>
    public ExcelPattern FillPattern
    {
        set => style.Fill.PatternType = ExcelFillStyle.Solid;
    }
}
