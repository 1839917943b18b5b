/*
 * Abstract group statement node deriving from PartAggregateStatementASTNode, with no members
 * beyond a constructor.
 */
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using System.Linq.Expressions;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements.PartAggregateStatements
{
    public abstract class GroupASTNode : PartAggregateStatementASTNode
    {
        /// <summary>
        /// The class is abstract, so only subclasses can call this constructor; both arguments pass
        /// straight through.
        /// </summary>
        public GroupASTNode(StatementASTNodeEnum statementType, int startPositionSymbol) : base(statementType, startPositionSymbol)
        { }
    }
}
