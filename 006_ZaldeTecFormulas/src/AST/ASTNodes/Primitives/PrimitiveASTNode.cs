/*
 * Generic base for leaf nodes that stores an immutable value together with its primitive kind.
 */
using System.IO.Hashing;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.BaseASTNode;

namespace ZaldeTec.Formulas.AST.ASTNodes.Primitives;

public abstract class PrimitiveASTNode<T>(PrimitiveASTNodeEnum primitiveType, T value, int startPositionSymbol)
    : ASTNode(TypeASTNodeEnum.Primitive, startPositionSymbol)
{
    public PrimitiveASTNodeEnum PrimitiveType { get; } = primitiveType;
    
    /// <summary>
    /// Convert.ToInt32 turns the kind into its integer, whose 4 bytes seed the hash; subclasses mix
    /// their own value in after this.
    /// </summary>
    protected override ulong HashFields() => XxHash3.HashToUInt64(BitConverter.GetBytes(Convert.ToInt32(PrimitiveType)));
    
    public virtual T Value { get; } = value;
}
