/*
 * Represents a binary arithmetic operation. It holds left and right operand nodes and the operator
 * as a string. Both operands are children, attached and visited left first, then right. The hash
 * adds the operator text to the expression-kind hash. Coincidence needs the same operator and both
 * operands to coincide in position.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Hashing;
using System.Text;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions;

public sealed class MathOperationExpressionASTNode : ExpressionASTNode
{
    public MathOperationExpressionASTNode(IASTNode leftAstNode, IASTNode rightAstNode,
        string mathOperation, int startPositionSymbol)
        : base(ExpressionASTNodeEnum.MathOperation, startPositionSymbol)
    {
        // The left operand is attached before the right, so child order matches operand order.
        LeftAstNode = leftAstNode;
        AddChild(LeftAstNode);
        RightAstNode = rightAstNode;
        AddChild(RightAstNode);
        MathOperation = mathOperation;
    }

    public override ASTNodeType GetASTNodeType()
        => TypeVisitor.GetASTNodeType(this);

    public override void Access(IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        LeftAstNode.Access(visitor);
        RightAstNode.Access(visitor);
    }

    /// <summary>
    /// левая операнда арифметической операции
    /// </summary>
    public IASTNode LeftAstNode { get; set; }

    /// <summary>
    /// правая операнда арифметической операции
    /// </summary>
    public IASTNode RightAstNode { get; set; }

    /// <summary>
    /// арифметическая операция
    /// </summary>
    public string MathOperation { get; set; }

    protected override ulong HashFields()
    {
        return MixHash(base.HashFields(), XxHash3.HashToUInt64(Encoding.UTF8.GetBytes(MathOperation)));
    }

    /// <summary>
    /// Operands are compared position by position, so for a "-" node, a-b and b-a do not coincide.
    /// The operator string must match exactly and with the same case.
    /// </summary>
    public override int CompareTo(IASTNode? other) =>
        other is MathOperationExpressionASTNode otherClass && otherClass.MathOperation == MathOperation
                                                           && LeftAstNode.CompareTo(otherClass.LeftAstNode) == 1
                                                           && RightAstNode.CompareTo(otherClass.RightAstNode) == 1
            ? 1
            : 0;
}
