/*
 * Turns an ordered, flat list of expression tokens into the text of one SQL expression.
 * Dialect-specific fragments come from the abstract and virtual hooks and from the derived class's
 * `SqlExpressionBuilder`. `ConvertExpressionPropertiesToSqlAsync` walks the list once and appends
 * text for each token type. It keeps counters for aggregate-block depth, open IF blocks and opened
 * string functions, plus flags that silence output inside dimension-condition blocks while a total
 * row is built. Column tokens resolve through the CTE builders by uid. The protected cast helpers
 * wrap a column expression in conversion calls for a target data type, swapping the decimal
 * separator first when needed.
 */
using System.Text;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;
using ZaldeTec.Core.Interfaces.Formulas.Extension;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

namespace ZaldeTec.DatabaseFormulaHandlers;

/// <summary>
/// Derived classes supply every dialect fragment; the shared conversion logic here only decides
/// which fragment goes where and in what order.
/// </summary>
public abstract class AbstractDatabaseFormulaHandler(DatabaseSettings databaseSettings) : IDatabaseFormulaHandler
{
    /// <summary>
    /// Quotes identifiers, escapes strings and supplies the IF keywords, COALESCE parts, concat
    /// operator and the openers for math and string functions used by the converter.
    /// </summary>
    public abstract SqlExpressionBuilder ExpressionBuilder { get; }
    /// <summary>
    /// Start/End hook pairs return the opening and closing text of a call. The converter appends
    /// each half when its token arrives and never checks that they pair up, so balance rests
    /// entirely on the token order.
    /// </summary>
    protected abstract string IsNull(string field);
    protected abstract string DefaultIsNullValue { get; }
    protected abstract string StartIsNull();
    protected abstract string EndIsNull();
    protected abstract string StartCastType(Type type);
    protected abstract string EndCastType(Type type);
    protected abstract string StartDateFunction();
    protected abstract string TodayFunction();
    protected abstract string IntervalFunction();
    protected abstract string StartToDateTime();
    protected abstract string StartToDate();
    protected abstract string StartTryToDateTime();
    protected abstract string StartToInt32OrNull();
    protected abstract string StartToInt64();
    protected abstract string EndToInt();
    protected abstract string StartNow();
    protected abstract string EndNow();
    protected abstract string CastToDateRepresentation(string date);
    protected abstract string CastToDateTimeRepresentation(string dateTime);
    protected abstract string EndToDateTime();
    protected abstract string EndToDate();
    protected abstract string EndToDateTimeUtc();
    protected abstract string EndToDateUtc();
    protected abstract string CheckForZeroDivisionStart();
    protected abstract string CheckForZeroDivisionEnd(string expression);
    protected DatabaseSettings DatabaseSettings { get; } = databaseSettings;

    /// <summary>
    /// With these empty defaults the conversion tokens emit nothing and the inner expression passes
    /// through unconverted unless a derived class overrides them.
    /// </summary>
    protected virtual string StartToDecimal() => "";
    protected virtual string EndToDecimal() => "";

    protected virtual string StartToString() => "";
    protected virtual string EndToString() => "";

    /// <summary>
    /// The matching end token appends a literal `)`, so an override supplies the opening part of a
    /// parenthesized call.
    /// </summary>
    protected virtual string AssumeNotNull() => "";

    /// <summary>
    /// The constants are padded with spaces so they never fuse with the neighbouring token text.
    /// </summary>
    protected virtual string NullConstant => " null ";
    protected virtual string TrueConstant => " 1 ";
    protected virtual string FalseConstant => " 0 ";
    
    protected virtual string StartMathFunctionAbs() => "ABS(";
    protected virtual string StartMathFunctionCeil() => "CEIL(";
    protected virtual string StartMathFunctionFloor() => "FLOOR(";
    protected virtual string StartMathFunctionRound() => "ROUND(";

    /// <summary>
    /// Used for number tokens and for string-to-decimal casts. With this default, a comma in a
    /// number token such as "3,5" is written as "3.5".
    /// </summary>
    protected virtual Task<string> GetDbDecimalSeparatorAsync(CancellationToken cToken = default) => Task.FromResult(".");

