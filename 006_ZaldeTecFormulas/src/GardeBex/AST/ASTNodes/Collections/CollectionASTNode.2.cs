/*
 * Shared base for list-shaped tree nodes. It stores the collection kind and the items, registers
 * the items as children, and hashes only the collection kind. Two collections match when they have
 * the same runtime type and their items pair off one-to-one, regardless of order.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;
using System;
using System.Collections.Generic;
using System.IO.Hashing;
using System.Linq;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Collections
{
    public abstract class CollectionASTNode<T> : ASTNode, ICollectionASTNode where T : IASTNode
    {
        public CollectionASTNodeEnum CollectionType { get; }
        public IReadOnlyCollection<T> Items { get; }
        protected CollectionASTNode(CollectionASTNodeEnum collectionType, int startPositionSymbol, IReadOnlyCollection<T> items)
            : base(TypeASTNodeEnum.Collection, startPositionSymbol)
        {
            CollectionType = collectionType;
            Items = items;
            // The cast to IASTNode always succeeds because of the T : IASTNode constraint, which
            // lets the base child list hold the items.
            var children = Items.Cast<IASTNode>().ToList();
            AddChildren(children);
        }

        protected override ulong HashFields()
        {
            // Only CollectionType feeds the hash, with seed 0; the items themselves are not hashed
            // here.
            return XxHash3.HashToUInt64(BitConverter.GetBytes(Convert.ToInt32(CollectionType)), 0);
        }

        public override int CompareTo(IASTNode? other)
        {
            // CompareTo returns 1 for a match and 0 otherwise, not an ordering. Different runtime
            // types never match, and neither do different item counts.
            if (other is not CollectionASTNode<T> otherNode || this.GetType() != other.GetType()) return 0;
            if (otherNode.Items.Count != Items.Count) return 0;
            var otherItems = otherNode.Items.ToList();
            foreach (var thisItem in Items)
            {
                // Each item must claim exactly one still-unclaimed partner from the other list.
                // For example, [a, a] against [a, b] removes a on the first pass, then finds no
                // partner for the second a and returns 0.
                var currentCount = otherItems.Count;
                for (var i = 0; i < otherItems.Count; i++)
                {
                    if (thisItem.CompareTo(otherItems[i]) == 1)
                    {
                        otherItems.RemoveAt(i);
                        break;
                    }
                }
                if (otherItems.Count != currentCount - 1)
                    return 0;
            }
            return 1;
        }
    }
}
