/*
 * Base for logic operations. It records which logic operation applies and attaches the argument
 * list as the single child. The operation kind is mixed into the hash, so AND and OR over the same
 * arguments start from different hash inputs.
 */
using System;
using System.IO.Hashing;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Collections;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.LogicOperations
{
    public abstract class LogicExpressionASTNode : ExpressionASTNode
    {
        protected LogicExpressionASTNode(LogicOperationsASTEnum logicOperationsType, ArgumentsASTNode arguments, int startPositionSymbol) : base(ExpressionASTNodeEnum.LogicOperation,
            startPositionSymbol)
        {
            LogicType = logicOperationsType;
            Arguments = arguments;
            // The whole argument list becomes one child, so Children.Count is 1 whatever the
            // number of arguments.
            AddChild(arguments);
        }

        public LogicOperationsASTEnum LogicType { get; private set; }

        public ArgumentsASTNode Arguments { get; private set; }

        protected override ulong HashFields()
        {
            // The kind is converted to a 4-byte int, hashed with XxHash3, then combined with the
            // base hash through MixHash.
            return ASTNode.MixHash(base.HashFields(),
                XxHash3.HashToUInt64(BitConverter.GetBytes(Convert.ToInt32(LogicType))));
        }
    }
}
