/*
 * Logic-operation node whose logic type is passed in by the caller, while the And and Or nodes fix
 * theirs. It hands the argument list to the shared logic base and visits itself before its
 * arguments.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Collections;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.LogicOperations;

public sealed class EmbeddedIfASTNode : LogicExpressionASTNode
{
    public EmbeddedIfASTNode(LogicOperationsASTEnum operationType, ArgumentsASTNode items, int startPositionSymbol)
        : base(operationType, items, startPositionSymbol)
    { }

    public override ASTNodeType GetASTNodeType() => TypeVisitor.GetASTNodeType(this);

    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        Arguments?.Access(visitor);
    }

    /// <summary>
    /// Returns 1 for any other EmbeddedIfASTNode without looking at its arguments or logic type.
    /// Any other node gives 0.
    /// </summary>
    public override int CompareTo(IASTNode? other) => other is EmbeddedIfASTNode ? 1 : 0;
}
