/*
 * Values are explicit from 0 to 7, and None is 0, the default.
 */
namespace ZaldeTec.SerializationTypes.Enums;

/// <summary>
/// Тип выражения
/// </summary>
public enum ExpressionType
{
    None = 0,
    Dimension = 1,
    Simple = 2,
    SetAnalyse = 3,
    Any = 4,
    Number = 5,
    Function = 6,
    MathOperation = 7
}
