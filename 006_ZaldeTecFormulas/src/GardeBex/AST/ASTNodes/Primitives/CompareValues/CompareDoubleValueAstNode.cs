using System.Diagnostics.CodeAnalysis;
using System.IO.Hashing;
using System.Text;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.CompareValues;

/// <summary>
/// Comparison operand holding a decimal number (parsed with '.' as the separator); Value.Item1 is the operator text
/// and Value.Item2 the number.
/// </summary>
public sealed class CompareDoubleValueAstNode : CompareValueAstNode<double>
{
    public CompareDoubleValueAstNode((string, double) value, int startPositionSymbol)
        : base(CompareValueTypeEnum.Double, value, startPositionSymbol)
    { }

    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
    }

    /// <summary>
    /// Folds in the base hash first, then the operator text, then the eight bytes of the number.
    /// </summary>
    protected override ulong HashFields()
    {
        return MixHash(
            MixHash(base.HashFields(), XxHash3.HashToUInt64(Encoding.UTF8.GetBytes(Value.Item1))),
            XxHash3.HashToUInt64(BitConverter.GetBytes(Value.Item2))
        );
    }

    public override ASTNodeType GetASTNodeType()
        => TypeVisitor.GetASTNodeType(this);

    public override string GetValue()
    {
        return Value.Item2.ToString();
    }

    /// <summary>
    /// Returns 1 for equal and 0 otherwise, as the other compare values do; only the printed number is compared.
    /// </summary>
    public override int CompareTo(IASTNode? other) =>
        other is CompareDoubleValueAstNode otherClass && otherClass.GetValue() == GetValue() ? 1 : 0;
}
