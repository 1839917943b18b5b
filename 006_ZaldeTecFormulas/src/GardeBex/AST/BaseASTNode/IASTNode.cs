/*
 * Contract for formula tree nodes: category, parent link, children, depth, source position,
 * visitor entry, and hashes of the node alone or with its subtree. The interface allows link
 * changes only through protected internal members.
 */
namespace ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using ASTNodes.Enums;

public interface IASTNode : IMetaInfo, IComparable<IASTNode> {
    TypeASTNodeEnum Type { get; }
    IASTNode? Parent { get; }
    IReadOnlyCollection<IASTNode> Children { get; }
    
    int Level { get; }

    void Access([NotNull] IASTTreeVisitor visitor);
    
    ulong GetHashNodeWithChildren();

    ulong GetHashNode();

    protected internal void SetParent(IASTNode? node);

    protected internal void AddChild(IASTNode node);
    
    protected internal void AddChildren(IEnumerable<IASTNode> nodes);

    int StartPositionSymbol { get; }
}
