/*
 * Represents a comparison of two operands with an explicit operator node. The node works out its
 * own result type: Bool when the operand types suit the operator, Invalid otherwise. Children are
 * stored as left, right, operator, while a visitor sees the node, left, operator, right in source
 * order. Two comparisons match only when the operator and both sides match in the same positions.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.BinaryOperations;

public sealed class CompareOperationAstNode : BinaryOperationAstNode
{
    public CompareOperationAstNode(
        IASTNode left,
        CompareOperatorAstNode compareOperator,
        IASTNode right,
        int startPositionSymbol)
        : base(BinaryOperationAstNodeEnum.CompareOperation, left, right, startPositionSymbol)
    {
        CompareOperator = compareOperator;
        // This runs after the base constructor has already added left and right, so Children ends
        // up as left, right, operator.
        AddChild(CompareOperator);
    }

    public CompareOperatorAstNode CompareOperator { get; private set; }

    public override ASTNodeType GetASTNodeType()
    {
        // Operand types are read on every call, so a change in a subtree's type changes this
        // result. For example, Int against Decimal with "<" gives Bool, while String against Int
        // with "=" gives Invalid.
        ASTNodeType leftType = Left.GetASTNodeType();
        ASTNodeType rightType = Right.GetASTNodeType();
        string @operator = CompareOperator.Value;
        
        return CanCompare(leftType, rightType, @operator)
            ? ASTNodeType.Bool
            : ASTNodeType.Invalid;
    }

    public override void Access(IASTTreeVisitor visitor)
    {
        visitor.Visit(this);

        Left.Access(visitor);
        CompareOperator.Access(visitor);
        Right.Access(visitor);
    }

    public override int CompareTo(IASTNode? other)
    {
        if (other is not CompareOperationAstNode otherBinaryOperation)
        {
            return 0;
        }

        // Operand order matters, because Left is compared only with Left and Right only with
        // Right. So a < b does not match b < a, and && stops at the first part that does not give
        // 1.
        return CompareOperator.CompareTo(otherBinaryOperation.CompareOperator) == 1 &&
               Left.CompareTo(otherBinaryOperation.Left) == 1 &&
               Right.CompareTo(otherBinaryOperation.Right) == 1
            ? 1
            : 0;
    }

    private bool CanCompare(ASTNodeType leftType, ASTNodeType rightType, string operation)
    {
        // Ordering operators accept only number pairs (Int or Decimal in any mix) and date pairs
        // (Day or Date in any mix). A Bool or String operand never passes here.
        if (operation == "<" || operation == ">" || operation == "<=" || operation == ">=")
        {
            return (leftType, rightType) switch
            {
                (ASTNodeType.Int,     ASTNodeType.Int)      => true,
                (ASTNodeType.Int,     ASTNodeType.Decimal)  => true,
                (ASTNodeType.Decimal, ASTNodeType.Int)      => true,
                (ASTNodeType.Decimal, ASTNodeType.Decimal)  => true,
                (ASTNodeType.Day, ASTNodeType.Day)          => true,
                (ASTNodeType.Day, ASTNodeType.Date)         => true,
                (ASTNodeType.Date, ASTNodeType.Day)         => true,
                (ASTNodeType.Date, ASTNodeType.Date)        => true,
                _ => false
            };
        }

        if (operation == "=" || operation == "<>")
        {
            // For "=" and "<>", an Unknown type on either side is accepted whatever the other side
            // is, and even Invalid passes.
            if (leftType == ASTNodeType.Unknown || rightType == ASTNodeType.Unknown)
            {
                return true;
            }

            // Besides pairs of the same kind, Bool mixes with Int and String mixes with Day and
            // Date. String never pairs with Int, Decimal or Bool.
            return (leftType, rightType) switch
            {
                (ASTNodeType.Bool,     ASTNodeType.Bool)     => true,
                (ASTNodeType.Bool,     ASTNodeType.Int)      => true,
                (ASTNodeType.Int,      ASTNodeType.Bool)     => true,
                (ASTNodeType.Int,      ASTNodeType.Int)      => true,
                (ASTNodeType.Int,      ASTNodeType.Decimal)  => true,
                (ASTNodeType.Decimal,  ASTNodeType.Int)      => true,
                (ASTNodeType.Decimal,  ASTNodeType.Decimal)  => true,
                (ASTNodeType.String,   ASTNodeType.String)   => true,
                (ASTNodeType.String,   ASTNodeType.Day)      => true,
                (ASTNodeType.String,   ASTNodeType.Date)     => true,
                (ASTNodeType.Day,      ASTNodeType.String)   => true,
                (ASTNodeType.Day,      ASTNodeType.Day)      => true,
                (ASTNodeType.Day,      ASTNodeType.Date)     => true,
                (ASTNodeType.Date,     ASTNodeType.String)   => true,
                (ASTNodeType.Date,     ASTNodeType.Day)      => true,
                (ASTNodeType.Date,     ASTNodeType.Date)     => true,
                
                _ => false
            };
        }

        // Operator text is matched exactly and is case-sensitive. Any text not listed above, such
        // as "!=", reaches this line, so the node type becomes Invalid.
        return false;
    }
}
