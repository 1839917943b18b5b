/*
 * String literal leaf under the String primitive kind. Its hash mixes the kind hash with an
 * XxHash3 of the text's UTF-8 bytes. Comparison is ordinal string equality against another string
 * node only, so "abc" and "ABC" score 0. The filter statement reparses these nodes when their text
 * holds an operator.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Hashing;
using System.Text;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Primitives.CompareValues;
using ZaldeTec.Formulas.AST.BaseASTNode;

namespace ZaldeTec.Formulas.AST.ASTNodes.Primitives;

public sealed class StringASTNode : PrimitiveASTNode<string>
{
    public StringASTNode(string value, int startPositionSymbol) : base(PrimitiveASTNodeEnum.String,
        value, startPositionSymbol)
    {
    }

    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
    }

    #region IHashASTNode

    protected override ulong HashFields() => MixHash(base.HashFields(), XxHash3.HashToUInt64(Encoding.UTF8.GetBytes(Value)));

    #endregion

    public override ASTNodeType GetASTNodeType() => TypeVisitor.GetASTNodeType(this);

    public override int CompareTo(IASTNode? other) => other is StringASTNode stringAstNode && Value == stringAstNode.Value ? 1 : 0;
    
}
