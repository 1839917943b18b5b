/*
 * Logic node over an argument list that derives directly from ExpressionASTNode. Unlike the AND
 * and OR nodes, it has no LogicType and adds nothing to the base hash. Typing goes to TypeVisitor,
 * the argument list is its only child, and comparison checks the node type alone.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Collections;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

using ASTNodeType = ZaldeTec.Core.Enums.ASTNodeType;
namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.LogicOperations
{
    public sealed class NotIfASTNode : ExpressionASTNode
    {
        public NotIfASTNode(ArgumentsASTNode items, int startPositionSymbol) : base(
            ExpressionASTNodeEnum.LogicOperation, startPositionSymbol)
        {
            Arguments = items;
            AddChild(Arguments);
        }

        public ArgumentsASTNode Arguments { get; private set; }

        public override ASTNodeType GetASTNodeType()
        {
            return TypeVisitor.GetASTNodeType(this);
        }

        public override void Access([NotNull] IASTTreeVisitor visitor)
        {
            visitor.Visit(this);
            Arguments?.Access(visitor);
        }

        public override int CompareTo(IASTNode other)
        {
            // Any two NotIfASTNode instances return 1, whatever their arguments are.
            return other is NotIfASTNode ? 1 : 0;
        }
    }
}
