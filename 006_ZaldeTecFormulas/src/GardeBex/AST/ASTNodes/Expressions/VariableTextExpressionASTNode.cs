/*
 * A variable node of the text kind. It adds no fields, and its traversal visits only itself, with
 * no child nodes.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions;

public sealed class VariableTextExpressionASTNode : VariableExpressionASTNode
{
    public VariableTextExpressionASTNode(string expression, string name, int startPositionSymbol)
        : base(expression, ExpressionASTNodeEnum.VariableText, name, startPositionSymbol)
    { }

    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
    }
}
