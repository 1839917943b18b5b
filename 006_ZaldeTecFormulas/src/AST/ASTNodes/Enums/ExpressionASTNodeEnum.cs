/*
 * Kinds of expression node: logic, aggregate, conditional, math, text and selection functions,
 * numbered from 1 through 29 with no gaps.
 */
namespace ZaldeTec.Formulas.AST.ASTNodes.Enums;

public enum ExpressionASTNodeEnum
{
    /// <summary>
    /// No member is 0, so a default-valued field of this enum names none of the listed kinds.
    /// </summary>
    LogicOperation = 1,
    AggregateFunction = 2,
    Operation = 3,
    IfFunc = 4,
    VariableConstant = 5,
    VariableText = 6,
    UnaryNegativeOperation = 7,
    MathOperation = 8,

    CeilFunction = 9,
    FloorFunction = 10,
    RoundFunction = 11,
    ModFunction = 12,
    FabsFunction = 13,
    Ampersand = 14,
    
    GetSelectedCount = 15,
    GetFieldSelection = 16,
    
    BinaryOperation = 17,
    LeftOperation = 18,
    RightOperation = 19,
    MidOperation = 20,
    LtrimOperation = 21,
    RtrimOperation = 22,
    TrimOperation = 23,
    UpperOperation = 24,
    LowerOperation = 25,
    CapitalizeOperation = 26,
    LenOperation = 27,
    ReplaceOperation = 28,
    SubfieldOperation = 29
}
