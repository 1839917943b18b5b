/*
 * Negation node over an argument list. It uses the LogicOperation expression kind like the logic
 * nodes but does not derive from LogicExpressionASTNode. It therefore has no LogicType and adds
 * nothing of its own to HashFields.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Collections;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.LogicOperations;

public sealed class NotIfASTNode : ExpressionASTNode
{
    public NotIfASTNode(ArgumentsASTNode items, int startPositionSymbol) 
        : base(ExpressionASTNodeEnum.LogicOperation, startPositionSymbol)
    {
        Arguments = items;
        AddChild(Arguments);
    }

    public ArgumentsASTNode? Arguments { get; private set; }

    public override ASTNodeType GetASTNodeType() => TypeVisitor.GetASTNodeType(this);

    /// <summary>
    /// The visitor sees this node first, then the arguments when they are not null.
    /// </summary>
    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        Arguments?.Access(visitor);
    }

    /// <summary>
    /// Any NotIfASTNode matches; arguments are not compared.
    /// </summary>
    public override int CompareTo(IASTNode? other) => other is NotIfASTNode ? 1 : 0;
}
