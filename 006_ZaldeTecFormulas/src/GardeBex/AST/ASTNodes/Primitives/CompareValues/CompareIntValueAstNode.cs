/*
 * Holds a comparison operand whose value is an integer, paired with its operator string. The node
 * has no children. Its comparison uses the value's text.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Hashing;
using System.Text;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.CompareValues;

public sealed class CompareIntValueAstNode : CompareValueAstNode<int>
{
    public CompareIntValueAstNode((string, int) value, int startPositionSymbol)
        : base(CompareValueTypeEnum.Int, value, startPositionSymbol)
    { }

    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
    }

    protected override ulong HashFields()
    {
        // The hash adds the operator text, then the four bytes of the integer, to the base
        // compare-value hash.
        return MixHash(
            MixHash(base.HashFields(), XxHash3.HashToUInt64(Encoding.UTF8.GetBytes(Value.Item1))),
            XxHash3.HashToUInt64(BitConverter.GetBytes(Value.Item2))
        );
    }

    public override ASTNodeType GetASTNodeType()
        => TypeVisitor.GetASTNodeType(this);

    public override string GetValue()
    {
        // For example, a value of ("<", 5) gives "5", and GetOperator gives "<".
        return Value.Item2.ToString();
    }

    /// <summary>
    /// Only the value texts are compared. Two nodes with ("&lt;", 5) and ("&gt;", 5) give 1.
    /// </summary>
    public override int CompareTo(IASTNode? other) =>
        other is CompareIntValueAstNode otherClass && otherClass.GetValue() == GetValue() ? 1 : 0;
}
