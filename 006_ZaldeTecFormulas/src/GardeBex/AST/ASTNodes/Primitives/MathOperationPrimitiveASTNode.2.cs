/*
 * Holds a math-operation token as a string primitive. The node has no children, so Access visits
 * only itself, and the hash combines the primitive kind with the XxHash3 of the token's UTF-8
 * bytes.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Abstractions.Services;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

using System.IO.Hashing;
using System.Text;


namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives;

public sealed class MathOperationPrimitiveASTNode : PrimitiveASTNode<string>
{
    public MathOperationPrimitiveASTNode(string value, int startPositionSymbol) : base(
        primitiveType: PrimitiveASTNodeEnum.MathOperation, value: value, startPositionSymbol)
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
        // Returns 1 only when the other node is also a math-operation primitive with an identical
        // token string, so two nodes at different positions still compare as equal.
        if (other is MathOperationPrimitiveASTNode mathOperationPrimitiveAstNode)
            return Value == mathOperationPrimitiveAstNode.Value ? 1 : 0;

        return 0;
    }
}
