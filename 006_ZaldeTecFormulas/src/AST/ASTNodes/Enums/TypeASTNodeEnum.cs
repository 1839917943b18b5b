/*
 * Top-level node category; CollectionASTNode always passes Collection to its base.
 */
namespace ZaldeTec.Formulas.AST.ASTNodes.Enums;

public enum TypeASTNodeEnum
{
    Expression = 0,
    Statement = 1,
    Primitive = 2,
    Collection = 3
}
