/*
 * Holds a comparison operand whose value is a date-time, paired with its operator string. The node
 * has no children. Its hash is built from the operator and the tick count. Its comparison uses the
 * invariant-culture text of the value.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO.Hashing;
using System.Text;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.CompareValues;

public sealed class CompareDateTimeValueAstNode : CompareValueAstNode<DateTime>
{
    public CompareDateTimeValueAstNode((string, DateTime) value, int startPositionSymbol)
        : base(CompareValueTypeEnum.DateTime, value, startPositionSymbol)
    { }

    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
    }

    protected override ulong HashFields()
    {
        // Built from the operator text and Ticks only. The compare-value type is not mixed in
        // here.
        return MixHash(XxHash3.HashToUInt64(Encoding.UTF8.GetBytes(Value.Item1)),
            XxHash3.HashToUInt64(BitConverter.GetBytes(Value.Item2.Ticks)));
    }

    public override ASTNodeType GetASTNodeType()
        => TypeVisitor.GetASTNodeType(this);

    public override string GetValue()
    {
        // The invariant culture keeps this text the same across machine locales.
        return Value.Item2.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Only the value texts are compared; the operator does not take part.
    /// </summary>
    public override int CompareTo(IASTNode? other) =>
        other is CompareDateTimeValueAstNode otherClass && otherClass.GetValue() == GetValue() ? 1 : 0;
}
