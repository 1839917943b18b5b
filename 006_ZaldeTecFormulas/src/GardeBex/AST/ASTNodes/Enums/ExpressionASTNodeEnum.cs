/*
 * Kinds of expression node, numbered from one, so the default zero matches no member. The list
 * covers logic, aggregation, conditionals, math, text, selection and date functions. Inserting a
 * member mid-list would renumber every later one.
 */
namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums {
public enum ExpressionASTNodeEnum {
    LogicOperation = 1,
    AggregateFunction,
    Operation,
    IfFunc,
    VariableConstant,
    VariableText,
    UnaryNegativeOperation,
    MathOperation,
    CeilFunction,
    FloorFunction,
    RoundFunction,
    ModFunction,
    FabsFunction,
    Ampersand,
    GetSelectedCount,
    GetFieldSelection,
    BinaryOperation,
    LeftOperation,
    RightOperation,
    MidOperation,
    LtrimOperation,
    RtrimOperation,
    TrimOperation,
    UpperOperation,
    LowerOperation,
    CapitalizeOperation,
    LenOperation,
    ReplaceOperation,
    SubfieldOperation,
    DateFunction,
    TodayFunction,
    AddMonthsFunction,
    AddYearsFunction,
    IntervalFunction,
    ConcatAggregationFunction
}
}
