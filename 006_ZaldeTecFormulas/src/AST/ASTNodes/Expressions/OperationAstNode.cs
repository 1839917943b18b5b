/*
 * Wraps a single inner node as an operation expression, registers it as the only child, and visits
 * it after the wrapper.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.BaseASTNode;

namespace ZaldeTec.Formulas.AST.ASTNodes.Expressions;

public sealed class OperationASTNode : ExpressionASTNode
{
    public IASTNode Operation { get; private set; }

    public OperationASTNode(IASTNode operation, int startPositionSymbol)
        : base(ExpressionASTNodeEnum.Operation, startPositionSymbol)
    {  
        Operation = operation;
        AddChild(operation);
    }

    #region Visitor

    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        Operation.Access(visitor);
    }

    #endregion

    public override ASTNodeType GetASTNodeType()
    {
        return TypeVisitor.GetASTNodeType(this);
    }

    public override int CompareTo(IASTNode other)
    {
        if (other is OperationASTNode operationASTNode)
        {
            // Passes the inner node's comparison result through unchanged instead of mapping it to
            // MatchNode or 0, so the result is whatever the inner node returns.
            return Operation.CompareTo(operationASTNode.Operation);

        }

        return 0;
    }
}
