/*
 * Result branch of an if expression. The inner node may be null, and it is passed to the base
 * unchanged as Operation.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.BaseASTNode;

namespace ZaldeTec.Formulas.AST.ASTNodes.Expressions.If;

public sealed class IfResultASTNode : AbstractIfFuncASTNode
{
    private readonly IASTNode? _node;

    public IfResultASTNode(IASTNode? node, int startPositionSymbol)
        : base(IfPartASTNodeEnum.Result, node, startPositionSymbol)
    {
        _node = node;
    }

    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        // A null result is skipped, so an empty branch visits only this node.
        _node?.Access(visitor);
    }

    public override ASTNodeType GetASTNodeType()
    {
        return TypeVisitor.GetASTNodeType(this);
    }

    public override int CompareTo(IASTNode other)
    {
        // Any two result nodes match, whatever they hold.
        if (other is not IfResultASTNode) return 0;
        return 1;
    }
}
