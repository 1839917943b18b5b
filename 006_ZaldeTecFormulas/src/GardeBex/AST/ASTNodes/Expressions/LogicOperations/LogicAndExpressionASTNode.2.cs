/*
 * Logic AND node. It fixes the logic type to LogicAnd and passes the argument list to the shared
 * logic base, which stores it and adds it as a child.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Collections;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.LogicOperations;

public sealed class LogicAndExpressionASTNode : LogicExpressionASTNode
{
    public LogicAndExpressionASTNode(ArgumentsASTNode items, int startPositionSymbol) : base(LogicOperationsASTEnum.LogicAnd, items, startPositionSymbol)
    { }

    public override ASTNodeType GetASTNodeType() => TypeVisitor.GetASTNodeType(this);

    /// <summary>
    /// Visits in pre-order: the visitor sees this node before any argument, and a null Arguments
    /// skips the children.
    /// </summary>
    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        Arguments?.Access(visitor);
    }

    /// <summary>
    /// Any two AND nodes match (1), whatever their arguments.
    /// </summary>
    public override int CompareTo(IASTNode? other) => other is LogicAndExpressionASTNode ? 1 : 0;
}
