/*
 * Base type for parsed filter trees and the entry point that builds them from text. Parsing runs
 * the ANTLR pipeline: an input stream, a lexer with the throwing error listener, a token stream,
 * and a parser started at the filter rule. The resulting tree goes to UrlFilterVisitor, which
 * returns an OperationNode or an AndNode. TryParse catches every exception, so any failure shows
 * only as false with a null node.
 */
using Antlr4.Runtime;
using ZaldeTec.UrlFilters.Grammars;
using ZaldeTec.UrlFilters.Listeners;
using ZaldeTec.UrlFilters.Visitors;

namespace ZaldeTec.UrlFilters.Models;

public abstract class FilterNode
{
    public static bool TryParse(string input, out FilterNode filterNode)
    {
        try
        {
            filterNode = Parse(input);
            return true;
        }
        catch (Exception)
        {
            filterNode = null;
            return false;
        }
    }

    private static FilterNode Parse(string input)
    {
        var inputStream = new AntlrInputStream(input);
        var antlrLexer = new UrlFiltersLexer(inputStream);
        antlrLexer.AddErrorListener(new UrlFilterErrorListener());
        var commonTokenStream = new CommonTokenStream(antlrLexer);
        var antlrParser = new UrlFiltersParser(commonTokenStream);
        var tree = antlrParser.filter();
        var res = new UrlFilterVisitor().Visit(tree);
        return res;
    }
}
