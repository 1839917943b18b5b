/*
 * Holds a comparison operand of unknown kind, keeping its value as raw text beside the operator
 * string. The node has no children.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Hashing;
using System.Text;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.CompareValues;

public sealed class CompareUnknownValueAstNode : CompareValueAstNode<string>
{
    public CompareUnknownValueAstNode((string, string) value, int startPositionSymbol)
        : base(CompareValueTypeEnum.Unknown, value, startPositionSymbol)
    { }

    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
    }

    protected override ulong HashFields()
    {
        // The hash adds the operator text and the raw value text, in that order, to the base
        // compare-value hash.
        return MixHash(MixHash(base.HashFields(), XxHash3.HashToUInt64(Encoding.UTF8.GetBytes(Value.Item1))),
            XxHash3.HashToUInt64(Encoding.UTF8.GetBytes(Value.Item2)));
    }

    public override ASTNodeType GetASTNodeType()
        => TypeVisitor.GetASTNodeType(this);

    public override string GetValue()
    {
        // Returned as stored, with no formatting applied.
        return Value.Item2;
    }

    /// <summary>
    /// Operator strings are not compared; an exact ordinal match of the value texts decides.
    /// </summary>
    public override int CompareTo(IASTNode? other) =>
        other is CompareUnknownValueAstNode otherClass && otherClass.GetValue() == GetValue() ? 1 : 0;
}