    private string QuoteIdentifier(string alias)
    {
        return ExpressionBuilder.QuoteIdentifier(alias);
    }
    
    /// <summary>
    /// Builds the expression for `item` from its tokens. `total` switches to total-row output:
    /// dimension references become NULL and IsNull tokens become the default value.
    /// `dimensionSubQueryAlias` names the source of dimension columns and defaults to "MainQuery".
    /// Division denominators are converted by a recursive call with the same arguments. That call
    /// starts with fresh counters and flags, so a nested list cannot see the caller's ignore state.
    /// </summary>
    public async Task<string> ConvertExpressionPropertiesToSqlAsync(List<IBaseExpressionProperties> expressionPropertiesList, DataConfigItem item, IReadOnlyDictionary<string, DataConfig> dataConfigs, bool total, List<CTEBuilder> cteBuilders, string? dimensionSubQueryAlias = null, CancellationToken cToken = default)
    {
        // Items in SQL mode produce no expression here; a null flag counts as false.
        if (item.Properties.IsSqlMode ?? false)
        {
            return string.Empty;
        }

        var builder = new StringBuilder();
        // Depth of aggregate blocks; every token met while it is above zero is dropped. Nested
        // starts add up, so Start, Start, End still leaves depth 1 and skipping continues.
        var countIfInStartOperator = 0;
        // Number of IF blocks opened and not yet closed; it decides whether an Else token writes
        // the ELSE keyword or stands alone.
        var countFilterWithDimensionInStartBlock = 0;
        // Set only in total mode between StartConditionWithDimension and
        // EndConditionWithDimension; most tokens write nothing while it holds.
        var ignoreAll = false;
        // Counts string functions opened by the Start…Function tokens; it is lowered only by a ")"
        // string token in total mode.
        var countLeftInStartBlock = 0;
        // True between AssumeNotNull start and end; a dimension reached in total mode inside that
        // span writes a NULL cast to string instead of a bare NULL.
        var addTypeNull = false;
        foreach (var expressionProperty in expressionPropertiesList)
        {
            switch (expressionProperty)
            {
                // The aggregate start and end tokens are handled in this outer switch so the depth
                // stays tracked even while inner tokens are skipped.
                case StartAggrGardeBexExpressionProperties:
                    countIfInStartOperator++;
                    break;
                case EndAggrGardeBexExpressionProperties:
                    countIfInStartOperator--;
                    break;
                default:
                    // If we are within a StartAggrGardeBex block, don't process anything else for ch query
                    if (countIfInStartOperator > 0) continue;
                    switch (expressionProperty)
                    {
                        // Handle the null isNull expression 
                        case IsNullExpressionProperties isNull:
                            // Unlike most cases this one writes even while ignoreAll holds,
                            // emitting `DefaultIsNullValue` in that case or in total mode.
                            // Otherwise it wraps the quoted alias.column reference in the
                            // dialect's IsNull call.
                            builder.Append(ignoreAll || total ? DefaultIsNullValue : IsNull($"{QuoteIdentifier(dimensionSubQueryAlias ?? "MainQuery")}.{QuoteIdentifier(isNull.Title)}"));
                            break;
                        case StartIsNullExpressionProperties:
                            if (!ignoreAll) builder.Append(StartIsNull());
                            break;
                        case EndIsNullExpressionProperties:
                            if (!ignoreAll) builder.Append(EndIsNull());
                            break;
                        case INullExpressionProperties when !ignoreAll:
                            builder.Append(" null ");
                            break;
                        case StartDivisionExpressionProperties when !ignoreAll:
                            // The divide operator is followed only by the opening of the zero
                            // check; the denominator comes from the EndDivision token's own nested
                            // list.
                            builder.Append(" / ").Append(CheckForZeroDivisionStart());
                            break;
                        case EndDivisionExpressionProperties endOfDivisionExpressionProperties when !ignoreAll:
                            // The nested token list is converted on its own and handed to the
                            // closing hook, which wraps it into the zero-division guard.
                            var endOfNullResult = await ConvertExpressionPropertiesToSqlAsync(
                                endOfDivisionExpressionProperties.PropertiesList, item,
                                dataConfigs, total, cteBuilders, dimensionSubQueryAlias, cToken);
                            builder.Append(CheckForZeroDivisionEnd(endOfNullResult));
                            break;
                        case GetSelectedCountExpressionProperties getSelectedCountExpressionProperties when !ignoreAll:
                            // `First` throws if no CTE builder registered this uid, so every
                            // referenced uid must already be in `cteBuilders` before conversion.
                            var selectedCountCteBuilder =
                                cteBuilders.First(w => w.ContainsUid(getSelectedCountExpressionProperties.UId));
                            var selectedCountUid = selectedCountCteBuilder.UidSelectArguments[getSelectedCountExpressionProperties.UId];
                            // Written as quoted CTE alias dot quoted column alias, the same shape
                            // as plain column tokens but never wrapped in COALESCE.
                            builder.Append($"{QuoteIdentifier(selectedCountCteBuilder.CteAlias)}.{QuoteIdentifier(selectedCountUid)}");
                            break;
                        case GetFieldSelectedExpressionProperties getFieldSelected when !ignoreAll:
                            var fieldSelectedCteBuilder =
                                cteBuilders.First(w => w.ContainsUid(getFieldSelected.UId));
                            var fieldSelectedUid = fieldSelectedCteBuilder.UidSelectArguments[getFieldSelected.UId];
                            builder.Append($"{QuoteIdentifier(fieldSelectedCteBuilder.CteAlias)}.{QuoteIdentifier(fieldSelectedUid)}");
                            break;
                        case StartIfExpressionProperties:
                            // The IF keywords are written even while ignoreAll holds, keeping
                            // IF/THEN/END balanced in the output.
                            countFilterWithDimensionInStartBlock++;
                            builder.Append($"{ExpressionBuilder.IfStart()} ");
                            break;
                        case ThenIfExpressionProperties:
                            builder.Append($"{ExpressionBuilder.IfThen()} ");
                            break;
                        case ElseIfExpressionProperties elseExprProperties:
                            // Inside a counted IF the ELSE keyword is written with the token's
                            // expression. Outside one, an expression equal to "NULL" (any case,
                            // surrounding spaces ignored) becomes `NullConstant`, other non-blank
                            // text is appended raw between spaces, and a blank or null expression
                            // writes nothing.
                            if (countFilterWithDimensionInStartBlock > 0)
                            {
                                builder.Append($"{ExpressionBuilder.IfElse()} {elseExprProperties.Expression} ");
                            }
                            else if (string.Equals(elseExprProperties.Expression?.Trim(), "NULL", StringComparison.OrdinalIgnoreCase))
                            {
                                builder.Append(NullConstant);
                            }
                            else if (!string.IsNullOrWhiteSpace(elseExprProperties.Expression))
                            {
                                builder.Append($" {elseExprProperties.Expression} ");
                            }
                            break;
                        case EndIfExpressionProperties:
                            // The counter is not taken below zero by an unmatched end; the END
                            // keyword is still appended either way.
                            if (countFilterWithDimensionInStartBlock > 0)
                            {
                                countFilterWithDimensionInStartBlock--;
                            }
                            builder.Append($" {ExpressionBuilder.IfEnd()}");
                            break;
                        case NullConstantsExpressionProperties when !ignoreAll:
                            builder.Append($" {NullConstant}");
                            break;
                        case TrueConstantsExpressionProperties when !ignoreAll:
                            builder.Append($" {TrueConstant}");
                            break;
                        case FalseConstantsExpressionProperties when !ignoreAll:
                            builder.Append($" {FalseConstant}");
                            break;
                        // Outside total mode both markers are skipped and the tokens between them
                        // are written normally. In total mode the start writes "False"
                        // (`bool.FalseString`) and silences the tokens up to the end marker. For
                        // example, Start, Dimension, End becomes just "False".
                        case StartConditionWithDimension:
                            if (!total)
                                continue;
                            builder.Append(bool.FalseString);
                            ignoreAll = true;
                            break;
                        case EndConditionWithDimension:
                            if (!total)
                                continue;
                            ignoreAll = false;
                            break;
                        case DimensionExpressionProperties dimensionExpressionProperties:
                            // Dimensions in total mode are replaced by NULL because a total row
                            // has no single dimension value.
                            if (ignoreAll) continue;
                            if (total)
                            {
                                builder.Append(addTypeNull ? ExpressionBuilder.CastToString("NULL") : "NULL");
                            }
                            else
                            {
                                // The title is taken from the first data item in any config whose
                                // id matches; if none matches, the token's own title is used. The
                                // result is parenthesized to keep it one operand.
                                var dimensionNameAlias = dataConfigs.Values.SelectMany(s => s.Data)
                                    .FirstOrDefault(f => f.Properties.Id == dimensionExpressionProperties.Id)?.Properties?.Title
                                                         ?? dimensionExpressionProperties.Title;
                                builder.Append($"({QuoteIdentifier(dimensionSubQueryAlias ?? "MainQuery")}.{QuoteIdentifier(dimensionNameAlias)})");
                            }
                            break;
                        case StringExpressionProperties when !ignoreAll:
                        case StringSpecialCharactersExpressionProperties when !ignoreAll:
                            var expression = ((IValueExpression)expressionProperty).Expression;
                            // In total mode a ")" token closes one counted string function; a ","
                            // leaves the count unchanged.
                            if (total && countLeftInStartBlock > 0)
                            {
                                switch (expression)
                                {
                                    case ")":
                                        countLeftInStartBlock--;
                                        break;
                                    case ",":
                                        break;
                                }
                            }

                            // String text goes through the builder's escaping before it is
                            // appended.
                            if (!ignoreAll) builder.Append($"{ExpressionBuilder.EscapeString(expression)}");
                            break;
                        case LogicAndExpressionProperties when !ignoreAll:
                        case LogicOrExpressionProperties when !ignoreAll:
                            var logicOperator = ((ILogicExpressionProperties)expressionProperty).Operator;
                            if (!ignoreAll) builder.Append(logicOperator);
                            break;
                        case CompareOperatorExpressionProperties compareExpressionProperties when !ignoreAll:
                            builder.Append(compareExpressionProperties.Operator);
                            break;
                        case MathOperationExpressionProperties operationExpressionProperties when !ignoreAll:
                            builder.Append(operationExpressionProperties.Expression);
                            break;
                        case NumberExpressionProperties numberExpressionProperties when !ignoreAll:
                            // Every comma in the number text is replaced by the database
                            // separator, awaited once per number token; "1,25" becomes " 1.25"
                            // with the default.
                            builder.Append($" {numberExpressionProperties.Expression.Replace(",", await GetDbDecimalSeparatorAsync(cToken))}");
                            break;
                        case StartToDecimalFunctionExpressionProperties when !ignoreAll:
                            builder.Append(StartToDecimal());
                            break;
                        case EndToDecimalFunctionExpressionProperties when !ignoreAll:
                            builder.Append(EndToDecimal());
                            break;
                        case StartToStringFunctionExpressionProperties when !ignoreAll:
                            builder.Append(StartToString());
                            break;
                        case EndToStringFunctionExpressionProperties when !ignoreAll:
                            builder.Append(EndToString());
                            break;
                        // Plain column tokens resolve to their CTE column. Coalescable ones are
                        // wrapped as COALESCE(column, 0) so a NULL, such as a missing joined row,
                        // counts as zero.
                        case ISimpleExpressionProperties simpleExpressionProperties:
                            if (ignoreAll) continue;
                            var uId = simpleExpressionProperties.UId;
                            var cteBuilder = cteBuilders.First(w => w.ContainsUid(uId));
                            var columnAlias = cteBuilder.UidSelectArguments[uId];
                            builder.Append(simpleExpressionProperties.Coalescable
                                ? $"{"COALESCE"} ({QuoteIdentifier(cteBuilder.CteAlias)}.{QuoteIdentifier(columnAlias)}, 0)"
                                : $"{QuoteIdentifier(cteBuilder.CteAlias)}.{QuoteIdentifier(columnAlias)}");
                            break;
                        case ConcatExpressionProperties when !ignoreAll:
                            builder.Append(ExpressionBuilder.ConcatOperator());
                            break;
                        case StartCoalesceFunctionExpressionProperties when !ignoreAll:
                            builder.Append(ExpressionBuilder.StartCoalesce());
                            break;
                        case EndCoalesceFunctionExpressionProperties coalesceEnd when !ignoreAll:
                            // The coalesce end receives the token's expression, which the builder
                            // uses to close the call.
                            builder.Append(ExpressionBuilder.EndCoalesce(coalesceEnd.Expression));
                            break;
                        case StartRoundMathExpressionProperties when !ignoreAll:
                            builder.Append(ExpressionBuilder.StartMathFunctionRound());
                            break;
                        case StartFloorMathExpressionProperties when !ignoreAll:
                            builder.Append(ExpressionBuilder.StartMathFunctionFloor());
                            break;
                        case StartCeilMathExpressionProperties when !ignoreAll:
                            builder.Append(ExpressionBuilder.StartMathFunctionCeil());
                            break;
                        case StartAbsMathExpressionProperties when !ignoreAll:
                            builder.Append(ExpressionBuilder.StartMathFunctionAbs());
                            break;
                        case EndMathExpressionProperties when !ignoreAll:
                            // Math functions all share this single closing parenthesis, whichever
                            // opener started them.
                            builder.Append(")");
                            break;
                        case StartCastTypeExpressionProperties when !ignoreAll:
                            // The target type is passed to both cast hooks, so the dialect can
                            // choose the syntax per type.
                            builder.Append(StartCastType(((StartCastTypeExpressionProperties)expressionProperty).Type));
                            break;
                        case EndCastTypeExpressionProperties when !ignoreAll:
                            builder.Append(EndCastType(((EndCastTypeExpressionProperties)expressionProperty).Type));
                            break;
                        case StartLeftExpressionProperties when !ignoreAll:
                            // Each string-function opener raises the same counter, whatever the
                            // function.
                            countLeftInStartBlock++;
                            builder.Append(ExpressionBuilder.StartLeftFunction());
                            break;
                        case StartRightExpressionProperties when !ignoreAll:
                            countLeftInStartBlock++;
                            builder.Append(ExpressionBuilder.StartRightFunction());
                            break;
                        case StartMidExpressionProperties when !ignoreAll:
                            countLeftInStartBlock++;
                            builder.Append(ExpressionBuilder.StartMidFunction());
                            break;
                        case StartLtrimExpressionProperties when !ignoreAll:
                            countLeftInStartBlock++;
                            builder.Append(ExpressionBuilder.StartLtrimFunction());
                            break;
                        case StartRtrimExpressionProperties when !ignoreAll:
                            countLeftInStartBlock++;
                            builder.Append(ExpressionBuilder.StartRtrimFunction());
                            break;
                        case StartTrimExpressionProperties when !ignoreAll:
                            countLeftInStartBlock++;
                            builder.Append(ExpressionBuilder.StartTrimFunction());
                            break;
                        case StartUpperExpressionProperties when !ignoreAll:
                            countLeftInStartBlock++;
                            builder.Append(ExpressionBuilder.StartUpperFunction());
                            break;
                        case StartLowerExpressionProperties when !ignoreAll:
                            countLeftInStartBlock++;
                            builder.Append(ExpressionBuilder.StartLowerFunction());
                            break;
                        case StartCapitalizeExpressionProperties when !ignoreAll:
                            countLeftInStartBlock++;
                            builder.Append(ExpressionBuilder.StartCapitalizeFunction());
                            break;
                        case StartLenExpressionProperties when !ignoreAll:
                            countLeftInStartBlock++;
                            builder.Append(ExpressionBuilder.StartLenFunction());
                            break;
                        case StartReplaceExpressionProperties when !ignoreAll:
                            countLeftInStartBlock++;
                            builder.Append(ExpressionBuilder.StartReplaceFunction());
                            break;
                        case StartSubfieldExpressionProperties when !ignoreAll:
                            countLeftInStartBlock++;
                            builder.Append(ExpressionBuilder.StartSubfieldFunction());
                            break;
                        case AssumeNotNullFunctionExpressionProperties when !ignoreAll:
                            builder.Append(AssumeNotNull());
                            // The flag stays set until the matching end token, affecting only
                            // total-mode dimensions written in between.
                            addTypeNull = true;
                            break;
                        case EndAssumeNotNullFunctionExpressionProperties when !ignoreAll:
                            builder.Append(')');
                            addTypeNull = false;
                            break;
                        case DateExpressionProperties dateExpressionProperties when !ignoreAll:
                            // A missing date is passed as an empty string, leaving the
                            // representation to the dialect hook.
                            builder.Append( CastToDateRepresentation(dateExpressionProperties.Date ?? ""));
                            break;
                        case ToDateTimeExpressionProperties toDateTimeExpressionProperties when !ignoreAll:
                            builder.Append(CastToDateTimeRepresentation( toDateTimeExpressionProperties.DateTime ?? ""));
                            break;
                        case StartToDateTimeExpressionProperties properties when !ignoreAll:
                            builder.Append(StartToDateTime());
                            break;
                        case StartToDateExpressionProperties properties when !ignoreAll:
                            builder.Append(StartToDate());
                            break;
                        case StartTryToDateTimeExpressionProperties properties when !ignoreAll:
                            builder.Append(StartTryToDateTime());
                            break;
                        case StartDateExpressionProperties properties when !ignoreAll:
                            builder.Append(StartDateFunction());
                            break;
                        case TodayExpressionProperties properties when !ignoreAll:
                            builder.Append(TodayFunction());
                            break;
                        case StartIntervalExpressionProperties properties when !ignoreAll:
                            builder.Append(IntervalFunction());
                            break;
                        case EndIntervalExpressionProperties intervalExpressionProperties when !ignoreAll:
                            // The interval type is appended between spaces after the interval's
                            // operand tokens and closes the text started by `IntervalFunction`.
                            builder.Append($" {intervalExpressionProperties.IntervalType} ");
                            break;
                        // Three different end tokens share the date-time closing fragment.
                        case EndDateExpressionProperties or EndTryToDateTimeExpressionProperties or EndToDateTimeExpressionProperties when !ignoreAll:
                            builder.Append(EndToDateTime());
                            break;
                        case EndToDateExpressionProperties when !ignoreAll:
                            builder.Append(EndToDate());
                            break;
                        case StartToInt32OrNullFunctionExpressionProperties when !ignoreAll:
                            builder.Append(StartToInt32OrNull());
                            break;
                        case StartToInt64FunctionExpressionProperties when !ignoreAll:
                            builder.Append(StartToInt64());
                            break;
                        case EndToIntFunctionExpressionProperties when !ignoreAll:
                            builder.Append(EndToInt());
                            break;
                        case StartNowExpressionProperties when !ignoreAll:
                            builder.Append(StartNow());
                            break;
                        case EndNowExpressionProperties when !ignoreAll:
                            builder.Append(EndNow());
                            break;
                        case EndToDateUtcExpressionProperties when !ignoreAll:
                            builder.Append(EndToDateUtc());
                            break;
                        case EndToDateTimeUtcExpressionProperties when !ignoreAll:
                            builder.Append(EndToDateTimeUtc());
                            break;
                    }

                    // Leaves the outer switch after the inner one; tokens with no matching case
                    // write nothing.
                    break;
            }
        }

        // Fragments are joined exactly as appended, with no trimming or spacing fix-up.
        return builder.ToString();
    }
    
