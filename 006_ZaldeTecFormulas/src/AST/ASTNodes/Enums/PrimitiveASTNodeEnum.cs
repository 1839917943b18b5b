/*
 * Primitive node kinds, numbered 1 to 9, so 0 names none of them.
 */
namespace ZaldeTec.Formulas.AST.ASTNodes.Enums;

public enum PrimitiveASTNodeEnum
{
    CompareOperator = 1,
    CompareValue = 2,
    String = 3,
    Number = 4,
    DistinctEntity = 5,
    SimpleEntity = 6,
    SetEntity = 7,
    MathOperation = 8,
    AmpersandOperation = 9

}
