/*
 * Shared base for the parts of an If call. It stores the wrapped operation as the node's only
 * child and tags the part with an IfPartASTNodeEnum value. That tag is folded into the hash, so
 * parts of different kinds that wrap equal operations stay distinct.
 */
using System;
using System.IO.Hashing;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Collections;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

using ASTNodeType = ZaldeTec.Core.Enums.ASTNodeType;
namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.If
{
    public abstract class AbstractIfFuncASTNode : ExpressionASTNode
    {
        public IfPartASTNodeEnum TypePartIf { get; private set; }
        public IASTNode Operation { get; private set; }

        public AbstractIfFuncASTNode(IfPartASTNodeEnum partASTNodeEnum, IASTNode node, int startPositionSymbol)
            : base(ExpressionASTNodeEnum.IfFunc, startPositionSymbol)
        {
            Operation = node;
            AddChild(node);
            TypePartIf = partASTNodeEnum;
        }

        protected override ulong HashFields()
        {
            // The part kind is converted to a 4-byte int, hashed with XxHash3 and mixed into the
            // base hash.
            return ASTNode.MixHash(base.HashFields(),
                XxHash3.HashToUInt64(BitConverter.GetBytes(Convert.ToInt32(TypePartIf))));
        }
    }
}
