/*
 * Tells an if node's condition part from its result part, starting at one.
 */
namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums {
public enum IfPartASTNodeEnum {
    Conditional = 1,
    Result
}
}
