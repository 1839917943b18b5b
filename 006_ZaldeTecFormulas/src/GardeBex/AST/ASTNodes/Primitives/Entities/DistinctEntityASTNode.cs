/*
 * Leaf entity node built from a (typeEntity, entityName) pair passed to the base EntityASTNode.
 * Hashing and comparison both read Value.Database and Value.Object, so two nodes match only when
 * both parts agree exactly.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Hashing;
using System.Text;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.Entities;

public sealed class DistinctEntityASTNode : EntityASTNode
{
    public DistinctEntityASTNode((string typeEntity, string entityName) value, int startPositionSymbol)
        : base(PrimitiveASTNodeEnum.DistinctEntity, value, startPositionSymbol)
    {
    }


    public override void Access([NotNull] IASTTreeVisitor visitor)
        => visitor.Visit(this);

    public override ASTNodeType GetASTNodeType()
        => TypeVisitor.GetASTNodeType(this);


    /// <summary>
    /// Chains two MixHash calls: first the kind hash, then the UTF-8 XxHash3 of Database, then the
    /// UTF-8 XxHash3 of Object.
    /// </summary>
    protected override ulong HashFields()
        => ASTNode.MixHash(ASTNode.MixHash(base.HashFields(), XxHash3.HashToUInt64(Encoding.UTF8.GetBytes(Value.Database))), XxHash3.HashToUInt64(Encoding.UTF8.GetBytes(Value.Object)));


    /// <summary>
    /// Both Object and Database must be equal under ordinal ==. A node of any other type, or null,
    /// gives NotEquals.
    /// </summary>
    public override int CompareTo(IASTNode? other)
        => other is DistinctEntityASTNode otherValue
            ? Value.Object == otherValue.Value.Object
              && Value.Database == otherValue.Value.Database
                ? CoincidenceResult.Equals
                : CoincidenceResult.NotEquals
            : CoincidenceResult.NotEquals;
}
