/*
 * Represents unary negation of one inner expression. The inner expression is the only child and is
 * visited after this node. The hash comes from the expression kind alone.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions;

public sealed class UnaryNegativeOperatorAstNode : ExpressionASTNode
{
    public IASTNode Expression { get; set; }

    public UnaryNegativeOperatorAstNode(IASTNode expression, int startPositionSymbol)
        : base(ExpressionASTNodeEnum.UnaryNegativeOperation, startPositionSymbol)
    {
        Expression = expression;
        AddChild(expression);
    }

    public override ASTNodeType GetASTNodeType()
        => TypeVisitor.GetASTNodeType(this);

    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        Expression.Access(visitor);
    }

    /// <summary>
    /// Passes through the inner expression's comparison result. A node of a different type gives 0.
    /// </summary>
    public override int CompareTo(IASTNode? other) =>
        other is UnaryNegativeOperatorAstNode otherClass
            ? Expression.CompareTo(otherClass.Expression)
            : 0;
}
