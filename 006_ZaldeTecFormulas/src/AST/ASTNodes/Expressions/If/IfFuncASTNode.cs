/*
 * Joins a condition, a then-result and an optional else-result into one if expression. The
 * constructor registers them as children in that order and leaves out the else when it is null, so
 * an if without an else has two children. Access visits them in the same order, and comparison
 * checks only the node type.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.BaseASTNode;

namespace ZaldeTec.Formulas.AST.ASTNodes.Expressions.If;

public sealed class IfFuncASTNode : ExpressionASTNode
{
    public IfFuncASTNode(IfConditionASTNode ifCondition, IfResultASTNode ifThen, IfResultASTNode? ifElse,
        int startPositionSymbol)
        : base(ExpressionASTNodeEnum.IfFunc, startPositionSymbol)
    {
        IfCondition = ifCondition;
        IfThen = ifThen;
        IfElse = ifElse;

        var children = new List<IASTNode>
        {
            ifCondition,
            ifThen
        };

        // Adding the else only when present keeps null out of the children list.
        if (IfElse is not null)
            children.Add(ifElse);

        AddChildren(children);
    }

    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        // The visit order condition, then, else matches the child order built in the constructor.
        IfCondition?.Access(visitor);
        IfThen?.Access(visitor);
        IfElse?.Access(visitor);
    }

    /// <summary>
    /// These setters replace only the property; the children registered in the constructor are left
    /// as they were.
    /// </summary>
    public IfConditionASTNode IfCondition { get; set; }
    public IfResultASTNode IfThen { get; set; }
    public IfResultASTNode? IfElse { get; set; }

    public override ASTNodeType GetASTNodeType()
    {
        return TypeVisitor.GetASTNodeType(this);
    }

    public override int CompareTo(IASTNode other)
    {
        // Any two if nodes match; their condition and branches are not compared.
        if (other is not IfFuncASTNode) return 0;
        return 1;
    }
}
