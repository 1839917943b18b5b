/*
 * Comparison operand whose value is a variable expression node paired with a comparator symbol.
 * Access visits only this node, not the wrapped variable, and GetNode hands the wrapped node to
 * callers.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Hashing;
using System.Text;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Expressions;
using ZaldeTec.Formulas.AST.BaseASTNode;

namespace ZaldeTec.Formulas.AST.ASTNodes.Primitives.CompareValues;

public sealed class CompareVariableValueAstNode
    : CompareValueAstNode<VariableExpressionASTNode>
{
    public CompareVariableValueAstNode(( string comparatorSymbol, VariableExpressionASTNode value ) value, int startPositionSymbol)
        : base(CompareValueTypeEnum.Variable, value, startPositionSymbol)
    {
    }
    
    #region Visitor
    
    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
    }

    #endregion
    
    protected override ulong HashFields()
    {
        // Adds the comparator text and the wrapped node's GetHashNodeWithChildren result to the
        // base hash.
        return MixHash(MixHash(base.HashFields(), XxHash3.HashToUInt64(Encoding.UTF8.GetBytes(Value.comparator))), Value.value.GetHashNodeWithChildren());
    }

    public override ASTNodeType GetASTNodeType()
    {
        return TypeVisitor.GetASTNodeType(this);
    }

    public override string GetValue()
    {
        return Value.value.Expression;
    }

    public VariableExpressionASTNode GetNode()
    {
        return Value.value;
    }

    public override int CompareTo(IASTNode other)
    {
        if (other is CompareVariableValueAstNode compareUnknownValueAstNode)
        {
            // A match needs equal expression text and a wrapped-node comparison of exactly 1. The
            // comparator symbol is not compared, so (">=", x) and ("<", x) can match.
            return compareUnknownValueAstNode.GetValue() == GetValue() && GetNode().CompareTo(compareUnknownValueAstNode.GetNode()) == 1 ? 1 : 0;
        }

        return 0;
    }
}
