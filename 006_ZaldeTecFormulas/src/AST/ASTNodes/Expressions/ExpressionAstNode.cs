/*
 * Base for every expression node: fixes the node category to Expression and stores which kind of
 * expression it is.
 */
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.BaseASTNode;
using System.IO.Hashing;

namespace ZaldeTec.Formulas.AST.ASTNodes.Expressions;

public abstract class ExpressionASTNode: ASTNode
{
    protected ExpressionASTNode(ExpressionASTNodeEnum expressionType, int startPositionSymbol)
    : base(TypeASTNodeEnum.Expression, startPositionSymbol)
    {
        ExpressionType = expressionType;
    }

    public ExpressionASTNodeEnum ExpressionType { get; }

    /// <summary>
    /// Hashes only the kind. The enum is turned into a 4-byte int and run through xxHash3, and
    /// subclasses mix their own fields onto this result.
    /// </summary>
    protected override ulong HashFields()
    {
        return XxHash3.HashToUInt64(BitConverter.GetBytes(Convert.ToInt32(ExpressionType)));
    }
}
