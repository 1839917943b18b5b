/*
 * Collection of set entities, with a second constructor that yields an empty collection. Its
 * ordered view sorts entities by Value, while visiting walks the container and then each entity in
 * its original order.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.Entities;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Collections
{
    public sealed class EntitiesASTNode : CollectionASTNode<SetEntityASTNode>
    {
        public EntitiesASTNode(IReadOnlyCollection<SetEntityASTNode> items, int startPositionSymbol)
            : base(CollectionASTNodeEnum.Entities, startPositionSymbol, items)
        { }
        
        /// <summary>
        /// An empty read-only list is passed, so Items is an empty list rather than null.
        /// </summary>
        public EntitiesASTNode(int startPositionSymbol)
            : this(new List<SetEntityASTNode>().AsReadOnly(), startPositionSymbol)
        { }

        public override void Access([NotNull] IASTTreeVisitor visitor)
        {
            visitor.Visit(this);
            foreach (SetEntityASTNode node in Items)
            {
                node.Access(visitor);
            }
        }
        public override ASTNodeType GetASTNodeType() => TypeVisitor.GetASTNodeType(this);

        protected override IReadOnlyCollection<IASTNode> GetOrderedChildren()
        {
            // Null or empty children skip sorting and Children is returned unchanged. Otherwise
            // entities are ordered by Value, so the ordered view ignores source order.
            var filtered = Children is { Count: > 0 } ? Children.Cast<SetEntityASTNode>().OrderBy(x => x.Value).ToList() : Children;
            return filtered;
        }
    }
}
