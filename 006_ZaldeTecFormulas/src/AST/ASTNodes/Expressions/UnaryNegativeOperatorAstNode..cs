/*
 * Wraps one expression under a unary minus. The operand is the only child and is visited after
 * this node.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.BaseASTNode;

namespace ZaldeTec.Formulas.AST.ASTNodes.Expressions;

public sealed class UnaryNegativeOperatorAstNode : ExpressionASTNode
{
    public IASTNode Expression { get; set; }
    
    public UnaryNegativeOperatorAstNode(IASTNode expression, int startPositionSymbol) : base(ExpressionASTNodeEnum.UnaryNegativeOperation, startPositionSymbol)
    {
        Expression = expression;

        AddChild(expression);
    }

    public override ASTNodeType GetASTNodeType()
    {
        return TypeVisitor.GetASTNodeType(this);
    }

    #region Visitor

    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);

        Expression.Access(visitor);
    }

    #endregion
    
    public override int CompareTo(IASTNode other)
    {
        if (other is UnaryNegativeOperatorAstNode unaryNegativeOperatorAstNode)
        {
            // Returns the operand's comparison result as is, so -x and -y compare exactly as x and
            // y do. Any other node type gives 0.
            return Expression.CompareTo(unaryNegativeOperatorAstNode.Expression);
        }

        return 0;
    }
}
