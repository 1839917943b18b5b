/*
 * Represents a subfield call with a required text and delimiter and an optional subfield number.
 * The child list holds two entries without a number and three with one. Access and CompareTo both
 * allow for the missing number.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.StringExpressions.Interfaces;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.StringExpressions
{
    public sealed class StringSubfieldExpressionAstNode : ExpressionASTNode, IStringFunctionAstNode
    {
        public StringSubfieldExpressionAstNode(IASTNode text, IASTNode delimeter, IASTNode? subfieldNumber, int startPositionSymbol)
            : base(ExpressionASTNodeEnum.SubfieldOperation, startPositionSymbol)
        {
            Text = text;
            Text.SetParent(this);
            AddChild(Text);
            Delimeter = delimeter;
            Delimeter.SetParent(this);
            AddChild(Delimeter);
            // With no subfield number the constructor stops after two children, and SubfieldNumber
            // remains null.
            if (subfieldNumber is null)
            {
                return;
            }

            SubfieldNumber = subfieldNumber;
            SubfieldNumber.SetParent(this);
            AddChild(SubfieldNumber);
        }

        public IASTNode Text { get; set; }

        public IASTNode Delimeter { get; set; }

        public IASTNode? SubfieldNumber { get; set; }

        public override ASTNodeType GetASTNodeType()
        {
            return ASTNodeType.String;
        }

        public override void Access(IASTTreeVisitor visitor)
        {
            visitor.Visit(this);
            Text.Access(visitor);
            Delimeter.Access(visitor);
            // Skipped entirely when the call had no subfield number.
            SubfieldNumber?.Access(visitor);
        }

        public override int CompareTo(IASTNode? other)
        {
            if (other.Children.Count != Children.Count)
            {
                return 0;
            }
            // After the child-count check, nodes built by this constructor either both have a
            // subfield number or both lack one. When it is null here, only text and delimiter
            // decide. For example, a two-operand call equals another two-operand call with
            // matching text and delimiter, but never a three-operand one.
            return other is StringSubfieldExpressionAstNode stringSubfieldExpressionAstNode &&
                Text.CompareTo(stringSubfieldExpressionAstNode.Text) == 1 &&
                Delimeter.CompareTo(stringSubfieldExpressionAstNode.Delimeter) == 1 &&
                (SubfieldNumber is null || SubfieldNumber.CompareTo(stringSubfieldExpressionAstNode.SubfieldNumber) == 1)
                    ? 1
                    : 0;
        }
    }
}
