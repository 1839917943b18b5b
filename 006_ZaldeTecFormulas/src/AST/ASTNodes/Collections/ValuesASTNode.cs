/*
 * Collection of mixed value nodes tagged Values. Its children are reported in a fixed order:
 * grouped by runtime type, with groups sorted by type name and each group sorted by a key that
 * suits that type.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Expressions;
using ZaldeTec.Formulas.AST.ASTNodes.Primitives;
using ZaldeTec.Formulas.AST.ASTNodes.Statements;
using ZaldeTec.Formulas.AST.BaseASTNode;

namespace ZaldeTec.Formulas.AST.ASTNodes.Collections;

public sealed class ValuesASTNode : CollectionASTNode<IASTNode>
{
    public ValuesASTNode(IReadOnlyCollection<IASTNode> values, int startPositionSymbol) : base(
        CollectionASTNodeEnum.Values, startPositionSymbol, values)
    { }

    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        foreach (var node in Items)
            node.Access(visitor);
    }

    public override ASTNodeType GetASTNodeType()
        => TypeVisitor.GetASTNodeType(this);

    /// <summary>
    /// Example: children Number 3, String "a" and Number 1 form the groups NumberASTNode and
    /// StringASTNode, so the result is 1, 3, "a". Number and string values compare through dynamic,
    /// so the comparison is bound at run time from the actual type of Value. Other types fall back
    /// to Order(), which uses the nodes' own CompareTo.
    /// </summary>
    protected override IReadOnlyCollection<IASTNode> GetOrderedChildren()
    {
        var grouped = Children
            .GroupBy(node => node.GetType())
            .OrderBy(group => group.Key.Name)
            .SelectMany(group =>
                (group.Key.Name switch
                {
                    nameof(VariableExpressionASTNode) => group
                                                        .OrderBy(node => ((VariableExpressionASTNode)node!).Name)
                                                        .ThenBy(node => ((VariableExpressionASTNode)node!).Expression),
                    nameof(ConstantsStatementASTNode) => group
                                                        .OrderBy(node => ((ConstantsStatementASTNode)node).TypeConstants),
                    nameof(NumberASTNode) or nameof(StringASTNode) => group.OrderBy(node => ((dynamic)node).Value),
                    _ => group.Order()
                }));
        return grouped.ToList();
    }
}
