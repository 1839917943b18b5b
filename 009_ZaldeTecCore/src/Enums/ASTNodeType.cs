/*
 * Lists the value kinds an expression tree node can carry, with explicit numbers running from -1
 * to 21.
 */
namespace ZaldeTec.Core.Enums;

public enum ASTNodeType
{
    /// <summary>
    /// Null is the only negative member and is kept apart from None at zero.
    /// </summary>
    Null = -1,

    None = 0,

    String = 1,

    Numeric = 2,

    DateTime = 3,

    Date = 4,

    Time = 5,

    Decimal = 6,

    Bool = 7,
    Int = 8,
    Double = 9,
    Floating = 10,
    Money = 11,
    Void = 12,
    Unknown = 13,
    Invalid = 14,
    Object = 15,
    Function = 16,
    Day = 17,
    DayInterval = 18,
    BusinessDayInterval = 19,
    Type = 20,
    StringLen = 21
}
