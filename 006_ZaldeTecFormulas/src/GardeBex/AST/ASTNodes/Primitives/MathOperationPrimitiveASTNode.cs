/*
 * Leaf node that holds a parenthesized arithmetic fragment as a single string rather than as a
 * parsed subtree. Access visits only itself. The hash mixes the primitive-kind hash with an
 * XxHash3 of the text's UTF-8 bytes, and comparison is exact string equality, so "1+2" and "1 + 2"
 * are different nodes.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Hashing;
using System.Text;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives;

/// <summary>
/// Математическая операция внутри скобочек.
/// Например, 1+2 | 2/3 и т д
/// </summary>
public sealed class MathOperationPrimitiveASTNode : PrimitiveASTNode<string>
{
    public MathOperationPrimitiveASTNode(string value, int startPositionSymbol)
        : base(PrimitiveASTNodeEnum.MathOperation, value, startPositionSymbol)
    {
    }

    public override void Access([NotNull] IASTTreeVisitor visitor)
        => visitor.Visit(this);


    protected override ulong HashFields()
        => ASTNode.MixHash(base.HashFields(), XxHash3.HashToUInt64(Encoding.UTF8.GetBytes(Value)));


    public override ASTNodeType GetASTNodeType()
        => TypeVisitor.GetASTNodeType(this);


    /// <summary>
    /// Equality is purely textual and no arithmetic is evaluated, so "2/3" and "4/6" compare as
    /// NotEquals.
    /// </summary>
    public override int CompareTo(IASTNode? other)
        => other is MathOperationPrimitiveASTNode otherValue
            ? Value == otherValue.Value
                ? CoincidenceResult.Equals
                : CoincidenceResult.NotEquals
            : CoincidenceResult.NotEquals;
}
