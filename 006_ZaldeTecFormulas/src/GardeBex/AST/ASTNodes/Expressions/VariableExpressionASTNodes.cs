/*
 * Defines two sealed leaf kinds of variable expression, constant and text. Each passes its
 * expression, name and position to the shared base with its own node kind. They differ in which
 * Visit overload they call.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;
using System.Diagnostics.CodeAnalysis;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions
{
    /// <summary>
    /// Константа переменной (значение константы или ссылка на понятие)
    /// </summary>
    public sealed class VariableConstantExpressionASTNode : VariableExpressionASTNode
    {
        public VariableConstantExpressionASTNode(string expression, string name, int startPositionSymbol) : base(expression, ExpressionASTNodeEnum.VariableConstant, name, startPositionSymbol)
        {
        }

        public override void Access([NotNull] IASTTreeVisitor visitor)
        {
            // Uses the two-argument Visit with default as the second argument and passes the
            // visitor to no further nodes.
            visitor.Visit(this, default);
        }
    }

    /// <summary>
    /// Текст переменной (текст константы или ссылка на понятие)
    /// </summary>
    public sealed class VariableTextExpressionASTNode : VariableExpressionASTNode
    {
        public VariableTextExpressionASTNode(string expression, string name, int startPositionSymbol) : base(expression, ExpressionASTNodeEnum.VariableText, name, startPositionSymbol)
        {

        }

        public override void Access([NotNull] IASTTreeVisitor visitor)
        {
            // Calls the single-argument Visit, unlike the constant node, and visits nothing
            // beneath this node.
            visitor.Visit(this);
        }
    }
}
