/*
 * Leaf node that carries a numeric literal as a double. Access visits only itself. Hashing feeds
 * the eight bytes of the double to XxHash3 after the kind hash, and equality uses == on the two
 * values.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Hashing;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives;

public sealed class NumberASTNode : PrimitiveASTNode<double>
{
    public NumberASTNode(double value, int startPositionSymbol)
        : base(PrimitiveASTNodeEnum.Number, value, startPositionSymbol)
    {
    }


    public override void Access([NotNull] IASTTreeVisitor visitor)
        => visitor.Visit(this);


    /// <summary>
    /// The hash covers the raw bit pattern, so 0.0 and -0.0 hash differently even though == treats
    /// them as equal.
    /// </summary>
    protected override ulong HashFields()
        => ASTNode.MixHash(base.HashFields(), XxHash3.HashToUInt64(BitConverter.GetBytes(Value)));


    public override ASTNodeType GetASTNodeType()
        => TypeVisitor.GetASTNodeType(this);


    /// <summary>
    /// NaN is never == to itself, so a node holding NaN is NotEquals even when compared with
    /// itself.
    /// </summary>
    public override int CompareTo(IASTNode? other)
        => other is NumberASTNode otherValue
            ? Value == otherValue.Value
                ? CoincidenceResult.Equals
                : CoincidenceResult.NotEquals
            : CoincidenceResult.NotEquals;
}
