using System;
using System.IO;
using System.Diagnostics;
using Antlr4.Runtime;
using Antlr4.Runtime.Atn;
using Antlr4.Runtime.Misc;
using Antlr4.Runtime.Tree;
using DFA = Antlr4.Runtime.Dfa.DFA;

namespace ZaldeTec.Formulas.DateFormat.BaseParser;

[System.CodeDom.Compiler.GeneratedCode("ANTLR", "4.13.2")]
[System.CLSCompliant(false)]
public class DateParser : Parser {
	protected static DFA[] decisionToDFA;
	protected static PredictionContextCache sharedContextCache = new PredictionContextCache();
	public const int
		LETTER=1, OTHER_SYMBOLS=2, YEAR=3, MONTH=4, SHORT_MOTNH_NAME=5, FULL_MOTN_NAME=6, 
		WEEK=7, SHORT_WEEK_NAME=8, FULL_WEEK_NAME=9, DAY=10, HOUR=11, MINUTE=12, 
		SECOND=13, SPLIT_SECOND=14, DAY_PERIOD_AM=15, DAY_PERIOD_PM=16, SEPARATOR=17, 
		DIGIT=18;
	public const int
		RULE_expression = 0, RULE_exprSecondary = 1, RULE_words = 2, RULE_letters = 3, 
		RULE_digit = 4, RULE_symbols = 5, RULE_format = 6, RULE_yearPart = 7, 
		RULE_monthPart = 8, RULE_shortMonthNamePart = 9, RULE_fullMonthNamePart = 10, 
		RULE_dayPart = 11, RULE_weekPart = 12, RULE_shortWeekNamePart = 13, RULE_fullWeekNamePart = 14, 
		RULE_hourPart = 15, RULE_minutePart = 16, RULE_secondPart = 17, RULE_splitSecondPart = 18, 
		RULE_dayPeriodAmPart = 19, RULE_dayPeriodPmPart = 20, RULE_separatorPart = 21;
	public static readonly string[] ruleNames = {
		"expression", "exprSecondary", "words", "letters", "digit", "symbols", 
		"format", "yearPart", "monthPart", "shortMonthNamePart", "fullMonthNamePart", 
		"dayPart", "weekPart", "shortWeekNamePart", "fullWeekNamePart", "hourPart", 
		"minutePart", "secondPart", "splitSecondPart", "dayPeriodAmPart", "dayPeriodPmPart", 
		"separatorPart"
	};

	private static readonly string[] _LiteralNames = {
	};
	private static readonly string[] _SymbolicNames = {
		null, "LETTER", "OTHER_SYMBOLS", "YEAR", "MONTH", "SHORT_MOTNH_NAME", 
		"FULL_MOTN_NAME", "WEEK", "SHORT_WEEK_NAME", "FULL_WEEK_NAME", "DAY", 
		"HOUR", "MINUTE", "SECOND", "SPLIT_SECOND", "DAY_PERIOD_AM", "DAY_PERIOD_PM", 
		"SEPARATOR", "DIGIT"
	};
	public static readonly IVocabulary DefaultVocabulary = new Vocabulary(_LiteralNames, _SymbolicNames);

	[NotNull]
	public override IVocabulary Vocabulary
	{
		get
		{
			return DefaultVocabulary;
		}
	}

	public override string GrammarFileName { get { return "DateParser.g4"; } }

	public override string[] RuleNames { get { return ruleNames; } }

	public override int[] SerializedAtn { get { return _serializedATN; } }

	static DateParser() {
		decisionToDFA = new DFA[_ATN.NumberOfDecisions];
		for (int i = 0; i < _ATN.NumberOfDecisions; i++) {
			decisionToDFA[i] = new DFA(_ATN.GetDecisionState(i), i);
		}
	}

		public DateParser(ITokenStream input) : this(input, Console.Out, Console.Error) { }

		public DateParser(ITokenStream input, TextWriter output, TextWriter errorOutput)
		: base(input, output, errorOutput)
	{
		Interpreter = new ParserATNSimulator(this, _ATN, decisionToDFA, sharedContextCache);
	}

	public class ExpressionContext : ParserRuleContext {
		[System.Diagnostics.DebuggerNonUserCode]
		public ExprSecondaryContext exprSecondary() {
			return GetRuleContext<ExprSecondaryContext>(0);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public ITerminalNode Eof() { return GetToken(DateParser.Eof, 0); }
		public ExpressionContext(ParserRuleContext parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_expression; } }
		[System.Diagnostics.DebuggerNonUserCode]
		public override void EnterRule(IParseTreeListener listener) {
			IDateParserListener typedListener = listener as IDateParserListener;
			if (typedListener != null) typedListener.EnterExpression(this);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public override void ExitRule(IParseTreeListener listener) {
			IDateParserListener typedListener = listener as IDateParserListener;
			if (typedListener != null) typedListener.ExitExpression(this);
		}

		[System.Diagnostics.DebuggerNonUserCode]
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IDateParserVisitor<TResult> typedVisitor = visitor as IDateParserVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitExpression(this);
			else return visitor.VisitChildren(this);
		}
	}

	[RuleVersion(0)]
	public ExpressionContext expression() {
		ExpressionContext _localctx = new ExpressionContext(Context, State);
		EnterRule(_localctx, 0, RULE_expression);
		int _la;
		try {
			State = 48;
			ErrorHandler.Sync(this);
			switch (TokenStream.LA(1)) {
			case LETTER:
			case OTHER_SYMBOLS:
			case YEAR:
			case MONTH:
			case SHORT_MOTNH_NAME:
			case FULL_MOTN_NAME:
			case WEEK:
			case SHORT_WEEK_NAME:
			case FULL_WEEK_NAME:
			case DAY:
			case HOUR:
			case MINUTE:
			case SECOND:
			case SPLIT_SECOND:
			case DAY_PERIOD_AM:
			case DAY_PERIOD_PM:
			case SEPARATOR:
			case DIGIT:
				EnterOuterAlt(_localctx, 1);
				{
				State = 44;
				exprSecondary();
				State = 45;
				Match(Eof);
				}
				break;
			case Eof:
				EnterOuterAlt(_localctx, 2);
				{
				State = 47;
				Match(Eof);
				}
				break;
			default:
				throw new NoViableAltException(this);
			}
		}
		catch (RecognitionException re) {
			_localctx.exception = re;
			ErrorHandler.ReportError(this, re);
			ErrorHandler.Recover(this, re);
		}
		finally {
			ExitRule();
		}
		return _localctx;
	}

