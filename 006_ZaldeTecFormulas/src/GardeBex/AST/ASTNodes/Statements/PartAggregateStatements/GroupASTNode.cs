/*
 * Abstract base for the grouping parts of an aggregate statement. It adds nothing beyond passing
 * the statement kind and position to its parent.
 */
using System.IO.Hashing;
using ZaldeTec.Core.Infrastructure.Helpers.Formulas;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements.PartAggregateStatements;

public abstract class GroupASTNode : PartAggregateStatementASTNode
{
    public GroupASTNode(StatementASTNodeEnum statementType, int startPositionSymbol)
        : base(statementType, startPositionSymbol)
    {
    }
}
