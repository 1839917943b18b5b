/*
 * Logic operator kinds, AND and OR, numbered from one.
 */
namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums {
public enum LogicOperationsASTEnum {
    LogicAnd = 1,
    LogicOr
}
}
