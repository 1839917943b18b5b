/*
 * Collection of set-entity nodes tagged Entities. It has a constructor for an empty collection,
 * and its children are ordered by each entity's Value.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Primitives.Entities;
using ZaldeTec.Formulas.AST.BaseASTNode;

namespace ZaldeTec.Formulas.AST.ASTNodes.Collections;

public sealed class
    EntitiesASTNode : CollectionASTNode<SetEntityASTNode>
{
    public EntitiesASTNode(IReadOnlyCollection<SetEntityASTNode> items, int startPositionSymbol) : base(
        CollectionASTNodeEnum.Entities, startPositionSymbol, items)
    { }

    /// <summary>
    /// Starts from an empty read-only list, so Items and Children are both empty.
    /// </summary>
    public EntitiesASTNode(int startPositionSymbol) : this(new List<SetEntityASTNode>().AsReadOnly(), startPositionSymbol)
    { }

    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        foreach (var node in Items)
            node.Access(visitor);
    }

    public override ASTNodeType GetASTNodeType()
        => TypeVisitor.GetASTNodeType(this);

    protected override IReadOnlyCollection<IASTNode> GetOrderedChildren()
    {
        // With no children, or a null Children, the collection is returned unchanged. Otherwise
        // OrderBy sorts by Value and keeps ties in their original order.
        if (Children is { Count: > 0 })
        {
            var grouped = Children.Cast<SetEntityASTNode>().OrderBy(x => x.Value);
            return grouped.ToList();
        }
        return Children;
    }
}
