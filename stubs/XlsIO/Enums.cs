// Stand-in for Syncfusion's XlsIO library: its enumerations, as far as the program uses them.
namespace Syncfusion.XlsIO;

/// <summary>
/// Only Xlsx is defined here; XlsIO's enumeration also names older file versions such as
/// Excel97to2003 and Excel2007.
/// </summary>
public enum ExcelVersion
{
    Xlsx,
}

public enum ExcelOpenType
{
    Automatic,
}

public enum ExcelSaveType
{
    SaveAsXLS,
    SaveAsMacro,
}

public enum ExcelPageOrientation
{
    Portrait,
    Landscape,
}

// The values are Excel's own paper codes.
public enum ExcelPaperSize
{
    PaperLetter = 1,
    PaperTabloid = 3,
    PaperLegal = 5,
    PaperStatement = 6,
    PaperExecutive = 7,
    PaperA3 = 8,
    PaperA4 = 9,
    PaperA5 = 11,
    PaperB4 = 12,
    PaperB5 = 13,
    PaperFolio = 14,
    PaperQuarto = 15,
    A2Paper = 66,
}

/// <summary>
/// Only Solid here, while XlsIO defines many fill patterns.
/// </summary>
public enum ExcelPattern
{
    Solid,
}

public enum ExcelCFType
{
    CellValue,
    SpecificText,
    Formula,
    TimePeriod,
    Duplicate,
    Unique,
    TopBottom,
    AboveBelowAverage,
    DataBar,
    ColorScale,
    IconSet,
}

public enum ExcelComparisonOperator
{
    None,
    Between,
    NotBetween,
    Equal,
    NotEqual,
    Greater,
    Less,
    GreaterOrEqual,
    LessOrEqual,
}

// The names are EPPlus's time-period rule types.
public enum CFTimePeriods
{
    Today,
    Yesterday,
    Tomorrow,
    Last7Days,
    ThisMonth,
    LastMonth,
    NextMonth,
    ThisWeek,
    LastWeek,
    NextWeek,
}

public enum ExcelCFTopBottomType
{
    Top,
    Bottom,
}

public enum ExcelCFAverageType
{
    Above,
    Below,
    EqualOrAbove,
    EqualOrBelow,
    AboveStdDev,
    BelowStdDev,
}

public enum ExcelIconSetType
{
    ThreeArrows,
    ThreeArrowsGray,
    ThreeFlags,
    ThreeTrafficLights1,
    ThreeTrafficLights2,
    ThreeSigns,
    ThreeSymbols,
    ThreeSymbols2,
    FourArrows,
    FourArrowsGray,
    FourRedToBlack,
    FourRating,
    FourTrafficLights,
    FiveArrows,
    FiveArrowsGray,
    FiveRating,
    FiveQuarters,
}
