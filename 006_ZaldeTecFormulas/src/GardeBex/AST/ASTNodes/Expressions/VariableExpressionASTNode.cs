/*
 * Shared base for the text and constant variable kinds. It stores the expression text and a name.
 * The constructor rejects any other expression kind. The hash covers kind, expression and name.
 * Coincidence compares only the expression text.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;
using System.Diagnostics.CodeAnalysis;
using System.IO.Hashing;
using System.Text;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions;

public abstract class VariableExpressionASTNode : ExpressionASTNode
{
    public string Expression { get; set; }
    public string Name { get; set; }

    protected VariableExpressionASTNode(string expression, ExpressionASTNodeEnum type, string name,
        int startPositionSymbol)
        : base(type, startPositionSymbol)
    {
        // For example, passing MathOperation here throws an ArgumentException before any field is
        // set.
        if (type != ExpressionASTNodeEnum.VariableText &&
            type != ExpressionASTNodeEnum.VariableConstant)
        {
            throw new ArgumentException(
                $"В {nameof(VariableExpressionASTNode)} возможны только {ExpressionASTNodeEnum.VariableText} " +
                $"и {ExpressionASTNodeEnum.VariableConstant} из enum {nameof(ExpressionASTNodeEnum)}");
        }

        Expression = expression;
        Name = name;
    }

    public override ASTNodeType GetASTNodeType()
        => TypeVisitor.GetASTNodeType(this);

    protected override ulong HashFields()
    {
        // The mix order is kind, then Expression, then Name.
        return MixHash(
            MixHash(base.HashFields(), XxHash3.HashToUInt64(Encoding.UTF8.GetBytes(Expression))),
            XxHash3.HashToUInt64(Encoding.UTF8.GetBytes(Name))
        );
    }

    /// <summary>
    /// The type check is on this base class. A text node and a constant node with equal Expression
    /// therefore give 1. Name is not compared.
    /// </summary>
    public override int CompareTo(IASTNode? other) =>
        other is VariableExpressionASTNode otherClass && otherClass.Expression == Expression
            ? 1
            : 0;
}
