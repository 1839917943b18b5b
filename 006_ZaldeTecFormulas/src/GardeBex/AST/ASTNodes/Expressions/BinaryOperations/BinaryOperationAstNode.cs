/*
 * Base class for two-operand expression nodes. It records the operation kind and the left and
 * right operands, adding left and then right as children. It extends the expression hash with the
 * operation kind.
 */
using System;
using System.IO.Hashing;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.BinaryOperations;

public abstract class BinaryOperationAstNode : ExpressionASTNode
{
    protected BinaryOperationAstNode(BinaryOperationAstNodeEnum type, IASTNode left, IASTNode right, int startPositionSymbol)
        : base(ExpressionASTNodeEnum.BinaryOperation, startPositionSymbol)
    {
        BinaryOperationType = type;

        Left = left;
        AddChild(Left);

        Right = right;
        AddChild(Right);
    }

    public BinaryOperationAstNodeEnum BinaryOperationType { get; private set; }

    public IASTNode Left { get; private set; }

    public IASTNode Right { get; private set; }

    /// <summary>
    /// Mixes the base expression hash with a hash of the operation kind's integer value, so that
    /// the kind takes part in the result.
    /// </summary>
    protected override ulong HashFields()
        => MixHash(base.HashFields(), XxHash3.HashToUInt64(BitConverter.GetBytes(Convert.ToInt32(BinaryOperationType))));
}
