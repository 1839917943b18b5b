/*
 * Numeric literal leaf that stores a double; its hash mixes the Number kind hash with the value's
 * 8 raw bytes.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Hashing;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.BaseASTNode;

namespace ZaldeTec.Formulas.AST.ASTNodes.Primitives;

public sealed class NumberASTNode(double value, int startPositionSymbol) : PrimitiveASTNode<double>(PrimitiveASTNodeEnum.Number,
    value, startPositionSymbol)
{
    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
    }
    
    #region IHashASTNode

    protected override ulong HashFields() => MixHash(base.HashFields(), XxHash3.HashToUInt64(BitConverter.GetBytes(Value)));
    
    #endregion
    
    #region IHashASTNode

    public override ASTNodeType GetASTNodeType() => TypeVisitor.GetASTNodeType(this);
    
    /// <summary>
    /// Uses exact double equality: 0.1+0.2 against 0.3 scores 0, and a NaN node never matches, not
    /// even itself.
    /// </summary>
    public override int CompareTo(IASTNode? other) => other is NumberASTNode to && Value == to.Value ? 1 : 0;

    #endregion
}
