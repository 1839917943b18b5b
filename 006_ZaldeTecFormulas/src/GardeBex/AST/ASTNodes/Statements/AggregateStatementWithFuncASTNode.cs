/*
 * Represents an aggregate over a single entity, with optional leading aggregate statements.
 * Children are either Statements followed by Entity, or Entity alone. Access visits the node, then
 * the statements, then the entity. CompareTo returns 1 only when both parts match.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Collections;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.Entities;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements;

public sealed class AggregateStatementWithFuncASTNode : AggregateStatementASTNode
{
    public AggregateStatementWithFuncASTNode(AggregateStatementsASTNode? statements,
        EntityASTNode                                                    entity, int startPositionSymbol) :
        base(StatementASTNodeEnum.AggregateWithFunc, startPositionSymbol)
    {
        Statements = statements;
        Entity     = entity;
        // Without statements the node has a single child, which lets CompareTo's child-count check
        // reject pairing a node that has statements with one that does not.
        if (Statements is not null)
        {
            AddChildren([Statements, Entity]);
        }
        else
        {
            AddChild(Entity);
        }
    }

    public AggregateStatementWithFuncASTNode(EntityASTNode entity, int startPositionSymbol) : this(null, entity, startPositionSymbol)
    {
    }

    public AggregateStatementsASTNode? Statements { get; }
    public EntityASTNode?              Entity     { get; }

    public override ASTNodeType GetASTNodeType() => TypeVisitor.GetASTNodeType(this);

    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        Statements?.Access(visitor);
        Entity?.Access(visitor);
    }

    public override int CompareTo(IASTNode? other)
    {
        if (other is not AggregateStatementWithFuncASTNode asOther)
        {
            return 0;
        }

        if (asOther.Children.Count != Children.Count)
        {
            return 0;
        }

        // A part missing on both sides counts as matching. If only the other side has it,
        // Statements?. gives null, which is not 1, so that part fails. Example: both Statements
        // null and entities comparing 1 gives 1.
        var cmpStatements = Statements != null || asOther.Statements != null ? Statements?.CompareTo(asOther.Statements) == 1 : true;
        var cmpEntity     = Entity != null || asOther.Entity != null ? Entity?.CompareTo(asOther.Entity) == 1 : true;

        return cmpEntity && cmpStatements ? 1 : 0;
    }
}
