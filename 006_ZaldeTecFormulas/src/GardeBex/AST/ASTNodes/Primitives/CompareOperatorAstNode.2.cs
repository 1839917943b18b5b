/*
 * Holds a compare-operator token as a string primitive with no children, so traversal visits only
 * this node. Its hash mixes the primitive kind with an XxHash3 of the token's UTF-8 bytes.
 * CompareTo returns 1 for another compare-operator node with the same ordinal string and 0
 * otherwise, so it works as an equality test rather than an ordering.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Abstractions.Services;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

using System.IO.Hashing;
using System.Text;


namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives;

public sealed class CompareOperatorAstNode : PrimitiveASTNode<string>
{
    public CompareOperatorAstNode(string value, int startPositionSymbol) : base(
        primitiveType: PrimitiveASTNodeEnum.CompareOperator, value: value, startPositionSymbol)
    {
    }

    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
    }

    protected override ulong HashFields()
    {
        return MixHash(
            base.HashFields(),
            XxHash3.HashToUInt64(Encoding.UTF8.GetBytes(Value))
        );
    }

    public override ASTNodeType GetASTNodeType()
    {
        return TypeVisitor.GetASTNodeType(this);
    }

    public override int CompareTo(IASTNode? other)
    {
        if (other is not CompareOperatorAstNode compareOperatorAstNode)
            return 0;

        return Value == compareOperatorAstNode.Value ? 1 : 0;
    }
}
