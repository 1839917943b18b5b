/*
 * Models a call that shifts a start date by a number of years. It has the same two-operand shape
 * as the month variant. The result type comes from the start operand, traversal is pre-order, and
 * comparison needs both operands to return 1 against their counterparts.
 */
using ZaldeTec.Core.Enums.GardeBex;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

using ASTNodeType = ZaldeTec.Core.Enums.ASTNodeType;
using ExpressionASTNodeEnum = ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums.ExpressionASTNodeEnum;
namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.DateExpression
{
    public sealed class AddYearsExpressionAstNode : ExpressionASTNode, Interface.IDateFunctionAstNode
    {
        /// <summary>
        /// StartDate is added first and Add second, so positional readers of Children see the date
        /// before the year count.
        /// </summary>
        public AddYearsExpressionAstNode(IASTNode startDate, IASTNode add, int startPositionSymbol)
            : base(ExpressionASTNodeEnum.AddYearsFunction, startPositionSymbol)
        {
            StartDate = startDate;
            Add = add;
            AddChild(StartDate);
            AddChild(Add);
        }

        public override ASTNodeType GetASTNodeType()
        {
            return StartDate.GetASTNodeType();
        }

        public override void Access(IASTTreeVisitor visitor)
        {
            visitor.Visit(this);
            StartDate.Access(visitor);
            Add.Access(visitor);
        }

        public IASTNode StartDate { get; set; }

        public IASTNode Add { get; set; }

        public override int CompareTo(IASTNode other)
        {
            // A different child count gives 0 before any operand is compared. Otherwise both
            // StartDate and Add must each report 1.
            return other is AddYearsExpressionAstNode o
                ? o.Children.Count != this.Children.Count
                    ? 0
                    : StartDate.CompareTo(o.StartDate) == 1 && Add.CompareTo(o.Add) == 1
                        ? 1
                        : 0
                : 0;
        }
    }
}
