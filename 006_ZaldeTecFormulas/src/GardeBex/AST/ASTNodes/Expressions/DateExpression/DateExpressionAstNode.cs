/*
 * Models a date-conversion call with a value operand and a format operand. When no format is
 * given, a default pattern string node fills in, so the node always has exactly two children. Its
 * type is always Date. It visits itself, then the value, then the format. CompareTo needs both
 * operands to match.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.GardeBex;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

using ASTNodeType = ZaldeTec.Core.Enums.ASTNodeType;
using ExpressionASTNodeEnum = ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums.ExpressionASTNodeEnum;
namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.DateExpression
{
    public sealed class DateExpressionAstNode:ExpressionASTNode, Interface.IDateFunctionAstNode
    {
        private const string DefaultDate = "YYYY-MM-DD";

        public DateExpressionAstNode(IASTNode value, IASTNode? format, int startPositionSymbol)
            : base(ExpressionASTNodeEnum.DateFunction, startPositionSymbol)
        {
            // The base constructor has already run, so StartPositionSymbol is set. The generated
            // default format node takes the call's own position.
            format ??= new StringASTNode(DefaultDate, StartPositionSymbol);
            Value = value;
            Format = format;
            AddChild(Value);
            AddChild(Format);
        }

        public override ASTNodeType GetASTNodeType()
        {
            return ASTNodeType.Date;
        }

        public ASTNodeType FormatStringASTNodeType { get; set; }

        public override void Access(IASTTreeVisitor visitor)
        {
            visitor.Visit(this);
            Value.Access(visitor);
            Format.Access(visitor);
        }

        public IASTNode Value { get; set; }

        public IASTNode Format { get; set; }

        public override int CompareTo(IASTNode other)
        {
            // Both nodes always have two children, so in practice the result depends on Value and
            // Format each reporting 1.
            return other is DateExpressionAstNode o
                ? o.Children.Count != this.Children.Count
                    ? 0
                    : Value.CompareTo(o.Value) == 1 && Format.CompareTo(o.Format) == 1
                        ? 1 
                        : 0
                : 0;
        }
    }
}
