/*
 * Condition part of an If call, tagged Conditional. It keeps the wrapped node in a public field
 * next to the base Operation, which holds the same reference. Typing is left to TypeVisitor, and
 * the node visits itself before the wrapped node.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

using ASTNodeType = ZaldeTec.Core.Enums.ASTNodeType;
using IfPartASTNodeEnum = ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums.IfPartASTNodeEnum;
namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.If
{
    public sealed class IfConditionASTNode : AbstractIfFuncASTNode
    {
        public readonly IASTNode Node;

        public IfConditionASTNode(IASTNode node, int startPositionSymbol): base(IfPartASTNodeEnum.Conditional, node, startPositionSymbol)
        {
            Node = node;
        }

        public override void Access([NotNull] IASTTreeVisitor visitor)
        {
            visitor.Visit(this);
            Node?.Access(visitor);
        }

        public override ASTNodeType GetASTNodeType()
        {
            return TypeVisitor.GetASTNodeType(this);
        }

        public override int CompareTo(IASTNode other)
        {
            // Returns whatever the wrapped nodes' own comparison returns. Any other node type
            // gives 0.
            return other is IfConditionASTNode ifConditionASTNode ? Node.CompareTo(ifConditionASTNode.Node) : 0;
        }
    }
}
