/*
 * Represents an expression that lists the selected values of one entity. A separator and a value
 * limit control the listing, and the formula text is kept for display. Missing arguments fall back
 * to a comma and six values. The entity is the only child, and traversal visits it after the node
 * itself. The hash mixes in separator, limit and formula. Coincidence checks only separator and
 * limit.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Hashing;
using System.Text;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.Entities;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions;

public sealed class GetFieldSelectionExpressionAstNode : ExpressionASTNode
{
    /// <summary>
    /// Used when the parser passes no separator.
    /// </summary>
    private const string DefaultSeparator = ",";
    /// <summary>
    /// Used when the parser passes no limit.
    /// </summary>
    private const int DefaultMaxValues = 6;

    public GetFieldSelectionExpressionAstNode(SimpleEntityASTNode simpleEntityASTNode, string? separator,
        int? maxValues, string formula, int startPositionSymbol)
        : base(ExpressionASTNodeEnum.GetFieldSelection, startPositionSymbol)
    {
        SimpleEntityASTNode = simpleEntityASTNode;
        Formula = formula;
        // For example, passing null for the separator and null for the limit gives "," and 6. An
        // explicit 0 limit stays 0, because only null falls back.
        Separator = separator ?? DefaultSeparator;
        MaxValues = maxValues ?? DefaultMaxValues;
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
    /// Разделитель списка значений для скалярного параметра
    /// </summary>
    public string Separator { get; set; }

    /// <summary>
    /// Количество выводимых значений (если их больше — добавится "et al")
    /// </summary>
    public int MaxValues { get; set; }

    /// <summary>
    /// Строковое представление выражения для свойства Caption
    /// </summary>
    public string? Formula { get; set; }

    protected override ulong HashFields()
    {
        // The mix order is expression kind, then Separator, then MaxValues as int bytes, then
        // Formula. Changing this order changes every hash for this node.
        return MixHash(MixHash(MixHash(base.HashFields(), XxHash3.HashToUInt64(Encoding.UTF8.GetBytes(Separator))),
            XxHash3.HashToUInt64(BitConverter.GetBytes(MaxValues))), XxHash3.HashToUInt64(Encoding.UTF8.GetBytes(Formula)));
    }

    /// <summary>
    /// Returns 1 whenever the other node is of this type and has the same separator and limit, for
    /// example "," with 6 on both sides. The entity and the formula do not take part.
    /// </summary>
    public override int CompareTo(IASTNode? other) =>
        other is GetFieldSelectionExpressionAstNode otherClass && otherClass.Separator == Separator &&
        otherClass.MaxValues == MaxValues
            ? 1
            : 0;
}
