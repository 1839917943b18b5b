/*
 * Models an aggregate statement that consists only of operations over aggregate results, such as
 * SUM(...) + SUM(...) / 100. The single operations node is stored and made the only child, and
 * both visiting and comparison delegate to it.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Formulas.AST.ASTNodes.Collections;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.BaseASTNode;
using ZaldeTec.Core.Enums;

namespace ZaldeTec.Formulas.AST.ASTNodes.Statements
{
    /// <summary>
    /// Узел представляет выражение, которое содержит лишь операции над аггриегатными данными
    /// SUM(...) + SUM(...) / 100, но SUM + SUM / 100 недопустимо!
    /// </summary>
    public sealed class AggregateStatementWithOperationsASTNode : AggregateStatementASTNode
    {
        public OperationsASTNode Operations { get; }


        public AggregateStatementWithOperationsASTNode(OperationsASTNode items, int startPositionSymbol)
            : base(StatementASTNodeEnum.AggregateWithOperations, startPositionSymbol)
        {
            Operations = items;
            AddChild(items);
        }


        public override void Access([NotNull] IASTTreeVisitor visitor)
        {
            visitor.Visit(this);
            // Operations is visited right after this node, so visitors see the wrapper before the
            // arithmetic it contains.
            Operations.Access(visitor);
        }

        public override ASTNodeType GetASTNodeType() => TypeVisitor.GetASTNodeType(this);

        public override int CompareTo(IASTNode? other)
        {
            // The result is the operations comparison, called on the other node's operations with
            // this node's as the argument; any other node type gives 0.
            return other is AggregateStatementWithOperationsASTNode node ? node.Operations.CompareTo(Operations) : 0;
        }
    }
}
