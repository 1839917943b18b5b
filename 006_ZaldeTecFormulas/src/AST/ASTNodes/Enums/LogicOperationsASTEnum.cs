/*
 * Logic operation kinds for AND and OR; no member is 0.
 */
namespace ZaldeTec.Formulas.AST.ASTNodes.Enums;

public enum LogicOperationsASTEnum
{
    LogicAnd = 1,
    LogicOr = 2
}
