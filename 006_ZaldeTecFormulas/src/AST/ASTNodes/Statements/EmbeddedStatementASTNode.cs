/*
 * Models a statement wrapped in delimiters such as /FILTER.../ or |...|, holding one inner node as
 * its only child. Visits and comparisons pass straight through to that inner node.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.BaseASTNode;
using ZaldeTec.Core.Enums;

namespace ZaldeTec.Formulas.AST.ASTNodes.Statements
{
    /// <summary>
    /// узел представляет формулы с выражением оборачивающее в например:/FILTER.../ |..выражение| : |..выражение|
    /// </summary>
    public sealed class EmbeddedStatementASTNode : StatementASTNode
    {
        public IASTNode EmbeddedStatement { get; }


        public EmbeddedStatementASTNode(IASTNode embeddedStatement, int startPositionSymbol)
            : base(StatementASTNodeEnum.EmbeddedStatement, startPositionSymbol)
        {
            EmbeddedStatement = embeddedStatement;
            // The wrapped node is registered as the single child.
            AddChild(embeddedStatement);
        }


        public override void Access([NotNull] IASTTreeVisitor visitor)
        {
            visitor.Visit(this);
            EmbeddedStatement?.Access(visitor);
        }

        public override ASTNodeType GetASTNodeType() => TypeVisitor.GetASTNodeType(this);

        public override int CompareTo(IASTNode? other)
        {
            // Same-type nodes return whatever the inner nodes' comparison gives, so equality
            // depends entirely on the wrapped content.
            return other is EmbeddedStatementASTNode node ? EmbeddedStatement.CompareTo(node.EmbeddedStatement) : 0;
        }
    }
}
