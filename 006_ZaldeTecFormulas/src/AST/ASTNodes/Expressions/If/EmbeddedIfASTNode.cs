/*
 * A logic-operation node whose arguments make up an embedded if. The logic kind is chosen by the
 * caller and passed to the shared logic base, and TypeVisitor resolves the type.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Collections;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Expressions.LogicOperations;
using ZaldeTec.Formulas.AST.BaseASTNode;

namespace ZaldeTec.Formulas.AST.ASTNodes.Expressions.If;

public sealed class EmbeddedIfASTNode : LogicExpressionASTNode
{
    public EmbeddedIfASTNode(LogicOperationsASTEnum operationType, ArgumentsASTNode items, int startPositionSymbol) :
        base(operationType, items, startPositionSymbol)
    {
    }

    public override ASTNodeType GetASTNodeType()
    {
        return TypeVisitor.GetASTNodeType(this);
    }

    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        // The argument collection is visited as one node after this one; the null check skips it
        // when none is set.
        Arguments?.Access(visitor);
    }

    public override int CompareTo(IASTNode other)
    {
        // Matches any other EmbeddedIfASTNode; arguments and logic kind are not compared.
        if (other is not EmbeddedIfASTNode) return 0;
        return 1;
    }
}
