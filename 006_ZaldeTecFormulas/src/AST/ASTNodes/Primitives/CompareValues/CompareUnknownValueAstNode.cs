/*
 * Comparison operand whose value is kept as raw text together with its comparator symbol. It has
 * no children, and the visitor sees only this node.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Hashing;
using System.Text;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.BaseASTNode;

namespace ZaldeTec.Formulas.AST.ASTNodes.Primitives.CompareValues;

public sealed class CompareUnknownValueAstNode : CompareValueAstNode<string>
{
    public CompareUnknownValueAstNode((string comparatorSymbol, string value) value, int startPositionSymbol)
        : base(CompareValueTypeEnum.Unknown, value, startPositionSymbol)
    {
    }
 
    #region Visitor
    
    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
    }

    #endregion
    
    protected override ulong HashFields()
    {
        // Adds the comparator text and then the value text to the base hash.
        return MixHash(MixHash(base.HashFields(), XxHash3.HashToUInt64(Encoding.UTF8.GetBytes(Value.comparator))),
            XxHash3.HashToUInt64(Encoding.UTF8.GetBytes(Value.value)));
    }

    public override ASTNodeType GetASTNodeType()
    {
        return TypeVisitor.GetASTNodeType(this);
    }

    public override string GetValue()
    {
        return Value.value;
    }

    public override int CompareTo(IASTNode other)
    {
        if (other is CompareUnknownValueAstNode compareUnknownValueAstNode)
        {
            // Only the value text is compared, and a match returns 1. For example, (">", "5") and
            // ("<", "5") match because both values are "5".
            return compareUnknownValueAstNode.GetValue() == GetValue() ? 1 : 0;
        }

        return 0;
    }
}
