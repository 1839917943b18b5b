/*
 * Kinds of binary operation node; CompareOperation is the only member.
 */
namespace ZaldeTec.Formulas.AST.ASTNodes.Enums;

public enum BinaryOperationAstNodeEnum
{
    CompareOperation = 1,
}
