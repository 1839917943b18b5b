/*
 * Models a binary math operation as a left operand, a right operand and the operator text. Both
 * operands become children in left-then-right order. They are visited in that same order after
 * this node, giving a pre-order walk.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Hashing;
using System.Text;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.BaseASTNode;

namespace ZaldeTec.Formulas.AST.ASTNodes.Expressions;

public sealed class MathOperationExpressionASTNode : ExpressionASTNode
{
    public MathOperationExpressionASTNode(IASTNode leftAstNode, IASTNode rightAstNode, string mathOperation,
        int startPositionSymbol)
        : base(ExpressionASTNodeEnum.MathOperation, startPositionSymbol)
    {
        LeftAstNode = leftAstNode;
        AddChild(LeftAstNode);
        
        RightAstNode = rightAstNode;
        AddChild(RightAstNode);

        MathOperation = mathOperation;
    }

    public override ASTNodeType GetASTNodeType()
    {
        return TypeVisitor.GetASTNodeType(this);
    }

    #region Visitor

    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);

        LeftAstNode.Access(visitor);
        RightAstNode.Access(visitor);
    }

    #endregion

    public IASTNode LeftAstNode { get; set; }
    public IASTNode RightAstNode { get; set; }
    public string MathOperation { get; set; }

    protected override ulong HashFields()
    {
        // This node's own hash adds only the operator text to the kind; the operands are not mixed
        // in here.
        return MixHash(base.HashFields(), XxHash3.HashToUInt64(Encoding.UTF8.GetBytes(MathOperation)));
    }

    public override int CompareTo(IASTNode other)
    {
        if (other is MathOperationExpressionASTNode mathOperationExpressionAstNode)
        {
            // A match needs the same operator string, compared ordinally, and a match on each side
            // in place. Sides are not swapped, so a+b and b+a do not match.
            var result = mathOperationExpressionAstNode.MathOperation == MathOperation &&
                         LeftAstNode.CompareTo(mathOperationExpressionAstNode.LeftAstNode) == IASTNode.MatchNode &&
                         RightAstNode.CompareTo(mathOperationExpressionAstNode.RightAstNode) == IASTNode.MatchNode;

            return result ? IASTNode.MatchNode : 0;
        }

        return 0;
    }
}
