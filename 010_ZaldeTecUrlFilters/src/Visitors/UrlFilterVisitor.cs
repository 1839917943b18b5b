/*
 * Walks the ANTLR parse tree of a filter and builds the model. The filter rule descends into the
 * combining expression, which rejects any OR combinator. It then turns each expression into an
 * OperationNode and returns it alone, or wraps several in an AndNode. Each expression takes its
 * operator, its delimited data set and field names, and its values from the grammar's contexts.
 */
using System.Diagnostics;
using ZaldeTec.UrlFilters.Exceptions;
using ZaldeTec.UrlFilters.Grammars;
using ZaldeTec.UrlFilters.Models;

namespace ZaldeTec.UrlFilters.Visitors;

public class UrlFilterVisitor : UrlFiltersBaseVisitor<FilterNode>
{
    public override FilterNode VisitFilter(UrlFiltersParser.FilterContext context)
    {
        return Visit(context.combExpr());
    }

    public override FilterNode VisitCombExpr(UrlFiltersParser.CombExprContext context)
    {
        var results = new List<OperationNode>();
        var combs = context.comb().ToList();

        // If any OR operator occurs, throw exception
        foreach (var c in combs)
        {
            // All combinators are checked before any expression is visited, so one OR anywhere
            // fails the whole filter even if every other combinator is AND.
            if (c.OR() != null) throw new CombFilterOperationException(c.GetText());
        }

        var exprs = context.expr();
        foreach (var e in exprs)
        {
            if (Visit(e) is not OperationNode result) 
                throw new UnreachableException();
            
            results.Add(result);
        }

        // A single expression comes back as the bare OperationNode rather than as a one-item
        // AndNode.
        return results.Count == 1
            ? results[0]
            : new AndNode(results);
    }

    public override FilterNode VisitExpr(UrlFiltersParser.ExprContext context)
    {
        var filterType = GetFilterType(context);
        var dataSetName = context.path().DATASET_NAME().GetText();
        // Drops the token's first and last characters, which are its delimiters; a 6-character
        // token yields the 4 inside.
        var trimmedDataSetName = dataSetName.Substring(1, dataSetName.Length - 2);
        var fieldName = context.path().FIELD_NAME().GetText();
        var trimmedFieldName = fieldName.Substring(1, fieldName.Length - 2);
        return new OperationNode(filterType, trimmedDataSetName, trimmedFieldName, ParseValue(context).ToList());
    }

    private static Enums.UrlFilterType GetFilterType(UrlFiltersParser.ExprContext ctx)
    {
        // Lower-casing makes the operator match regardless of case, so EQ, Eq and eq all give
        // Equal.
        string opString = ctx.op().GetText().ToLower();
        return opString switch
        {
            "eq" => Enums.UrlFilterType.Equal,
            _ => throw new InvalidFilterOperationException(opString)
        };
    }

    private IEnumerable<string> ParseValue(UrlFiltersParser.ExprContext context)
    {
        foreach (var value in context.value())
        {
            if (value.STRING() != null)
            {
                var text = value.STRING().GetText();
                // String tokens lose their surrounding quote characters, while INT values keep
                // their text unchanged.
                yield return text.Substring(1, text.Length - 2);
            }
            else if (value.INT() != null)
            {
                var text = value.GetText();
                if (!string.IsNullOrEmpty(text)) yield return text;
            }
            else
            {
                throw new ParserException("Invalid value");
            }
        }
    }
}
