/*
 * Abstract statement node with no members of its own; it only serves as a common base for derived
 * statement classes.
 */
using ZaldeTec.Formulas.AST.ASTNodes.Enums;

namespace ZaldeTec.Formulas.AST.ASTNodes.Statements
{
    public abstract class AggregateStatementASTNode : StatementASTNode
    {
        /// <summary>
        /// Protected, so only subclasses can call it; it passes the type and start position
        /// straight to the base.
        /// </summary>
        protected AggregateStatementASTNode(StatementASTNodeEnum statementType, int startPositionSymbol)
            : base(statementType, startPositionSymbol)
        {
        }
    }
}
