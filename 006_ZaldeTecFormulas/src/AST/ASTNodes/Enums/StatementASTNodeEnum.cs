/*
 * Statement node kinds, numbered 0 to 10; a default-valued field of this enum reads as
 * AggregateWithFunc.
 */
namespace ZaldeTec.Formulas.AST.ASTNodes.Enums;

public enum StatementASTNodeEnum
{
    AggregateWithFunc = 0,
    AggregateWithOperations = 1,
    Filter = 2,
    FilterValues = 3,
    Total = 4,
    EmbeddedStatement = 5,
    AggregateWithAggr = 6,
    AggrStatement = 7,
    IsNullMainEntity = 8,
    IsNullStatement = 9,
    Constants = 10
}