    /// <summary>
    /// Wraps a column expression in the conversion calls for `newDataType`. The culture comes from
    /// a data-source parameter named "culture", and the separator is read by blocking on the async
    /// hook. Types with no case here are returned as given, apart from the separator step.
    /// </summary>
    protected string GetCastedColumnNameSelectArgumentBase(string strArg, DataSetFieldDataType newDataType,
        DataSetFieldDataType oldDataType, DataSource? dataSource)
    {
        var culture = dataSource?.Parameters?.FirstOrDefault(p => p.Name == "culture")?.Value;
        var decimalSeparator = GetDbDecimalSeparatorAsync().GetSynchronousResult();
        // For a string going to decimal, the first comma is replaced by the database separator
        // when the culture is "ru" or "es" or the separator is not a comma. For example, "3,5"
        // with the default "." gives replaceOne(x, ',' , '.'), then toFloat64.
        if (oldDataType == DataSetFieldDataType.String &&
            newDataType is DataSetFieldDataType.Decimal or DataSetFieldDataType.Decimal && (culture is "ru" or "es" || decimalSeparator != ","))
        {
            strArg = $"replaceOne({strArg}, ',' , '{decimalSeparator}')";
        }
            
        switch (newDataType)
        {
            case DataSetFieldDataType.Numeric:
                // Normalizes the Unicode text, strips spaces, parses as float, rounds and converts
                // to a 64-bit integer; "1 234,6" fails to parse, while "1 234" becomes 1234.
                strArg = "toInt64(round(toFloat64(replaceAll(normalizeUTF8NFKC(" + strArg + "),' ',''))))";
                break;
            case DataSetFieldDataType.Decimal:
                strArg = "toFloat64(" + strArg + ")";
                break;
            case DataSetFieldDataType.DateTime:
                // Date and time targets all go through the same best-effort parse with millisecond
                // precision in UTC.
                strArg = ParseDateTime64(strArg);
                break;
            case DataSetFieldDataType.Date:
                // The parsed value is cut to its day with `toDate32` in UTC.
                strArg = "toDate32(" + ParseDateTime64(strArg) + ",'UTC')";
                break;
            case DataSetFieldDataType.Time:
                // Keeps only the time of day and returns it as a DateTime in UTC.
                strArg = "toDateTime(toTime(" + ParseDateTime64(strArg) + ",'UTC'),'UTC')";
                break;
            case DataSetFieldDataType.Boolean:
                // NULL stays a typed boolean NULL. "true" or "1" in any letter case give true, and
                // any other text, such as "yes", gives false.
                strArg = $"IF(isNull({strArg}), {"CAST"}(NULL AS Nullable(Boolean)), IF(or(lowerUTF8({strArg})='true',lowerUTF8({strArg})='1'), true, false))";
                break;
        }

        return strArg;
    }
    
    /// <summary>
    /// Precision 3 keeps milliseconds; the zone is fixed to UTC.
    /// </summary>
    private string ParseDateTime64(string strArg) => "parseDateTime64BestEffortOrNull("+strArg+", 3, 'UTC')";

    /// <summary>
    /// Builds a cast for a whole column expression before handing it to the base conversion.
    /// </summary>
    protected string GetCastedStatementRepresentation(string arg, DataSetFieldDataType newDataType,
        DataSetFieldDataType oldDataType, DataSource? dataSource = null, string? culture = null, string? pattern = null)
    {
        // Boolean to string is handled on its own: 1 becomes 'true', any other value 'false', and
        // NULL stays a string NULL.
        if (oldDataType == DataSetFieldDataType.Boolean && newDataType == DataSetFieldDataType.String)
        {
            return $"IF(isNull({arg}), toString(null), IF({arg}=1,'true', 'false'))";
        }
        
        // `nullif` turns empty text into NULL before any parse, so '' going to decimal becomes
        // toFloat64(NULL) rather than a parse of empty text.
        var strArg = "nullif(toString(" + arg + "), '')"; 
        return GetCastedColumnNameSelectArgumentBase(strArg, newDataType, oldDataType, dataSource);
    }
}
