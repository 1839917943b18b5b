/*
 * Leaf node that holds a comparison operator symbol as text. It has no children, so Access visits
 * only itself. The hash mixes the primitive-kind hash with an XxHash3 of the operator's UTF-8
 * bytes, and equality is an exact string match.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Hashing;
using System.Text;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives;

/// <summary>
/// Математический оператор сравнения: > / >= / < / <= / = 
/// </summary>
public sealed class CompareOperatorAstNode : PrimitiveASTNode<string>
{
    public CompareOperatorAstNode(string value, int startPositionSymbol)
        : base(PrimitiveASTNodeEnum.CompareOperator, value, startPositionSymbol)
    {
    }

    public override void Access([NotNull] IASTTreeVisitor visitor)
        => visitor.Visit(this);

    /// <summary>
    /// Starting from the kind hash means an operator and a string node with the same text, such as
    /// "&gt;", hash from seeds built on different PrimitiveType values.
    /// </summary>
    protected override ulong HashFields()
        => ASTNode.MixHash(base.HashFields(), XxHash3.HashToUInt64(Encoding.UTF8.GetBytes(Value)));

    public override ASTNodeType GetASTNodeType()
        => TypeVisitor.GetASTNodeType(this);


    /// <summary>
    /// Uses a case-sensitive ordinal == on the text. A node of any other type, or null, gives
    /// NotEquals.
    /// </summary>
    public override int CompareTo(IASTNode? other)
        => other is CompareOperatorAstNode otherValue
            ? Value == otherValue.Value
                ? CoincidenceResult.Equals
                : CoincidenceResult.NotEquals
            : CoincidenceResult.NotEquals;
}
