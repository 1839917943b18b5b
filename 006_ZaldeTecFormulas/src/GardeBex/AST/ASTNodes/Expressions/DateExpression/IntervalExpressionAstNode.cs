/*
 * Wraps one amount operand together with an IntervalType unit. The node is typed as a day interval
 * or a business-day interval depending on that unit. The unit is not a child, so it affects
 * identity through HashFields and not through the child list or CompareTo.
 */
using System;
using System.IO.Hashing;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.GardeBex;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Collections;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

using ASTNodeType = ZaldeTec.Core.Enums.ASTNodeType;
using ExpressionASTNodeEnum = ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums.ExpressionASTNodeEnum;
namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.DateExpression
{
    public sealed class IntervalExpressionAstNode : ExpressionASTNode, Interface.IDateFunctionAstNode
    {
        public IntervalExpressionAstNode(IASTNode add, IntervalType intervalType, int startPositionSymbol)
            : base(ExpressionASTNodeEnum.IntervalFunction, startPositionSymbol)
        {
            Add = add;
            IntervalType = intervalType;
            AddChild(Add);
        }

        public override ASTNodeType GetASTNodeType()
        {
            // Year, Month and Day map to DayInterval. Every other IntervalType value falls through
            // to BusinessDayInterval.
            return IntervalType switch
            {
                IntervalType.Year or IntervalType.Month or IntervalType.Day => ASTNodeType.DayInterval,
                _ => ASTNodeType.BusinessDayInterval
            };
        }

        public override void Access(IASTTreeVisitor visitor)
        {
            visitor.Visit(this);
            Add.Access(visitor);
        }

        public IASTNode Add { get; set; }

        public IntervalType IntervalType { get; set; }

        public override int CompareTo(IASTNode other)
        {
            // Only Add is compared. Two nodes with different IntervalType but matching Add still
            // return 1.
            return other is IntervalExpressionAstNode o
                ? o.Children.Count != this.Children.Count
                    ? 0
                    : Add.CompareTo(o.Add) == 1
                        ? 1
                        : 0
                : 0;
        }

        protected override ulong HashFields()
        {
            // The enum is converted to an int, turned into 4 bytes, hashed with XxHash3 and mixed
            // into the base hash. Nodes that differ only in IntervalType therefore feed different
            // inputs to the mix.
            return ASTNode.MixHash(base.HashFields(), XxHash3.HashToUInt64(BitConverter.GetBytes(Convert.ToInt32(IntervalType))));
        }
    }
}
