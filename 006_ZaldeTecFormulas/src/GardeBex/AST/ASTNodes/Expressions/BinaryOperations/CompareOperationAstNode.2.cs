/*
 * Comparison expression node with a left operand, an operator and a right operand. Its result type
 * is Logic when the operand types suit the operator and Error otherwise. It visits the parts in
 * source order and matches another comparison only when the operator and both sides match.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.BinaryOperations
{
    public sealed class CompareOperationAstNode : BinaryOperationAstNode
    {
        public CompareOperationAstNode(IASTNode left, CompareOperatorAstNode compareOperator, IASTNode right, int startPositionSymbol)
            : base(BinaryOperationAstNodeEnum.CompareOperation, left, right, startPositionSymbol)
        {
            CompareOperator = compareOperator;
            // The operator is added after Left and Right, which the base constructor already
            // added, so the child order is left, right, operator.
            AddChild(CompareOperator);
        }

        public CompareOperatorAstNode CompareOperator { get; private set; }

        public override ASTNodeType GetASTNodeType()
        {
            // Operand types are resolved on each call. For example, Integer < Number gives Logic,
            // while Text < Text gives Error because ordering operators reject Text.
            if (!CanCompare(Left.GetASTNodeType(), Right.GetASTNodeType(), CompareOperator.Value)) return ASTNodeType.Error;
            return ASTNodeType.Logic;
        }
        public override void Access(IASTTreeVisitor visitor)
        {
            // Traversal goes left, operator, right, matching how the comparison is written, even
            // though the operator is the last child.
            visitor.Visit(this);
            Left.Access(visitor);
            CompareOperator.Access(visitor);
            Right.Access(visitor);
        }

        public override int CompareTo(IASTNode? other)
        {
            // Returns 1 for a structural match and 0 otherwise. Left is compared with Left and
            // Right with Right, so a > b does not match b < a.
            if (other is not CompareOperationAstNode otherNode) return 0;
            return (CompareOperator.CompareTo(otherNode.CompareOperator) == 1 &&
                    Left.CompareTo(otherNode.Left) == 1 &&
                    Right.CompareTo(otherNode.Right) == 1) ? 1 : 0;
        }

        /// <summary>
        /// Operator text is matched exactly, and any string outside the six listed operators falls
        /// through to false.
        /// </summary>
        private bool CanCompare(ASTNodeType leftType, ASTNodeType rightType, string operation)
        {
            // Ordering operators accept only numeric pairs (Number or Integer on either side) and
            // date pairs (Date or DateTime on either side). Text and Logic operands are rejected.
            if (operation == "<" || operation == ">" || operation == "<=" || operation == ">=")
            {
                return (leftType == ASTNodeType.Number && rightType == ASTNodeType.Number) ||
                       (leftType == ASTNodeType.Number && rightType == ASTNodeType.Integer) ||
                       (leftType == ASTNodeType.Integer && rightType == ASTNodeType.Number) ||
                       (leftType == ASTNodeType.Integer && rightType == ASTNodeType.Integer) ||
                       (leftType == ASTNodeType.Date && rightType == ASTNodeType.Date) ||
                       (leftType == ASTNodeType.Date && rightType == ASTNodeType.DateTime) ||
                       (leftType == ASTNodeType.DateTime && rightType == ASTNodeType.Date) ||
                       (leftType == ASTNodeType.DateTime && rightType == ASTNodeType.DateTime);
            }
            if (operation == "=" || operation == "<>")
            {
                // For = and <>, an Undefined operand on either side is accepted whatever the other
                // type is.
                if (leftType == ASTNodeType.Undefined || rightType == ASTNodeType.Undefined) return true;
                // Besides the ordering pairs, equality also allows Text with Text, Text with Date
                // or DateTime in either order, Number with Logic in either order, and Logic with
                // Logic. Integer with Logic is not among the listed pairs.
                return (leftType == ASTNodeType.Text && rightType == ASTNodeType.Text) ||
                       (leftType == ASTNodeType.Text && rightType == ASTNodeType.Date) ||
                       (leftType == ASTNodeType.Text && rightType == ASTNodeType.DateTime) ||
                       (leftType == ASTNodeType.Date && rightType == ASTNodeType.Text) ||
                       (leftType == ASTNodeType.DateTime && rightType == ASTNodeType.Text) ||
                       (leftType == ASTNodeType.Number && rightType == ASTNodeType.Number) ||
                       (leftType == ASTNodeType.Number && rightType == ASTNodeType.Integer) ||
                       (leftType == ASTNodeType.Integer && rightType == ASTNodeType.Number) ||
                       (leftType == ASTNodeType.Integer && rightType == ASTNodeType.Integer) ||
                       (leftType == ASTNodeType.Number && rightType == ASTNodeType.Logic) ||
                       (leftType == ASTNodeType.Logic && rightType == ASTNodeType.Number) ||
                       (leftType == ASTNodeType.Date && rightType == ASTNodeType.Date) ||
                       (leftType == ASTNodeType.Date && rightType == ASTNodeType.DateTime) ||
                       (leftType == ASTNodeType.DateTime && rightType == ASTNodeType.Date) ||
                       (leftType == ASTNodeType.DateTime && rightType == ASTNodeType.DateTime) ||
                       (leftType == ASTNodeType.Logic && rightType == ASTNodeType.Logic);
            }
            // Only the six operators above can yield true.
            return false;
        }

    }
}
