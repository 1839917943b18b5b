namespace ZaldeTec.Formulas.DateFormat.BaseParser {
using Antlr4.Runtime.Misc;
using Antlr4.Runtime.Tree;

/// <summary>
/// This interface defines a complete generic visitor for a parse tree produced
/// by <see cref="DateParser"/>.
/// </summary>
/// <typeparam name="Result">The return type of the visit operation.</typeparam>
[System.CodeDom.Compiler.GeneratedCode("ANTLR", "4.13.2")]
[System.CLSCompliant(false)]
public interface IDateParserVisitor<Result> : IParseTreeVisitor<Result> {
	/// <summary>
	/// Visit a parse tree produced by <see cref="DateParser.expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitExpression([NotNull] DateParser.ExpressionContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="DateParser.exprSecondary"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitExprSecondary([NotNull] DateParser.ExprSecondaryContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="DateParser.words"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitWords([NotNull] DateParser.WordsContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="DateParser.letters"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitLetters([NotNull] DateParser.LettersContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="DateParser.digit"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitDigit([NotNull] DateParser.DigitContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="DateParser.symbols"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitSymbols([NotNull] DateParser.SymbolsContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="DateParser.format"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitFormat([NotNull] DateParser.FormatContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="DateParser.yearPart"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitYearPart([NotNull] DateParser.YearPartContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="DateParser.monthPart"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitMonthPart([NotNull] DateParser.MonthPartContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="DateParser.shortMonthNamePart"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitShortMonthNamePart([NotNull] DateParser.ShortMonthNamePartContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="DateParser.fullMonthNamePart"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitFullMonthNamePart([NotNull] DateParser.FullMonthNamePartContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="DateParser.dayPart"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitDayPart([NotNull] DateParser.DayPartContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="DateParser.weekPart"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitWeekPart([NotNull] DateParser.WeekPartContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="DateParser.shortWeekNamePart"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitShortWeekNamePart([NotNull] DateParser.ShortWeekNamePartContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="DateParser.fullWeekNamePart"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitFullWeekNamePart([NotNull] DateParser.FullWeekNamePartContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="DateParser.hourPart"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitHourPart([NotNull] DateParser.HourPartContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="DateParser.minutePart"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitMinutePart([NotNull] DateParser.MinutePartContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="DateParser.secondPart"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitSecondPart([NotNull] DateParser.SecondPartContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="DateParser.splitSecondPart"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitSplitSecondPart([NotNull] DateParser.SplitSecondPartContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="DateParser.dayPeriodAmPart"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitDayPeriodAmPart([NotNull] DateParser.DayPeriodAmPartContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="DateParser.dayPeriodPmPart"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitDayPeriodPmPart([NotNull] DateParser.DayPeriodPmPartContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="DateParser.separatorPart"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitSeparatorPart([NotNull] DateParser.SeparatorPartContext context);
}
} // namespace ZaldeTec.Formulas.DateFormat.BaseParser
