/*
 * Builds an ANTLR formula parser over a string by chaining a character stream, the generated lexer
 * and a token stream. The second overload also sends lexer and parser errors to a supplied
 * listener in place of the default ones.
 */
using Antlr4.Runtime;
using ZaldeTec.Formulas.BaseParser;
using ZaldeTec.Formulas.GardeBex.Listeners;
using ZaldeTec.Formulas.Listeners;

namespace ZaldeTec.Formulas.Generators
{
    internal static class BaseGenerator
    {
        public static FormulaParser CreateFormulaParser(string input)
        {
            var inputStream = CharStreams.fromString(input);
            var lexer = new FormulaLexer(inputStream);
            var commonTokenStream = new CommonTokenStream(lexer);
            return new FormulaParser(commonTokenStream);
        }


        public static FormulaParser CreateFormulaParser(string input, ErrorFormulaListener errorListener)
        {
            var inputStream = CharStreams.fromString(input);
            FormulaLexer lexer = new FormulaLexer(inputStream);
            var commonTokenStream = new CommonTokenStream(lexer);
            FormulaParser parser = new FormulaParser(commonTokenStream);
            // The defaults are removed before the listener is added, because the reverse order
            // would remove the supplied listener as well.
            lexer.RemoveErrorListeners();
            parser.RemoveErrorListeners();
            lexer.AddErrorListener(errorListener);
            parser.AddErrorListener(errorListener);
            return parser;
        }
    }
}
