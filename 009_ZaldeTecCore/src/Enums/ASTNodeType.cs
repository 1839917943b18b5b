namespace ZaldeTec.Core.Enums;

/// <summary>
/// Values 1 to 7 line up with DataSetFieldDataType, and Null at -1 stays apart from the default
/// None at 0.
/// </summary>
public enum ASTNodeType
{
    Null = -1,

    None = 0,

    String = 1,

    Numeric = 2,

    DateTime = 3,

    Date = 4,

    Time = 5,

    Decimal = 6,

    Bool = 7
}