	public class ExprSecondaryContext : ParserRuleContext {
		[System.Diagnostics.DebuggerNonUserCode]
		public FormatContext[] format() {
			return GetRuleContexts<FormatContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public FormatContext format(int i) {
			return GetRuleContext<FormatContext>(i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public WordsContext[] words() {
			return GetRuleContexts<WordsContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public WordsContext words(int i) {
			return GetRuleContext<WordsContext>(i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public SymbolsContext[] symbols() {
			return GetRuleContexts<SymbolsContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public SymbolsContext symbols(int i) {
			return GetRuleContext<SymbolsContext>(i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public DigitContext[] digit() {
			return GetRuleContexts<DigitContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public DigitContext digit(int i) {
			return GetRuleContext<DigitContext>(i);
		}
		public ExprSecondaryContext(ParserRuleContext parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_exprSecondary; } }
		[System.Diagnostics.DebuggerNonUserCode]
		public override void EnterRule(IParseTreeListener listener) {
			IDateParserListener typedListener = listener as IDateParserListener;
			if (typedListener != null) typedListener.EnterExprSecondary(this);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public override void ExitRule(IParseTreeListener listener) {
			IDateParserListener typedListener = listener as IDateParserListener;
			if (typedListener != null) typedListener.ExitExprSecondary(this);
		}

		[System.Diagnostics.DebuggerNonUserCode]
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IDateParserVisitor<TResult> typedVisitor = visitor as IDateParserVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitExprSecondary(this);
			else return visitor.VisitChildren(this);
		}
	}

	[RuleVersion(0)]
	public ExprSecondaryContext exprSecondary() {
		ExprSecondaryContext _localctx = new ExprSecondaryContext(Context, State);
		EnterRule(_localctx, 2, RULE_exprSecondary);
		int _la;
		try {
			EnterOuterAlt(_localctx, 1);
			{
			State = 54;
			ErrorHandler.Sync(this);
			_la = TokenStream.LA(1);
			do {
				{
				State = 54;
				ErrorHandler.Sync(this);
				switch (TokenStream.LA(1)) {
				case YEAR:
				case MONTH:
				case SHORT_MOTNH_NAME:
				case FULL_MOTN_NAME:
				case WEEK:
				case SHORT_WEEK_NAME:
				case FULL_WEEK_NAME:
				case DAY:
				case HOUR:
				case MINUTE:
				case SECOND:
				case SPLIT_SECOND:
				case DAY_PERIOD_AM:
				case DAY_PERIOD_PM:
				case SEPARATOR:
					{
					State = 50;
					format();
					}
					break;
				case LETTER:
					{
					State = 51;
					words();
					}
					break;
				case OTHER_SYMBOLS:
					{
					State = 52;
					symbols();
					}
					break;
				case DIGIT:
					{
					State = 53;
					digit();
					}
					break;
				default:
					throw new NoViableAltException(this);
				}
				}
				State = 56;
				ErrorHandler.Sync(this);
				_la = TokenStream.LA(1);
			} while ( (((_la) & ~0x3f) == 0 && ((1L << _la) & 524286L) != 0) );
			}
		}
		catch (RecognitionException re) {
			_localctx.exception = re;
			ErrorHandler.ReportError(this, re);
			ErrorHandler.Recover(this, re);
		}
		finally {
			ExitRule();
		}
		return _localctx;
	}

	public class WordsContext : ParserRuleContext {
		[System.Diagnostics.DebuggerNonUserCode]
		public LettersContext letters() {
			return GetRuleContext<LettersContext>(0);
		}
		public WordsContext(ParserRuleContext parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_words; } }
		[System.Diagnostics.DebuggerNonUserCode]
		public override void EnterRule(IParseTreeListener listener) {
			IDateParserListener typedListener = listener as IDateParserListener;
			if (typedListener != null) typedListener.EnterWords(this);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public override void ExitRule(IParseTreeListener listener) {
			IDateParserListener typedListener = listener as IDateParserListener;
			if (typedListener != null) typedListener.ExitWords(this);
		}

		[System.Diagnostics.DebuggerNonUserCode]
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IDateParserVisitor<TResult> typedVisitor = visitor as IDateParserVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitWords(this);
			else return visitor.VisitChildren(this);
		}
	}

	[RuleVersion(0)]
	public WordsContext words() {
		WordsContext _localctx = new WordsContext(Context, State);
		EnterRule(_localctx, 4, RULE_words);
		try {
			EnterOuterAlt(_localctx, 1);
			{
			State = 58;
			letters();
			}
		}
		catch (RecognitionException re) {
			_localctx.exception = re;
			ErrorHandler.ReportError(this, re);
			ErrorHandler.Recover(this, re);
		}
		finally {
			ExitRule();
		}
		return _localctx;
	}

	public class LettersContext : ParserRuleContext {
		[System.Diagnostics.DebuggerNonUserCode]
		public ITerminalNode[] LETTER() { return GetTokens(DateParser.LETTER); }
		[System.Diagnostics.DebuggerNonUserCode]
		public ITerminalNode LETTER(int i) {
			return GetToken(DateParser.LETTER, i);
		}
		public LettersContext(ParserRuleContext parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_letters; } }
		[System.Diagnostics.DebuggerNonUserCode]
		public override void EnterRule(IParseTreeListener listener) {
			IDateParserListener typedListener = listener as IDateParserListener;
			if (typedListener != null) typedListener.EnterLetters(this);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public override void ExitRule(IParseTreeListener listener) {
			IDateParserListener typedListener = listener as IDateParserListener;
			if (typedListener != null) typedListener.ExitLetters(this);
		}

		[System.Diagnostics.DebuggerNonUserCode]
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IDateParserVisitor<TResult> typedVisitor = visitor as IDateParserVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitLetters(this);
			else return visitor.VisitChildren(this);
		}
	}

	[RuleVersion(0)]
	public LettersContext letters() {
		LettersContext _localctx = new LettersContext(Context, State);
		EnterRule(_localctx, 6, RULE_letters);
		try {
			int _alt;
			EnterOuterAlt(_localctx, 1);
			{
			State = 61;
			ErrorHandler.Sync(this);
			_alt = 1;
			do {
				switch (_alt) {
				case 1:
					{
					{
					State = 60;
					Match(LETTER);
					}
					}
					break;
				default:
					throw new NoViableAltException(this);
				}
				State = 63;
				ErrorHandler.Sync(this);
				_alt = Interpreter.AdaptivePredict(TokenStream,3,Context);
			} while ( _alt!=2 && _alt!=global::Antlr4.Runtime.Atn.ATN.InvalidAltNumber );
			}
		}
		catch (RecognitionException re) {
			_localctx.exception = re;
			ErrorHandler.ReportError(this, re);
			ErrorHandler.Recover(this, re);
		}
		finally {
			ExitRule();
		}
		return _localctx;
	}

	public class DigitContext : ParserRuleContext {
		[System.Diagnostics.DebuggerNonUserCode]
		public ITerminalNode DIGIT() { return GetToken(DateParser.DIGIT, 0); }
		public DigitContext(ParserRuleContext parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_digit; } }
		[System.Diagnostics.DebuggerNonUserCode]
		public override void EnterRule(IParseTreeListener listener) {
			IDateParserListener typedListener = listener as IDateParserListener;
			if (typedListener != null) typedListener.EnterDigit(this);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public override void ExitRule(IParseTreeListener listener) {
			IDateParserListener typedListener = listener as IDateParserListener;
			if (typedListener != null) typedListener.ExitDigit(this);
		}

		[System.Diagnostics.DebuggerNonUserCode]
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IDateParserVisitor<TResult> typedVisitor = visitor as IDateParserVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitDigit(this);
			else return visitor.VisitChildren(this);
		}
	}

	[RuleVersion(0)]
	public DigitContext digit() {
		DigitContext _localctx = new DigitContext(Context, State);
		EnterRule(_localctx, 8, RULE_digit);
		try {
			EnterOuterAlt(_localctx, 1);
			{
			State = 65;
			Match(DIGIT);
			}
		}
		catch (RecognitionException re) {
			_localctx.exception = re;
			ErrorHandler.ReportError(this, re);
			ErrorHandler.Recover(this, re);
		}
		finally {
			ExitRule();
		}
		return _localctx;
	}

	public class SymbolsContext : ParserRuleContext {
		[System.Diagnostics.DebuggerNonUserCode]
		public ITerminalNode OTHER_SYMBOLS() { return GetToken(DateParser.OTHER_SYMBOLS, 0); }
		public SymbolsContext(ParserRuleContext parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_symbols; } }
		[System.Diagnostics.DebuggerNonUserCode]
		public override void EnterRule(IParseTreeListener listener) {
			IDateParserListener typedListener = listener as IDateParserListener;
			if (typedListener != null) typedListener.EnterSymbols(this);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public override void ExitRule(IParseTreeListener listener) {
			IDateParserListener typedListener = listener as IDateParserListener;
			if (typedListener != null) typedListener.ExitSymbols(this);
		}

		[System.Diagnostics.DebuggerNonUserCode]
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IDateParserVisitor<TResult> typedVisitor = visitor as IDateParserVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitSymbols(this);
			else return visitor.VisitChildren(this);
		}
	}

	[RuleVersion(0)]
	public SymbolsContext symbols() {
		SymbolsContext _localctx = new SymbolsContext(Context, State);
		EnterRule(_localctx, 10, RULE_symbols);
		try {
			EnterOuterAlt(_localctx, 1);
			{
			State = 67;
			Match(OTHER_SYMBOLS);
			}
		}
		catch (RecognitionException re) {
			_localctx.exception = re;
			ErrorHandler.ReportError(this, re);
			ErrorHandler.Recover(this, re);
		}
		finally {
			ExitRule();
		}
		return _localctx;
	}

	public class FormatContext : ParserRuleContext {
		[System.Diagnostics.DebuggerNonUserCode]
		public YearPartContext[] yearPart() {
			return GetRuleContexts<YearPartContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public YearPartContext yearPart(int i) {
			return GetRuleContext<YearPartContext>(i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public MonthPartContext[] monthPart() {
			return GetRuleContexts<MonthPartContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public MonthPartContext monthPart(int i) {
			return GetRuleContext<MonthPartContext>(i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public ShortMonthNamePartContext[] shortMonthNamePart() {
			return GetRuleContexts<ShortMonthNamePartContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public ShortMonthNamePartContext shortMonthNamePart(int i) {
			return GetRuleContext<ShortMonthNamePartContext>(i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public FullMonthNamePartContext[] fullMonthNamePart() {
			return GetRuleContexts<FullMonthNamePartContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public FullMonthNamePartContext fullMonthNamePart(int i) {
			return GetRuleContext<FullMonthNamePartContext>(i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public DayPartContext[] dayPart() {
			return GetRuleContexts<DayPartContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public DayPartContext dayPart(int i) {
			return GetRuleContext<DayPartContext>(i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public WeekPartContext[] weekPart() {
			return GetRuleContexts<WeekPartContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public WeekPartContext weekPart(int i) {
			return GetRuleContext<WeekPartContext>(i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public ShortWeekNamePartContext[] shortWeekNamePart() {
			return GetRuleContexts<ShortWeekNamePartContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public ShortWeekNamePartContext shortWeekNamePart(int i) {
			return GetRuleContext<ShortWeekNamePartContext>(i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public FullWeekNamePartContext[] fullWeekNamePart() {
			return GetRuleContexts<FullWeekNamePartContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public FullWeekNamePartContext fullWeekNamePart(int i) {
			return GetRuleContext<FullWeekNamePartContext>(i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public HourPartContext[] hourPart() {
			return GetRuleContexts<HourPartContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public HourPartContext hourPart(int i) {
			return GetRuleContext<HourPartContext>(i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public MinutePartContext[] minutePart() {
			return GetRuleContexts<MinutePartContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public MinutePartContext minutePart(int i) {
			return GetRuleContext<MinutePartContext>(i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public SecondPartContext[] secondPart() {
			return GetRuleContexts<SecondPartContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public SecondPartContext secondPart(int i) {
			return GetRuleContext<SecondPartContext>(i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public SplitSecondPartContext[] splitSecondPart() {
			return GetRuleContexts<SplitSecondPartContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public SplitSecondPartContext splitSecondPart(int i) {
			return GetRuleContext<SplitSecondPartContext>(i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public DayPeriodAmPartContext[] dayPeriodAmPart() {
			return GetRuleContexts<DayPeriodAmPartContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public DayPeriodAmPartContext dayPeriodAmPart(int i) {
			return GetRuleContext<DayPeriodAmPartContext>(i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public DayPeriodPmPartContext[] dayPeriodPmPart() {
			return GetRuleContexts<DayPeriodPmPartContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public DayPeriodPmPartContext dayPeriodPmPart(int i) {
			return GetRuleContext<DayPeriodPmPartContext>(i);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public SeparatorPartContext[] separatorPart() {
			return GetRuleContexts<SeparatorPartContext>();
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public SeparatorPartContext separatorPart(int i) {
			return GetRuleContext<SeparatorPartContext>(i);
		}
		public FormatContext(ParserRuleContext parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_format; } }
		[System.Diagnostics.DebuggerNonUserCode]
		public override void EnterRule(IParseTreeListener listener) {
			IDateParserListener typedListener = listener as IDateParserListener;
			if (typedListener != null) typedListener.EnterFormat(this);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public override void ExitRule(IParseTreeListener listener) {
			IDateParserListener typedListener = listener as IDateParserListener;
			if (typedListener != null) typedListener.ExitFormat(this);
		}

		[System.Diagnostics.DebuggerNonUserCode]
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IDateParserVisitor<TResult> typedVisitor = visitor as IDateParserVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitFormat(this);
			else return visitor.VisitChildren(this);
		}
	}

	[RuleVersion(0)]
	public FormatContext format() {
		FormatContext _localctx = new FormatContext(Context, State);
		EnterRule(_localctx, 12, RULE_format);
		try {
			int _alt;
			EnterOuterAlt(_localctx, 1);
			{
			State = 84;
			ErrorHandler.Sync(this);
			_alt = 1;
			do {
				switch (_alt) {
				case 1:
					{
					State = 84;
					ErrorHandler.Sync(this);
					switch (TokenStream.LA(1)) {
					case YEAR:
						{
						State = 69;
						yearPart();
						}
						break;
					case MONTH:
						{
						State = 70;
						monthPart();
						}
						break;
					case SHORT_MOTNH_NAME:
						{
						State = 71;
						shortMonthNamePart();
						}
						break;
					case FULL_MOTN_NAME:
						{
						State = 72;
						fullMonthNamePart();
						}
						break;
					case DAY:
						{
						State = 73;
						dayPart();
						}
						break;
					case WEEK:
						{
						State = 74;
						weekPart();
						}
						break;
					case SHORT_WEEK_NAME:
						{
						State = 75;
						shortWeekNamePart();
						}
						break;
					case FULL_WEEK_NAME:
						{
						State = 76;
						fullWeekNamePart();
						}
						break;
					case HOUR:
						{
						State = 77;
						hourPart();
						}
						break;
					case MINUTE:
						{
						State = 78;
						minutePart();
						}
						break;
					case SECOND:
						{
						State = 79;
						secondPart();
						}
						break;
					case SPLIT_SECOND:
						{
						State = 80;
						splitSecondPart();
						}
						break;
					case DAY_PERIOD_AM:
						{
						State = 81;
						dayPeriodAmPart();
						}
						break;
					case DAY_PERIOD_PM:
						{
						State = 82;
						dayPeriodPmPart();
						}
						break;
					case SEPARATOR:
						{
						State = 83;
						separatorPart();
						}
						break;
					default:
						throw new NoViableAltException(this);
					}
					}
					break;
				default:
					throw new NoViableAltException(this);
				}
				State = 86;
				ErrorHandler.Sync(this);
				_alt = Interpreter.AdaptivePredict(TokenStream,5,Context);
			} while ( _alt!=2 && _alt!=global::Antlr4.Runtime.Atn.ATN.InvalidAltNumber );
			}
		}
		catch (RecognitionException re) {
			_localctx.exception = re;
			ErrorHandler.ReportError(this, re);
			ErrorHandler.Recover(this, re);
		}
		finally {
			ExitRule();
		}
		return _localctx;
	}

	public class YearPartContext : ParserRuleContext {
		[System.Diagnostics.DebuggerNonUserCode]
		public ITerminalNode YEAR() { return GetToken(DateParser.YEAR, 0); }
		public YearPartContext(ParserRuleContext parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_yearPart; } }
		[System.Diagnostics.DebuggerNonUserCode]
		public override void EnterRule(IParseTreeListener listener) {
			IDateParserListener typedListener = listener as IDateParserListener;
			if (typedListener != null) typedListener.EnterYearPart(this);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public override void ExitRule(IParseTreeListener listener) {
			IDateParserListener typedListener = listener as IDateParserListener;
			if (typedListener != null) typedListener.ExitYearPart(this);
		}

		[System.Diagnostics.DebuggerNonUserCode]
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IDateParserVisitor<TResult> typedVisitor = visitor as IDateParserVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitYearPart(this);
			else return visitor.VisitChildren(this);
		}
	}

	[RuleVersion(0)]
	public YearPartContext yearPart() {
		YearPartContext _localctx = new YearPartContext(Context, State);
		EnterRule(_localctx, 14, RULE_yearPart);
		try {
			EnterOuterAlt(_localctx, 1);
			{
			State = 88;
			Match(YEAR);
			}
		}
		catch (RecognitionException re) {
			_localctx.exception = re;
			ErrorHandler.ReportError(this, re);
			ErrorHandler.Recover(this, re);
		}
		finally {
			ExitRule();
		}
		return _localctx;
	}

	public class MonthPartContext : ParserRuleContext {
		[System.Diagnostics.DebuggerNonUserCode]
		public ITerminalNode MONTH() { return GetToken(DateParser.MONTH, 0); }
		public MonthPartContext(ParserRuleContext parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_monthPart; } }
		[System.Diagnostics.DebuggerNonUserCode]
		public override void EnterRule(IParseTreeListener listener) {
			IDateParserListener typedListener = listener as IDateParserListener;
			if (typedListener != null) typedListener.EnterMonthPart(this);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public override void ExitRule(IParseTreeListener listener) {
			IDateParserListener typedListener = listener as IDateParserListener;
			if (typedListener != null) typedListener.ExitMonthPart(this);
		}

		[System.Diagnostics.DebuggerNonUserCode]
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IDateParserVisitor<TResult> typedVisitor = visitor as IDateParserVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitMonthPart(this);
			else return visitor.VisitChildren(this);
		}
	}

	[RuleVersion(0)]
	public MonthPartContext monthPart() {
		MonthPartContext _localctx = new MonthPartContext(Context, State);
		EnterRule(_localctx, 16, RULE_monthPart);
		try {
			EnterOuterAlt(_localctx, 1);
			{
			State = 90;
			Match(MONTH);
			}
		}
		catch (RecognitionException re) {
			_localctx.exception = re;
			ErrorHandler.ReportError(this, re);
			ErrorHandler.Recover(this, re);
		}
		finally {
			ExitRule();
		}
		return _localctx;
	}

	public class ShortMonthNamePartContext : ParserRuleContext {
		[System.Diagnostics.DebuggerNonUserCode]
		public ITerminalNode SHORT_MOTNH_NAME() { return GetToken(DateParser.SHORT_MOTNH_NAME, 0); }
		public ShortMonthNamePartContext(ParserRuleContext parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_shortMonthNamePart; } }
		[System.Diagnostics.DebuggerNonUserCode]
		public override void EnterRule(IParseTreeListener listener) {
			IDateParserListener typedListener = listener as IDateParserListener;
			if (typedListener != null) typedListener.EnterShortMonthNamePart(this);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public override void ExitRule(IParseTreeListener listener) {
			IDateParserListener typedListener = listener as IDateParserListener;
			if (typedListener != null) typedListener.ExitShortMonthNamePart(this);
		}

		[System.Diagnostics.DebuggerNonUserCode]
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IDateParserVisitor<TResult> typedVisitor = visitor as IDateParserVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitShortMonthNamePart(this);
			else return visitor.VisitChildren(this);
		}
	}

	[RuleVersion(0)]
	public ShortMonthNamePartContext shortMonthNamePart() {
		ShortMonthNamePartContext _localctx = new ShortMonthNamePartContext(Context, State);
		EnterRule(_localctx, 18, RULE_shortMonthNamePart);
		try {
			EnterOuterAlt(_localctx, 1);
			{
			State = 92;
			Match(SHORT_MOTNH_NAME);
			}
		}
		catch (RecognitionException re) {
			_localctx.exception = re;
			ErrorHandler.ReportError(this, re);
			ErrorHandler.Recover(this, re);
		}
		finally {
			ExitRule();
		}
		return _localctx;
	}

	public class FullMonthNamePartContext : ParserRuleContext {
		[System.Diagnostics.DebuggerNonUserCode]
		public ITerminalNode FULL_MOTN_NAME() { return GetToken(DateParser.FULL_MOTN_NAME, 0); }
		public FullMonthNamePartContext(ParserRuleContext parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_fullMonthNamePart; } }
		[System.Diagnostics.DebuggerNonUserCode]
		public override void EnterRule(IParseTreeListener listener) {
			IDateParserListener typedListener = listener as IDateParserListener;
			if (typedListener != null) typedListener.EnterFullMonthNamePart(this);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public override void ExitRule(IParseTreeListener listener) {
			IDateParserListener typedListener = listener as IDateParserListener;
			if (typedListener != null) typedListener.ExitFullMonthNamePart(this);
		}

		[System.Diagnostics.DebuggerNonUserCode]
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IDateParserVisitor<TResult> typedVisitor = visitor as IDateParserVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitFullMonthNamePart(this);
			else return visitor.VisitChildren(this);
		}
	}

	[RuleVersion(0)]
	public FullMonthNamePartContext fullMonthNamePart() {
		FullMonthNamePartContext _localctx = new FullMonthNamePartContext(Context, State);
		EnterRule(_localctx, 20, RULE_fullMonthNamePart);
		try {
			EnterOuterAlt(_localctx, 1);
			{
			State = 94;
			Match(FULL_MOTN_NAME);
			}
		}
		catch (RecognitionException re) {
			_localctx.exception = re;
			ErrorHandler.ReportError(this, re);
			ErrorHandler.Recover(this, re);
		}
		finally {
			ExitRule();
		}
		return _localctx;
	}

	public class DayPartContext : ParserRuleContext {
		[System.Diagnostics.DebuggerNonUserCode]
		public ITerminalNode DAY() { return GetToken(DateParser.DAY, 0); }
		public DayPartContext(ParserRuleContext parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_dayPart; } }
		[System.Diagnostics.DebuggerNonUserCode]
		public override void EnterRule(IParseTreeListener listener) {
			IDateParserListener typedListener = listener as IDateParserListener;
			if (typedListener != null) typedListener.EnterDayPart(this);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public override void ExitRule(IParseTreeListener listener) {
			IDateParserListener typedListener = listener as IDateParserListener;
			if (typedListener != null) typedListener.ExitDayPart(this);
		}

		[System.Diagnostics.DebuggerNonUserCode]
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IDateParserVisitor<TResult> typedVisitor = visitor as IDateParserVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitDayPart(this);
			else return visitor.VisitChildren(this);
		}
	}

	[RuleVersion(0)]
	public DayPartContext dayPart() {
		DayPartContext _localctx = new DayPartContext(Context, State);
		EnterRule(_localctx, 22, RULE_dayPart);
		try {
			EnterOuterAlt(_localctx, 1);
			{
			State = 96;
			Match(DAY);
			}
		}
		catch (RecognitionException re) {
			_localctx.exception = re;
			ErrorHandler.ReportError(this, re);
			ErrorHandler.Recover(this, re);
		}
		finally {
			ExitRule();
		}
		return _localctx;
	}

	public class WeekPartContext : ParserRuleContext {
		[System.Diagnostics.DebuggerNonUserCode]
		public ITerminalNode WEEK() { return GetToken(DateParser.WEEK, 0); }
		public WeekPartContext(ParserRuleContext parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_weekPart; } }
		[System.Diagnostics.DebuggerNonUserCode]
		public override void EnterRule(IParseTreeListener listener) {
			IDateParserListener typedListener = listener as IDateParserListener;
			if (typedListener != null) typedListener.EnterWeekPart(this);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public override void ExitRule(IParseTreeListener listener) {
			IDateParserListener typedListener = listener as IDateParserListener;
			if (typedListener != null) typedListener.ExitWeekPart(this);
		}

		[System.Diagnostics.DebuggerNonUserCode]
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IDateParserVisitor<TResult> typedVisitor = visitor as IDateParserVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitWeekPart(this);
			else return visitor.VisitChildren(this);
		}
	}

	[RuleVersion(0)]
	public WeekPartContext weekPart() {
		WeekPartContext _localctx = new WeekPartContext(Context, State);
		EnterRule(_localctx, 24, RULE_weekPart);
		try {
			EnterOuterAlt(_localctx, 1);
			{
			State = 98;
			Match(WEEK);
			}
		}
		catch (RecognitionException re) {
			_localctx.exception = re;
			ErrorHandler.ReportError(this, re);
			ErrorHandler.Recover(this, re);
		}
		finally {
			ExitRule();
		}
		return _localctx;
	}

	public class ShortWeekNamePartContext : ParserRuleContext {
		[System.Diagnostics.DebuggerNonUserCode]
		public ITerminalNode SHORT_WEEK_NAME() { return GetToken(DateParser.SHORT_WEEK_NAME, 0); }
		public ShortWeekNamePartContext(ParserRuleContext parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_shortWeekNamePart; } }
		[System.Diagnostics.DebuggerNonUserCode]
		public override void EnterRule(IParseTreeListener listener) {
			IDateParserListener typedListener = listener as IDateParserListener;
			if (typedListener != null) typedListener.EnterShortWeekNamePart(this);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public override void ExitRule(IParseTreeListener listener) {
			IDateParserListener typedListener = listener as IDateParserListener;
			if (typedListener != null) typedListener.ExitShortWeekNamePart(this);
		}

		[System.Diagnostics.DebuggerNonUserCode]
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IDateParserVisitor<TResult> typedVisitor = visitor as IDateParserVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitShortWeekNamePart(this);
			else return visitor.VisitChildren(this);
		}
	}

	[RuleVersion(0)]
	public ShortWeekNamePartContext shortWeekNamePart() {
		ShortWeekNamePartContext _localctx = new ShortWeekNamePartContext(Context, State);
		EnterRule(_localctx, 26, RULE_shortWeekNamePart);
		try {
			EnterOuterAlt(_localctx, 1);
			{
			State = 100;
			Match(SHORT_WEEK_NAME);
			}
		}
		catch (RecognitionException re) {
			_localctx.exception = re;
			ErrorHandler.ReportError(this, re);
			ErrorHandler.Recover(this, re);
		}
		finally {
			ExitRule();
		}
		return _localctx;
	}

	public class FullWeekNamePartContext : ParserRuleContext {
		[System.Diagnostics.DebuggerNonUserCode]
		public ITerminalNode FULL_WEEK_NAME() { return GetToken(DateParser.FULL_WEEK_NAME, 0); }
		public FullWeekNamePartContext(ParserRuleContext parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_fullWeekNamePart; } }
		[System.Diagnostics.DebuggerNonUserCode]
		public override void EnterRule(IParseTreeListener listener) {
			IDateParserListener typedListener = listener as IDateParserListener;
			if (typedListener != null) typedListener.EnterFullWeekNamePart(this);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public override void ExitRule(IParseTreeListener listener) {
			IDateParserListener typedListener = listener as IDateParserListener;
			if (typedListener != null) typedListener.ExitFullWeekNamePart(this);
		}

		[System.Diagnostics.DebuggerNonUserCode]
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IDateParserVisitor<TResult> typedVisitor = visitor as IDateParserVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitFullWeekNamePart(this);
			else return visitor.VisitChildren(this);
		}
	}

	[RuleVersion(0)]
	public FullWeekNamePartContext fullWeekNamePart() {
		FullWeekNamePartContext _localctx = new FullWeekNamePartContext(Context, State);
		EnterRule(_localctx, 28, RULE_fullWeekNamePart);
		try {
			EnterOuterAlt(_localctx, 1);
			{
			State = 102;
			Match(FULL_WEEK_NAME);
			}
		}
		catch (RecognitionException re) {
			_localctx.exception = re;
			ErrorHandler.ReportError(this, re);
			ErrorHandler.Recover(this, re);
		}
		finally {
			ExitRule();
		}
		return _localctx;
	}

	public class HourPartContext : ParserRuleContext {
		[System.Diagnostics.DebuggerNonUserCode]
		public ITerminalNode HOUR() { return GetToken(DateParser.HOUR, 0); }
		public HourPartContext(ParserRuleContext parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_hourPart; } }
		[System.Diagnostics.DebuggerNonUserCode]
		public override void EnterRule(IParseTreeListener listener) {
			IDateParserListener typedListener = listener as IDateParserListener;
			if (typedListener != null) typedListener.EnterHourPart(this);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public override void ExitRule(IParseTreeListener listener) {
			IDateParserListener typedListener = listener as IDateParserListener;
			if (typedListener != null) typedListener.ExitHourPart(this);
		}

		[System.Diagnostics.DebuggerNonUserCode]
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IDateParserVisitor<TResult> typedVisitor = visitor as IDateParserVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitHourPart(this);
			else return visitor.VisitChildren(this);
		}
	}

	[RuleVersion(0)]
	public HourPartContext hourPart() {
		HourPartContext _localctx = new HourPartContext(Context, State);
		EnterRule(_localctx, 30, RULE_hourPart);
		try {
			EnterOuterAlt(_localctx, 1);
			{
			State = 104;
			Match(HOUR);
			}
		}
		catch (RecognitionException re) {
			_localctx.exception = re;
			ErrorHandler.ReportError(this, re);
			ErrorHandler.Recover(this, re);
		}
		finally {
			ExitRule();
		}
		return _localctx;
	}

	public class MinutePartContext : ParserRuleContext {
		[System.Diagnostics.DebuggerNonUserCode]
		public ITerminalNode MINUTE() { return GetToken(DateParser.MINUTE, 0); }
		public MinutePartContext(ParserRuleContext parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_minutePart; } }
		[System.Diagnostics.DebuggerNonUserCode]
		public override void EnterRule(IParseTreeListener listener) {
			IDateParserListener typedListener = listener as IDateParserListener;
			if (typedListener != null) typedListener.EnterMinutePart(this);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public override void ExitRule(IParseTreeListener listener) {
			IDateParserListener typedListener = listener as IDateParserListener;
			if (typedListener != null) typedListener.ExitMinutePart(this);
		}

		[System.Diagnostics.DebuggerNonUserCode]
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IDateParserVisitor<TResult> typedVisitor = visitor as IDateParserVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitMinutePart(this);
			else return visitor.VisitChildren(this);
		}
	}

	[RuleVersion(0)]
	public MinutePartContext minutePart() {
		MinutePartContext _localctx = new MinutePartContext(Context, State);
		EnterRule(_localctx, 32, RULE_minutePart);
		try {
			EnterOuterAlt(_localctx, 1);
			{
			State = 106;
			Match(MINUTE);
			}
		}
		catch (RecognitionException re) {
			_localctx.exception = re;
			ErrorHandler.ReportError(this, re);
			ErrorHandler.Recover(this, re);
		}
		finally {
			ExitRule();
		}
		return _localctx;
	}

	public class SecondPartContext : ParserRuleContext {
		[System.Diagnostics.DebuggerNonUserCode]
		public ITerminalNode SECOND() { return GetToken(DateParser.SECOND, 0); }
		public SecondPartContext(ParserRuleContext parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_secondPart; } }
		[System.Diagnostics.DebuggerNonUserCode]
		public override void EnterRule(IParseTreeListener listener) {
			IDateParserListener typedListener = listener as IDateParserListener;
			if (typedListener != null) typedListener.EnterSecondPart(this);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public override void ExitRule(IParseTreeListener listener) {
			IDateParserListener typedListener = listener as IDateParserListener;
			if (typedListener != null) typedListener.ExitSecondPart(this);
		}

		[System.Diagnostics.DebuggerNonUserCode]
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IDateParserVisitor<TResult> typedVisitor = visitor as IDateParserVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitSecondPart(this);
			else return visitor.VisitChildren(this);
		}
	}

	[RuleVersion(0)]
	public SecondPartContext secondPart() {
		SecondPartContext _localctx = new SecondPartContext(Context, State);
		EnterRule(_localctx, 34, RULE_secondPart);
		try {
			EnterOuterAlt(_localctx, 1);
			{
			State = 108;
			Match(SECOND);
			}
		}
		catch (RecognitionException re) {
			_localctx.exception = re;
			ErrorHandler.ReportError(this, re);
			ErrorHandler.Recover(this, re);
		}
		finally {
			ExitRule();
		}
		return _localctx;
	}

	public class SplitSecondPartContext : ParserRuleContext {
		[System.Diagnostics.DebuggerNonUserCode]
		public ITerminalNode SPLIT_SECOND() { return GetToken(DateParser.SPLIT_SECOND, 0); }
		public SplitSecondPartContext(ParserRuleContext parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_splitSecondPart; } }
		[System.Diagnostics.DebuggerNonUserCode]
		public override void EnterRule(IParseTreeListener listener) {
			IDateParserListener typedListener = listener as IDateParserListener;
			if (typedListener != null) typedListener.EnterSplitSecondPart(this);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public override void ExitRule(IParseTreeListener listener) {
			IDateParserListener typedListener = listener as IDateParserListener;
			if (typedListener != null) typedListener.ExitSplitSecondPart(this);
		}

		[System.Diagnostics.DebuggerNonUserCode]
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IDateParserVisitor<TResult> typedVisitor = visitor as IDateParserVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitSplitSecondPart(this);
			else return visitor.VisitChildren(this);
		}
	}

	[RuleVersion(0)]
	public SplitSecondPartContext splitSecondPart() {
		SplitSecondPartContext _localctx = new SplitSecondPartContext(Context, State);
		EnterRule(_localctx, 36, RULE_splitSecondPart);
		try {
			EnterOuterAlt(_localctx, 1);
			{
			State = 110;
			Match(SPLIT_SECOND);
			}
		}
		catch (RecognitionException re) {
			_localctx.exception = re;
			ErrorHandler.ReportError(this, re);
			ErrorHandler.Recover(this, re);
		}
		finally {
			ExitRule();
		}
		return _localctx;
	}

	public class DayPeriodAmPartContext : ParserRuleContext {
		[System.Diagnostics.DebuggerNonUserCode]
		public ITerminalNode DAY_PERIOD_AM() { return GetToken(DateParser.DAY_PERIOD_AM, 0); }
		public DayPeriodAmPartContext(ParserRuleContext parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_dayPeriodAmPart; } }
		[System.Diagnostics.DebuggerNonUserCode]
		public override void EnterRule(IParseTreeListener listener) {
			IDateParserListener typedListener = listener as IDateParserListener;
			if (typedListener != null) typedListener.EnterDayPeriodAmPart(this);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public override void ExitRule(IParseTreeListener listener) {
			IDateParserListener typedListener = listener as IDateParserListener;
			if (typedListener != null) typedListener.ExitDayPeriodAmPart(this);
		}

		[System.Diagnostics.DebuggerNonUserCode]
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IDateParserVisitor<TResult> typedVisitor = visitor as IDateParserVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitDayPeriodAmPart(this);
			else return visitor.VisitChildren(this);
		}
	}

	[RuleVersion(0)]
	public DayPeriodAmPartContext dayPeriodAmPart() {
		DayPeriodAmPartContext _localctx = new DayPeriodAmPartContext(Context, State);
		EnterRule(_localctx, 38, RULE_dayPeriodAmPart);
		try {
			EnterOuterAlt(_localctx, 1);
			{
			State = 112;
			Match(DAY_PERIOD_AM);
			}
		}
		catch (RecognitionException re) {
			_localctx.exception = re;
			ErrorHandler.ReportError(this, re);
			ErrorHandler.Recover(this, re);
		}
		finally {
			ExitRule();
		}
		return _localctx;
	}

	public class DayPeriodPmPartContext : ParserRuleContext {
		[System.Diagnostics.DebuggerNonUserCode]
		public ITerminalNode DAY_PERIOD_PM() { return GetToken(DateParser.DAY_PERIOD_PM, 0); }
		public DayPeriodPmPartContext(ParserRuleContext parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_dayPeriodPmPart; } }
		[System.Diagnostics.DebuggerNonUserCode]
		public override void EnterRule(IParseTreeListener listener) {
			IDateParserListener typedListener = listener as IDateParserListener;
			if (typedListener != null) typedListener.EnterDayPeriodPmPart(this);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public override void ExitRule(IParseTreeListener listener) {
			IDateParserListener typedListener = listener as IDateParserListener;
			if (typedListener != null) typedListener.ExitDayPeriodPmPart(this);
		}

		[System.Diagnostics.DebuggerNonUserCode]
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IDateParserVisitor<TResult> typedVisitor = visitor as IDateParserVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitDayPeriodPmPart(this);
			else return visitor.VisitChildren(this);
		}
	}

	[RuleVersion(0)]
	public DayPeriodPmPartContext dayPeriodPmPart() {
		DayPeriodPmPartContext _localctx = new DayPeriodPmPartContext(Context, State);
		EnterRule(_localctx, 40, RULE_dayPeriodPmPart);
		try {
			EnterOuterAlt(_localctx, 1);
			{
			State = 114;
			Match(DAY_PERIOD_PM);
			}
		}
		catch (RecognitionException re) {
			_localctx.exception = re;
			ErrorHandler.ReportError(this, re);
			ErrorHandler.Recover(this, re);
		}
		finally {
			ExitRule();
		}
		return _localctx;
	}

	public class SeparatorPartContext : ParserRuleContext {
		[System.Diagnostics.DebuggerNonUserCode]
		public ITerminalNode SEPARATOR() { return GetToken(DateParser.SEPARATOR, 0); }
		public SeparatorPartContext(ParserRuleContext parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_separatorPart; } }
		[System.Diagnostics.DebuggerNonUserCode]
		public override void EnterRule(IParseTreeListener listener) {
			IDateParserListener typedListener = listener as IDateParserListener;
			if (typedListener != null) typedListener.EnterSeparatorPart(this);
		}
		[System.Diagnostics.DebuggerNonUserCode]
		public override void ExitRule(IParseTreeListener listener) {
			IDateParserListener typedListener = listener as IDateParserListener;
			if (typedListener != null) typedListener.ExitSeparatorPart(this);
		}

		[System.Diagnostics.DebuggerNonUserCode]
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IDateParserVisitor<TResult> typedVisitor = visitor as IDateParserVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitSeparatorPart(this);
			else return visitor.VisitChildren(this);
		}
	}

	[RuleVersion(0)]
	public SeparatorPartContext separatorPart() {
		SeparatorPartContext _localctx = new SeparatorPartContext(Context, State);
		EnterRule(_localctx, 42, RULE_separatorPart);
		try {
			EnterOuterAlt(_localctx, 1);
			{
			State = 116;
			Match(SEPARATOR);
			}
		}
		catch (RecognitionException re) {
			_localctx.exception = re;
			ErrorHandler.ReportError(this, re);
			ErrorHandler.Recover(this, re);
		}
		finally {
			ExitRule();
		}
		return _localctx;
	}

	private static int[] _serializedATN = {
		4,1,18,119,2,0,7,0,2,1,7,1,2,2,7,2,2,3,7,3,2,4,7,4,2,5,7,5,2,6,7,6,2,7,7,
		7,2,8,7,8,2,9,7,9,2,10,7,10,2,11,7,11,2,12,7,12,2,13,7,13,2,14,7,14,2,15,
		7,15,2,16,7,16,2,17,7,17,2,18,7,18,2,19,7,19,2,20,7,20,2,21,7,21,1,0,1,
		0,1,0,1,0,3,0,49,8,0,1,1,1,1,1,1,1,1,4,1,55,8,1,11,1,12,1,56,1,2,1,2,1,
		3,4,3,62,8,3,11,3,12,3,63,1,4,1,4,1,5,1,5,1,6,1,6,1,6,1,6,1,6,1,6,1,6,
		1,6,1,6,1,6,1,6,1,6,1,6,1,6,1,6,4,6,85,8,6,11,6,12,6,86,1,7,1,7,1,8,1,
		8,1,9,1,9,1,10,1,10,1,11,1,11,1,12,1,12,1,13,1,13,1,14,1,14,1,15,1,15,
		1,16,1,16,1,17,1,17,1,18,1,18,1,19,1,19,1,20,1,20,1,21,1,21,1,21,0,0,22,
		0,2,4,6,8,10,12,14,16,18,20,22,24,26,28,30,32,34,36,38,40,42,0,0,117,0,
		48,1,0,0,0,2,54,1,0,0,0,4,58,1,0,0,0,6,61,1,0,0,0,8,65,1,0,0,0,10,67,1,
		0,0,0,12,84,1,0,0,0,14,88,1,0,0,0,16,90,1,0,0,0,18,92,1,0,0,0,20,94,1,
		0,0,0,22,96,1,0,0,0,24,98,1,0,0,0,26,100,1,0,0,0,28,102,1,0,0,0,30,104,
		1,0,0,0,32,106,1,0,0,0,34,108,1,0,0,0,36,110,1,0,0,0,38,112,1,0,0,0,40,
		114,1,0,0,0,42,116,1,0,0,0,44,45,3,2,1,0,45,46,5,0,0,1,46,49,1,0,0,0,47,
		49,5,0,0,1,48,44,1,0,0,0,48,47,1,0,0,0,49,1,1,0,0,0,50,55,3,12,6,0,51,
		55,3,4,2,0,52,55,3,10,5,0,53,55,3,8,4,0,54,50,1,0,0,0,54,51,1,0,0,0,54,
		52,1,0,0,0,54,53,1,0,0,0,55,56,1,0,0,0,56,54,1,0,0,0,56,57,1,0,0,0,57,
		3,1,0,0,0,58,59,3,6,3,0,59,5,1,0,0,0,60,62,5,1,0,0,61,60,1,0,0,0,62,63,
		1,0,0,0,63,61,1,0,0,0,63,64,1,0,0,0,64,7,1,0,0,0,65,66,5,18,0,0,66,9,1,
		0,0,0,67,68,5,2,0,0,68,11,1,0,0,0,69,85,3,14,7,0,70,85,3,16,8,0,71,85,
		3,18,9,0,72,85,3,20,10,0,73,85,3,22,11,0,74,85,3,24,12,0,75,85,3,26,13,
		0,76,85,3,28,14,0,77,85,3,30,15,0,78,85,3,32,16,0,79,85,3,34,17,0,80,85,
		3,36,18,0,81,85,3,38,19,0,82,85,3,40,20,0,83,85,3,42,21,0,84,69,1,0,0,
		0,84,70,1,0,0,0,84,71,1,0,0,0,84,72,1,0,0,0,84,73,1,0,0,0,84,74,1,0,0,
		0,84,75,1,0,0,0,84,76,1,0,0,0,84,77,1,0,0,0,84,78,1,0,0,0,84,79,1,0,0,
		0,84,80,1,0,0,0,84,81,1,0,0,0,84,82,1,0,0,0,84,83,1,0,0,0,85,86,1,0,0,
		0,86,84,1,0,0,0,86,87,1,0,0,0,87,13,1,0,0,0,88,89,5,3,0,0,89,15,1,0,0,
		0,90,91,5,4,0,0,91,17,1,0,0,0,92,93,5,5,0,0,93,19,1,0,0,0,94,95,5,6,0,
		0,95,21,1,0,0,0,96,97,5,10,0,0,97,23,1,0,0,0,98,99,5,7,0,0,99,25,1,0,0,
		0,100,101,5,8,0,0,101,27,1,0,0,0,102,103,5,9,0,0,103,29,1,0,0,0,104,105,
		5,11,0,0,105,31,1,0,0,0,106,107,5,12,0,0,107,33,1,0,0,0,108,109,5,13,0,
		0,109,35,1,0,0,0,110,111,5,14,0,0,111,37,1,0,0,0,112,113,5,15,0,0,113,
		39,1,0,0,0,114,115,5,16,0,0,115,41,1,0,0,0,116,117,5,17,0,0,117,43,1,0,
		0,0,6,48,54,56,63,84,86
	};

	public static readonly ATN _ATN =
		new ATNDeserializer().Deserialize(_serializedATN);
}
