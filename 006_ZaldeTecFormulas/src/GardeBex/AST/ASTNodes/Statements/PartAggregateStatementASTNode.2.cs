/*
 * Declares an abstract statement node between StatementASTNode and subclasses such as
 * GroupASTNode, adding no state or behaviour of its own.
 */
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions;
using ZaldeTec.Formulas.GardeBex.QueryPlans.Later;
using ZaldeTec.Formulas.GardeBex.ReverseParser;
using ZaldeTec.Formulas.GardeBex.StaticChecking.TypeChecking.Context;
using ZaldeTec.Formulas.GardeBex.Values;
using ZaldeTec.Formulas.GardeBex.Values.Errors;
using System.Linq.Expressions;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements
{
    public abstract class PartAggregateStatementASTNode : StatementASTNode
    {
        /// <summary>
        /// Protected, so only subclasses call it; the statement kind and start symbol position pass
        /// unchanged to the base.
        /// </summary>
        protected PartAggregateStatementASTNode(ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums.StatementASTNodeEnum statementType, int startPositionSymbol) : base(statementType, startPositionSymbol)
        { }
    }
}
