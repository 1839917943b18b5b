/*
 * Logical OR over an argument list. A primary constructor fixes LogicType to LogicOr, and typing
 * is deferred to TypeVisitor.
 */
using System.Diagnostics.CodeAnalysis;

using ASTNodeType = ZaldeTec.Core.Enums.ASTNodeType;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.LogicOperations
{
    public sealed class LogicOrExpressionASTNode(Collections.ArgumentsASTNode items, int startPositionSymbol)
        : LogicExpressionASTNode(Enums.LogicOperationsASTEnum.LogicOr, items, startPositionSymbol)
    {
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
            // Any other OR node returns 1, because the arguments are not compared.
            return other is LogicOrExpressionASTNode ? 1 : 0;
        }
    }
}
