/*
 * Turns a flat, ordered list of formula expression tokens into one SQL expression string for a
 * dashboard item, appending one fragment per token to a StringBuilder. Start and end marker tokens
 * bracket function calls, casts, conditions and divisions, so the output is only well formed when
 * the list pairs them, and the method itself does not check the pairing. Field tokens resolve to
 * columns of CTEs that were built earlier and are found by UId. Dimension tokens resolve to
 * columns of the main query or of a dimension subquery. Local counters and flags carry state from
 * token to token: aggregation depth, suppression of dimension conditions in total mode, open
 * string functions and an AssumeNotNull wrapper. Division denominators come from a recursive call
 * on the end token's own list.
 */
using ZaldeTec.Core.Classes;
using ZaldeTec.Core.Classes.DynLinqExtensions;
using ZaldeTec.Core.Enums.ClientDbTable;
using ZaldeTec.Core.Enums.DataConfig;
using ZaldeTec.Core.Enums.FormulaSource;
using ZaldeTec.Core.Enums.Keys;
using ZaldeTec.Core.Enums.NativeGardeBex;
using ZaldeTec.Core.Enums.GardeBex;
using ZaldeTec.Core.Enums.Schema;
using ZaldeTec.Core.Extensions.StringExt;
using ZaldeTec.Core.Interfaces.DataHandlers;
using ZaldeTec.Core.Interfaces.DataHandlers.BigNumberAggregations;
using ZaldeTec.Core.Interfaces.General;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.Shared.Enums.DataConfig;
using ZaldeTec.Shared.Enums.Serillization;
using ZaldeTec.Shared.Interfaces.ClientDbTable;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.SerializationTypes.DashboardItem.AggsAndTotals;
using ZaldeTec.SerializationTypes.DashboardItem.BigNumberAggregations;
using ZaldeTec.SerializationTypes.DashboardItem.BigNumberAggregations.CubeOlap.TecDimension;
using ZaldeTec.SerializationTypes.DashboardItem.ConditionalFormatting;
using ZaldeTec.SerializationTypes.DashboardItem.SpecializedVisualitationProperties;
using ZaldeTec.SerializationTypes.Formulas;
using ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;
using ZaldeTec.SerializationTypes.ProcessModels.DynamicDashboardItemConfigs;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Localization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Interfaces.Formulas;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;
using ZaldeTec.Core.Interfaces.Formulas.Extension;
using ZaldeTec.DataHandlers.BigNumberAggregations;
using ZaldeTec.ExternalUserImport;
using ZaldeTec.Shared.Interfaces.DashboardItem;
using ZALDETEC.Clickhouse;
using static ZaldeTec.Core.Enums.Keys.RegEx;

// ReSharper disable ForCanBeConvertedToForeach LoopCanBeConvertedToQuery PossibleNullReferenceException

