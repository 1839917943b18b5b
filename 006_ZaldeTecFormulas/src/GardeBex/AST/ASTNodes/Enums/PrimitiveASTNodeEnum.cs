/*
 * Kinds of primitive node, such as operators, values and entities, numbered from one.
 */
namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums {
public enum PrimitiveASTNodeEnum {
    CompareOperator = 1,
    CompareValue,
    String,
    Number,
    DistinctEntity,
    SimpleEntity,
    SetEntity,
    MathOperation,
    AmpersandOperation
}
}
