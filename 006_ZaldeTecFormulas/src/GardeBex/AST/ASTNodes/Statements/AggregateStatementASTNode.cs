/*
 * Abstract base for aggregate statement nodes; adds nothing beyond forwarding constructor
 * arguments to StatementASTNode.
 */
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements;

public abstract class AggregateStatementASTNode : StatementASTNode
{
    /// <summary>
    /// Protected and the only constructor, so every subclass must pass its statement kind and start
    /// position.
    /// </summary>
    protected AggregateStatementASTNode(StatementASTNodeEnum statementType, int startPositionSymbol) : base(statementType, startPositionSymbol)
    {
    }
}
