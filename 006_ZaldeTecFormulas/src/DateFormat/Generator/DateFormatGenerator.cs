using Antlr4.Runtime;
using ZaldeTec.Formulas.DateFormat.BaseParser;
using ZaldeTec.Formulas.DateFormat.Visitors;

namespace ZaldeTec.Formulas.DateFormat.Generator
{
    public sealed class DateFormatGenerator
    {
        #region Public methods

        public static string GetJodaFormat(string format)
        {
            var lexer = new DateLexer(new AntlrInputStream(format));
            var tokenStream = new CommonTokenStream(lexer);
            var parser = new DateParser(tokenStream);
            var context = parser.expression();

            var visitor = new JodaDateFormatVisitor();
            // Parse errors are not checked here, so malformed input returns whatever parts were
            // recognised.
            var ret = visitor.Visit(context);

            return ret;
        }

        #endregion
    }
}
