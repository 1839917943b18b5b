/*
 * Turns a parsed date-format tree into a Joda pattern string. VisitExpression visits each
 * top-level child in order, and each part visitor appends its Joda letters to one shared
 * StringBuilder; the return values of the child visits are ignored. Because that builder is never
 * cleared, GetJodaFormat creates a new visitor for each format.
 */
using Antlr4.Runtime.Misc;
using Antlr4.Runtime.Tree;
using ZaldeTec.Formulas.DateFormat.BaseParser;
using System.Text;

namespace ZaldeTec.Formulas.DateFormat.Visitors
{
    internal sealed class JodaDateFormatVisitor : DateParserBaseVisitor<string>
    {
        #region Members

        /// <summary>
        /// Accumulates the Joda pattern across every Visit call on this instance, in the order the
        /// parts appear in the source format.
        /// </summary>
        private readonly StringBuilder JodaFormat = new();

        #endregion


        #region Auxiliary methods

        public string ReturnJodaFormat => JodaFormat.ToString();

        #endregion


        #region DateParserBaseVisitor override

        /// <summary>
        /// The result is the whole accumulated builder, not a join of the child return values.
        /// Children whose visitor appends nothing, such as Words and Digit, leave no trace in the
        /// pattern.
        /// </summary>
        public override string VisitExpression([NotNull] DateParser.ExpressionContext context)
        {
            foreach (var item in context.children)
            {
                Visit(item);
            }

            return ReturnJodaFormat;
        }

        public override string VisitYearPart([NotNull] DateParser.YearPartContext context)
        {
            // Keeps the width of the source token: a four-character YEAR token gives "yyyy", a
            // two-character one gives "yy".
            string yearPart = new string('y', context.YEAR().GetText().Length);
            JodaFormat.Append(yearPart);

            return yearPart;
        }

        public override string VisitMonthPart([NotNull] DateParser.MonthPartContext context)
        {
            // Width is kept the same way as for years: a two-character MONTH token gives "MM", the
            // numeric month form.
            string monthPart = new string('M', context.MONTH().GetText().Length);
            JodaFormat.Append(monthPart);

            return monthPart;
        }

        public override string VisitShortMonthNamePart([NotNull] DateParser.ShortMonthNamePartContext context)
        {
            JodaFormat.Append("MMM");

            return "MMM";
        }

        public override string VisitFullMonthNamePart([NotNull] DateParser.FullMonthNamePartContext context)
        {
            JodaFormat.Append("MMMM");

            return "MMMM";
        }

        public override string VisitDayPart([NotNull] DateParser.DayPartContext context)
        {
            string dayPart = new string('d', context.DAY().GetText().Length);
            JodaFormat.Append(dayPart);

            return dayPart;
        }

        public override string VisitWeekPart([NotNull] DateParser.WeekPartContext context)
        {
            // Numeric day-of-week letters in the same count as the WEEK token text, so a
            // one-character token gives "e".
            string weekPart = new string('e', context.WEEK().GetText().Length);
            JodaFormat.Append(weekPart);

            return weekPart;
        }

        /// <summary>
        /// Any short weekday-name token becomes a single "E". The width of the token text is not
        /// used.
        /// </summary>
        public override string VisitShortWeekNamePart([NotNull] DateParser.ShortWeekNamePartContext context)
        {
            JodaFormat.Append("E");

            return "E";
        }

        public override string? VisitFullWeekNamePart([NotNull] DateParser.FullWeekNamePartContext context)
        {
            JodaFormat.Append("EEEE");

            return "EEEE";
        }

        public override string VisitHourPart([NotNull] DateParser.HourPartContext context)
        {
            string hourPart = new string('H', context.HOUR().GetText().Length);
            JodaFormat.Append(hourPart);

            return hourPart;
        }

        public override string VisitMinutePart([NotNull] DateParser.MinutePartContext context)
        {
            string minutePart = new string('m', context.MINUTE().GetText().Length);
            JodaFormat.Append(minutePart);

            return minutePart;
        }

        public override string VisitSecondPart([NotNull] DateParser.SecondPartContext context)
        {
            string secondPart = new string('s', context.SECOND().GetText().Length);
            JodaFormat.Append(secondPart);

            return secondPart;
        }

        /// <summary>
        /// Only uppercase 'S' characters in the token text are counted, so any other characters
        /// inside the token are dropped. A token with three 'S' gives "SSS".
        /// </summary>
        public override string VisitSplitSecondPart([NotNull] DateParser.SplitSecondPartContext context)
        {
            string splitSecondText = context.SPLIT_SECOND().GetText();

            string splitSecondPart = new string('S', splitSecondText.Count(c => c == 'S'));
            JodaFormat.Append(splitSecondPart);

            return splitSecondPart;
        }

        /// <summary>
        /// The AM and PM tokens both map to the one Joda marker "a", which prints whichever half of
        /// the day applies.
        /// </summary>
        public override string VisitDayPeriodAmPart([NotNull] DateParser.DayPeriodAmPartContext context)
        {
            JodaFormat.Append("a");

            return "a";
        }

        public override string VisitDayPeriodPmPart([NotNull] DateParser.DayPeriodPmPartContext context)
        {
            JodaFormat.Append("a");

            return "a";
        }

        /// <summary>
        /// The separator text is copied into the pattern exactly as written.
        /// </summary>
        public override string VisitSeparatorPart([NotNull] DateParser.SeparatorPartContext context)
        {
            string separatorValue = context.SEPARATOR().GetText();
            JodaFormat.Append(separatorValue);

            return separatorValue;
        }

        public override string VisitSymbols([NotNull] DateParser.SymbolsContext context)
        {
            string symbolValue = context.OTHER_SYMBOLS().GetText();
            JodaFormat.Append(symbolValue);

            return symbolValue;
        }

        /// <summary>
        /// Words and digits return an empty string and append nothing, so they are removed from the
        /// resulting pattern.
        /// </summary>
        public override string VisitWords([NotNull] DateParser.WordsContext context) => "";

        public override string VisitDigit([NotNull] DateParser.DigitContext context) => "";

        #endregion
    }
}
