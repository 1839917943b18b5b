/*
 * Common base for logic operations over an argument list. It records the logic kind, stores the
 * arguments and registers them as the child added here. Subclasses choose the kind and supply the
 * visiting and comparison.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Hashing;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Collections;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.BaseASTNode;

namespace ZaldeTec.Formulas.AST.ASTNodes.Expressions.LogicOperations;

public abstract class
    LogicExpressionASTNode : ExpressionASTNode
{
    protected LogicExpressionASTNode(LogicOperationsASTEnum logicOperationsType,
        ArgumentsASTNode arguments, int startPositionSymbol)
        : base(ExpressionASTNodeEnum.LogicOperation, startPositionSymbol)
    {
        LogicType = logicOperationsType;
        Arguments = arguments;
        AddChild(arguments);
    }

    public LogicOperationsASTEnum LogicType { get; }
    public ArgumentsASTNode Arguments { get; }

    protected override ulong HashFields()
    {
        // The logic kind, as a 32-bit integer, is hashed with XxHash3 and mixed into the base
        // hash, so AND and OR nodes with the same other fields contribute different values.
        return ASTNode.MixHash(base.HashFields(),
            XxHash3.HashToUInt64(BitConverter.GetBytes(Convert.ToInt32(LogicType))));
    }
}
