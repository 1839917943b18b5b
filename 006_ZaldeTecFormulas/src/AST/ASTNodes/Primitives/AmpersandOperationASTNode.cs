/*
 * Expression node that joins two operand subtrees under the Ampersand expression kind and adds
 * them as children, left first. A visitor sees this node, then the left operand, then the right
 * one. Comparison multiplies the two operand scores. With 1/0 scores the result is 1 only when
 * both sides match, and any node of another type gives 0.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Expressions;
using ZaldeTec.Formulas.AST.BaseASTNode;

namespace ZaldeTec.Formulas.AST.ASTNodes.Primitives;

public sealed class AmpersandOperationASTNode : ExpressionASTNode
{
    public AmpersandOperationASTNode(IASTNode leftAstNode, IASTNode rightAstNode, int startPositionSymbol) : base(ExpressionASTNodeEnum.Ampersand, startPositionSymbol)
    {
        LeftAstNode = leftAstNode;
        AddChild(LeftAstNode);
        RightAstNode = rightAstNode;
        AddChild(RightAstNode);
    }

    public IASTNode? LeftAstNode { get; set; }

    public IASTNode? RightAstNode { get; set; }

    public override ASTNodeType GetASTNodeType() => TypeVisitor.GetASTNodeType(this);

    public override void Access(IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        LeftAstNode.Access(visitor);
        RightAstNode.Access(visitor);
    }

    public override int CompareTo(IASTNode? other)
    {
        return other is not AmpersandOperationASTNode to
            ? 0
            : LeftAstNode.CompareTo(to.LeftAstNode) * RightAstNode.CompareTo(to.RightAstNode);
    }
}
