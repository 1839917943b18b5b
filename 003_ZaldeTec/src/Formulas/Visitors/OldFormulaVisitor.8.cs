/*
 * Translates the quarter-start and quarter-end AST nodes into an SQL expression by appending text
 * and cast fragments to the shared _propertiesList. Each method guards against revisiting a node,
 * emits each child once, then re-appends the captured fragments wherever the SQL repeats them. The
 * emitted expression is NULL when the date is on or before 1970-01-01 or on or after 2106-01-01,
 * when either number is NaN, when the year's first month is outside 1 to 12, or when the date
 * cannot be parsed. Otherwise it is the quarter boundary, shifted by whole quarters.
 */
using System.Collections.Generic;
using System.Linq;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.DateExpression;
using ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

namespace ZaldeTec.Formulas.Visitors
{
    public sealed partial class OldFormulaVisitor : ASTTreeVisitor
    {
        public override void Visit(QuarterStartExpressionAstNode node)
        {
            // Returns before emitting anything if this node's hash is already recorded, so a
            // shared node is not emitted twice.
            if (IsVisitedChildren(node.GetHashNode()))
                return;

            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "if((toDate("));
            // Records the list length before visiting the child, so Skip(skipCount) can later take
            // exactly the fragments the child appended.
            var skipCount = _propertiesList.Count;
            node.Date.Access(this);
            // The captured date fragments are re-appended four more times below, because the SQL
            // refers to the date in several places.
            var date = _propertiesList.Skip(skipCount).ToList();
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ") <= toDate('1970-01-01')) OR (toDate("));
            _propertiesList.AddRange(date);
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ") >= toDate('2106-01-01')) OR isNaN(toFloat64("));
            skipCount = _propertiesList.Count;
            // With no year-first-month argument the fiscal year starts in month 1, so quarters
            // fall on calendar quarters.
            if (node.YearFirstMonth != null)
                node.YearFirstMonth.Access(this);
            else
                _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "1"));
            var yearFirstMonth = _propertiesList.Skip(skipCount).ToList();
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ")) OR isNaN(toFloat64("));
            skipCount = _propertiesList.Count;
            if (node.PeriodNumber != null)
            {
                // Int literals are wrapped in toInt64OrNull, while any other node type is wrapped
                // in start and end cast-to-long properties.
                if (node.PeriodNumber.GetASTNodeType() == ASTNodeType.Int)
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
                _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "0"));
            // Covers the period number together with its wrapper, so every later reuse carries the
            // same conversion.
            var periodNumber = _propertiesList.Skip(skipCount).ToList();
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ")) OR "));
            _propertiesList.AddRange(yearFirstMonth);
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, " < 1 OR "));
            _propertiesList.AddRange(yearFirstMonth);
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, " > 12 OR parseDateTimeBestEffortOrNull( "));
            _propertiesList.AddRange(date);
            // The month shift is minus the date's position within its fiscal quarter plus three
            // months per period. For example, a May date with first month 1 gives (5 - 1 + 12) %
            // 12 = 4, and 4 % 3 = 1. With period 0 that shifts back one month, and toStartOfMonth
            // yields 1 April.
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, " ) is null, NULL, toDateTime(toStartOfMonth(addMonths(toDateTime("));
            _propertiesList.AddRange(date);
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "), -((toMonth(toDateTime("));
            _propertiesList.AddRange(date);
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ")) -"));
            _propertiesList.AddRange(yearFirstMonth);
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "+ 12) % 12) %3 +"));
            _propertiesList.AddRange(periodNumber);
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "* 3))))"));

            // Marks the node only after its whole expression has been appended, so the guard at
            // the top skips it on later visits.
            MarkNodeAsVisited(node.GetHashNode());
        }

        public override void Visit(QuarterEndExpressionAstNode node)
        {
            // Same revisit guard as the quarter-start method, keyed on the node's hash.
            if (IsVisitedChildren(node.GetHashNode()))
                return;

            // The NULL checks and the captured date, year-first-month and period fragments are
            // built exactly as in the quarter-start method. Only the final date arithmetic
            // differs.
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "if((toDate("));
            var skipCount = _propertiesList.Count;
            node.Date.Access(this);
            var date = _propertiesList.Skip(skipCount).ToList();
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ") <= toDate('1970-01-01')) OR (toDate("));
            _propertiesList.AddRange(date);
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ") >= toDate('2106-01-01')) OR isNaN(toFloat64("));
            skipCount = _propertiesList.Count;
            if (node.YearFirstMonth != null)
                node.YearFirstMonth.Access(this);
            else
                _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "1"));
            var yearFirstMonth = _propertiesList.Skip(skipCount).ToList();
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ")) OR isNaN(toFloat64("));
            skipCount = _propertiesList.Count;
            if (node.PeriodNumber != null)
            {
                if (node.PeriodNumber.GetASTNodeType() == ASTNodeType.Int)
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
                _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "0"));
            var periodNumber = _propertiesList.Skip(skipCount).ToList();
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ")) OR "));
            _propertiesList.AddRange(yearFirstMonth);
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, " < 1 OR "));
            _propertiesList.AddRange(yearFirstMonth);
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, " > 12 OR parseDateTimeBestEffortOrNull( "));
            _propertiesList.AddRange(date);
            // Works on toDate instead of toDateTime, then subtracts one second from the start of
            // the month after the quarter.
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, " ) is null, NULL, addSeconds(toStartOfMonth(addMonths(toDate("));
            _propertiesList.AddRange(date);
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "), -(((toMonth(toDate("));
            _propertiesList.AddRange(date);
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ")) -"));
            _propertiesList.AddRange(yearFirstMonth);
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "+ 12) % 12) % 3) +"));
            _propertiesList.AddRange(periodNumber);
            // The extra + 3 moves to the month after the quarter, and addSeconds with -1 steps
            // back to its last second. For example, a May date with first month 1 and period 0
            // gives -1 + 0 + 3 = 2 months, so 1 July becomes 30 June 23:59:59.
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "* 3 + 3)), -1))"));

            // Records the node as visited only after its full expression is emitted.
            MarkNodeAsVisited(node.GetHashNode());
        }
    }
}
