/*
 * Represents the ampersand concatenation of two operand subtrees as an expression node. The
 * constructor stores both operands and registers them as children, left first. Access visits this
 * node first and then walks the left and right subtrees depth-first, so a visitor sees the
 * operator before its operands.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Helpers.Formulas;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives;

/// <summary>
/// Описывает конкатенацию <param name="LeftAstNode"></param> с <param name="RightAstNode"></param>
/// </summary>
public sealed class AmpersandOperationASTNode : ExpressionASTNode
{
    public AmpersandOperationASTNode(IASTNode leftAstNode, IASTNode rightAstNode, int startPositionSymbol)
        : base(ExpressionASTNodeEnum.Ampersand, startPositionSymbol)
    {
        LeftAstNode = leftAstNode;
        // Children are registered only here: assigning LeftAstNode or RightAstNode later does not
        // call AddChild again.
        AddChild(LeftAstNode);

        RightAstNode = rightAstNode;
        AddChild(RightAstNode);
    }
    
    public IASTNode LeftAstNode { get; set; }

    public IASTNode RightAstNode { get; set; }


    public override ASTNodeType GetASTNodeType()
        => TypeVisitor.GetASTNodeType(this);


    public override void Access(IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        LeftAstNode.Access(visitor);
        RightAstNode.Access(visitor);
    }


    /// <summary>
    /// Any node that is not an ampersand, including null, gives NotEquals. Otherwise the result is
    /// the product of the two operand comparisons, so it depends on the numeric values that
    /// CoincidenceResult assigns.
    /// </summary>
    public override int CompareTo(IASTNode? other)
        => other is not AmpersandOperationASTNode otherNode
            ? CoincidenceResult.NotEquals
            : LeftAstNode.CompareTo(otherNode.LeftAstNode) * RightAstNode.CompareTo(otherNode.RightAstNode);
}
