// Stand-in for Syncfusion's XlsIO library: conditional formats as EPPlus reads them from
// the file. Rule kinds that the program does not read are left out.
using OfficeOpenXml.ConditionalFormatting;
using OfficeOpenXml.ConditionalFormatting.Contracts;
using Syncfusion.Drawing;
using RuleType = OfficeOpenXml.ConditionalFormatting.eExcelConditionalFormattingRuleType;

namespace Syncfusion.XlsIO;

/// <summary>
/// A plain list of formats read from EPPlus, with no way to create one, whereas XlsIO's collection
/// adds new conditions through AddCondition.
/// </summary>
internal sealed class ConditionalFormats : List<IConditionalFormat>, IConditionalFormats
{
}

/// <summary>
/// Fixed once made, unlike XlsIO, where a top/bottom rule's type, percent flag and rank can be set.
/// </summary>
internal sealed record TopBottomRule(ExcelCFTopBottomType Type, bool Percent, int Rank) : ITopBottom;

internal sealed record AverageRule(ExcelCFAverageType AverageType) : IAboveBelowAverage;

internal sealed record DataBarRule(Color BarColor) : IDataBar;

internal sealed record IconSetRule(ExcelIconSetType IconSet) : IIconSet;

/// <summary>
/// Every property is set only while it is read from EPPlus, whereas in XlsIO a condition's type,
/// operator, formulas and colours are settable.
/// </summary>
internal sealed record ConditionalFormat : IConditionalFormat
{
    private static readonly Dictionary<RuleType, ExcelComparisonOperator> Operators = new()
    {
        [RuleType.Between] = ExcelComparisonOperator.Between,
        [RuleType.NotBetween] = ExcelComparisonOperator.NotBetween,
        [RuleType.Equal] = ExcelComparisonOperator.Equal,
        [RuleType.NotEqual] = ExcelComparisonOperator.NotEqual,
        [RuleType.GreaterThan] = ExcelComparisonOperator.Greater,
        [RuleType.LessThan] = ExcelComparisonOperator.Less,
        [RuleType.GreaterThanOrEqual] = ExcelComparisonOperator.GreaterOrEqual,
        [RuleType.LessThanOrEqual] = ExcelComparisonOperator.LessOrEqual,
    };

    private static readonly Dictionary<RuleType, ExcelCFAverageType> AverageTypes = new()
    {
        [RuleType.AboveAverage] = ExcelCFAverageType.Above,
        [RuleType.BelowAverage] = ExcelCFAverageType.Below,
        [RuleType.AboveOrEqualAverage] = ExcelCFAverageType.EqualOrAbove,
        [RuleType.BelowOrEqualAverage] = ExcelCFAverageType.EqualOrBelow,
        [RuleType.AboveStdDev] = ExcelCFAverageType.AboveStdDev,
        [RuleType.BelowStdDev] = ExcelCFAverageType.BelowStdDev,
    };

    public ExcelCFType FormatType { get; private init; }

    public ExcelComparisonOperator Operator { get; private init; }

    public string? FirstFormula { get; private init; }

    public string? SecondFormula { get; private init; }

    public string? Text { get; private init; }

    public CFTimePeriods TimePeriodType { get; private init; }

    public ITopBottom? TopBottom { get; private init; }

    public IAboveBelowAverage? AboveBelowAverage { get; private init; }

    public IDataBar? DataBar { get; private init; }

    public IIconSet? IconSet { get; private init; }

    public Color FontColorRGB { get; private init; }

    public Color BackColorRGB { get; private init; }

    internal static ConditionalFormat? From(IExcelConditionalFormattingRule rule)
    {
        var source = (ExcelConditionalFormattingRule)rule;
        var format = new ConditionalFormat
        {
            FirstFormula = source.Formula,
            SecondFormula = source.Formula2,
            FontColorRGB = new Color(source.Style.Font.Color.Color ?? System.Drawing.Color.Empty),
            BackColorRGB = new Color(source.Style.Fill.BackgroundColor.Color ?? System.Drawing.Color.Empty),
        };

        RuleType type = rule.Type;
        return rule switch
        {
            _ when Operators.TryGetValue(type, out var comparison) => format with { FormatType = ExcelCFType.CellValue, Operator = comparison },
            IExcelConditionalFormattingContainsText text => format with { FormatType = ExcelCFType.SpecificText, Text = text.Text },
            IExcelConditionalFormattingExpression => format with { FormatType = ExcelCFType.Formula },
            IExcelConditionalFormattingTimePeriodGroup => format with { FormatType = ExcelCFType.TimePeriod, TimePeriodType = Enum.Parse<CFTimePeriods>(type.ToString()) },
            IExcelConditionalFormattingDuplicateValues => format with { FormatType = ExcelCFType.Duplicate },
            IExcelConditionalFormattingUniqueValues => format with { FormatType = ExcelCFType.Unique },
            IExcelConditionalFormattingTopBottomGroup => format with
            {
                FormatType = ExcelCFType.TopBottom,
                TopBottom = new TopBottomRule(
                    type is RuleType.Bottom or RuleType.BottomPercent ? ExcelCFTopBottomType.Bottom : ExcelCFTopBottomType.Top,
                    type is RuleType.TopPercent or RuleType.BottomPercent,
                    source.Rank),
            },
            _ when AverageTypes.TryGetValue(type, out var average) => format with { FormatType = ExcelCFType.AboveBelowAverage, AboveBelowAverage = new AverageRule(average) },
            ExcelConditionalFormattingDataBar bar => format with { FormatType = ExcelCFType.DataBar, DataBar = new DataBarRule(new Color(bar.Color)) },
            IExcelConditionalFormattingTwoColorScale or IExcelConditionalFormattingThreeColorScale => format with { FormatType = ExcelCFType.ColorScale },
            ExcelConditionalFormattingThreeIconSet icons => format with { FormatType = ExcelCFType.IconSet, IconSet = Icons("Three", icons.IconSet) },
            ExcelConditionalFormattingFourIconSet icons => format with { FormatType = ExcelCFType.IconSet, IconSet = Icons("Four", icons.IconSet) },
            ExcelConditionalFormattingFiveIconSet icons => format with { FormatType = ExcelCFType.IconSet, IconSet = Icons("Five", icons.IconSet) },
            _ => null,
        };
    }

    // EPPlus names an icon set without its count ("Arrows" in a three-icon rule).
    private static IconSetRule Icons(string count, Enum iconSet) => new(Enum.Parse<ExcelIconSetType>(count + iconSet));
}
