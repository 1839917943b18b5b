/*
 * Collection of arbitrary value nodes. Its ordered view groups children by runtime type, sorts the
 * groups by type name, and sorts within each group by a key chosen per node type. Visiting still
 * follows the stored order.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Collections
{
    public sealed class ValuesASTNode : CollectionASTNode<IASTNode>
    {
        public ValuesASTNode(IReadOnlyCollection<IASTNode> values, int startPositionSymbol) 
            : base(CollectionASTNodeEnum.Values, startPositionSymbol, values)
        {}

        public override void Access([NotNull] IASTTreeVisitor visitor)
        {
            visitor.Visit(this);
            foreach (IASTNode node in Items)
            {
                node.Access(visitor);
            }
        }
        public override ASTNodeType GetASTNodeType() => TypeVisitor.GetASTNodeType(this);
        protected override IReadOnlyCollection<IASTNode> GetOrderedChildren()
        {
            // Example: children [Number 5, Variable b, Number 2] form a NumberASTNode group and a
            // VariableExpressionASTNode group; sorted by name, these give [Number 2, Number 5,
            // Variable b]. Variables sort by Name then Expression, and constants sort by
            // TypeConstants. Numbers and strings sort by Value read through dynamic, and any other
            // type sorts by the default comparer of the node itself.
            var orderedChildren = Children
                .GroupBy(node => node.GetType())
                .OrderBy(group => group.Key.Name)
                .SelectMany(group => group.Key.Name switch
                {
                    nameof(VariableExpressionASTNode) => group
                        .OrderBy(node => ((VariableExpressionASTNode)node).Name)
                        .ThenBy(node => ((VariableExpressionASTNode)node).Expression),
                    nameof(ConstantsStatementASTNode) => group
                        .OrderBy(node => ((ConstantsStatementASTNode)node).TypeConstants),
                    nameof(NumberASTNode) or nameof(StringASTNode) => group
                        .OrderBy(node => ((dynamic)node).Value),
                    _ => group.OrderBy(x => x)
                })
                .ToList();
            return orderedChildren;
        }
    }
}
