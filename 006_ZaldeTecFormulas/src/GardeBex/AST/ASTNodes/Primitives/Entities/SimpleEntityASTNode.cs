/*
 * Entity primitive of the simple kind: a pair of strings where the second may be null, visited
 * alone with no children.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

using System.IO.Hashing;
using System.Text;


namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.Entities;

public sealed class SimpleEntityASTNode : EntityASTNode
{
    public SimpleEntityASTNode((string, string?) value, int startPositionSymbol) : base(
        primitiveType: PrimitiveASTNodeEnum.SimpleEntity, value: value, startPositionSymbol)
    {
    }

    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
    }
    
    /// <summary>
    /// Mixing is nested: the kind hash is combined with the first part's hash first, and that
    /// result is then combined with the second part's hash.
    /// </summary>
    protected override ulong HashFields() =>
        MixHash(
            MixHash(
                base.HashFields(),
                XxHash3.HashToUInt64(Encoding.UTF8.GetBytes(Value.Item1))
            ),
            XxHash3.HashToUInt64(Encoding.UTF8.GetBytes(Value.Item2))
        );

    public override ASTNodeType GetASTNodeType()
    {
        return TypeVisitor.GetASTNodeType(this);
    }

    public override int CompareTo(IASTNode? other)
    {
        // Equality needs the same concrete type and both parts equal under ordinal string
        // comparison. Any other node, including null, yields 0.
        if (other is SimpleEntityASTNode simpleEntityAstNode)
            return Value.Item2 == simpleEntityAstNode.Value.Item2 && Value.Item1 == simpleEntityAstNode.Value.Item1
                ? 1
                : 0;

        return 0;
    }
}
