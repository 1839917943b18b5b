/*
 * Collection of compare-value nodes tagged CompareValues. It walks its items in input order but
 * reports its children sorted by value kind, operator and value.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Primitives.CompareValues;
using ZaldeTec.Formulas.AST.BaseASTNode;

namespace ZaldeTec.Formulas.AST.ASTNodes.Collections
{
    public sealed class
        ComplexCompareASTNode : CollectionASTNode<ICompareValueAstNode>
    {
        public ComplexCompareASTNode(IReadOnlyCollection<ICompareValueAstNode> items, int startPositionSymbol) : base(
            CollectionASTNodeEnum.CompareValues, startPositionSymbol, items)
        { }

        public override void Access([NotNull] IASTTreeVisitor visitor)
        {
            visitor.Visit(this);
            foreach (var node in Items)
                node.Access(visitor);
        }

        public override ASTNodeType GetASTNodeType()
            => TypeVisitor.GetASTNodeType(this);

        /// <summary>
        /// Sorts by the numeric CompareValueType, then by operator text, then by value text. Values
        /// compare as strings, so "10" sorts before "9". Every child must be an
        /// ICompareValueAstNode, or Cast throws.
        /// </summary>
        protected override IReadOnlyCollection<IASTNode> GetOrderedChildren()
        {
            return Children
                .Cast<ICompareValueAstNode>()
                .OrderBy(node => (int)node.CompareValueType)
                .ThenBy(node => node.GetOperator())
                .ThenBy(node => node.GetValue())
                .ToList();
        }
    }
}
