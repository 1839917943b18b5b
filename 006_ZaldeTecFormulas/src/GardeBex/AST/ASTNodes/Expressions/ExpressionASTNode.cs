/*
 * Base for every expression node. It fixes the node category to Expression and stores the concrete
 * expression kind. Subclasses start their own field hashes from the hash of that kind.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Hashing;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions;

public abstract class ExpressionASTNode : ASTNode
{
    protected ExpressionASTNode(ExpressionASTNodeEnum expressionType, int startPositionSymbol) : base(
        TypeASTNodeEnum.Expression, startPositionSymbol)
    {
        ExpressionType = expressionType;
    }

    public ExpressionASTNodeEnum ExpressionType { get; }

    protected override ulong HashFields()
    {
        // Hashes the kind as its Int32 value. Nodes of different kinds therefore start from
        // different seeds even when their other fields match.
        return XxHash3.HashToUInt64(BitConverter.GetBytes(Convert.ToInt32(ExpressionType)));
    }
}
