/*
 * Holds a comparison operand whose value is a variable expression node, paired with its operator
 * string. The variable node sits inside Value and is not attached as a child here. Its own subtree
 * hash is therefore mixed in directly, and traversal visits only this node.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Hashing;
using System.Text;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.CompareValues;

public sealed class CompareVariableValueAstNode : CompareValueAstNode<VariableExpressionASTNode>
{
    public CompareVariableValueAstNode((string, VariableExpressionASTNode) value, int startPositionSymbol)
        : base(CompareValueTypeEnum.Variable, value, startPositionSymbol)
    { }

    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
    }

    protected override ulong HashFields()
    {
        // This uses the variable node's whole-subtree hash, so its kind, expression and name all
        // affect this node's hash.
        return MixHash(MixHash(base.HashFields(), XxHash3.HashToUInt64(Encoding.UTF8.GetBytes(Value.Item1))),
            Value.Item2.GetHashNodeWithChildren());
    }

    public override ASTNodeType GetASTNodeType()
        => TypeVisitor.GetASTNodeType(this);

    public override string GetValue()
    {
        // The value text is the variable's expression text, not its name.
        return Value.Item2.Expression;
    }

    public VariableExpressionASTNode GetNode()
        => Value.Item2;

    /// <summary>
    /// Requires the same expression text, and also requires the variable nodes to coincide. Their
    /// comparison also checks expression text, so differing names do not prevent a match.
    /// </summary>
    public override int CompareTo(IASTNode? other) =>
        other is CompareVariableValueAstNode otherClass && otherClass.GetValue() == GetValue()
                                                        && GetNode().CompareTo(otherClass.GetNode()) == 1
            ? 1
            : 0;
}
