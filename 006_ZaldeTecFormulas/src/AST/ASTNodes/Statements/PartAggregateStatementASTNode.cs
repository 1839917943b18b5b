/*
 * Abstract statement node with no members; it derives from StatementASTNode rather than
 * AggregateStatementASTNode, so its subclasses are never aggregate nodes.
 */
using ZaldeTec.Formulas.AST.ASTNodes.Enums;

namespace ZaldeTec.Formulas.AST.ASTNodes.Statements
{
    public abstract class PartAggregateStatementASTNode : StatementASTNode
    {
        protected PartAggregateStatementASTNode(StatementASTNodeEnum statementType, int startPositionSymbol)
            : base(statementType, startPositionSymbol)
        {
        }
    }
}
