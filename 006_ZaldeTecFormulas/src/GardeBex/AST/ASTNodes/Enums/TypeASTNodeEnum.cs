/*
 * Top-level node categories returned by IASTNode.Type, starting at zero with Expression.
 */
namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums {
public enum TypeASTNodeEnum {
    Expression,
    Statement,
    Primitive,
    Collection,
}
}
