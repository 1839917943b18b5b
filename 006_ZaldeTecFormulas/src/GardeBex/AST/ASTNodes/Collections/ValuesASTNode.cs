/*
 * Collection node whose items are arbitrary AST nodes, passed with a start position to the base
 * collection under the Values kind. Visitors reach this node before its items. The ordered view of
 * the children sorts them by node type name first and then by a key that depends on the type.
 */
using System.Diagnostics.CodeAnalysis;

using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Collections;

public sealed class ValuesASTNode
    : CollectionASTNode<IASTNode>
{
    public ValuesASTNode(
        IReadOnlyCollection<IASTNode> values,
        Int32 startPositionSymbol)
        : base (CollectionASTNodeEnum.Values, startPositionSymbol, values)
    {
    }


    /// <summary>
    /// The visitor is called on this node first, then Access is forwarded to each item in Items
    /// order, so each item also walks its own subtree.
    /// </summary>
    public override void Access(
        [NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);

        foreach (IASTNode childNode in Items)
        {
            childNode.Access(visitor);
        }
    }


    public override ASTNodeType GetASTNodeType()
        => TypeVisitor.GetASTNodeType(this);

    protected override IReadOnlyCollection<IASTNode> GetOrderedChildren()
    {
        // Children are grouped by runtime type, the groups are ordered by the type's short name,
        // and the result is materialized into a list.
        return Children
            .GroupBy(
                keySelector: node => node.GetType())
            .OrderBy(
                keySelector: group => group.Key.Name)
            .SelectMany(
                selector: group => 
                {
                    // Within a group the key depends on the type: variable expressions sort by
                    // Name, then Expression; constant statements by TypeConstants; string and
                    // number nodes by Value, read through dynamic; anything else by the default
                    // comparer. For example, number children with values 3 and 1 come out as 1, 3,
                    // placed after every group whose type name sorts before NumberASTNode.
                    return group.Key.Name switch
                    {
                        // Сортировка переменных по имени и выражению.
                        nameof(VariableExpressionASTNode) =>
                            group
                            .OrderBy(
                                keySelector: node =>
                                    ((VariableExpressionASTNode)node).Name)
                            .ThenBy(
                                keySelector: node =>
                                    ((VariableExpressionASTNode)node).Expression),

                        // Сортировка констант по типу.
                        nameof(ConstantsStatementASTNode) =>
                            group
                            .OrderBy(
                                keySelector: node => 
                                    ((ConstantsStatementASTNode)node).TypeConstants),

                        // Сортировка строк и чисел по значению.
                        nameof(StringASTNode)
                        or nameof(NumberASTNode) =>
                            group
                            .OrderBy(
                                keySelector: node => ((dynamic)node).Value),

                        // Сортировка остальных типов узлов сравнением по умолчанию.
                        _ => (IOrderedEnumerable<IASTNode>)
                                group.Order ()
                    };
                })
            .ToList ();
    }
}
