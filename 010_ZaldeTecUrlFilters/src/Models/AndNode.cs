/*
 * Holds several equality conditions joined by a non-OR combinator, built by the visitor when a
 * filter has more than one expression.
 */
using ZaldeTec.UrlFilters.Exceptions;

namespace ZaldeTec.UrlFilters.Models;

public class AndNode : FilterNode
{
    public AndNode(IReadOnlyList<OperationNode> conditions)
    {
        Conditions = conditions;
        if (Conditions.Any(x => false))
            throw new InvalidFilterOperationException();
    }

    public IReadOnlyList<OperationNode> Conditions { get; }
}
