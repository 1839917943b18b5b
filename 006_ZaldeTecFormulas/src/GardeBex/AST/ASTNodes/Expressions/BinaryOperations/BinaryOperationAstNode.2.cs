/*
 * Abstract base for two-operand expressions. It stores the operation kind and both operands,
 * registers left then right as children, and extends the inherited field hash with the operation
 * kind.
 */
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;
using System;
using System.IO.Hashing;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.BinaryOperations
{
    public abstract class BinaryOperationAstNode : ExpressionASTNode
    {
        protected BinaryOperationAstNode(BinaryOperationAstNodeEnum type, IASTNode left, IASTNode right, int startPositionSymbol)
            : base(ExpressionASTNodeEnum.BinaryOperation, startPositionSymbol)
        {
            BinaryOperationType = type;
            Left = left;
            // Left is added before Right, so the child list keeps the operands in source order.
            AddChild(Left);
            Right = right;
            AddChild(Right);
        }

        public BinaryOperationAstNodeEnum BinaryOperationType { get; private set; }

        public IASTNode Left { get; private set; }
        public IASTNode Right { get; private set; }

        protected override ulong HashFields()
        {
            ulong fieldsHash = base.HashFields();
            // Mixing into the base hash keeps the inherited fields in the result while adding the
            // operation kind to it.
            return ASTNode.MixHash(fieldsHash, XxHash3.HashToUInt64(BitConverter.GetBytes(Convert.ToInt32(BinaryOperationType)), 0));
        }

    }
}
