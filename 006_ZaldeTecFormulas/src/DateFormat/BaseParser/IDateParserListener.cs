namespace ZaldeTec.Formulas.DateFormat.BaseParser {
using Antlr4.Runtime.Misc;
using IParseTreeListener = Antlr4.Runtime.Tree.IParseTreeListener;
using IToken = Antlr4.Runtime.IToken;

/// <summary>
/// This interface defines a complete listener for a parse tree produced by
/// <see cref="DateParser"/>.
/// </summary>
[System.CodeDom.Compiler.GeneratedCode("ANTLR", "4.13.2")]
[System.CLSCompliant(false)]
public interface IDateParserListener : IParseTreeListener {
	/// <summary>
	/// Enter a parse tree produced by <see cref="DateParser.expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterExpression([NotNull] DateParser.ExpressionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="DateParser.expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitExpression([NotNull] DateParser.ExpressionContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="DateParser.exprSecondary"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterExprSecondary([NotNull] DateParser.ExprSecondaryContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="DateParser.exprSecondary"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitExprSecondary([NotNull] DateParser.ExprSecondaryContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="DateParser.words"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterWords([NotNull] DateParser.WordsContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="DateParser.words"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitWords([NotNull] DateParser.WordsContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="DateParser.letters"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterLetters([NotNull] DateParser.LettersContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="DateParser.letters"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitLetters([NotNull] DateParser.LettersContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="DateParser.digit"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterDigit([NotNull] DateParser.DigitContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="DateParser.digit"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitDigit([NotNull] DateParser.DigitContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="DateParser.symbols"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSymbols([NotNull] DateParser.SymbolsContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="DateParser.symbols"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSymbols([NotNull] DateParser.SymbolsContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="DateParser.format"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterFormat([NotNull] DateParser.FormatContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="DateParser.format"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitFormat([NotNull] DateParser.FormatContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="DateParser.yearPart"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterYearPart([NotNull] DateParser.YearPartContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="DateParser.yearPart"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitYearPart([NotNull] DateParser.YearPartContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="DateParser.monthPart"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterMonthPart([NotNull] DateParser.MonthPartContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="DateParser.monthPart"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitMonthPart([NotNull] DateParser.MonthPartContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="DateParser.shortMonthNamePart"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterShortMonthNamePart([NotNull] DateParser.ShortMonthNamePartContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="DateParser.shortMonthNamePart"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitShortMonthNamePart([NotNull] DateParser.ShortMonthNamePartContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="DateParser.fullMonthNamePart"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterFullMonthNamePart([NotNull] DateParser.FullMonthNamePartContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="DateParser.fullMonthNamePart"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitFullMonthNamePart([NotNull] DateParser.FullMonthNamePartContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="DateParser.dayPart"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterDayPart([NotNull] DateParser.DayPartContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="DateParser.dayPart"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitDayPart([NotNull] DateParser.DayPartContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="DateParser.weekPart"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterWeekPart([NotNull] DateParser.WeekPartContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="DateParser.weekPart"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitWeekPart([NotNull] DateParser.WeekPartContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="DateParser.shortWeekNamePart"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterShortWeekNamePart([NotNull] DateParser.ShortWeekNamePartContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="DateParser.shortWeekNamePart"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitShortWeekNamePart([NotNull] DateParser.ShortWeekNamePartContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="DateParser.fullWeekNamePart"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterFullWeekNamePart([NotNull] DateParser.FullWeekNamePartContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="DateParser.fullWeekNamePart"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitFullWeekNamePart([NotNull] DateParser.FullWeekNamePartContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="DateParser.hourPart"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterHourPart([NotNull] DateParser.HourPartContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="DateParser.hourPart"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitHourPart([NotNull] DateParser.HourPartContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="DateParser.minutePart"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterMinutePart([NotNull] DateParser.MinutePartContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="DateParser.minutePart"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitMinutePart([NotNull] DateParser.MinutePartContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="DateParser.secondPart"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSecondPart([NotNull] DateParser.SecondPartContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="DateParser.secondPart"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSecondPart([NotNull] DateParser.SecondPartContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="DateParser.splitSecondPart"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSplitSecondPart([NotNull] DateParser.SplitSecondPartContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="DateParser.splitSecondPart"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSplitSecondPart([NotNull] DateParser.SplitSecondPartContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="DateParser.dayPeriodAmPart"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterDayPeriodAmPart([NotNull] DateParser.DayPeriodAmPartContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="DateParser.dayPeriodAmPart"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitDayPeriodAmPart([NotNull] DateParser.DayPeriodAmPartContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="DateParser.dayPeriodPmPart"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterDayPeriodPmPart([NotNull] DateParser.DayPeriodPmPartContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="DateParser.dayPeriodPmPart"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitDayPeriodPmPart([NotNull] DateParser.DayPeriodPmPartContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="DateParser.separatorPart"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSeparatorPart([NotNull] DateParser.SeparatorPartContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="DateParser.separatorPart"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSeparatorPart([NotNull] DateParser.SeparatorPartContext context);
}
} // namespace ZaldeTec.Formulas.DateFormat.BaseParser
