/*
 * Generic base for leaf nodes that carry one typed value and a primitive kind, and it fixes the
 * node category to Primitive.
 */
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

using System;
using System.IO.Hashing;


namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives;

public abstract class PrimitiveASTNode<T> : ASTNode
{
    protected PrimitiveASTNode(PrimitiveASTNodeEnum primitiveType, T value, int startPositionSymbol) : base(
        typeASTNode: TypeASTNodeEnum.Primitive,
        startPositionSymbol: startPositionSymbol)
    {
        PrimitiveType = primitiveType;
        Value = value;
    }

    public PrimitiveASTNodeEnum PrimitiveType { get; }

    /// <summary>
    /// The kind enum is converted to its int value and hashed as 4 bytes; subclasses mix their
    /// value hash onto this.
    /// </summary>
    protected override ulong HashFields() => XxHash3.HashToUInt64(BitConverter.GetBytes(Convert.ToInt32(
        PrimitiveType)));

    public virtual T? Value { get; }
}
