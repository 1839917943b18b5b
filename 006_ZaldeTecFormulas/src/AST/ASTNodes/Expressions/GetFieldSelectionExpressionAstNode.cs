/*
 * Holds a field-selection call on an entity, with a separator and a cap on how many values are
 * listed. The entity node is its single child and is visited after this node. A missing separator
 * or cap falls back to a default at construction.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Hashing;
using System.Text;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Primitives.Entities;
using ZaldeTec.Formulas.AST.BaseASTNode;

namespace ZaldeTec.Formulas.AST.ASTNodes.Expressions;

public sealed class GetFieldSelectionExpressionAstNode : ExpressionASTNode
{
	private const string DefaultSeparator = ",";
    private const int DefaultMaxValues = 6;

    public GetFieldSelectionExpressionAstNode(SimpleEntityASTNode simpleEntityASTNode, 
		string? separator, int? maxValues, string formula, int startPositionSymbol)
        : base(ExpressionASTNodeEnum.GetFieldSelection, startPositionSymbol)
    {
        SimpleEntityASTNode = simpleEntityASTNode;
        Formula = formula;
        // Null arguments take the defaults: with separator null and maxValues null, the node ends
        // up with "," and 6.
        Separator = separator ?? DefaultSeparator;
        MaxValues = maxValues ?? DefaultMaxValues;

        this.AddChild(SimpleEntityASTNode);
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
    
    public string Separator { get; set; }
    
    public int MaxValues { get; set; }
    
    public string? Formula { get; set; }
    
    protected override ulong HashFields()
    {
        // Folds the kind, separator, cap and formula text into the hash in that order, each
        // through xxHash3.
        return MixHash(MixHash(MixHash(base.HashFields(), XxHash3.HashToUInt64(Encoding.UTF8.GetBytes(Separator))), 
            XxHash3.HashToUInt64(BitConverter.GetBytes(MaxValues))), XxHash3.HashToUInt64(Encoding.UTF8.GetBytes(Formula)));
    }

    public override int CompareTo(IASTNode other)
    {
        if (other is GetFieldSelectionExpressionAstNode getFieldSelectionExpressionAstNode)
        {
            // Only Separator and MaxValues decide a match; the entity child and Formula are not
            // compared. So two selections on different entities, both using "," and 6, match.
            var result = getFieldSelectionExpressionAstNode.Separator == Separator 
                         && getFieldSelectionExpressionAstNode.MaxValues == MaxValues;
            return result ? IASTNode.MatchNode : 0;
        }

        return 0;
    }
}
