/*
 * Represents a comparison of two operands and works out its result type from the operand types and
 * the operator text. The base constructor adds Left and Right as children and the operator is
 * added after them, so the child order is left, right, operator. The visitor, however, walks left,
 * operator, right. Two comparisons match only when the operator and both operands match.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Primitives;
using ZaldeTec.Formulas.AST.BaseASTNode;

namespace ZaldeTec.Formulas.AST.ASTNodes.Expressions.BinaryOperations;

public sealed class CompareOperationAstNode : BinaryOperationAstNode
{
    public CompareOperationAstNode(IASTNode left, CompareOperatorAstNode compareOperator, IASTNode right,
        int startPositionSymbol)
        : base(BinaryOperationAstNodeEnum.CompareOperation, left, right, startPositionSymbol)
    {
        CompareOperator = compareOperator;
        // Added after the base constructor has registered both operands, so the operator is the
        // third child.
        AddChild(CompareOperator);
    }

    public CompareOperatorAstNode CompareOperator { get; }

    public override ASTNodeType GetASTNodeType()
    {
        // An invalid pairing yields Void instead of failing. For example, Numeric < String gives
        // Void and Money >= Numeric gives Bool.
        return CanCompare(Left.GetASTNodeType(), Right.GetASTNodeType(), CompareOperator.Value)
            ? ASTNodeType.Bool
            : ASTNodeType.Void;
    }

    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        Left.Access(visitor);
        CompareOperator.Access(visitor);
        Right.Access(visitor);
    }

    /// <summary>
    /// Returns 1 only when the operator, left and right all return 1 against their counterparts;
    /// any other node type gives 0.
    /// </summary>
    public override int CompareTo(IASTNode other)
    {
        var other1 = other as CompareOperationAstNode;
        if (other1 is not null)
            return CompareOperator.CompareTo(other1.CompareOperator) == 1 && Left.CompareTo(other1.Left) == 1 &&
                   Right.CompareTo(other1.Right) == 1
                ? 1
                : 0;
        return 0;
    }

    private bool CanCompare(ASTNodeType leftType, ASTNodeType rightType, string operation)
    {
        // Ordering operators accept any mix of Numeric and Money, or any mix of Date and DateTime.
        // Every other pairing, Unknown included, gives false.
        if (operation is "<" or ">" or "<=" or ">=")
            return leftType switch
            {
                ASTNodeType.Numeric or ASTNodeType.Money => rightType switch
                {
                    ASTNodeType.Numeric => true,
                    ASTNodeType.Money => true,
                    _ => false
                },
                ASTNodeType.Date or ASTNodeType.DateTime =>
                    rightType is ASTNodeType.Date or ASTNodeType.DateTime,
                _ => false
            };

        if (operation is "=" or "<>")
        {
            // For = and <>, Unknown on either side is accepted, so an untyped operand never makes
            // an equality comparison Void.
            if (leftType is ASTNodeType.Unknown || rightType is ASTNodeType.Unknown)
                return true;

            // Date or DateTime on the left also accepts String, while String on the left accepts
            // only String. Bool pairs with Numeric from either side, but Money does not pair with
            // Bool.
            return leftType switch
            {
                ASTNodeType.Numeric => rightType switch
                {
                    ASTNodeType.Numeric => true,
                    ASTNodeType.Money => true,
                    ASTNodeType.Bool => true,
                    _ => false
                },
                ASTNodeType.Money => rightType switch
                {
                    ASTNodeType.Numeric => true,
                    ASTNodeType.Money => true,
                    _ => false
                },
                ASTNodeType.Date or ASTNodeType.DateTime => rightType is ASTNodeType.String or ASTNodeType.Date
                    or ASTNodeType.DateTime,
                ASTNodeType.String => rightType is ASTNodeType.String,
                ASTNodeType.Bool => rightType is ASTNodeType.Numeric or ASTNodeType.Bool,
                _ => false
            };
        }

        // Any operator text other than the six listed gives false, so the node types as Void.
        return false;
    }
}
