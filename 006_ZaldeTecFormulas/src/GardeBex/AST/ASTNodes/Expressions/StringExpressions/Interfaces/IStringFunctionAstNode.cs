namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.StringExpressions.Interfaces;

/// <summary>
/// Marks the nodes of the string functions (Left, Right, Mid, Trim, Upper, Len, Replace, SubField, ...), so that a
/// visitor can tell whether a node stands under a string function.
/// </summary>
public interface IStringFunctionAstNode
{
}
