/*
 * Translates three date-period AST nodes (year start, year end, month start) into a flat sequence
 * of expression property tokens. Joined in order, the tokens spell a SQL conditional built from
 * functions such as toDate, addMonths, addYears and toStartOfMonth. Each Visit appends to the
 * shared _propertiesList and visits each child node once. It then copies the tokens that child
 * produced and splices those copies back in wherever the child's value is needed again. The
 * emitted if(...) yields NULL when the date is outside 1970-01-01 to 2106-01-01, cannot be parsed,
 * or a month or period argument is NaN; otherwise it yields the computed boundary.
 */
using ZaldeTec.Core;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.DateExpression;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;
using ZaldeTec.SerializationTypes.Formulas;
using ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;
using System.Collections.Generic;
using System.Linq;

namespace ZaldeTec.Formulas.Visitors
{
    public sealed partial class OldFormulaVisitor : ASTTreeVisitor
    {
        // DATETIME
        public override void Visit(YearStartExpressionAstNode node)
        {
            // Returns before emitting anything when this node's hash is already recorded as
            // visited; the mark is only set at the end, after every token for the node has been
            // appended.
            if (IsVisitedChildren(node.GetHashNode()))
            {
                return;
            }

            // Opens the if( whose first argument is a chain of OR-ed NULL guards; the leading
            // toDate( wraps the first copy of the date tokens.
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "if((toDate("));

            // Records the list length so the slice the date child appends can be copied
            // afterwards; the child is visited once, and the copy is re-added further down
            // wherever the date is needed again.
            var beginInprossesing = _propertiesList.Count;
            node.Date.Access(this);
            var resultDateDefinitions = _propertiesList.Skip(beginInprossesing).ToList();

