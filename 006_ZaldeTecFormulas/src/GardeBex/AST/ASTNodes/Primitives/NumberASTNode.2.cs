/*
 * Number literal stored as a double and visited with no children.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Abstractions.Services;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

using System;
using System.IO.Hashing;


namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives;

public sealed class NumberASTNode : PrimitiveASTNode<double>
{
    public NumberASTNode(double value, int startPositionSymbol) : base(primitiveType: PrimitiveASTNodeEnum.Number,
        value: value, startPositionSymbol)
    {
    }

    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
    }
    
    /// <summary>
    /// The double is hashed through the 8 raw bytes from BitConverter, so the hash depends on the
    /// exact bit pattern rather than the printed form.
    /// </summary>
    protected override ulong HashFields() =>
        MixHash(
            base.HashFields(),
            XxHash3.HashToUInt64(BitConverter.GetBytes(Value))
        );

    public override ASTNodeType GetASTNodeType()
    {
        return TypeVisitor.GetASTNodeType(this);
    }

    public override int CompareTo(IASTNode? other)
    {
        // Uses double ==, so NaN never matches, not even itself, and the position plays no part in
        // equality.
        if (other is NumberASTNode numberASTNode)
            return Value == numberASTNode.Value ? 1 : 0;

        return 0;
    }
}
