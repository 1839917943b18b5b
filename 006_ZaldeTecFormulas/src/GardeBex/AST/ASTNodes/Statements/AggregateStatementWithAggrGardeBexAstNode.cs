/*
 * Represents an aggregate whose core is an AggrGardeBex statement, optionally preceded by
 * aggregate statements. The three-argument constructor chains to the two-argument one, so the
 * entity is always the first child and the statements, when given, are the second. Access walks
 * Children, so visitors reach the entity before the statements. CompareTo yields 1 for a match and
 * 0 otherwise.
 */
using System;
using System.IO.Hashing;
using System.Linq;
using Antlr4.Runtime.Misc;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Collections;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements;

public sealed class AggregateStatementWithAggrGardeBexAstNode : AggregateStatementASTNode
{
    public AggregateStatementWithAggrGardeBexAstNode(AggregateStatementsASTNode statements, AggrGardeBexStatementASTNode aggrGardeBexEntity, int startPositionSymbol)
        : this(aggrGardeBexEntity, startPositionSymbol)
    {
        Statements = statements;
        AddChild(Statements);
    }

    public AggregateStatementWithAggrGardeBexAstNode(AggrGardeBexStatementASTNode aggrGardeBexEntity, int startPositionSymbol) :
        base(StatementASTNodeEnum.AggregateWithAggr, startPositionSymbol)
    {
        AggrGardeBexEntity = aggrGardeBexEntity;
        AddChild(AggrGardeBexEntity);
    }

    public AggregateStatementsASTNode?  Statements { get; }
    public AggrGardeBexStatementASTNode? AggrGardeBexEntity   { get; set; }

    public override ASTNodeType GetASTNodeType() => TypeVisitor.GetASTNodeType(this);

    /// <summary>
    /// Only the statement type enters this hash, so the field part of the hash is the same for
    /// every node of this class.
    /// </summary>
    protected override ulong HashFields() =>
        XxHash3.HashToUInt64(BitConverter.GetBytes(Convert.ToInt32(StatementType)));

    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        foreach (var child in Children)
        {
            child?.Access(visitor);
        }
    }

    public override int CompareTo(IASTNode? other)
    {
        if (other is not AggregateStatementWithAggrGardeBexAstNode asOther)
        {
            return 0;
        }

        if (asOther.Children.Count != Children.Count)
        {
            return 0;
        }

        // Every child is tested against every child of the other node, and any pair comparing 0
        // ends the comparison with 0.
        foreach (var child in Children)
        {
            foreach (var internalChild in asOther.Children)
            {
                if (child.CompareTo(internalChild) == 0)
                {
                    return 0;
                }
            }
        }

        // Statements, already checked as a child, is compared once more and its result is returned
        // as is. Two nodes without statements match.
        if (Statements is null)
        {
            return asOther.Statements is null ? 1 : 0;
        }

        return Statements.CompareTo(asOther.Statements);
    }
}
