using Antlr4.Runtime;
using ZaldeTec.Core.Enums;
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

        /// <summary>
        /// The kind of value a date format describes, read from its Joda pattern: Date when it has
        /// only date parts (year, month, day), Time when it has only time parts (hour, minute,
        /// second), DateTime otherwise.
        /// </summary>
        public static ASTNodeType GetDateFormatASTNodeType(string format)
        {
            var jodaFormat = GetJodaFormat(format);
            var hasDateParts = jodaFormat.IndexOfAny(['y', 'M', 'd']) >= 0;
            var hasTimeParts = jodaFormat.IndexOfAny(['H', 'h', 'm', 's']) >= 0;

            return hasDateParts == hasTimeParts ? ASTNodeType.DateTime
                : hasDateParts ? ASTNodeType.Date
                : ASTNodeType.Time;
        }

        #endregion
    }
}
