/*
 * Turns date, interval, today and selected-count nodes of a formula tree into a flat list of
 * expression property entries. It does this by appending start markers, the operands' own entries
 * and end markers to the shared _propertiesList. Each Visit first checks the node's hash against
 * the visited set and returns at once if found, and marks the node visited when done, so a node
 * reached again adds nothing. Operands are emitted by calling Access on them with this visitor,
 * which lets the matching Visit overloads append their entries in place between the markers. Date
 * handling runs in two stages: VisitDateExpressionAstNode emits the entries and records the
 * format's node type on the node, and Visit(DateExpressionAstNode) then uses that type to insert
 * conversion wrappers around what was emitted.
 */
using System;
using System.Linq;

using Microsoft.Extensions.DependencyInjection;

using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.GardeBex;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.DateExpression;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;
using ZaldeTec.Formulas.GardeBex.Helpers;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives;
using ZaldeTec.Formulas.DateFormat.Generator;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Formulas.Visitors
{
    public sealed partial class OldFormulaVisitor : ASTTreeVisitor
    {
        #region GetSelectedCount

        /// <summary>
        /// Emits one entry that carries the data set field looked up from the node's entity pair,
        /// plus a short key derived from the formula text. No child node is visited.
        /// </summary>
        public override void Visit(GetSelectedCountExpressionAstNode node)
        {
            // The scope groups this visit's trace events under one name and is disposed when the
            // block ends, including on the early return.
            using (_traceLogger.DeriveTraceEventsLogScope("Visit GetSelectedCountExpressionAstNode"))
            {
                if (IsVisitedChildren(node.GetHashNode()))
                {
                    return;
                }

                // The field is looked up with the tuple's second item first and the first item
                // second, under the current application id. The entry below keeps the same order.
                var dataSetFieldDto = _formulasService.GetField(
                    node.SimpleEntityASTNode.Value.Item2,
                    node.SimpleEntityASTNode.Value.Item1,
                    _appId);

                // The key is the first 10 characters of the hash of the node's formula text, so
                // equal formula text gives the same key.
                var hashKey = CryptographyHelper
                    .GetHash(node.Formula)
                    .Substring(0, 10);

                // The entry carries the node level and the node's hash including its children,
                // alongside the looked-up field.
                _propertiesList
                    .Add(new GetSelectedCountExpressionProperties(
                        node.Level,
                        hashKey,
                        node.SimpleEntityASTNode.Value.Item2,
                        node.SimpleEntityASTNode.Value.Item1,
                        node.GetHashNodeWithChildren(),
                        dataSetFieldDto));

                MarkNodeAsVisited(node.GetHashNode());
            }
        }

        #endregion GetSelectedCount

        #region Date

        /// <summary>
        /// Emits the date expression. When IsParentTypeWhichNumber, called with the arguments 2 and
        /// 1, finds a math operation parent, it also wraps the emitted entries in conversions
        /// chosen from the format type.
        /// </summary>
        public override void Visit(DateExpressionAstNode node)
        {
            if (IsVisitedChildren(node.GetHashNode()))
            {
                return;
            }

            // This is the type of the whole tree, not of this node. A DateTime tree forces the
            // TryToDateTime wrapper below even when the format is not DateTime.
            var parentNodeType = node.GetASTTreeType();

            var parentINodeIsMathOperatorWithNumberOperator = node
                .IsParentTypeWhichNumber(typeof(MathOperationExpressionASTNode), 2, 1);

            if (parentINodeIsMathOperatorWithNumberOperator)
            {
                // The count is remembered so that wrappers can be inserted in front of everything
                // this date emits, after the fact.
                var startIndexAll = _propertiesList.Count;

                VisitDateExpressionAstNode(node);

                // The format type is read only after the visit, because VisitDateExpressionAstNode
                // sets it from the format string it emitted.
                var formatStringASTNodeType = node.FormatStringASTNodeType;

                // Only a DateTime format or a DateTime tree gets the TryToDateTime wrapper, and
                // only a Date format gets ToDate around it. Any other format type leaves the
                // date parts unwrapped.
                if (formatStringASTNodeType == ASTNodeType.DateTime || parentNodeType == ASTNodeType.DateTime)
                {
                    _propertiesList
                        .Insert(startIndexAll,
                            new StartTryToDateTimeExpressionProperties());

                    _propertiesList
                        .Add(new EndTryToDateTimeExpressionProperties());
                }
                else if (formatStringASTNodeType == ASTNodeType.Date)
                {
                    // For a Date format the result is ToDate(TryToDateTime(date)). ToDate goes in
                    // at the start index and TryToDateTime one slot after it, and the closers are
                    // appended in reverse order.
                    _propertiesList
                        .Insert(startIndexAll,
                            new StartToDateExpressionProperties());

                    _propertiesList
                        .Insert(startIndexAll + 1,
                            new StartTryToDateTimeExpressionProperties());

                    _propertiesList
                        .Add(new EndTryToDateTimeExpressionProperties());

                    _propertiesList
                        .Add(new EndToDateExpressionProperties());
                }
            }
            else
            {
                VisitDateExpressionAstNode(node);
            }

            MarkNodeAsVisited(node.GetHashNode());
        }

        #endregion Date

        /// <summary>
        /// Appends StartDate, the converted value, a comma, the format and a closer, and stores the
        /// format's node type on the node for the caller. Example: a string value that references a
        /// field gives StartDate, StartTryToDateTime, the value's entries, EndTryToDateTime, a
        /// comma, the format string in Joda form, then EndDate.
        /// </summary>
        private void VisitDateExpressionAstNode(DateExpressionAstNode node)
        {
            _propertiesList
                .Add(new StartDateExpressionProperties());

            var valueType = node.Value.GetASTNodeType();

            // True when the value references at least one data set field. Such values get the
            // TryToDateTime closer, and literal strings get EndToDateUtc instead.
            var isNeedTryToConvert = node.Value.GetDataSetFields().Any();

            if (valueType == ASTNodeType.String)
            {
                _propertiesList
                    .Add(new StartTryToDateTimeExpressionProperties());

                node.Value.Access(this);

                if (isNeedTryToConvert)
                {
                    _propertiesList
                        .Add(new EndTryToDateTimeExpressionProperties());
                }
                else
                {
                    _propertiesList
                        .Add(new EndToDateUtcExpressionProperties());
                }
            }
            else
            {
                // Any non-string value, a DateTime one included, is wrapped in ToDateTime.
                _propertiesList
                    .Add(new StartToDateTimeExpressionProperties());

                node.Value.Access(this);

                _propertiesList
                    .Add(new EndToDateTimeExpressionProperties());
            }

            _propertiesList
                .Add(new StringSpecialCharactersExpressionProperties(node.Level, ","));

            // The format is visited like any operand, and the entry it leaves last in the list is
            // then inspected.
            node.Format.Access(this);

            // Only a format ending in a string entry is analysed. Its text gives the format node
            // type and is rewritten into Joda format syntax, and the converted entry is written
            // back into the last slot.
            if (_propertiesList[_propertiesList.Count - 1] is StringExpressionProperties stringExpressionPropertiesFormat)
            {
                node.FormatStringASTNodeType = DateFormatGenerator
                    .GetDateFormatASTNodeType(stringExpressionPropertiesFormat.Expression);

                stringExpressionPropertiesFormat.Expression = DateFormatGenerator.GetJodaFormat(stringExpressionPropertiesFormat.Expression);

                _propertiesList[_propertiesList.Count - 1] = stringExpressionPropertiesFormat;
            }
            else
            {
                // Otherwise the last entry is replaced by a null entry, and
                // FormatStringASTNodeType is not set by this call.
                _propertiesList[_propertiesList.Count - 1] = new NullExpressionProperties();
            }

            // && binds tighter than ||, so String takes the plain EndDate closer only when the
            // value references data set fields. All other value types close with EndToDateUtc.
            if (valueType == ASTNodeType.DateTime || valueType == ASTNodeType.Date || valueType == ASTNodeType.Time || valueType == ASTNodeType.String && isNeedTryToConvert)
            {
                _propertiesList.Add(new EndDateExpressionProperties());
            }
            else
            {
                _propertiesList
                    .Add(new EndToDateUtcExpressionProperties());
            }
        }

        #region Today

        /// <summary>
        /// Emits a today entry, wrapped in ToString when the tree is a string tree, and visits no
        /// children.
        /// </summary>
        public override void Visit(TodayExpressionAstNode node)
        {
            if (IsVisitedChildren(node.GetHashNode()))
            {
                return;
            }

            // Inside a string tree, today is wrapped in ToString so it matches the string
            // operands there.
            if (node.GetASTTreeType() == ASTNodeType.String)
            {
                _propertiesList
                    .Add(new StartToStringFunctionExpressionProperties());

                _propertiesList
                    .Add(new TodayExpressionProperties());

                _propertiesList
                    .Add(new EndToStringFunctionExpressionProperties());
            }
            else
            {
                _propertiesList
                    .Add(new TodayExpressionProperties());
            }

            MarkNodeAsVisited(node.GetHashNode());
        }

        #endregion Today

        #region AddMonths

        /// <summary>
        /// Emits the start date in converted form, a plus sign and an interval of months built from
        /// the Add operand. Example: a Date start and an int operand 3 give StartToDate, the
        /// start's entries, EndToDate, a plus sign, StartInterval, the entries of 3, then
        /// EndInterval with Month.
        /// </summary>
        public override void Visit(AddMonthsExpressionAstNode node)
        {
            if (IsVisitedChildren(node.GetHashNode()))
            {
                return;
            }

            var startDateType = node.StartDate.GetASTNodeType();

            // The start date is converted according to its type. Strings get TryToDateTime,
            // dates get ToDate, DateTime values pass through unchanged, and everything else is
            // wrapped in ToDateTime.
            if (startDateType == ASTNodeType.String)
            {
                _propertiesList
                    .Add(new StartTryToDateTimeExpressionProperties());

                node.StartDate.Access(this);

                _propertiesList
                    .Add(new EndTryToDateTimeExpressionProperties());
            }
            else if (startDateType == ASTNodeType.Date)
            {
                _propertiesList
                    .Add(new StartToDateExpressionProperties());

                node.StartDate.Access(this);

                _propertiesList
                    .Add(new EndToDateExpressionProperties());
            }
            else if (startDateType == ASTNodeType.DateTime)
            {
                node.StartDate.Access(this);
            }
            else
            {
                _propertiesList
                    .Add(new StartToDateTimeExpressionProperties());

                node.StartDate.Access(this);

                _propertiesList
                    .Add(new EndToDateTimeExpressionProperties());
            }

            // The plus sign is a separator entry at this node's level that joins the date to the
            // interval that follows.
            _propertiesList
                .Add(new StringSpecialCharactersExpressionProperties(node.Level, "+"));

            _propertiesList
                .Add(new StartIntervalExpressionProperties());

            // Only an Int operand is emitted as the interval amount.
            if (node.Add.GetASTNodeType() == ASTNodeType.Int || node.Add.GetASTNodeType() == ASTNodeType.Int)
            {
                node.Add.Access(this);
            }
            else
            {
                // Any other operand becomes a null amount at the operand's level, and the operand
                // itself is not visited.
                _propertiesList
                    .Add(new NullExpressionProperties(node.Add.Level));

                // The operand and its children are marked visited, so that Visit methods which
                // check the visited set add nothing for them if the traversal reaches them later.
                MarkNodeAsVisited(node.Add.GetHashNode());
                MarkNodeAsVisited(node.Add.GetChildrenNodeHash());
            }

            // The unit is fixed to months here, and the level is that of this node, not of the
            // operand.
            _propertiesList
                .Add(new EndIntervalExpressionProperties(IntervalType.Month, node.Level));

            MarkNodeAsVisited(node.GetHashNode());
        }

        #endregion AddMonths

        #region AddYears

        /// <summary>
        /// Same emission as the AddMonths visit, with the unit fixed to years: converted start
        /// date, a plus sign, then an interval of years from the Add operand.
        /// </summary>
        public override void Visit(AddYearsExpressionAstNode node)
        {
            if (IsVisitedChildren(node.GetHashNode()))
            {
                return;
            }

            var startDateType = node.StartDate.GetASTNodeType();

            // Strings are wrapped in TryToDateTime and dates in ToDate, DateTime values are
            // emitted unchanged, and any other type is wrapped in ToDateTime.
            if (startDateType == ASTNodeType.String)
            {
                _propertiesList
                    .Add(new StartTryToDateTimeExpressionProperties());

                node.StartDate.Access(this);

                _propertiesList
                    .Add(new EndTryToDateTimeExpressionProperties());
            }
            else if (startDateType == ASTNodeType.Date)
            {
                _propertiesList
                    .Add(new StartToDateExpressionProperties());

                node.StartDate.Access(this);

                _propertiesList
                    .Add(new EndToDateExpressionProperties());
            }
            else if (startDateType == ASTNodeType.DateTime)
            {
                node.StartDate.Access(this);
            }
            else
            {
                _propertiesList
                    .Add(new StartToDateTimeExpressionProperties());

                node.StartDate.Access(this);

                _propertiesList
                    .Add(new EndToDateTimeExpressionProperties());
            }

            _propertiesList
                .Add(new StringSpecialCharactersExpressionProperties(node.Level, "+"));

            _propertiesList
                .Add(new StartIntervalExpressionProperties());

            if (node.Add.GetASTNodeType() == ASTNodeType.Int || node.Add.GetASTNodeType() == ASTNodeType.Int)
            {
                node.Add.Access(this);
            }
            else
            {
                // A non-Int amount becomes a null entry, and the operand and its children are
                // marked visited without being emitted.
                _propertiesList
                    .Add(new NullExpressionProperties(node.Add.Level));

                MarkNodeAsVisited(node.Add.GetHashNode());
                MarkNodeAsVisited(node.Add.GetChildrenNodeHash());
            }

            _propertiesList
                .Add(new EndIntervalExpressionProperties(IntervalType.Year, node.Level));

            MarkNodeAsVisited(node.GetHashNode());
        }

        #endregion AddYears

        #region Interval

        /// <summary>
        /// Emits only the interval part: start marker, amount and end marker. The unit is taken
        /// from the node rather than fixed, and no start date or plus sign is emitted.
        /// </summary>
        public override void Visit(IntervalExpressionAstNode node)
        {
            if (IsVisitedChildren(node.GetHashNode()))
            {
                return;
            }

            _propertiesList
                .Add(new StartIntervalExpressionProperties());

            var addType = node.Add.GetASTNodeType();

            // As in the AddMonths and AddYears visits, only an Int amount is emitted by visiting
            // it.
            if (addType == ASTNodeType.Int || addType == ASTNodeType.Int)
            {
                node.Add.Access(this);
            }
            else
            {
                _propertiesList
                    .Add(new NullExpressionProperties(node.Add.Level));

                MarkNodeAsVisited(node.Add.GetHashNode());
                MarkNodeAsVisited(node.Add.GetChildrenNodeHash());
            }

            _propertiesList
                .Add(new EndIntervalExpressionProperties(node.IntervalType, node.Level));

            // The interval node itself is marked last, after its operand has been emitted or
            // skipped.
            MarkNodeAsVisited(node.GetHashNode());
        }

        #endregion Interval
    }
}
