/*
 * Contract for tree nodes: type, parent and child links, depth, source position, visitor entry,
 * hashes, and a CompareTo that gives MatchNode or 0.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using ZaldeTec.Formulas.AST.ASTNodes.Enums;

namespace ZaldeTec.Formulas.AST.BaseASTNode;

public interface IASTNode : IMetaInfo, IComparable<IASTNode>
{
    /// <summary>
    /// What CompareTo returns when two nodes match (0 when they do not).
    /// </summary>
    const int MatchNode = 1;

    TypeASTNodeEnum Type { get; }
    IASTNode? Parent { get; }
    IReadOnlyCollection<IASTNode> Children { get; }
    int Level { get; }
    void Access([NotNull] IASTTreeVisitor visitor);
    ulong GetHashNodeWithChildren();
    ulong GetHashNode();
    /// <summary>
    /// These tree-editing members are protected internal, so only this assembly and implementing
    /// types can call them; CollectionASTNode calls AddChildren from its constructor.
    /// </summary>
    protected internal void SetParent(IASTNode node);
    protected internal void AddChild(IASTNode node);
    protected internal void AddChildren(IEnumerable<IASTNode> nodes);
    int StartPositionSymbol { get; }
}
