/*
 * Base for two-operand expression nodes. It stores both operands and which binary operation the
 * node is, and registers the operands as children. It also folds the operation kind into the node
 * hash.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Hashing;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.BaseASTNode;

namespace ZaldeTec.Formulas.AST.ASTNodes.Expressions.BinaryOperations;

public abstract class BinaryOperationAstNode : ExpressionASTNode
{
    protected BinaryOperationAstNode(BinaryOperationAstNodeEnum type, IASTNode left, IASTNode right,
        int startPositionSymbol)
        : base(ExpressionASTNodeEnum.BinaryOperation, startPositionSymbol)
    {
        BinaryOperationType = type;
        // Left is registered before Right, so child order follows operand order.
        Left = left;
        AddChild(Left);
        Right = right;
        AddChild(Right);
    }

    public BinaryOperationAstNodeEnum BinaryOperationType { get; }
    public IASTNode Left { get; }
    public IASTNode Right { get; }

    protected override ulong HashFields()
    {
        // The operation kind is turned into a 32-bit integer, hashed with XxHash3 and mixed with
        // the base hash, so the kind affects the node hash.
        return MixHash(base.HashFields(),
            XxHash3.HashToUInt64(BitConverter.GetBytes(Convert.ToInt32(BinaryOperationType))));
    }
}
