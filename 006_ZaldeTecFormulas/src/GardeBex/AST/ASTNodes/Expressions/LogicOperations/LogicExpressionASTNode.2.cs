/*
 * Shared base for the AND, OR and embedded-if logic nodes. It stores the logic operation kind and
 * the argument list, adds the list as a child, and mixes the kind into the node hash.
 */
using System.IO.Hashing;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Collections;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.LogicOperations;

public abstract class LogicExpressionASTNode : ExpressionASTNode
{
    protected LogicExpressionASTNode(LogicOperationsASTEnum logicOperationsType, ArgumentsASTNode arguments, int startPositionSymbol) 
        : base(ExpressionASTNodeEnum.LogicOperation, startPositionSymbol)
    {
        LogicType = logicOperationsType;
        Arguments = arguments;
        AddChild(arguments);
    }

    public LogicOperationsASTEnum LogicType { get; private set; }
    public ArgumentsASTNode? Arguments { get; private set; }

    /// <summary>
    /// Example: a LogicType whose integer value is 1 becomes the four bytes of int 1. XxHash3
    /// hashes those bytes to a ulong, which is then mixed with the base hash.
    /// </summary>
    protected override ulong HashFields() => MixHash(base.HashFields(),
        XxHash3.HashToUInt64(BitConverter.GetBytes(Convert.ToInt32(LogicType))));
}
