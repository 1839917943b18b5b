/*
 * Abstract base shared by the parts of an aggregate statement; it passes the statement kind and
 * start position straight through.
 */
namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements;

public abstract class PartAggregateStatementASTNode : StatementASTNode
{
    protected PartAggregateStatementASTNode(Enums.StatementASTNodeEnum statementType, int startPositionSymbol)
        : base(statementType, startPositionSymbol)
    {
    }
}
