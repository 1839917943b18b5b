/*
 * Leaf node for a variable in a formula, holding its expression text and its name. It has no
 * children and is visited once, through the visitor overload that takes a cancellation token.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.BaseASTNode;
using System.Diagnostics.CodeAnalysis;
using System.IO.Hashing;
using System.Text;
using System.Threading;

namespace ZaldeTec.Formulas.AST.ASTNodes.Expressions;

public sealed class VariableExpressionASTNode : ExpressionASTNode
{
    public string Expression { get; set; }
    public string Name { get; set; }

    public VariableExpressionASTNode(string expression, ExpressionASTNodeEnum type, string name, int startPositionSymbol)
        : base(type, startPositionSymbol)
    {
        // Only VariableText and VariableConstant are accepted. Any other kind throws
        // ArgumentException before any field is set.
        if (type is not (ExpressionASTNodeEnum.VariableText or ExpressionASTNodeEnum.VariableConstant))
        {
            throw new ArgumentException(
                $"В VariableExpressionASTNode возможны только {ExpressionASTNodeEnum.VariableText} и {ExpressionASTNodeEnum.VariableConstant} из enum ExpressionASTNodeEnum");
        }

        Expression = expression;
        Name = name;
    }
    
    public override ASTNodeType GetASTNodeType()
    {
        return TypeVisitor.GetASTNodeType(this);
    }

    #region Visitor

    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this, CancellationToken.None);
    }

    #endregion
    
    protected override ulong HashFields()
    {
        // The hash mixes the kind with the xxHash3 of the UTF-8 expression text, then with the
        // xxHash3 of the name.
        return MixHash(MixHash(base.HashFields(), XxHash3.HashToUInt64(Encoding.UTF8.GetBytes(Expression))),
            XxHash3.HashToUInt64(Encoding.UTF8.GetBytes(Name)));
    }

    public override int CompareTo(IASTNode other)
    {
        if (other is VariableExpressionASTNode variableExpressionAstNode)
        {
            // A match looks only at the expression text, using ordinal equality. Nodes with the
            // same text but different names still match.
            var result = variableExpressionAstNode.Expression == Expression;
            return result ? IASTNode.MatchNode : 0;
        }

        return 0;
    }
}
