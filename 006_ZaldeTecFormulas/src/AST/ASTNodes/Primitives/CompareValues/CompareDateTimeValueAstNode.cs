/*
 * Comparison-value leaf that pairs an operator with a DateTime; the filter parser builds it when
 * an operand reads as a date.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Hashing;
using System.Text;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.BaseASTNode;

namespace ZaldeTec.Formulas.AST.ASTNodes.Primitives.CompareValues;

public sealed class CompareDateTimeValueAstNode(
    (string CompareOperator, DateTime Value) value,
    int startPositionSymbol)
    : CompareValueAstNode<DateTime>(CompareValueTypeEnum.DateTime, value,
        startPositionSymbol)
{
    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
    }
    
    #region IHashASTNode

    /// <summary>
    /// Hashes the operator's UTF-8 bytes and the date's Ticks. Ticks ignore DateTime.Kind, so equal
    /// ticks of differing kinds hash alike.
    /// </summary>
    protected override ulong HashFields() => MixHash(XxHash3.HashToUInt64(Encoding.UTF8.GetBytes(Value.comparator)), XxHash3.HashToUInt64(BitConverter.GetBytes(Value.value.Ticks)));
    
    public override ASTNodeType GetASTNodeType() => TypeVisitor.GetASTNodeType(this);

    public override string GetValue() => Value.value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Matches only on the invariant-culture date text from GetValue and does not compare the
    /// operator, so "&lt;" and "&gt;" with the same date score 1.
    /// </summary>
    public override int CompareTo(IASTNode? other) =>
        other is CompareDateTimeValueAstNode dateTimeValue && dateTimeValue.GetValue() == GetValue() ? 1 : 0;
        
    #endregion
}
