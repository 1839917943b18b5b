/*
 * Holds set entity nodes as an Entities collection and can be built from a list or empty. A
 * visitor sees this node before each entity. The node gives a child ordering sorted by entity
 * value.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.Entities;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Collections;

public sealed class EntitiesASTNode : CollectionASTNode<SetEntityASTNode>
{
    public EntitiesASTNode(IReadOnlyCollection<SetEntityASTNode> items, int startPositionSymbol)
        : base(CollectionASTNodeEnum.Entities, startPositionSymbol, items)
    {
    }

    /// <summary>
    /// Creates an empty collection at the given position, so there are no items and no children.
    /// </summary>
    public EntitiesASTNode(int startPositionSymbol) : this(new List<SetEntityASTNode>().AsReadOnly(), startPositionSymbol)
    {
    }

    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        foreach (SetEntityASTNode entity in Items)
        {
            entity.Access(visitor);
        }
    }

    public override ASTNodeType GetASTNodeType() => TypeVisitor.GetASTNodeType(this);

    protected override IReadOnlyCollection<IASTNode> GetOrderedChildren()
    {
        // A null or empty child list is returned as it is, with no sort. Otherwise children are
        // sorted by Value into a new list. OrderBy is stable, so entities with equal values keep
        // their original relative order.
        if (Children is null || Children.Count <= 0)
        {
            return Children;
        }
        
        return Children
            .Cast<SetEntityASTNode>()
            .OrderBy(x => x.Value)
            .ToList();
    }
}
