/*
 * Builds the ANTLR chain of lexer, token stream and parser over a formula string and returns the
 * parser before anything is parsed, so the caller starts parsing by calling a rule method. The
 * second overload routes all syntax errors from both the lexer and the parser into one supplied
 * listener.
 */
using ZaldeTec.Formulas.GardeBex.BaseParser;
using ZaldeTec.Formulas.GardeBex.Listeners;
using Antlr4.Runtime;

namespace ZaldeTec.Formulas.GardeBex.Generators;

internal static class BaseGenerator
{
    public static FormulaParser CreateFormulaParser(string input)
    {
        var lexer = new FormulaLexer(CharStreams.fromString(input));
        var tokens = new CommonTokenStream(lexer);
        var parser = new FormulaParser(tokens);
        return parser;
    }

    public static FormulaParser CreateFormulaParser(string input, ErrorFormulaListener errorListener)
    {
        var lexer = new FormulaLexer(CharStreams.fromString(input));
        var tokens = new CommonTokenStream(lexer);
        var parser = new FormulaParser(tokens);

        // Clearing comes before adding, because RemoveErrorListeners would otherwise also drop the
        // listener just added.
        lexer.RemoveErrorListeners();
        parser.RemoveErrorListeners();
        lexer.AddErrorListener(errorListener);
        parser.AddErrorListener(errorListener);
        return parser;
    }
}
