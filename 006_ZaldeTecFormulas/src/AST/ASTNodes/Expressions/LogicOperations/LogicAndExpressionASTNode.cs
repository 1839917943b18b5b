/*
 * Logical AND over an argument list. It fixes the logic kind to LogicAnd and hands the arguments
 * to the shared logic base, and TypeVisitor decides the type.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Collections;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.BaseASTNode;

namespace ZaldeTec.Formulas.AST.ASTNodes.Expressions.LogicOperations;

public sealed class
    LogicAndExpressionASTNode : LogicExpressionASTNode
{
    public LogicAndExpressionASTNode(ArgumentsASTNode items, int startPositionSymbol) : base(
        LogicOperationsASTEnum.LogicAnd,
        items, startPositionSymbol)
    {
    }

    public override ASTNodeType GetASTNodeType()
    {
        return TypeVisitor.GetASTNodeType(this);
    }

    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        // The argument collection is visited as one child after this node.
        Arguments?.Access(visitor);
    }

    public override int CompareTo(IASTNode other)
    {
        // Type-only match: any two AND nodes return 1, even with different arguments.
        if (other is not LogicAndExpressionASTNode) return 0;
        return 1;
    }
}
