/*
 * Leaf node that holds a math operator's text under the MathOperation primitive kind. Its hash
 * mixes the kind hash with an XxHash3 of the text's UTF-8 bytes. Comparison scores 1 only for
 * another math-operation node with identical text, so "+" matches "+" but not a compare-operator
 * node holding "+".
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Hashing;
using System.Text;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.BaseASTNode;

namespace ZaldeTec.Formulas.AST.ASTNodes.Primitives;

public sealed class MathOperationPrimitiveASTNode(string value, int startPositionSymbol) : PrimitiveASTNode<string>(PrimitiveASTNodeEnum.MathOperation, value, startPositionSymbol)
{
    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
    }
    
    #region IHashASTNode

    protected override ulong HashFields() => MixHash(base.HashFields(), XxHash3.HashToUInt64(Encoding.UTF8.GetBytes(Value)));
    
    #endregion

    #region IHashASTNode

    public override ASTNodeType GetASTNodeType() => TypeVisitor.GetASTNodeType(this);
    
    public override int CompareTo(IASTNode? other) => other is MathOperationPrimitiveASTNode to && Value == to.Value ? 1 : 0;

    #endregion
}
