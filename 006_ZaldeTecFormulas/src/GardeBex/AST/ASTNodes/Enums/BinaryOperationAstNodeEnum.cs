/*
 * Binary operation node kinds; comparison is the sole member, numbered from one.
 */
namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums {
public enum BinaryOperationAstNodeEnum {
    CompareOperation = 1,
}
}
