/*
 * Represents an expression for the count of selected values of one entity, keeping the formula
 * text for display. The entity is the only child and is visited after the node. The hash adds the
 * formula to the expression-type hash, while coincidence depends on the node type alone.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Hashing;
using System.Text;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.Entities;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions;

public sealed class GetSelectedCountExpressionAstNode : ExpressionASTNode
{
    public GetSelectedCountExpressionAstNode(SimpleEntityASTNode simpleEntityASTNode, string? formula, int startPositionSymbol)
        : base(ExpressionASTNodeEnum.GetSelectedCount, startPositionSymbol)
    {
        SimpleEntityASTNode = simpleEntityASTNode;
        Formula = formula;
        AddChild(SimpleEntityASTNode);
    }

    public override ASTNodeType GetASTNodeType()
        => TypeVisitor.GetASTNodeType(this);

    public override void Access(IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        SimpleEntityASTNode?.Access(visitor);
    }

    /// <summary>
    /// Имя выбранного параметра директивы USE или имя атрибута SET
    /// </summary>
    public SimpleEntityASTNode SimpleEntityASTNode { get; set; }

    /// <summary>
    /// Строковое представление выражения для свойства Caption
    /// </summary>
    public string? Formula { get; set; }

    protected override ulong HashFields()
    {
        // Only the formula text is added to the expression-kind hash. The entity is not mixed in
        // here.
        return MixHash(base.HashFields(), XxHash3.HashToUInt64(Encoding.UTF8.GetBytes(Formula)));
    }

    /// <summary>
    /// Any two nodes of this type coincide, whatever their entities or formulas are.
    /// </summary>
    public override int CompareTo(IASTNode? other) =>
        other is GetSelectedCountExpressionAstNode
            ? 1
            : 0;
}
