/*
 * Value types a compare value node can carry; zero means Unknown.
 */
namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums {
public enum CompareValueTypeEnum {
    Unknown,
    Int,
    DateTime,
    Variable,
    Double
}
}
