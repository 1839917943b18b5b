namespace ZaldeTec.Database.Models.Enums;

/// <summary>
/// Kind of a dimension filter: a range that excludes nulls (NumericNotNull, DateTimeNotNull), a
/// condition (NumericCondition, DateTimeCondition, StringCondition), values the user picks
/// (UserValue) or fixed values (Value).
/// </summary>
public enum DimensionFilterType
{
    NumericNotNull,
    DateTimeNotNull,
    NumericCondition,
    DateTimeCondition,
    StringCondition,
    UserValue,
    Value,
}
