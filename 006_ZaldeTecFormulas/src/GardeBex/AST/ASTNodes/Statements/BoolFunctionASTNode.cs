/*
 * Represents an is-null check in one of two forms, chosen by constructor: over a simple entity
 * (IsNullMainEntity) or over any node (IsNullStatement). Each constructor sets one property and
 * adds it as the sole child. Access visits whichever one is set.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.Entities;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements;

public sealed class BoolFunctionASTNode : StatementASTNode
{
    public BoolFunctionASTNode(SimpleEntityASTNode entityASTNode, int startPositionSymbol) : base(
        StatementASTNodeEnum.IsNullMainEntity, startPositionSymbol)
    {
        EntityASTNode = entityASTNode;
        AddChild(entityASTNode);
    }

    public BoolFunctionASTNode(IASTNode astNode, int startPositionSymbol) : base(
        StatementASTNodeEnum.IsNullStatement, startPositionSymbol)
    {
        ASTNode = astNode;
        AddChild(astNode);
    }

    public SimpleEntityASTNode? EntityASTNode { get; set; }
    public IASTNode?            ASTNode       { get; set; }

    public override ASTNodeType GetASTNodeType() => TypeVisitor.GetASTNodeType(this);

    public override void Access(IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        EntityASTNode?.Access(visitor);
        ASTNode?.Access(visitor);
    }

    public override int CompareTo(IASTNode? other)
    {
        if (other is not BoolFunctionASTNode asOther)
        {
            return 0;
        }

        // An absent part counts as 1 when the other side's is absent too, and as 0 when the other
        // side's is present.
        var cmpEntity  = EntityASTNode?.CompareTo(asOther.EntityASTNode) ?? (asOther.EntityASTNode is null ? 1 : 0);
        var cmpASTNode = ASTNode?.CompareTo(asOther.ASTNode) ?? (asOther.ASTNode is null ? 1 : 0);

        // Multiplying means both parts must give 1. For two entity-form nodes the absent ASTNode
        // pair gives 1, so the result is the entity comparison.
        return cmpEntity * cmpASTNode;
    }
}
