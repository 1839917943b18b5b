namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.MathExpression.Interface;

/// <summary>
/// Marks the nodes of the math functions (Floor, Ceil, Round, Mod, Fabs), so that a visitor can tell whether a node
/// stands under a math function.
/// </summary>
public interface IMathFunctionAstNode
{
}