namespace ZaldeTec.DataHandlers
{
    public abstract partial class AbstractDatabaseHandler : AbstractDataHandler, IDatabaseSource
    {
        /// <summary>
        /// When total is true the SQL is for a totals row: dimension values become NULL and
        /// conditions bracketed by dimension markers collapse to a false literal.
        /// dimensionSubQueryAlias qualifies dimension and IsNull columns, and MainQuery is used
        /// when it is null. cteBuilders must already hold a builder for every UId that a field
        /// token references. The cancellation token is only passed on, to the decimal separator
        /// lookup and to the recursive division call.
        /// </summary>
        public virtual async Task<string> ConvertExpressionPropertiesToSqlAsync(List<IBaseExpressionProperties> expressionPropertiesList, IDashboardItem item, IDictionary<string, DataConfig> dataConfigs, bool total, List<CTEBuilder> cteBuilders, string dimensionSubQueryAlias, CancellationToken cToken)
        {
            // In SQL mode no token is converted and an empty string is returned, even when the
            // list is not empty.
            if (item.Properties.IsSqlMode == true)
            {
                return string.Empty;
            }

            var sb = new System.Text.StringBuilder();
            // Depth of nested aggregation markers; every other token is dropped while it is above
            // zero. Example: Start, A, Start, B, End, C, End, D gives depths 1, 1, 2, 2, 1, 1, 0,
            // 0, so only D is emitted.
            var ifConditionIdentifier = 0;
            // Set only in total mode, between StartConditionWithDimension and
            // EndConditionWithDimension. While it is set, most tokens append nothing, so the
            // bracketed condition is replaced by a single false literal.
            var ignoreConditionWithDimension = false;

            // Counts string function starts (Left, Right, Mid, the trims, Upper, Lower,
            // Capitalize, Len, Replace, Subfield). In total mode a closing parenthesis string
            // token lowers it again.
            var ignoreFunctionParameterDivider = 0;

            // True while inside an AssumeNotNull wrapper. It changes how a dimension token is
            // written in total mode.
            var assumeNotNull = false;

            // Tokens are handled strictly in list order and none is revisited, so the order of the
            // list is the order of the SQL text.
            foreach (var e in expressionPropertiesList)
            {
                switch (e)
                {
                    // Aggregation markers are counted before any other check, so they are tracked
                    // even while a dimension condition is being suppressed.
                    case StartAggrGardeBexExpressionProperties _:
                        ifConditionIdentifier++;
                        break;

                    // An end marker without a matching start drives the depth below zero. Only a
                    // positive depth suppresses output, so tokens keep being emitted in that case.
                    case EndAggrGardeBexExpressionProperties _:
                        ifConditionIdentifier--;
                        break;

                    default:
                    {
                        //ignore contents of a aggregation function
                        if (ifConditionIdentifier > 0)
                        {
                            // Every token inside an aggregation is skipped, including dimension
                            // condition markers, IF parts and AssumeNotNull markers, so none of
                            // the flags can change there.
                            break;
                        }

                        // Cases are tested from top to bottom, and a token that matches several
                        // patterns is handled by the first one. A token type with no case appends
                        // nothing.
                        switch (e)
                        {
                            case IsNullExpressionProperties p:
                                // In total mode, or inside a suppressed dimension condition, the
                                // null check on the column is replaced by DefaultIsNullValue.
                                // Otherwise IsNull is applied to the token's title as a quoted
                                // column of the dimension subquery or of MainQuery.
                                sb.Append(ignoreConditionWithDimension || total ? DefaultIsNullValue : IsNull($"{QuoteIdentifier(dimensionSubQueryAlias ?? "MainQuery")}.{QuoteIdentifier(p.Title)}"));
                                break;

                            case StartIsNullExpressionProperties _:
                                // This guard repeats in nearly every case below: while a dimension
                                // condition is being suppressed, the token contributes nothing.
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                sb.Append(StartIsNull());
                                break;

                            case EndIsNullExpressionProperties _:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                sb.Append(EndIsNull());
                                break;

                            // The when clause lets a null token match here only outside a
                            // suppressed condition.
                            case INullExpressionProperties _ when !ignoreConditionWithDimension:
                                sb.Append(" null ");
                                break;

                            case StartDivisionExpressionProperties _:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                // The divide sign is written here, followed by the opening of the
                                // zero-division guard. The denominator itself is produced by the
                                // matching end token.
                                sb.Append(" / ");
                                sb.Append(CheckForZeroDivisionStart());
                                break;

                            case EndDivisionExpressionProperties p:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                // The denominator comes from the end token's own PropertiesList,
                                // converted by a recursive call with the same arguments. That call
                                // starts with fresh counters and flags, so an enclosing
                                // AssumeNotNull does not carry into it.
                                var right = await ConvertExpressionPropertiesToSqlAsync(p.PropertiesList, item, dataConfigs, total, cteBuilders, dimensionSubQueryAlias, cToken);

                                // CheckForZeroDivisionEnd receives the finished denominator text
                                // and closes the guard opened at the start token.
                                sb.Append(CheckForZeroDivisionEnd(right));
                                break;


                            // Selected-count tokens are written as a column of the CTE that
                            // computed them, not as an inline count.
                            case GetSelectedCountExpressionProperties p:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                // First throws if no builder in cteBuilders contains the UId, so
                                // the CTE for every selection token must be built beforehand. The
                                // column name is then read from that builder's UidSelectArguments.
                                var cteBuilderS = cteBuilders.First(w => w.ContainsUid(p.UId));

                                var columnS = cteBuilderS.UidSelectArguments[p.UId];

                                sb.Append($"{QuoteIdentifier(cteBuilderS.CteAlias)}.{QuoteIdentifier(columnS)}");
                                break;

                            case GetFieldSelectedExpressionProperties p:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                // This is the same lookup as the selected-count case: the first
                                // builder holding the UId supplies both the CTE alias and the
                                // column.
                                var cteBuilderF = cteBuilders.First(w => w.ContainsUid(p.UId));

                                var columnF = cteBuilderF.UidSelectArguments[p.UId];

                                sb.Append($"{QuoteIdentifier(cteBuilderF.CteAlias)}.{QuoteIdentifier(columnF)}");
                                break;

                            case StartIfExpressionProperties _:
                                // IF parts have no suppression guard. In total mode the IF, THEN,
                                // ELSE and END keywords therefore stay in the output, and only the
                                // suppressed condition between them becomes the false literal.
                                sb.Append($"{ExpressionBuilder.IfStart()} ");
                                break;

                            case ThenIfExpressionProperties _:
                                sb.Append($"{ExpressionBuilder.IfThen()} ");
                                break;

                            case ElseIfExpressionProperties p:
                                // The ELSE value is taken from the token's Expression and written
                                // as is, without escaping or quoting.
                                sb.Append($"{ExpressionBuilder.IfElse()} {p.Expression} ");
                                break;

                            case EndIfExpressionProperties _:
                                sb.Append($" {ExpressionBuilder.IfEnd()}");
                                break;

                            case NullConstantsExpressionProperties _:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                // Constants are written with a leading space so that they do not
                                // merge with the text of the previous token.
                                sb.Append($" {NullConstant}");
                                break;

                            case TrueConstantsExpressionProperties _:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                sb.Append($" {TrueConstant}");
                                break;

                            case FalseConstantsExpressionProperties _:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                sb.Append($" {FalseConstant}");
                                break;

                            case StartConditionWithDimension _:
                                // Outside total mode the marker is ignored, and the tokens it
                                // brackets are emitted normally.
                                if (!total)
                                {
                                    break;
                                }

                                // In total mode the text of bool.FalseString stands in for the
                                // whole condition, and suppression begins with the next token.
                                sb.Append(bool.FalseString);

                                ignoreConditionWithDimension = true;
                                break;

                            case EndConditionWithDimension _:
                                if (!total)
                                {
                                    break;
                                }

                                // Suppression ends here, and tokens after this marker are emitted
                                // again.
                                ignoreConditionWithDimension = false;
                                break;

                            // A dimension token refers to the grouping column of the current row,
                            // or to none at all in a totals row.
                            case DimensionExpressionProperties p:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                if (total)
                                {
                                    // A totals row is not split by dimension, so NULL is written.
                                    // Inside AssumeNotNull, the NULL is passed through
                                    // GetCastToStringRepresentation with false instead of being
                                    // written bare.
                                    var dimensionValue = assumeNotNull ? ExpressionBuilder.GetCastToStringRepresentation("NULL", false) : "NULL";

                                    sb.Append(dimensionValue);
                                }
                                else
                                {
                                    // The column name is the title of the first data entry, across
                                    // all data configs, whose title equals the token's title. When
                                    // none matches, the token's own title is used. The quoted
                                    // reference is wrapped in parentheses.
                                    var dimensionName = dataConfigs.Values.SelectMany(s => s.Data).FirstOrDefault(s => s.Properties.Title == p.Title)?.Properties?.Title ?? p.Title;

                                    sb.Append($"({QuoteIdentifier(dimensionSubQueryAlias ?? "MainQuery")}.{QuoteIdentifier(dimensionName)})");
                                }
                                break;

                            case StringExpressionProperties _:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                // Plain strings jump to the special-character case, because both
                                // carry their text in Expression and one escape path serves both.
                                goto case StringSpecialCharactersExpressionProperties; //name and expression value is stored in same way

                            case StringSpecialCharactersExpressionProperties _:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                var expression = ((IValueExpression)e).Expression;

                                // In total mode a closing parenthesis string token closes one
                                // counted string function. The positive check keeps the counter
                                // from going below zero.
                                if (total && ignoreFunctionParameterDivider > 0 && expression is ")")
                                {
                                    ignoreFunctionParameterDivider--;
                                }

                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                // The text is passed through ExpressionBuilder.EscapeString before
                                // it is appended.
                                sb.Append($"{ExpressionBuilder.EscapeString(expression)}");
                                break;

                            case LogicAndExpressionProperties _:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                // And tokens share the Or handling, since both expose their
                                // operator through ILogicExpressionProperties.
                                goto case LogicOrExpressionProperties;

                            case LogicOrExpressionProperties _:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                var op = ((ILogicExpressionProperties)e).Operator;

                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                // The operator text is appended without added spaces, so the
                                // spacing comes from the neighbouring tokens.
                                sb.Append($"{op}");
                                break;

                            case CompareOperatorExpressionProperties p:
                                if (ignoreConditionWithDimension || ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                // Comparison operators are likewise appended as they are stored on
                                // the token.
                                sb.Append($"{p.Operator}");
                                break;

                            case MathOperationExpressionProperties p:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                // Arithmetic operators are stored in Expression and appended
                                // unchanged.
                                sb.Append($"{p.Expression}");
                                break;

                            case NumberExpressionProperties p:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                // Decimal commas become the database separator: with a separator
                                // of ".", the token 3,5 is written as " 3.5". The separator is
                                // fetched asynchronously once for each number token.
                                sb.Append($" {p.Expression.Replace(",", await GetDbDecimalSeparatorAsync(cToken))}");
                                break;

                            case StartToDecimalFunctionExpressionProperties _:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                // Conversions come as start and end pairs, and the tokens between
                                // them form the argument.
                                sb.Append($"{this.StartToDecimal()}");

                                break;

                            case EndToDecimalFunctionExpressionProperties _:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                sb.Append($"{EndToDecimal()}");

                                break;

                            case StartToStringFunctionExpressionProperties _:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                sb.Append($"{this.StartToString()}");

                                break;

                            case EndToStringFunctionExpressionProperties _:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                sb.Append($"{EndToString()}");

                                break;

                            //gardebex expression
                            case ISimpleExpressionProperties s:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                var uid = s.UId;

                                var cteBuilder = cteBuilders.First(w => w.ContainsUid(uid));

                                var field = cteBuilder.UidSelectArguments[uid];

                                // Cases are tested in order, so this interface case only sees
                                // tokens that no earlier case matched. When the token is
                                // coalescable, a missing CTE value is read as 0 through COALESCE
                                // instead of staying NULL.
                                sb.Append(s.Coalescable ? $"COALESCE ({QuoteIdentifier(cteBuilder.CteAlias)}.{QuoteIdentifier(field)}, 0)" : $"{QuoteIdentifier(cteBuilder.CteAlias)}.{QuoteIdentifier(field)}");
                                break;

                            case ConcatExpressionProperties _:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                // Writes the database's concatenation operator between the
                                // surrounding operands.
                                sb.Append(ExpressionBuilder.ConcatOperator());

                                break;

                            case StartCoalesceFunctionExpressionProperties _:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                sb.Append($"{ExpressionBuilder.StartCoalesce()}");

                                break;

                            case EndCoalesceFunctionExpressionProperties p:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                // The closing part of the coalesce call is built by EndCoalesce
                                // from the end token's Expression.
                                sb.Append($"{ExpressionBuilder.EndCoalesce(p.Expression)}");

                                break;

                            case StartRoundMathExpressionProperties _:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                // Round, Floor, Ceil and Abs each open a call that the shared
                                // EndMath token closes with a plain parenthesis.
                                sb.Append($"{ExpressionBuilder.StartMathFunctionRound()}");

                                break;

                            case StartFloorMathExpressionProperties _:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                sb.Append($"{ExpressionBuilder.StartMathFunctionFloor()}");

                                break;

                            case StartCeilMathExpressionProperties _:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                sb.Append($"{ExpressionBuilder.StartMathFunctionCeil()}");

                                break;

                            case StartAbsMathExpressionProperties _:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                sb.Append($"{ExpressionBuilder.StartMathFunctionAbs()}");

                                break;

                            case EndMathExpressionProperties _:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                // This parenthesis closes whichever math function was opened last;
                                // the token does not record which one that was.
                                sb.Append(")");

                                break;

                            case StartCastTypeExpressionProperties p:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                // The target type is passed to both the start and the end of the
                                // cast, and each half is written from it.
                                sb.Append($"{this.StartCastType(p.Type)}");

                                break;

                            case EndCastTypeExpressionProperties p:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                sb.Append($"{this.EndCastType(p.Type)}");

                                break;


                            case StartLeftExpressionProperties _:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                // Each string function start raises the open-function count before
                                // writing its opening call; the same holds for the string function
                                // cases that follow.
                                ignoreFunctionParameterDivider++;

                                sb.Append($"{ExpressionBuilder.StartLeftFunction()}");

                                break;

                            case StartRightExpressionProperties _:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                ignoreFunctionParameterDivider++;

                                sb.Append($"{ExpressionBuilder.StartRightFunction()}");

                                break;

                            case StartMidExpressionProperties _:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                ignoreFunctionParameterDivider++;

                                sb.Append($"{ExpressionBuilder.StartMidFunction()}");

                                break;

                            case StartLtrimExpressionProperties _:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                ignoreFunctionParameterDivider++;

                                sb.Append($"{ExpressionBuilder.StartLtrimFunction()}");

                                break;

                            case StartRtrimExpressionProperties _:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                ignoreFunctionParameterDivider++;

                                sb.Append($"{ExpressionBuilder.StartRtrimFunction()}");

                                break;

                            case StartTrimExpressionProperties _:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                ignoreFunctionParameterDivider++;

                                sb.Append($"{ExpressionBuilder.StartTrimFunction()}");

                                break;

                            case StartUpperExpressionProperties _:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                ignoreFunctionParameterDivider++;

                                sb.Append($"{ExpressionBuilder.StartUpperFunction()}");

                                break;

                            case StartLowerExpressionProperties _:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                ignoreFunctionParameterDivider++;

                                sb.Append($"{ExpressionBuilder.StartLowerFunction()}");

                                break;

                            case StartCapitalizeExpressionProperties _:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                ignoreFunctionParameterDivider++;

                                sb.Append($"{ExpressionBuilder.StartCapitalizeFunction()}");

                                break;

                            case StartLenExpressionProperties _:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                ignoreFunctionParameterDivider++;

                                sb.Append($"{ExpressionBuilder.StartLenFunction()}");

                                break;

                            case StartReplaceExpressionProperties _:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                ignoreFunctionParameterDivider++;

                                sb.Append($"{ExpressionBuilder.StartReplaceFunction()}");

                                break;

                            case StartSubfieldExpressionProperties _:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                ignoreFunctionParameterDivider++;

                                sb.Append($"{ExpressionBuilder.StartSubfieldFunction()}");

                                break;

                            case AssumeNotNullFunctionExpressionProperties _:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                // Opens the AssumeNotNull wrapper and sets the flag that dimension
                                // tokens read in total mode.
                                sb.Append(AssumeNotNull());
                                assumeNotNull = true;

                                break;

                            case EndAssumeNotNullFunctionExpressionProperties _:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                // A plain parenthesis closes the wrapper and clears the flag.
                                sb.Append(")");
                                assumeNotNull = false;

                                break;

                            case DateExpressionProperties t:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                // A missing date becomes an empty string before
                                // CastToDateRepresentation, so the cast helper never receives
                                // null.
                                sb.Append($"{CastToDateRepresentation(t.Date ?? "")}");
                                break;

                            case ToDateTimeExpressionProperties t:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                // The same null-to-empty rule applies to date-time literals before
                                // CastToDateTimeRepresentation.
                                sb.Append($"{CastToDateTimeRepresentation(t.DateTime ?? "")}");
                                break;

                            case StartToDateTimeExpressionProperties _:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                sb.Append(StartToDateTime());
                                break;

                            case StartToDateExpressionProperties _:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                sb.Append(StartToDate());
                                break;

                            case StartTryToDateTimeExpressionProperties _:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                sb.Append(StartTryToDateTime());
                                break;

                            case StartDateExpressionProperties _:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                sb.Append(StartDateFunction());
                                break;

                            case TodayExpressionProperties _:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                sb.Append(TodayFunction());
                                break;

                            case StartIntervalExpressionProperties _:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                // An interval is written in two parts: IntervalFunction opens it
                                // here, and the end token later appends its IntervalType, with
                                // spaces around it, after the amount tokens.
                                sb.Append(IntervalFunction());
                                break;

                            case EndIntervalExpressionProperties t:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                sb.Append($" {t.IntervalType} ");
                                break;

                            case EndDateExpressionProperties _:
                            case EndTryToDateTimeExpressionProperties _:
                            case EndToDateTimeExpressionProperties _:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                // These three end tokens share StandardEndFunction, while
                                // EndToDate below has its own closing.
                                sb.Append(StandardEndFunction());
                                break;

                            case EndToDateExpressionProperties _:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                sb.Append(EndToDate());
                                break;

                            case StartToInt32OrNullFunctionExpressionProperties _:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                // Both integer conversions close with EndToInt, so only their
                                // openings differ.
                                sb.Append(StartToInt32OrNull());

                                break;
                            case StartToInt64FunctionExpressionProperties _:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                sb.Append(StartToInt64());

                                break;

                            case EndToIntFunctionExpressionProperties _:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                sb.Append(EndToInt());
                                break;

                            case StartNowExpressionProperties _:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                // StartNow and EndNow are appended as two separate fragments
                                // around whatever tokens lie between them.
                                sb.Append(StartNow());
                                break;

                            case EndNowExpressionProperties _:
                                if (ignoreConditionWithDimension)
                                {
                                    break;
                                }

                                sb.Append(EndNow());
                                break;
                        }

                        // Leaves the outer default block after the inner switch has run for the
                        // token.
                        break;
                    }
                }
            }

            // Returns the fragments joined in order. An empty list, or one made only of skipped
            // tokens, yields an empty string.
            return (sb.ToString());
        }
    }
}
