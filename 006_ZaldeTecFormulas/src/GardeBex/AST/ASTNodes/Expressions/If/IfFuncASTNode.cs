/*
 * Builds an If call from a condition part, a then part and an optional else part, and registers
 * them as children in that order. Visitors see the If node first and then each part in turn.
 * Typing is delegated to TypeVisitor.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Enums.GardeBex;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

using ASTNodeType = ZaldeTec.Core.Enums.ASTNodeType;
using ExpressionASTNodeEnum = ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums.ExpressionASTNodeEnum;
namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.If
{
    public sealed class IfFuncASTNode : ExpressionASTNode
    {
        public IfFuncASTNode(IfConditionASTNode ifCondition, IfResultASTNode ifThen, IfResultASTNode ifElse, int startPositionSymbol)
            : base(ExpressionASTNodeEnum.IfFunc, startPositionSymbol)
        {
            IfCondition = ifCondition;
            IfThen = ifThen;
            IfElse = ifElse;

            // The condition comes first, then the then part. With no else part there are 2
            // children, and with one there are 3.
            var nodes = new List<IASTNode> { ifCondition, ifThen };

            if (IfElse != null) nodes.Add(ifElse);

            AddChildren(nodes);
        }

        public override void Access([NotNull] IASTTreeVisitor visitor)
        {
            visitor.Visit(this);
            IfCondition?.Access(visitor);
            IfThen?.Access(visitor);
            IfElse?.Access(visitor);
        }

        public IfConditionASTNode IfCondition { get; set; }

        public IfResultASTNode IfThen { get; set; }

        public IfResultASTNode IfElse { get; set; }

        public override ASTNodeType GetASTNodeType()
        {
            return TypeVisitor.GetASTNodeType(this);
        }

        public override int CompareTo(IASTNode other)
        {
            // Only the node type is checked and the parts are not compared, so any two
            // IfFuncASTNode instances give 1.
            return other is IfFuncASTNode ? 1 : 0;
        }
    }
}
