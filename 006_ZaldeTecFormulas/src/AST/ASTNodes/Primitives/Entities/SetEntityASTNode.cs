/*
 * Entity leaf of the SetEntity kind that holds a Code and Alias pair. It hashes the kind first,
 * then Code, then Alias, so order matters: ("A","B") and ("B","A") differ. Comparison scores 1
 * only against another set-entity node whose Alias and Code both match; simple or distinct
 * entities with the same pair score 0.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Hashing;
using System.Text;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.BaseASTNode;

namespace ZaldeTec.Formulas.AST.ASTNodes.Primitives.Entities;

public sealed class SetEntityASTNode : EntityASTNode
{
    public SetEntityASTNode((string Code, string Alias) value, int startPositionSymbol) : base(PrimitiveASTNodeEnum.SetEntity,
        value, startPositionSymbol)
    {
    }

    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
    }
    
    #region IHashASTNode

    public override ASTNodeType GetASTNodeType() => TypeVisitor.GetASTNodeType(this);

    protected override ulong HashFields() => MixHash(MixHash(base.HashFields(), XxHash3.HashToUInt64(Encoding.UTF8.GetBytes(Value.Code))), XxHash3.HashToUInt64(Encoding.UTF8.GetBytes(Value.Alias)));
    
    public override int CompareTo(IASTNode? other) => other is SetEntityASTNode compareDistinct && (Value.Alias == compareDistinct.Value.Alias && Value.Code == compareDistinct.Value.Code) ? 1 : 0;
    #endregion
}
