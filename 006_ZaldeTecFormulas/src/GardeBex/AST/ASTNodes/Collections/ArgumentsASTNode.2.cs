/*
 * Container node for an argument list that accepts any node type. Items become children through
 * the base constructor, and visiting walks the container and then each argument in stored order.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Collections
{
    public sealed class ArgumentsASTNode : CollectionASTNode<IASTNode>
    {
        public ArgumentsASTNode(IReadOnlyCollection<IASTNode> items, int startPositionSymbol)
            : base(CollectionASTNodeEnum.Arguments, startPositionSymbol, items)
        { }
        public override void Access([NotNull] IASTTreeVisitor visitor)
        {
            visitor.Visit(this);
            foreach (var item in Items)
            {
                item.Access(visitor);
            }
        }
        /// <summary>
        /// The result type comes from TypeVisitor and is not computed here from the arguments.
        /// </summary>
        public override ASTNodeType GetASTNodeType() => TypeVisitor.GetASTNodeType(this);
    }
}
