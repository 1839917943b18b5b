/*
 * Entity primitive of the set kind, with the same pair value as the other entities, and it visits
 * only itself. It has no HashFields override, so its hash covers only the primitive kind.
 * CompareTo returns 1 only for another set entity whose two parts both match.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;



namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.Entities;

public sealed class SetEntityASTNode : EntityASTNode
{
    public SetEntityASTNode((string, string?) value, int startPositionSymbol) : base(
        primitiveType: PrimitiveASTNodeEnum.SetEntity, value: value, startPositionSymbol)
    {
    }

    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
    }

    public override ASTNodeType GetASTNodeType()
    {
        return TypeVisitor.GetASTNodeType(this);
    }

    public override int CompareTo(IASTNode? other)
        => other is SetEntityASTNode setEntityAstNode
           && Value.Item2 == setEntityAstNode.Value.Item2
           && Value.Item1 == setEntityAstNode.Value.Item1
            ? 1
            : 0;
}
