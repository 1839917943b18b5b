/*
 * Base for nodes that hold a list of children. The constructor keeps the items typed as T and also
 * hands them to AddChildren, so Children holds the same nodes. The field hash covers only the
 * collection kind, and CompareTo matches items regardless of their order.
 */
using System;
using System.Collections.Generic;
using System.IO.Hashing;
using System.Linq;

using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.BaseASTNode;

namespace ZaldeTec.Formulas.AST.ASTNodes.Collections;

public abstract class CollectionASTNode<T> : ASTNode, ICollectionASTNode
    where T : IASTNode
{
    /// <inheritdoc/>
    protected CollectionASTNode(CollectionASTNodeEnum collectionType, int startPositionSymbol, IReadOnlyCollection<T> items)
        : base(TypeASTNodeEnum.Collection, startPositionSymbol)
    {
        CollectionType = collectionType;

        Items = items;
        List<IASTNode> nodes = items.Cast<IASTNode>().ToList();

        AddChildren(nodes);
    }
    public CollectionASTNodeEnum CollectionType { get; }
    public IReadOnlyCollection<T> Items { get; }

    protected override ulong HashFields()
        => XxHash3.HashToUInt64(BitConverter.GetBytes(Convert.ToInt32(CollectionType)));

    /// <summary>
    /// Returns 1 when other has the same concrete type and item count and every item here matches
    /// (CompareTo gives 1) a distinct item there; otherwise it returns 0. Example: [A, B] against
    /// [B, A] matches A to index 1 and removes it, then matches B to index 0.
    /// </summary>
    public override int CompareTo(IASTNode? other)
    {
        if (other is CollectionASTNode<T> collectionASTNode && other.GetType() == GetType())
        {
            if (collectionASTNode.Items.Count != Items.Count)
                return 0;
            List<T> collectionList = collectionASTNode.Items.ToList();
            foreach (T node in Items)
            {
                var cnt = collectionList.Count;
                for (var j = 0; j < collectionList.Count; j++)
                {
                    if (node.CompareTo(collectionList[j]) == 1)
                    {
                        collectionList.RemoveAt(j);
                        break;
                    }
                }
                // The list shrinks by one only when a match was found and removed.
                if (collectionList.Count != cnt - 1)
                    return 0;
            }
            return 1;
        }
        return 0;

    }
}
