/*
 * Represents a mid-substring call with a required text and start and an optional count. The child
 * list therefore has two or three entries, depending on whether a count was given. The visitor and
 * the comparison both handle the missing count.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.StringExpressions.Interfaces;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.StringExpressions
{
    public sealed class StringMidExpressionAstNode : ExpressionASTNode, IStringFunctionAstNode
    {
        public StringMidExpressionAstNode(IASTNode text, IASTNode start, IASTNode? count, int startPositionSymbol)
            : base(ExpressionASTNodeEnum.MidOperation, startPositionSymbol)
        {
            Text = text;
            Text.SetParent(this);
            AddChild(Text);
            Start = start;
            Start.SetParent(this);
            AddChild(Start);
            // Without a count the constructor returns early. Count stays null and only Text and
            // Start are children.
            if (count is null)
            {
                return;
            }

            Count = count;
            Count.SetParent(this);
            AddChild(count);
        }

        public IASTNode Text { get; set; }

        public IASTNode Start { get; set; }

        public IASTNode? Count { get; set; }

        public override ASTNodeType GetASTNodeType()
        {
            return ASTNodeType.String;
        }

        public override void Access(IASTTreeVisitor visitor)
        {
            visitor.Visit(this);
            Text.Access(visitor);
            Start.Access(visitor);
            // The null-conditional call skips the count when the call was written without one.
            Count?.Access(visitor);
        }

        public override int CompareTo(IASTNode? other)
        {
            if (other.Children.Count != Children.Count)
            {
                return 0;
            }

            // For nodes built by this constructor, equal child counts mean both have a Count or
            // neither does, so a null Count here skips the third test. For mid(t, 2) against
            // mid(t, 2, 3), the counts 2 and 3 differ and the result is 0 before any operand is
            // compared.
            return other is StringMidExpressionAstNode stringMidExpressionAstNode &&
            Text.CompareTo(stringMidExpressionAstNode.Text) == 1 &&
            Start.CompareTo(stringMidExpressionAstNode.Start) == 1 &&
            (Count is null || Count.CompareTo(stringMidExpressionAstNode.Count) == 1)
                    ? 1
                    : 0;
        }
    }
}
