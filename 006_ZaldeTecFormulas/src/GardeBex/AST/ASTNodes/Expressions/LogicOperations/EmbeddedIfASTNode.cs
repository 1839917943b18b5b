/*
 * Logic node whose operation kind is chosen by the caller rather than fixed. It carries an
 * argument list through LogicExpressionASTNode. Typing goes to TypeVisitor, and traversal visits
 * the node before its arguments.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Enums.GardeBex;

using ASTNodeType = ZaldeTec.Core.Enums.ASTNodeType;
namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.LogicOperations
{
    public sealed class EmbeddedIfASTNode : LogicExpressionASTNode
    {
        public EmbeddedIfASTNode(Enums.LogicOperationsASTEnum operationType, Collections.ArgumentsASTNode items, int startPositionSymbol)
            : base(operationType, items, startPositionSymbol)
        {
        }

        public override ASTNodeType GetASTNodeType()
        {
            return TypeVisitor.GetASTNodeType(this);
        }

        public override void Access([NotNull] BaseASTNode.IASTTreeVisitor visitor)
        {
            visitor.Visit(this);
            Arguments?.Access(visitor);
        }

        public override int CompareTo(BaseASTNode.IASTNode other)
        {
            // Matches on type alone, so neither the arguments nor the caller-given operation kind
            // affect the result.
            return other is EmbeddedIfASTNode ? 1 : 0;
        }
    }
}
