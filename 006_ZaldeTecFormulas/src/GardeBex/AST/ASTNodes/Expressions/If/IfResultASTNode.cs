/*
 * Result part of an If call, used by IfFuncASTNode for both the then and else branches. It is
 * tagged Result, keeps the wrapped node privately, visits it after itself and leaves typing to
 * TypeVisitor.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Enums.GardeBex;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

using ASTNodeType = ZaldeTec.Core.Enums.ASTNodeType;
using IfPartASTNodeEnum = ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums.IfPartASTNodeEnum;
namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.If
{
    public sealed class IfResultASTNode : AbstractIfFuncASTNode
    {
        private readonly IASTNode _node;
        public IfResultASTNode(IASTNode node, int startPositionSymbol)
            : base(IfPartASTNodeEnum.Result, node, startPositionSymbol)
        {
            _node = node;
        }

        public override void Access([NotNull] IASTTreeVisitor visitor)
        {
            visitor.Visit(this);
            _node?.Access(visitor);
        }

        public override ASTNodeType GetASTNodeType()
        {
            return TypeVisitor.GetASTNodeType(this);
        }

        public override int CompareTo(IASTNode other)
        {
            // Any other IfResultASTNode gives 1 without looking at the wrapped node.
            return other is IfResultASTNode ? 1 : 0;
        }
    }
}
