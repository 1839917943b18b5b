/*
 * Leaf node that holds the text of a comparison operator as a string primitive.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Hashing;
using System.Text;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.BaseASTNode;

namespace ZaldeTec.Formulas.AST.ASTNodes.Primitives;

public sealed class CompareOperatorAstNode(string value, int startPositionSymbol) : PrimitiveASTNode<string>(PrimitiveASTNodeEnum.CompareOperator, value, startPositionSymbol)
{
    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
    }

    #region IHashASTNode

    /// <summary>
    /// Mixes the inherited primitive-kind hash with an XxHash3 of the operator's UTF-8 bytes, so
    /// two nodes with the same text hash alike.
    /// </summary>
    protected override ulong HashFields() =>
        MixHash(base.HashFields(), XxHash3.HashToUInt64(Encoding.UTF8.GetBytes(Value)));

    #endregion

    #region IHashASTNode

    public override ASTNodeType GetASTNodeType() => TypeVisitor.GetASTNodeType(this);

    /// <summary>
    /// Scores 1 only for another operator node with identical text, such as "&gt;=" against
    /// "&gt;="; every other case, null included, scores 0.
    /// </summary>
    public override int CompareTo(IASTNode? other) => other is CompareOperatorAstNode compareOperatorAstNode && Value == compareOperatorAstNode.Value ? 1 : 0;

    #endregion
}
