/*
 * Marks which part of an if node this is: its condition or its result.
 */
namespace ZaldeTec.Formulas.AST.ASTNodes.Enums;

public enum IfPartASTNodeEnum
{
    Conditional = 1,
    Result = 2
}
