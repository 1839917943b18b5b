/*
 * Turns date and string expression nodes into an ordered list of expression-property fragments:
 * literal SQL-style text pieces plus typed start/end markers. Each Visit method appends to the
 * shared _propertiesList in output order. Child nodes are visited through Access(this), which
 * appends their fragments to the same list. When a child's output is needed more than once, the
 * method records the list count before visiting and snapshots the appended slice with Skip, then
 * re-adds those same objects later with AddRange. Each method first checks IsVisitedChildren for
 * the node's hash and ends by calling MarkNodeAsVisited.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.DateExpression;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.DateExpression.Interface;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.StringExpressions;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;
using ZaldeTec.Formulas.Visitors;
using ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;


namespace ZaldeTec.Formulas.Visitors;

public sealed partial class OldFormulaVisitor : ASTTreeVisitor
{
    #region Date

    /// <summary>
    /// Emits a guarded end-of-month expression: the date and the period are each visited once and
    /// then replayed. The result is NULL when the date falls outside the two literal bounds, when
    /// the period is NaN, or when the date does not parse; otherwise it is the last second of the
    /// target month.
    /// </summary>
    public override void Visit(MonthEndExpressionAstNode node)
    {
        // A node whose hash is already marked adds nothing, so its fragments appear only once in
        // the list.
        if (IsVisitedChildren(node.GetHashNode()))
        {
            return;
        }

        _propertiesList.Add(
            new StringSpecialCharactersExpressionProperties(node.Level, "if((toDate(")
        );

        // Everything the date child appends from this count onward becomes dateProperties, however
        // many fragments that is; the slice is reused four times in total.
        var start = _propertiesList.Count;
        node.Date.Access(this);
        var dateProperties = _propertiesList.Skip(start)
                                            .ToList();

        _propertiesList.Add(
            new StringSpecialCharactersExpressionProperties(
                node.Level,
                ") <= toDate('1970-01-01')) OR (toDate("
            )
        );
        _propertiesList.AddRange(dateProperties);
        _propertiesList.Add(
            new StringSpecialCharactersExpressionProperties(
                node.Level,
                ") >= toDate('2106-01-01')) OR isNaN(toFloat64("
            )
        );

        // Reset so that periodNumberProperties captures the period exactly as written inside
        // isNaN(toFloat64(...)), wrapper included.
        start = _propertiesList.Count;

        if (node.PeriodNumber is not null)
        {
            // A string period is converted with an OrNull function, so non-numeric text becomes
            // null instead of failing; any other node type is wrapped in a cast to long.
            if (node.PeriodNumber.GetASTNodeType() is Core.Enums.ASTNodeType.String)
            {
                _propertiesList.Add(
                    new StringSpecialCharactersExpressionProperties(
                        node.Level,
                        "toInt64OrNull("
                    )
                );
                node.PeriodNumber.Access(this);
                _propertiesList.Add(
                    new StringSpecialCharactersExpressionProperties(node.Level, ")")
                );
            }
            else
            {
                _propertiesList.Add(
                    new StartCastTypeExpressionProperties(node.Level, typeof(long))
                );
                node.PeriodNumber.Access(this);
                _propertiesList.Add(
                    new EndCastTypeExpressionProperties(node.Level, typeof(long))
                );
            }
        }
        else
        {
            // With no period the offset is 0, which makes the expression return the end of the
            // date's own month.
            _propertiesList.Add(
                new StringSpecialCharactersExpressionProperties(node.Level, "0")
            );
        }

        var periodNumberProperties = _propertiesList.Skip(start)
                                                    .ToList();

        _propertiesList.Add(
            new StringSpecialCharactersExpressionProperties(node.Level, "))")
        );
        _propertiesList.Add(
            new StringSpecialCharactersExpressionProperties(
                node.Level,
                " OR parseDateTimeBestEffortOrNull("
            )
        );
        _propertiesList.AddRange(dateProperties);
        _propertiesList.Add(
            new StringSpecialCharactersExpressionProperties(node.Level, " ) is null")
        );
        // The value branch adds period + 1 months, takes the start of that month and subtracts one
        // second. For example, a March date with period 0 moves to April, whose start minus one
        // second is the last second of March 31.
        _propertiesList.Add(
            new StringSpecialCharactersExpressionProperties(
                node.Level,
                @" , NULL, addSeconds(toStartOfMonth(addMonths("
            )
        );

        _propertiesList.AddRange(dateProperties);

        _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ", "));
        _propertiesList.AddRange(periodNumberProperties);
        _propertiesList.Add(
            new StringSpecialCharactersExpressionProperties(node.Level, " + 1)), -1))")
        );

        MarkNodeAsVisited(node.GetHashNode());
    }

    /// <summary>
    /// Emits a now expression between start and end markers. An optional timer-mode argument is
    /// validated and then left out of the output, so the call with no argument and the call with 1
    /// produce the same fragments.
    /// </summary>
    public override void Visit(NowExpressionAstNode node)
    {
        if (IsVisitedChildren(node.GetHashNode()))
        {
            return;
        }

        _propertiesList.Add(new StartNowExpressionProperties());

        if (node.TimerMode is not null)
        {
            var start = _propertiesList.Count;
            node.TimerMode.Access(this);
            // Only the first fragment the timer-mode child appended is inspected; it must be a
            // number property whose text parses as the integer 1.
            var timerModeProperty = _propertiesList.Skip(start)
                                                   .First();

            if (timerModeProperty is not
                NumberExpressionProperties numberExpressionProperties)
            {
                throw new ArgumentException(
                    "Timer mode argument should be empty or 1"
                );
            }

            if (!int.TryParse(numberExpressionProperties.Expression, out var number) || number != 1)
            {
                throw new ArgumentException(
                    "Timer mode argument should be empty or 1"
                );
            }

            // Removes the validated timer-mode fragment at its recorded position, so it never
            // reaches the output.
            _propertiesList.RemoveAt(start);
        }

        _propertiesList.Add(new EndNowExpressionProperties());

        MarkNodeAsVisited(node.GetHashNode());
    }

    /// <summary>
    /// Emits a validated date constructor of the form nullif(if(month in 1..12 AND day in 1..last
    /// day of that month, makeDate(y, m, d), fallback), fallback). Any invalid combination
    /// therefore yields the fallback, and nullif turns that into NULL.
    /// </summary>
    public override void Visit(MakeDateExpressionAstNode node)
    {
        if (IsVisitedChildren(node.GetHashNode()))
        {
            return;
        }

        IASTNode year = node.Year;
        IASTNode? month = null;
        IASTNode? day = null;

        // Day is used only when month is also present; a day given without a month is ignored, and
        // a missing part defaults to 1.
        if (node.Month is not null && node.Day is null)
        {
            month = node.Month;
        }
        else if (node.Month is not null && node.Day is not null)
        {
            month = node.Month;
            day = node.Day;
        }

        _propertiesList.Add(
            new StringSpecialCharactersExpressionProperties(
                node.Level,
                @"nullif(if("
            )
        );
        List<IBaseExpressionProperties>? monthProperties = null;

        if (month is not null)
        {
            // The month is captured after its optional string-to-int wrapper, so the captured
            // slice can be replayed inside the makeDate calls with the conversion included.
            var start = _propertiesList.Count;

            if (month.GetASTNodeType() is Core.Enums.ASTNodeType.String)
            {
                _propertiesList.Add(
                    new StartToInt32OrNullFunctionExpressionProperties(node.Level)
                );
                month.Access(this);
                _propertiesList.Add(
                    new EndToIntFunctionExpressionProperties(node.Level)
                );
            }
            else
            {
                month.Access(this);
            }

            monthProperties = _propertiesList.Skip(start)
                                             .ToList();
        }
        else
        {
            _propertiesList.Add(
                new StringSpecialCharactersExpressionProperties(node.Level, "1")
            );
        }

        _propertiesList.Add(
            new StringSpecialCharactersExpressionProperties(
                node.Level,
                " BETWEEN 1 AND 12 AND "
            )
        );

        List<IBaseExpressionProperties>? dayProperties = null;

        if (day is not null)
        {
            var start = _propertiesList.Count;

            if (day.GetASTNodeType() is Core.Enums.ASTNodeType.String)
            {
                _propertiesList.Add(
                    new StartToInt32OrNullFunctionExpressionProperties(node.Level)
                );
                day.Access(this);
                _propertiesList.Add(
                    new EndToIntFunctionExpressionProperties(node.Level)
                );
            }
            else
            {
                day.Access(this);
            }

            dayProperties = _propertiesList.Skip(start)
                                           .ToList();
        }
        else
        {
            _propertiesList.Add(
                new StringSpecialCharactersExpressionProperties(node.Level, "1")
            );
        }

        // The day's upper bound is the last day of the month built from year, month and day 1. For
        // example, month 2 with day 30 fails this test in every year, so the fallback is chosen.
        _propertiesList.Add(
            new StringSpecialCharactersExpressionProperties(
                node.Level,
                " BETWEEN 1 AND toDayOfMonth(toLastDayOfMonth(makeDate("
            )
        );

        // The year is emitted for the first time here, inside the last-day check, and is captured
        // so it can be replayed in the final makeDate.
        var start2 = _propertiesList.Count;

        if (year.GetASTNodeType() is Core.Enums.ASTNodeType.String)
        {
            _propertiesList.Add(
                new StartToInt32OrNullFunctionExpressionProperties(node.Level)
            );
            year.Access(this);
            _propertiesList.Add(
                new EndToIntFunctionExpressionProperties(node.Level)
            );
        }
        else
        {
            year.Access(this);
        }

        var yearProperties = _propertiesList.Skip(start2)
                                            .ToList();

        _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ","));

        if (month is not null)
        {
            _propertiesList.AddRange(monthProperties!);
        }
        else
        {
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "1"));
        }

        // Closes the bound check and opens the makeDate that is returned when both range tests
        // pass.
        _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ", 1))), makeDate("));

        _propertiesList.AddRange(yearProperties);
        _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ","));

        if (month is not null)
        {
            _propertiesList.AddRange(monthProperties!);
        }
        else
        {
            _propertiesList.Add(
                new StringSpecialCharactersExpressionProperties(node.Level, "1")
            );
        }

        _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ","));

        if (day is not null)
        {
            _propertiesList.AddRange(dayProperties!);
        }
        else
        {
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "1"));
        }

        // Supplies the fallback for the if and the same value as the nullif comparison, so invalid
        // input ends as NULL.
        _propertiesList.Add(
            new StringSpecialCharactersExpressionProperties(
                node.Level,
                ") , toDate('1970-01-01')), toDate('1970-01-01'))"
            )
        );

        MarkNodeAsVisited(node.GetHashNode());
    }

    #endregion

    #region Strings

    /// <summary>
    /// Builds a left-substring call: text, a comma, the offset, then a closing parenthesis after
    /// the start marker.
    /// </summary>
    public override void Visit(StringLeftExpressionAstNode node)
    {
        if (IsVisitedChildren(node.GetHashNode()))
        {
            return;
        }

        _propertiesList.Add(new StartLeftExpressionProperties());

        // Text that is not already a string node is wrapped in to-string markers, so numbers and
        // other values are converted before slicing.
        if (node.Text.GetASTNodeType() is not Core.Enums.ASTNodeType.String)
        {
            _propertiesList.Add(new StartToStringFunctionExpressionProperties(node.Level));
            node.Text.Access(this);
            _propertiesList.Add(new EndToStringFunctionExpressionProperties(node.Level));
        }
        else
        {
            node.Text.Access(this);
        }

        _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ","));

        node.Offset.Access(this);

        _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ")"));

        MarkNodeAsVisited(node.GetHashNode());
    }

    /// <summary>
    /// Builds the right-substring call in the same way as the left one, with only the start marker
    /// differing.
    /// </summary>
    public override void Visit(StringRightExpressionAstNode node)
    {
        if (IsVisitedChildren(node.GetHashNode()))
        {
            return;
        }

        _propertiesList.Add(new StartRightExpressionProperties());

        if (node.Text.GetASTNodeType() is not Core.Enums.ASTNodeType.String)
        {
            _propertiesList.Add(new StartToStringFunctionExpressionProperties(node.Level));
            node.Text.Access(this);
            _propertiesList.Add(new EndToStringFunctionExpressionProperties(node.Level));
        }
        else
        {
            node.Text.Access(this);
        }

        _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ","));

        node.Offset.Access(this);

        _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ")"));

        MarkNodeAsVisited(node.GetHashNode());
    }

    /// <summary>
    /// Builds if(start = 0, '', mid(text, start[, count])). A start of 0 therefore returns an empty
    /// string instead of being passed to the substring function.
    /// </summary>
    public override void Visit(StringMidExpressionAstNode node)
    {
        if (IsVisitedChildren(node.GetHashNode()))
        {
            return;
        }

        _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "if( "));

        // Start is visited once and captured, because it appears both in the zero test and as the
        // second argument of the substring call.
        var start = _propertiesList.Count;

        node.Start.Access(this);

        var startProperties = _propertiesList.Skip(start)
                                             .ToList();
        _propertiesList.Add(
            new StringSpecialCharactersExpressionProperties(
                node.Level,
                "= 0, '',"
            )
        );

        _propertiesList.Add(new StartMidExpressionProperties());

        if (node.Text.GetASTNodeType() is not Core.Enums.ASTNodeType.String)
        {
            _propertiesList.Add(new StartToStringFunctionExpressionProperties(node.Level));
            node.Text.Access(this);
            _propertiesList.Add(new EndToStringFunctionExpressionProperties(node.Level));
        }
        else
        {
            node.Text.Access(this);
        }

        _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ","));

        _propertiesList.AddRange(startProperties);

        // Count is optional; when it is absent, the substring call receives only text and start.
        if (node.Count is not null)
        {
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ","));
            node.Count.Access(this);
        }

        // The first parenthesis closes the call opened by the mid start marker; the next one
        // closes the enclosing if.
        _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ")"));

        _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ")"));

        MarkNodeAsVisited(node.GetHashNode());
    }

    #endregion
}
