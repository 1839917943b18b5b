/*
 * Represents an aggregate built from one operations node applied over a list of simple entities,
 * keeping both as typed properties and as ordered children. Visitors see this node first, then the
 * function, then each entity in list order. CompareTo reports 1 for a match and 0 otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Antlr4.Runtime.Misc;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Collections;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.Entities;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements;

public sealed class AggrGardeBexStatementASTNode : StatementASTNode
{
    /// <summary>
    /// Children end up ordered as the function followed by the entities, so the child count is one
    /// plus the list length.
    /// </summary>
    public AggrGardeBexStatementASTNode(OperationsASTNode embeddedFunction,
        List<SimpleEntityASTNode> entityASTNodes, int startPositionSymbol) : base(
        StatementASTNodeEnum.AggrStatement, startPositionSymbol)
    {
        EmbeddedFunction = embeddedFunction;
        EntityASTNodes   = entityASTNodes;
        AddChild(embeddedFunction);
        // Cast is needed because a List of SimpleEntityASTNode is not a List of IASTNode.
        AddChildren(EntityASTNodes.Cast<IASTNode>().ToList());
    }

    public OperationsASTNode?             EmbeddedFunction { get; set; }
    public List<SimpleEntityASTNode>? EntityASTNodes { get; set; }

    public override ASTNodeType GetASTNodeType() => TypeVisitor.GetASTNodeType(this);

    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        EmbeddedFunction?.Access(visitor);
        foreach (var entity in EntityASTNodes!)
        {
            entity?.Access(visitor);
        }
    }

    public override int CompareTo(IASTNode? other)
    {
        if (other is not AggrGardeBexStatementASTNode asOther)
        {
            return 0;
        }

        if (asOther.Children.Count != Children.Count)
        {
            return 0;
        }

        var cmpEmbeddedFunction = EmbeddedFunction!.CompareTo(asOther.EmbeddedFunction) == 1;

        // Each entity is checked against every entity of the other node, not only its positional
        // partner, and one 0 result from any pair makes the whole comparison 0.
        foreach (var child in EntityASTNodes!)
        {
            foreach (var internalChild in asOther.EntityASTNodes!)
            {
                if (child.CompareTo(internalChild) == 0)
                {
                    return 0;
                }
            }
        }

        return cmpEmbeddedFunction ? 1 : 0;
    }
}
