/*
 * Wraps a single inner node as an operation expression. The inner node is its only child and is
 * visited after the wrapper. No hash override is given, so the hash comes from the expression
 * kind.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions;

public sealed class OperationASTNode : ExpressionASTNode
{
    public OperationASTNode(IASTNode operation, int startPositionSymbol)
        : base(ExpressionASTNodeEnum.Operation, startPositionSymbol)
    {
        Operation = operation;
        AddChild(operation);
    }

    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        Operation.Access(visitor);
    }

    public IASTNode Operation { get; private set; }

    public override ASTNodeType GetASTNodeType()
        => TypeVisitor.GetASTNodeType(this);

    /// <summary>
    /// Returns exactly what the inner node's comparison returns for the other wrapper's inner node.
    /// A node of a different type gives 0.
    /// </summary>
    public override int CompareTo(IASTNode? other) =>
        other is OperationASTNode otherClass
            ? Operation.CompareTo(otherClass.Operation)
            : 0;
}
