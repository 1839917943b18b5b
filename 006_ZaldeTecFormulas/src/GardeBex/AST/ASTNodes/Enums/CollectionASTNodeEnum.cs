/*
 * Kinds of node collection; the default zero value is Operations.
 */
namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums {
public enum CollectionASTNodeEnum {
    Operations,
    AggregateStatements,
    Arguments,
    CompareValues,
    Entities,
    Values
}
}
