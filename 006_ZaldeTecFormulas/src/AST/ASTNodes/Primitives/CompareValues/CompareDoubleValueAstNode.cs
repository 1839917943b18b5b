/*
 * Comparison-value leaf that pairs an operator with a double; the filter parser builds it for
 * operands such as "2.5".
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Hashing;
using System.Text;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.BaseASTNode;

namespace ZaldeTec.Formulas.AST.ASTNodes.Primitives.CompareValues;

public sealed class CompareDoubleValueAstNode(
    (string CompareOperator, double Value) value,
    int startPositionSymbol)
    : CompareValueAstNode<double>(CompareValueTypeEnum.Double, value,
        startPositionSymbol)
{
    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
    }
    
    #region IHashASTNode
    
    /// <summary>
    /// Chains the inherited hash, then the operator's UTF-8 bytes, then the double's 8 raw bytes.
    /// </summary>
    protected override ulong HashFields() => MixHash(MixHash(base.HashFields(), XxHash3.HashToUInt64(Encoding.UTF8.GetBytes(Value.comparator))), XxHash3.HashToUInt64(BitConverter.GetBytes(Value.value)));
    
    public override ASTNodeType GetASTNodeType() => TypeVisitor.GetASTNodeType(this);

    /// <summary>
    /// Formats with the current culture, so the text that CompareTo matches on can read "2,5"
    /// instead of "2.5" under a comma-decimal culture.
    /// </summary>
    public override string GetValue() => Value.value.ToString();

    /// <summary>
    /// Only the value text is compared, not the operator.
    /// </summary>
    public override int CompareTo(IASTNode? other) => other is CompareDoubleValueAstNode doubleValue && doubleValue.GetValue() == GetValue() ? 1 : 0;

    #endregion
}
