namespace ZaldeTec.Formulas.DateFormat.BaseParser {
using Antlr4.Runtime.Misc;
using Antlr4.Runtime.Tree;

/// <summary>
/// This class provides an empty implementation of <see cref="IDateParserVisitor{Result}"/>,
/// which can be extended to create a visitor which only needs to handle a subset
/// of the available methods.
/// </summary>
/// <typeparam name="Result">The return type of the visit operation.</typeparam>
[System.CodeDom.Compiler.GeneratedCode("ANTLR", "4.13.2")]
[System.Diagnostics.DebuggerNonUserCode]
[System.CLSCompliant(false)]
public class DateParserBaseVisitor<Result> : AbstractParseTreeVisitor<Result>, IDateParserVisitor<Result> {
	/// <summary>
	/// Visit a parse tree produced by <see cref="DateParser.expression"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(Antlr4.Runtime.Tree.IRuleNode)"/> on <paramref name="context"/>.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitExpression([NotNull] DateParser.ExpressionContext context) { return VisitChildren(context); }
	/// <summary>
	/// Visit a parse tree produced by <see cref="DateParser.exprSecondary"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(Antlr4.Runtime.Tree.IRuleNode)"/> on <paramref name="context"/>.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitExprSecondary([NotNull] DateParser.ExprSecondaryContext context) { return VisitChildren(context); }
	/// <summary>
	/// Visit a parse tree produced by <see cref="DateParser.words"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(Antlr4.Runtime.Tree.IRuleNode)"/> on <paramref name="context"/>.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitWords([NotNull] DateParser.WordsContext context) { return VisitChildren(context); }
	/// <summary>
	/// Visit a parse tree produced by <see cref="DateParser.letters"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(Antlr4.Runtime.Tree.IRuleNode)"/> on <paramref name="context"/>.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitLetters([NotNull] DateParser.LettersContext context) { return VisitChildren(context); }
	/// <summary>
	/// Visit a parse tree produced by <see cref="DateParser.digit"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(Antlr4.Runtime.Tree.IRuleNode)"/> on <paramref name="context"/>.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDigit([NotNull] DateParser.DigitContext context) { return VisitChildren(context); }
	/// <summary>
	/// Visit a parse tree produced by <see cref="DateParser.symbols"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(Antlr4.Runtime.Tree.IRuleNode)"/> on <paramref name="context"/>.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSymbols([NotNull] DateParser.SymbolsContext context) { return VisitChildren(context); }
	/// <summary>
	/// Visit a parse tree produced by <see cref="DateParser.format"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(Antlr4.Runtime.Tree.IRuleNode)"/> on <paramref name="context"/>.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitFormat([NotNull] DateParser.FormatContext context) { return VisitChildren(context); }
	/// <summary>
	/// Visit a parse tree produced by <see cref="DateParser.yearPart"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(Antlr4.Runtime.Tree.IRuleNode)"/> on <paramref name="context"/>.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitYearPart([NotNull] DateParser.YearPartContext context) { return VisitChildren(context); }
	/// <summary>
	/// Visit a parse tree produced by <see cref="DateParser.monthPart"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(Antlr4.Runtime.Tree.IRuleNode)"/> on <paramref name="context"/>.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitMonthPart([NotNull] DateParser.MonthPartContext context) { return VisitChildren(context); }
	/// <summary>
	/// Visit a parse tree produced by <see cref="DateParser.shortMonthNamePart"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(Antlr4.Runtime.Tree.IRuleNode)"/> on <paramref name="context"/>.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitShortMonthNamePart([NotNull] DateParser.ShortMonthNamePartContext context) { return VisitChildren(context); }
	/// <summary>
	/// Visit a parse tree produced by <see cref="DateParser.fullMonthNamePart"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(Antlr4.Runtime.Tree.IRuleNode)"/> on <paramref name="context"/>.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitFullMonthNamePart([NotNull] DateParser.FullMonthNamePartContext context) { return VisitChildren(context); }
	/// <summary>
	/// Visit a parse tree produced by <see cref="DateParser.dayPart"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(Antlr4.Runtime.Tree.IRuleNode)"/> on <paramref name="context"/>.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDayPart([NotNull] DateParser.DayPartContext context) { return VisitChildren(context); }
	/// <summary>
	/// Visit a parse tree produced by <see cref="DateParser.weekPart"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(Antlr4.Runtime.Tree.IRuleNode)"/> on <paramref name="context"/>.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitWeekPart([NotNull] DateParser.WeekPartContext context) { return VisitChildren(context); }
	/// <summary>
	/// Visit a parse tree produced by <see cref="DateParser.shortWeekNamePart"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(Antlr4.Runtime.Tree.IRuleNode)"/> on <paramref name="context"/>.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitShortWeekNamePart([NotNull] DateParser.ShortWeekNamePartContext context) { return VisitChildren(context); }
	/// <summary>
	/// Visit a parse tree produced by <see cref="DateParser.fullWeekNamePart"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(Antlr4.Runtime.Tree.IRuleNode)"/> on <paramref name="context"/>.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitFullWeekNamePart([NotNull] DateParser.FullWeekNamePartContext context) { return VisitChildren(context); }
	/// <summary>
	/// Visit a parse tree produced by <see cref="DateParser.hourPart"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(Antlr4.Runtime.Tree.IRuleNode)"/> on <paramref name="context"/>.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitHourPart([NotNull] DateParser.HourPartContext context) { return VisitChildren(context); }
	/// <summary>
	/// Visit a parse tree produced by <see cref="DateParser.minutePart"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(Antlr4.Runtime.Tree.IRuleNode)"/> on <paramref name="context"/>.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitMinutePart([NotNull] DateParser.MinutePartContext context) { return VisitChildren(context); }
	/// <summary>
	/// Visit a parse tree produced by <see cref="DateParser.secondPart"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(Antlr4.Runtime.Tree.IRuleNode)"/> on <paramref name="context"/>.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSecondPart([NotNull] DateParser.SecondPartContext context) { return VisitChildren(context); }
	/// <summary>
	/// Visit a parse tree produced by <see cref="DateParser.splitSecondPart"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(Antlr4.Runtime.Tree.IRuleNode)"/> on <paramref name="context"/>.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSplitSecondPart([NotNull] DateParser.SplitSecondPartContext context) { return VisitChildren(context); }
	/// <summary>
	/// Visit a parse tree produced by <see cref="DateParser.dayPeriodAmPart"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(Antlr4.Runtime.Tree.IRuleNode)"/> on <paramref name="context"/>.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDayPeriodAmPart([NotNull] DateParser.DayPeriodAmPartContext context) { return VisitChildren(context); }
	/// <summary>
	/// Visit a parse tree produced by <see cref="DateParser.dayPeriodPmPart"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(Antlr4.Runtime.Tree.IRuleNode)"/> on <paramref name="context"/>.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDayPeriodPmPart([NotNull] DateParser.DayPeriodPmPartContext context) { return VisitChildren(context); }
	/// <summary>
	/// Visit a parse tree produced by <see cref="DateParser.separatorPart"/>.
	/// <para>
	/// The default implementation returns the result of calling
	/// <see cref="AbstractParseTreeVisitor{Result}.VisitChildren(Antlr4.Runtime.Tree.IRuleNode)"/> on <paramref name="context"/>.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSeparatorPart([NotNull] DateParser.SeparatorPartContext context) { return VisitChildren(context); }
}
} // namespace ZaldeTec.Formulas.DateFormat.BaseParser
