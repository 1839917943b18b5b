/*
 * Base class for nodes that wrap a list of child nodes. The constructor stores the items and
 * registers each one as a child, and the hash covers only the collection kind. Two collections
 * match when they have the same runtime type and their items pair up one to one in any order.
 */
using System;
using System.Collections.Generic;
using System.IO.Hashing;
using System.Linq;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Collections;

public abstract class CollectionASTNode<T> : ASTNode, ICollectionASTNode
    where T : IASTNode
{
    protected CollectionASTNode(CollectionASTNodeEnum collectionType, int startPositionSymbol, IReadOnlyCollection<T> items)
        : base(TypeASTNodeEnum.Collection, startPositionSymbol)
    {
        CollectionType = collectionType;
        Items = items;

        // Registers every item as a child of this node, keeping Items order.
        List<IASTNode> children = items.Cast<IASTNode>().ToList();
        AddChildren(children);
    }

    public CollectionASTNodeEnum CollectionType { get; }

    public IReadOnlyCollection<T> Items { get; }

    /// <summary>
    /// Only the collection kind goes into this hash and the items do not.
    /// </summary>
    protected override ulong HashFields() => XxHash3.HashToUInt64((BitConverter.GetBytes(Convert.ToInt32(CollectionType))));

    /// <summary>
    /// Returns 1 for a match and 0 otherwise. A different runtime type or a different item count
    /// gives 0 before any item is compared.
    /// </summary>
    public override int CompareTo(IASTNode? other)
    {
        if (other is not CollectionASTNode<T> otherCollection || other.GetType() != GetType())
        {
            return 0;
        }

        if (otherCollection.Items.Count != Items.Count)
        {
            return 0;
        }

        // Each matched item is removed from a copy so that it cannot match twice. For example,
        // with items [a, a] against [a, b], the first a removes the other a. The second a then
        // finds nothing, the count stays at 1 instead of 0, and 0 is returned.
        List<T> otherChildren = otherCollection.Items.ToList();
        foreach (IASTNode child in Items)
        {
            int count = otherChildren.Count;
            for (int i = 0; i < otherChildren.Count; i++)
            {
                IASTNode item = otherChildren[i];
                if (child.CompareTo(item) == 1)
                {
                    otherChildren.RemoveAt(i);
                    break;
                }
            }

            if (otherChildren.Count != count - 1)
            {
                return 0;
            }
        }

        return 1;
    }
}
