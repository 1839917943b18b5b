/*
 * Statement node that wraps one inner node and registers it as its single child. Access visits the
 * wrapper and then the wrapped node, skipping it when it is null. Comparison hands over to the
 * wrapped node's CompareTo and returns 0 for any other node type.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Hashing;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements;

/// <summary>
/// Встроенный statement. Работает как шлюз в EvvivioFormulas. Например, var и fun statement-ы
/// </summary>
public sealed class EmbeddedStatementASTNode : StatementASTNode
{
    public EmbeddedStatementASTNode(IASTNode embeddedStatement, int startPositionSymbol)
        : base(StatementASTNodeEnum.EmbeddedStatement, startPositionSymbol)
    {
        EmbeddedStatement = embeddedStatement;
        AddChild(embeddedStatement);
    }

    public IASTNode EmbeddedStatement { get; }


    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        EmbeddedStatement?.Access(visitor);
    }


    public override ASTNodeType GetASTNodeType()
        => TypeVisitor.GetASTNodeType(this);


    /// <summary>
    /// The inner comparison result is passed through unchanged. For a node that is not embedded,
    /// the plain integer 0 is returned rather than a CoincidenceResult member.
    /// </summary>
    public override int CompareTo(IASTNode? other)
        => other is EmbeddedStatementASTNode otherNode
            ? EmbeddedStatement.CompareTo(otherNode.EmbeddedStatement)
            : 0;
}
