/*
 * Condition part of an if expression. The same inner node is kept as Operation in the base and as
 * the public Node field.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.BaseASTNode;

namespace ZaldeTec.Formulas.AST.ASTNodes.Expressions.If;

public sealed class IfConditionASTNode : AbstractIfFuncASTNode
{
    public readonly IASTNode Node;

    public IfConditionASTNode(IASTNode node, int startPositionSymbol)
        : base(IfPartASTNodeEnum.Conditional, node, startPositionSymbol)
    {
        Node = node;
    }

    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        // The inner node is visited after this one, and a null condition is skipped.
        Node?.Access(visitor);
    }

    public override ASTNodeType GetASTNodeType()
    {
        return TypeVisitor.GetASTNodeType(this);
    }

    public override int CompareTo(IASTNode other)
    {
        var other1 = other as IfConditionASTNode;
        if (other1 is not null)
            return Node.CompareTo(other1.Node);
        return 0;
    }
}
