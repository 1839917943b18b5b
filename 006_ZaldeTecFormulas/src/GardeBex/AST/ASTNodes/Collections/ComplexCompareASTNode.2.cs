/*
 * Collection of comparison values. When an ordered view is requested, the children are sorted by
 * compare-value type, then operator, then value, so the same values written in a different order
 * give the same ordered child list. Visiting still follows the stored Items order.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO.Hashing;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.CompareValues;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;
using System.Linq;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Collections
{
    public sealed class ComplexCompareASTNode : CollectionASTNode<ICompareValueAstNode>
    {
        public ComplexCompareASTNode(IReadOnlyCollection<ICompareValueAstNode> items, int startPositionSymbol)
            : base(CollectionASTNodeEnum.CompareValues, startPositionSymbol, items)
        { }

        public override void Access([NotNull] IASTTreeVisitor visitor)
        {
            visitor.Visit(this);
            foreach (ICompareValueAstNode node in Items)
            {
                node.Access(visitor);
            }
        }

        public override ASTNodeType GetASTNodeType() => TypeVisitor.GetASTNodeType(this);

        protected override IReadOnlyCollection<IASTNode> GetOrderedChildren()
        {
            // The cast relies on every child coming from the constructor's items, which are all
            // ICompareValueAstNode. The enum is cast to int, so sorting follows its numeric
            // values.
            var filtered = Children.Cast<ICompareValueAstNode>()
                .OrderBy(node => (int)node.CompareValueType)
                .ThenBy(node => node.GetOperator())
                .ThenBy(node => node.GetValue())
                .ToList();
            return filtered;
        }
    }
}
