/*
 * String literal primitive with no children, so visiting it touches only this node.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Abstractions.Services;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

using System.IO.Hashing;
using System.Text;


namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives;

public sealed class
    StringASTNode : PrimitiveASTNode<string>
{
    public StringASTNode(string value, int startPositionSymbol) : base(primitiveType: PrimitiveASTNodeEnum.String,
        value: value, startPositionSymbol)
    {
    }

    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
    }
    
    /// <summary>
    /// Combines the shared kind hash with an XxHash3 of the text's UTF-8 bytes.
    /// </summary>
    protected override ulong HashFields() =>
        MixHash(
            base.HashFields(),
            XxHash3.HashToUInt64(Encoding.UTF8.GetBytes(Value))
        );

    public override ASTNodeType GetASTNodeType()
    {
        return TypeVisitor.GetASTNodeType(this);
    }

    public override int CompareTo(IASTNode? other)
    {
        // Equality is an ordinal comparison of the stored text with another StringASTNode; any
        // other node type returns 0.
        if (other is StringASTNode stringAstNode)
            return Value == stringAstNode.Value ? 1 : 0;

        return 0;
    }
}
