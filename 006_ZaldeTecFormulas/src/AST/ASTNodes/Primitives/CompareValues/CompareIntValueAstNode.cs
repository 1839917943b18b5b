/*
 * Comparison-value leaf that pairs an operator with an int; the filter parser builds it when an
 * operand such as "10" or "-5" parses as an integer.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Hashing;
using System.Text;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.BaseASTNode;

namespace ZaldeTec.Formulas.AST.ASTNodes.Primitives.CompareValues;

public sealed class CompareIntValueAstNode(
    (string CompareOperator, int Value) value,
    int startPositionSymbol)
    : CompareValueAstNode<int>(CompareValueTypeEnum.Int, value,
        startPositionSymbol)
{
    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
    }
    
    #region IHashASTNode

    /// <summary>
    /// Chains the inherited hash, the operator's UTF-8 bytes and the int's 4 bytes.
    /// </summary>
    protected override ulong HashFields() => MixHash(MixHash(base.HashFields(), XxHash3.HashToUInt64(Encoding.UTF8.GetBytes(Value.comparator))), XxHash3.HashToUInt64(BitConverter.GetBytes(Value.value)));

    public override ASTNodeType GetASTNodeType() => TypeVisitor.GetASTNodeType(this);

    public override string GetValue() => Value.value.ToString();

    /// <summary>
    /// Matches on the int text only, so "&gt;10" and "&lt;10" score 1 against each other.
    /// </summary>
    public override int CompareTo(IASTNode? other) => other is CompareIntValueAstNode intValue && intValue.GetValue() == GetValue() ? 1 : 0;
    
    #endregion
}
