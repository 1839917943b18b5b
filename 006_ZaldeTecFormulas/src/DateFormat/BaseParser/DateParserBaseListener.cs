namespace ZaldeTec.Formulas.DateFormat.BaseParser {
using Antlr4.Runtime.Misc;
using IParseTreeListener = Antlr4.Runtime.Tree.IParseTreeListener;
using IToken = Antlr4.Runtime.IToken;

/// <summary>
/// This class provides an empty implementation of <see cref="IDateParserListener"/>,
/// which can be extended to create a listener which only needs to handle a subset
/// of the available methods.
/// </summary>
[System.CodeDom.Compiler.GeneratedCode("ANTLR", "4.13.2")]
[System.Diagnostics.DebuggerNonUserCode]
[System.CLSCompliant(false)]
public class DateParserBaseListener : IDateParserListener {
	/// <summary>
	/// Enter a parse tree produced by <see cref="DateParser.expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterExpression([NotNull] DateParser.ExpressionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="DateParser.expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitExpression([NotNull] DateParser.ExpressionContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="DateParser.exprSecondary"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterExprSecondary([NotNull] DateParser.ExprSecondaryContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="DateParser.exprSecondary"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitExprSecondary([NotNull] DateParser.ExprSecondaryContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="DateParser.words"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterWords([NotNull] DateParser.WordsContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="DateParser.words"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitWords([NotNull] DateParser.WordsContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="DateParser.letters"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterLetters([NotNull] DateParser.LettersContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="DateParser.letters"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitLetters([NotNull] DateParser.LettersContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="DateParser.digit"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterDigit([NotNull] DateParser.DigitContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="DateParser.digit"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitDigit([NotNull] DateParser.DigitContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="DateParser.symbols"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSymbols([NotNull] DateParser.SymbolsContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="DateParser.symbols"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSymbols([NotNull] DateParser.SymbolsContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="DateParser.format"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterFormat([NotNull] DateParser.FormatContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="DateParser.format"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitFormat([NotNull] DateParser.FormatContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="DateParser.yearPart"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterYearPart([NotNull] DateParser.YearPartContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="DateParser.yearPart"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitYearPart([NotNull] DateParser.YearPartContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="DateParser.monthPart"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterMonthPart([NotNull] DateParser.MonthPartContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="DateParser.monthPart"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitMonthPart([NotNull] DateParser.MonthPartContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="DateParser.shortMonthNamePart"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterShortMonthNamePart([NotNull] DateParser.ShortMonthNamePartContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="DateParser.shortMonthNamePart"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitShortMonthNamePart([NotNull] DateParser.ShortMonthNamePartContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="DateParser.fullMonthNamePart"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterFullMonthNamePart([NotNull] DateParser.FullMonthNamePartContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="DateParser.fullMonthNamePart"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitFullMonthNamePart([NotNull] DateParser.FullMonthNamePartContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="DateParser.dayPart"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterDayPart([NotNull] DateParser.DayPartContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="DateParser.dayPart"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitDayPart([NotNull] DateParser.DayPartContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="DateParser.weekPart"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterWeekPart([NotNull] DateParser.WeekPartContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="DateParser.weekPart"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitWeekPart([NotNull] DateParser.WeekPartContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="DateParser.shortWeekNamePart"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterShortWeekNamePart([NotNull] DateParser.ShortWeekNamePartContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="DateParser.shortWeekNamePart"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitShortWeekNamePart([NotNull] DateParser.ShortWeekNamePartContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="DateParser.fullWeekNamePart"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterFullWeekNamePart([NotNull] DateParser.FullWeekNamePartContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="DateParser.fullWeekNamePart"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitFullWeekNamePart([NotNull] DateParser.FullWeekNamePartContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="DateParser.hourPart"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterHourPart([NotNull] DateParser.HourPartContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="DateParser.hourPart"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitHourPart([NotNull] DateParser.HourPartContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="DateParser.minutePart"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterMinutePart([NotNull] DateParser.MinutePartContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="DateParser.minutePart"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitMinutePart([NotNull] DateParser.MinutePartContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="DateParser.secondPart"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSecondPart([NotNull] DateParser.SecondPartContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="DateParser.secondPart"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSecondPart([NotNull] DateParser.SecondPartContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="DateParser.splitSecondPart"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSplitSecondPart([NotNull] DateParser.SplitSecondPartContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="DateParser.splitSecondPart"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSplitSecondPart([NotNull] DateParser.SplitSecondPartContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="DateParser.dayPeriodAmPart"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterDayPeriodAmPart([NotNull] DateParser.DayPeriodAmPartContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="DateParser.dayPeriodAmPart"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitDayPeriodAmPart([NotNull] DateParser.DayPeriodAmPartContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="DateParser.dayPeriodPmPart"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterDayPeriodPmPart([NotNull] DateParser.DayPeriodPmPartContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="DateParser.dayPeriodPmPart"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitDayPeriodPmPart([NotNull] DateParser.DayPeriodPmPartContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="DateParser.separatorPart"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSeparatorPart([NotNull] DateParser.SeparatorPartContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="DateParser.separatorPart"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSeparatorPart([NotNull] DateParser.SeparatorPartContext context) { }

	/// <inheritdoc/>
	/// <remarks>The default implementation does nothing.</remarks>
	public virtual void EnterEveryRule([NotNull] Antlr4.Runtime.ParserRuleContext context) { }
	/// <inheritdoc/>
	/// <remarks>The default implementation does nothing.</remarks>
	public virtual void ExitEveryRule([NotNull] Antlr4.Runtime.ParserRuleContext context) { }
	/// <inheritdoc/>
	/// <remarks>The default implementation does nothing.</remarks>
	public virtual void VisitTerminal([NotNull] Antlr4.Runtime.Tree.ITerminalNode node) { }
	/// <inheritdoc/>
	/// <remarks>The default implementation does nothing.</remarks>
	public virtual void VisitErrorNode([NotNull] Antlr4.Runtime.Tree.IErrorNode node) { }
}
} // namespace ZaldeTec.Formulas.DateFormat.BaseParser
