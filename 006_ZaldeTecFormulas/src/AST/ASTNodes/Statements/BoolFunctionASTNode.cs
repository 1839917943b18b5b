/*
 * Models a boolean null-check statement over either a simple entity or an arbitrary node. Each
 * constructor fills exactly one of the two properties and picks the matching statement kind, so
 * StatementType tells which one is set. Access and CompareTo both tolerate the unset property.
 */
using System.IO.Hashing;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Expressions.If;
using ZaldeTec.Formulas.AST.ASTNodes.Primitives;
using ZaldeTec.Formulas.AST.ASTNodes.Primitives.Entities;
using ZaldeTec.Formulas.AST.BaseASTNode;
using ZaldeTec.Core.Enums;
using BitConverter = System.BitConverter;

namespace ZaldeTec.Formulas.AST.ASTNodes.Statements
{
    public sealed class BoolFunctionASTNode : StatementASTNode
    {
        public SimpleEntityASTNode EntityASTNode { get; set; }

        public IASTNode ASTNode { get; set; }

        /// <summary>
        /// Kind IsNullMainEntity; ASTNode stays null.
        /// </summary>
        public BoolFunctionASTNode(SimpleEntityASTNode entityASTNode, int startPositionSymbol)
            : base(StatementASTNodeEnum.IsNullMainEntity, startPositionSymbol)
        {
            EntityASTNode = entityASTNode;
            AddChild(entityASTNode);
        }

        /// <summary>
        /// Kind IsNullStatement; EntityASTNode stays null.
        /// </summary>
        public BoolFunctionASTNode(IASTNode astNode, int startPositionSymbol)
            : base(StatementASTNodeEnum.IsNullStatement, startPositionSymbol)
        {
            ASTNode = astNode;
            AddChild(astNode);
        }


        public override ASTNodeType GetASTNodeType() => TypeVisitor.GetASTNodeType(this);

        public override void Access(IASTTreeVisitor visitor)
        {
            visitor.Visit(this);
            EntityASTNode?.Access(visitor);
            ASTNode?.Access(visitor);
        }

        public override int CompareTo(IASTNode? other)
        {
            if (other is BoolFunctionASTNode node)
            {
                // A part missing on both sides counts as 1. If this side lacks it but the other
                // side has it, the ?? turns the null result into 0.
                var first = EntityASTNode != null || node.EntityASTNode != null
                    ? EntityASTNode?.CompareTo(node.EntityASTNode) ?? 0
                    : 1;
                var second = ASTNode != null || node.ASTNode != null
                    ? ASTNode?.CompareTo(node.ASTNode) ?? 0
                    : 1;
                // Multiplying acts as a logical AND for 0/1 results: two entity-based nodes whose
                // entities match give 1 * 1 = 1.
                return first * second;
            }
            
            return 0;
        }
    }
}
