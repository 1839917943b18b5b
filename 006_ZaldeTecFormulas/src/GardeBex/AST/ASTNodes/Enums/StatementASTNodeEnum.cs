/*
 * Kinds of statement node; unlike most sibling enums, numbering starts at zero with
 * AggregateWithFunc.
 */
namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums {
public enum StatementASTNodeEnum
{
    AggregateWithFunc,
    AggregateWithOperations,
    Filter,
    FilterValues,
    Total,
    EmbeddedStatement,
    AggregateWithAggr,
    AggrStatement,
    IsNullMainEntity,
    IsNullStatement,
    Constants
}
}