            // The second copy of the date feeds the upper-bound check against 2106-01-01.
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ") <= toDate('1970-01-01')) OR (toDate("));

            _propertiesList.AddRange(resultDateDefinitions);

            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ") >= toDate('2106-01-01')) OR isNaN(toFloat64("));

            // Month tokens are captured with no surrounding text so they can be reused bare in the
            // range checks and in the month offset; a missing first month becomes the literal 1.
            var beginInprossesing1 = _propertiesList.Count;
            if (node.YearFirstMonth is not null)
            {
                node.YearFirstMonth.Access(this);
            }
            else
            {
                _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "1"));
            }
            var resultMonthDefinition = _propertiesList.Skip(beginInprossesing1).ToList();

            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ")) OR isNaN(toFloat64("));
            var beginInprossesing2 = _propertiesList.Count;
            // Text-typed periods go through toInt64OrNull so non-numeric text becomes NULL, and
            // other types are wrapped in long cast markers. The snapshot includes these wrappers,
            // so every replay converts the same way. A missing period becomes 0.
            if (node.PeriodNumber is not null)
            {
                if (node.PeriodNumber.GetASTNodeType() == ASTNodeType.String)
                {
                    _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "toInt64OrNull("));
                    node.PeriodNumber.Access(this);
                    _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ")"));
                }
                else
                {
                    _propertiesList.Add(new StartCastTypeExpressionProperties(node.Level, typeof(long)));
                    node.PeriodNumber.Access(this);
                    _propertiesList.Add(new EndCastTypeExpressionProperties(node.Level, typeof(long)));
                }

            }
            else
            {
                _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "0"));
            }
            var resultYearDefinition = _propertiesList.Skip(beginInprossesing2).ToList();

            // Rejects first-month values outside 1..12 and dates that
            // parseDateTimeBestEffortOrNull cannot read.
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ")) OR "));
            _propertiesList.AddRange(resultMonthDefinition);
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, " < 1 OR "));
            _propertiesList.AddRange(resultMonthDefinition);
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, " > 12 OR parseDateTimeBestEffortOrNull( "));
            _propertiesList.AddRange(resultDateDefinitions);
            // Value branch: shift the date back by (its month minus the first month) months, add
            // the period in years, then take the month start. Example: date 2023-05-10, first
            // month 4, period 0 gives an offset of -(5 - 4) = -1, so 2023-04-10, then 2023-04-01
            // 00:00:00.
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, $" ) is null, {$"NULL"}, toDateTime(toStartOfMonth(addYears(addMonths("));
            _propertiesList.AddRange(resultDateDefinitions);

            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ", -(toMonth(toDate("));
            _propertiesList.AddRange(resultDateDefinitions);

            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ")) - "));
            _propertiesList.AddRange(resultMonthDefinition);
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ")), "));
            _propertiesList.AddRange(resultYearDefinition);

            // The four parentheses close addYears, toStartOfMonth, toDateTime and the outer if.
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "))))"));

            MarkNodeAsVisited(node.GetHashNode());
        }

        /// <summary>
        /// Emits the same guards and month and period handling as the year-start visit. Only the
        /// value branch differs, producing the last second of the period rather than its first.
        /// </summary>
        public override void Visit(YearEndExpressionAstNode node)
        {
            if (IsVisitedChildren(node.GetHashNode()))
            {
                return;
            }

            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "if((toDate("));

            var beginInprossesing = _propertiesList.Count;
            node.Date.Access(this);
            var resultDateDefinitions = _propertiesList.Skip(beginInprossesing).ToList();

            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ") <= toDate('1970-01-01')) OR (toDate("));

            _propertiesList.AddRange(resultDateDefinitions);

            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ") >= toDate('2106-01-01')) OR isNaN(toFloat64("));

            var beginInprossesing1 = _propertiesList.Count;
            if (node.YearFirstMonth is not null)
            {
                node.YearFirstMonth.Access(this);
            }
            else
            {
                _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "1"));
            }
            var resultMonthDefinition = _propertiesList.Skip(beginInprossesing1).ToList();

            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ")) OR isNaN(toFloat64("));
            var beginInprossesing2 = _propertiesList.Count;
            if (node.PeriodNumber is not null)
            {
                if (node.PeriodNumber.GetASTNodeType() == ASTNodeType.String)
                {
                    _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "toInt64OrNull("));
                    node.PeriodNumber.Access(this);
                    _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ")"));
                }
                else
                {
                    _propertiesList.Add(new StartCastTypeExpressionProperties(node.Level, typeof(long)));
                    node.PeriodNumber.Access(this);
                    _propertiesList.Add(new EndCastTypeExpressionProperties(node.Level, typeof(long)));
                }

            }
            else
            {
                _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "0"));
            }
            var resultYearDefinition = _propertiesList.Skip(beginInprossesing2).ToList();

            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ")) OR "));
            _propertiesList.AddRange(resultMonthDefinition);
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, " < 1 OR "));
            _propertiesList.AddRange(resultMonthDefinition);
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, " > 12 OR parseDateTimeBestEffortOrNull( "));
            _propertiesList.AddRange(resultDateDefinitions);
            // The value branch uses addSeconds instead of toDateTime so the result can step back
            // one second from a month start.
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, " ) is null, NULL, addSeconds(toStartOfMonth(addYears(addMonths("));
            _propertiesList.AddRange(resultDateDefinitions);

            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ", -(toMonth(toDate("));
            _propertiesList.AddRange(resultDateDefinitions);

            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ")) - "));
            _propertiesList.AddRange(resultMonthDefinition);
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ")), "));
            _propertiesList.AddRange(resultYearDefinition);

            // Adds one extra year before taking the month start, then subtracts one second.
            // Example: 2023-05-10, first month 4, period 0 gives 2023-04-10, plus one year
            // 2024-04-10, month start 2024-04-01, minus one second 2024-03-31 23:59:59.
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, " + 1)), -1))"));

            MarkNodeAsVisited(node.GetHashNode());
        }

        /// <summary>
        /// Builds the month-start expression with the same date and period guards but no
        /// first-month argument. Here the period is added as months rather than years.
        /// </summary>
        public override void Visit(MonthStartExpressionAstNode node)
        {
            if (IsVisitedChildren(node.GetHashNode()))
            {
                return;
            }

            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "if((toDate("));

            var beginInprossesing = _propertiesList.Count;
            node.Date.Access(this);
            var resultDateDefinitions = _propertiesList.Skip(beginInprossesing).ToList();

            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ") <= toDate('1970-01-01')) OR (toDate("));

            _propertiesList.AddRange(resultDateDefinitions);

            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ") >= toDate('2106-01-01')) OR isNaN(toFloat64("));


            // The same snapshot technique as the year visits is used, so the period's conversion
            // wrapper travels with each copy.
            var beginInprossesing2 = _propertiesList.Count;
            if (node.PeriodNumber is not null)
            {
                if (node.PeriodNumber.GetASTNodeType() == ASTNodeType.String)
                {
                    _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "toInt64OrNull("));
                    node.PeriodNumber.Access(this);
                    _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ")"));
                }
                else
                {
                    _propertiesList.Add(new StartCastTypeExpressionProperties(node.Level, typeof(long)));
                    node.PeriodNumber.Access(this);
                    _propertiesList.Add(new EndCastTypeExpressionProperties(node.Level, typeof(long)));
                }
            }
            else
            {
                _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "0"));
            }
            var resultYearDefinition = _propertiesList.Skip(beginInprossesing2).ToList();

            // Closes the isNaN(toFloat64( check on the period; unlike the year visits, there is no
            // 1..12 month check before the parse guard.
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "))"));

            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, " OR parseDateTimeBestEffortOrNull("));
            _propertiesList.AddRange(resultDateDefinitions);
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, " ) is null"));
            // Value branch: add the period in months to the date and take that month's first
            // moment. Example: date 2023-05-10, period 2 gives 2023-07-10, then 2023-07-01
            // 00:00:00.
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, " , NULL, toDateTime(toStartOfMonth(addMonths("));
            _propertiesList.AddRange(resultDateDefinitions);

            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ", "));
            _propertiesList.AddRange(resultYearDefinition);

            // Closes addMonths, toStartOfMonth, toDateTime and the outer if.
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "))))"));

            MarkNodeAsVisited(node.GetHashNode());
        }
    }
}
