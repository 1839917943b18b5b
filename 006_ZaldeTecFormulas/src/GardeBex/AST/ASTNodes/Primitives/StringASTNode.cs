/*
 * Leaf node for a string literal. Access visits only itself. The hash combines the kind hash with
 * a UTF-8 XxHash3 of the text, and comparison is an exact == match. FilterValuesAstNode rewrites
 * these nodes into comparison nodes when their text looks like a comparison.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Hashing;
using System.Text;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives;

/// <summary>
/// Описывает строковый объект внутри фигурных скобок - {"1"}
/// </summary>
public sealed class StringASTNode : PrimitiveASTNode<string>
{
    public StringASTNode(string value, int startPositionSymbol)
        : base(PrimitiveASTNodeEnum.String, value, startPositionSymbol)
    {
    }

    public override void Access([NotNull] IASTTreeVisitor visitor)
        => visitor.Visit(this);


    /// <summary>
    /// Value goes straight to Encoding.UTF8.GetBytes, which throws on null, so a node with a null
    /// string cannot be hashed.
    /// </summary>
    protected override ulong HashFields()
        => ASTNode.MixHash(base.HashFields(), XxHash3.HashToUInt64(Encoding.UTF8.GetBytes(Value)));


    public override ASTNodeType GetASTNodeType()
        => TypeVisitor.GetASTNodeType(this);


    public override int CompareTo(IASTNode? other)
        => other is StringASTNode otherValue
            ? Value == otherValue.Value
                ? CoincidenceResult.Equals
                : CoincidenceResult.NotEquals
            : CoincidenceResult.NotEquals;
}
