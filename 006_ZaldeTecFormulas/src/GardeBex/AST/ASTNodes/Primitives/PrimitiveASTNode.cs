/*
 * Abstract base for leaf nodes that carry one typed value and a primitive kind, registered under
 * the Primitive node type.
 */
using System.IO.Hashing;
using ZaldeTec.Core.Infrastructure.Helpers.Formulas;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives;

/// <summary>
/// Класс описывает логику примитива языка
/// </summary>
public abstract class PrimitiveASTNode<T> : ASTNode
{
    protected PrimitiveASTNode(PrimitiveASTNodeEnum primitiveType, T value, int startPositionSymbol)
        : base(TypeASTNodeEnum.Primitive, startPositionSymbol)
    {
        PrimitiveType = primitiveType;
        Value = value;
    }

    public PrimitiveASTNodeEnum PrimitiveType { get; }


    /// <summary>
    /// Seeds the hash that the subclasses shown here extend with their value: XxHash3 over the int
    /// value of the primitive kind.
    /// </summary>
    protected override ulong HashFields()
        => XxHash3.HashToUInt64(BitConverter.GetBytes(Convert.ToInt32(PrimitiveType)));

    /// <summary>
    /// The getter is virtual, so a derived type may override how the value is exposed.
    /// </summary>
    public virtual T Value { get; }
}
