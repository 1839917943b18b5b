/*
 * Entity leaf of the SimpleEntity kind that holds a Code and Alias pair. The hash mixes the
 * primitive-kind hash with the Code bytes and then the Alias bytes. Comparison gives 1 only when
 * the other node is also a simple entity and both strings are equal; a set or distinct entity with
 * the same pair gives 0.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Hashing;
using System.Text;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.BaseASTNode;

namespace ZaldeTec.Formulas.AST.ASTNodes.Primitives.Entities;

public sealed class SimpleEntityASTNode(
    (string Code, string Alias) value,
    int startPositionSymbol)
    : EntityASTNode(
        PrimitiveASTNodeEnum.SimpleEntity, value, startPositionSymbol)
{
    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
    }
    
    #region IHashASTNode

    protected override ulong HashFields() => MixHash(MixHash(base.HashFields(), XxHash3.HashToUInt64(Encoding.UTF8.GetBytes(Value.Code))), XxHash3.HashToUInt64(Encoding.UTF8.GetBytes(Value.Alias)));

    #endregion

    #region IHashASTNode

    public override ASTNodeType GetASTNodeType() => TypeVisitor.GetASTNodeType(this);

    public override int CompareTo(IASTNode? other) => other is SimpleEntityASTNode compareDistinct && (Value.Alias == compareDistinct.Value.Alias && Value.Code == compareDistinct.Value.Code) ? 1 : 0;

    #endregion
}
