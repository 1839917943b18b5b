/*
 * Represents a count-of-selected call on one entity, with the formula text kept alongside. The
 * entity is its only child and is visited after the node itself.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Hashing;
using System.Text;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Primitives.Entities;
using ZaldeTec.Formulas.AST.BaseASTNode;

namespace ZaldeTec.Formulas.AST.ASTNodes.Expressions;

public sealed class GetSelectedCountExpressionAstNode : ExpressionASTNode
{
    public GetSelectedCountExpressionAstNode(SimpleEntityASTNode simpleEntityASTNode,
	    string formula, int startPositionSymbol)
        : base(ExpressionASTNodeEnum.GetSelectedCount, startPositionSymbol)
    {
        SimpleEntityASTNode = simpleEntityASTNode;
        Formula = formula;

        AddChild(SimpleEntityASTNode);
    }
    
    public override ASTNodeType GetASTNodeType()
    {
        return TypeVisitor.GetASTNodeType(this);
    }

    #region Visitor
        
    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);

        SimpleEntityASTNode?.Access(visitor);
    }

    #endregion
        
	public SimpleEntityASTNode SimpleEntityASTNode { get; set; }
    
    public string? Formula { get; set; }
    
    protected override ulong HashFields()
    {
        // The hash covers the expression kind and the formula text.
        return MixHash(base.HashFields(), XxHash3.HashToUInt64(Encoding.UTF8.GetBytes(Formula)));
    }
    
    public override int CompareTo(IASTNode other)
    {
        // Any other GetSelectedCountExpressionAstNode counts as a match; neither the entity nor
        // the formula is compared.
        return other is GetSelectedCountExpressionAstNode ? IASTNode.MatchNode : 0;
    }
}
