/*
 * Negation node over an argument list. It is tagged as a logic operation but derives straight from
 * ExpressionASTNode, so it has no LogicType and adds nothing of its own to the hash. TypeVisitor
 * decides its type.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Collections;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Expressions.LogicOperations;
using ZaldeTec.Formulas.AST.BaseASTNode;

namespace ZaldeTec.Formulas.AST.ASTNodes.Expressions.If;

public sealed class NotIfASTNode : ExpressionASTNode
{
    public NotIfASTNode(ArgumentsASTNode items, int startPositionSymbol) : base(ExpressionASTNodeEnum.LogicOperation,
        startPositionSymbol)
    {
        Arguments = items;
        AddChild(Arguments);
    }

    /// <summary>
    /// Assigned only in the constructor, where it is also registered as the child.
    /// </summary>
    public ArgumentsASTNode Arguments { get; private set; }


    public override ASTNodeType GetASTNodeType()
    {
        return TypeVisitor.GetASTNodeType(this);
    }

    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        // Arguments is visited after this node, and a null collection is skipped.
        Arguments?.Access(visitor);
    }

    public override int CompareTo(IASTNode other)
    {
        // Matches any other NotIfASTNode; arguments are not compared.
        if (other is not NotIfASTNode) return 0;
        return 1;
    }
}
