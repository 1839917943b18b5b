/*
 * Wraps one statement node as its only child. Visitors see the wrapper and then the wrapped node,
 * and comparison is handed straight to the wrapped node, so two wrappers match exactly when their
 * contents do.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements;

public sealed class EmbeddedStatementASTNode : StatementASTNode
{
    public EmbeddedStatementASTNode(IASTNode embeddedStatement, int startPositionSymbol) : base(
        StatementASTNodeEnum.EmbeddedStatement, startPositionSymbol)
    {
        EmbeddedStatement = embeddedStatement;
        AddChild(embeddedStatement);
    }

    /// <summary>
    /// Set once in the constructor and never replaced, unlike the settable properties of sibling
    /// nodes.
    /// </summary>
    public IASTNode EmbeddedStatement { get; }

    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        EmbeddedStatement?.Access(visitor);
    }

    public override ASTNodeType GetASTNodeType() => TypeVisitor.GetASTNodeType(this);

    public override int CompareTo(IASTNode? other)
    {
        if (other is not EmbeddedStatementASTNode asOther)
        {
            return 0;
        }

        return EmbeddedStatement.CompareTo(asOther.EmbeddedStatement);
    }
}
