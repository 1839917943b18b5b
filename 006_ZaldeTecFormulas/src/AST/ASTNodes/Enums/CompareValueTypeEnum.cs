/*
 * Kinds of compare value; ComplexCompareASTNode sorts children by these numbers.
 */
namespace ZaldeTec.Formulas.AST.ASTNodes.Enums;

public enum CompareValueTypeEnum
{
    Unknown = 0,
    Int = 1,
    DateTime = 2,
    Variable = 3,
    Double = 4
}
