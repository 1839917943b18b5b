/*
 * Entity primitive of the distinct kind, carrying a pair made of a required first string and an
 * optional second string. It visits only itself and hashes the primitive kind followed by the
 * UTF-8 XxHash3 of each part. It treats another distinct-entity node as equal, returning 1, only
 * when both parts match.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Abstractions.Services;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

using System.IO.Hashing;
using System.Text;


namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.Entities;

public sealed class DistinctEntityASTNode : EntityASTNode
{
    public DistinctEntityASTNode((string, string?) value, int startPositionSymbol) : base(
        primitiveType: PrimitiveASTNodeEnum.DistinctEntity, value: value, startPositionSymbol)
    {
    }

    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
    }

    public override ASTNodeType GetASTNodeType()
    {
        // Passing this with its concrete static type makes overload resolution pick the
        // TypeVisitor method for this class, which is why each node repeats the same body.
        return TypeVisitor.GetASTNodeType(this);
    }
    
    protected override ulong HashFields() =>
        MixHash(
            MixHash(
                base.HashFields(),
                XxHash3.HashToUInt64(Encoding.UTF8.GetBytes(Value.Item1))
            ),
            XxHash3.HashToUInt64(Encoding.UTF8.GetBytes(Value.Item2))
        );

    public override int CompareTo(IASTNode? other)
    {
        if (other is DistinctEntityASTNode distinctEntityAstNode)
            return Value.Item2 == distinctEntityAstNode.Value.Item2 && Value.Item1 == distinctEntityAstNode.Value.Item1
                ? 1
                : 0;

        return 0;
    }
}
