/*
 * Turns formula AST nodes into a flat, ordered run of expression property objects appended to
 * _propertiesList. Each Visit returns early if the node's hash was already visited, writes a start
 * marker, lets the child node append its own entries, writes an end marker and then marks the node
 * visited. The order of appends therefore mirrors the nesting of the tree.
 */
using System.Linq;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.Extension;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.Entities;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;
using ZaldeTec.Formulas.GardeBex.Helpers;
using ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Formulas.Visitors
{
    public sealed partial class OldFormulaVisitor : ASTTreeVisitor
    {
        /// <summary>
        /// For a Date target the list becomes StartToDate, StartTryToDateTime, the operand's
        /// entries, EndTryToDateTime, EndToDate. For any other type only the inner try-to-datetime
        /// pair is written, so the conversions nest the same way on both sides.
        /// </summary>
        private void AddStringCastForTemporalComparison(IASTNode stringNode, ASTNodeType temporalType)
        {
            var isDate = temporalType == ASTNodeType.Date;
            if (temporalType == ASTNodeType.Date) 
                _propertiesList.Add(new StartToDateExpressionProperties());
            _propertiesList.Add(new StartTryToDateTimeExpressionProperties());
            stringNode.Access(this);
            _propertiesList.Add(new EndTryToDateTimeExpressionProperties());
            if (isDate)
                _propertiesList.Add(new EndToDateExpressionProperties());
        }

        public override void Visit(UnaryNegativeOperatorAstNode node)
        {
            using (_traceLogger.DeriveTraceEventsLogScope("Visit UnaryNegativeOperatorAstNode"))
            {
                if (IsVisitedChildren(node.GetHashNode())) return;
                // Under an aggregation function this node appends nothing and is not marked
                // visited.
                if (ASTNodeTreeHelper.IsParentType(node, typeof(AggregationFunctionASTNode))) return;

                // Writes "(", "-", the operand and ")", so -x becomes (-x) and the sign stays
                // bound to its operand.
                _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "("));
                _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "-"));

                node.Expression.Access(this);

                _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ")"));

                MarkNodeAsVisited(node.GetHashNode());
            }
        }

        public override void Visit(AggrGardeBexStatementASTNode node)
        {
            using (_traceLogger.DeriveTraceEventsLogScope("Visit AggrGardeBexStatementASTNode"))
            {
                if (IsVisitedChildren(node.GetHashNode())) return;

                // One field lookup per entity, passing Item2 before Item1, in entity order.
                var dataSetFields =
                    node.EntityASTNodes
                        .Select(s => _formulasService.GetField(s.Value.Item2, s.Value.Item1, _appId)).ToList();

                // The start and end markers receive matching group-by lists. Each alias gets
                // "_AGGR_CATEGORY" appended, so "Region" becomes "Region_AGGR_CATEGORY", while the
                // unchanged alias is kept in OrigColumnAlias.
                _propertiesList.Add(new StartAggrGardeBexExpressionProperties(node.Level,
                    dataSetFields.Select(s => new AggrGroupByField
                    {
                        Id = s.Id,
                        ColumnAlias = s.ColumnAlias + "_AGGR_CATEGORY",
                        OrigColumnAlias = s.ColumnAlias
                    }).ToList()));
                // The embedded function's entries must land between the start and end markers.
                node.EmbeddedFunction.Access(this);
                _propertiesList.Add(new EndAggrGardeBexExpressionProperties(node.Level,
                    dataSetFields.Select(s => new AggrGroupByField
                    {
                        Id = s.Id,
                        ColumnAlias = s.ColumnAlias + "_AGGR_CATEGORY",
                        OrigColumnAlias = s.ColumnAlias
                    }).ToList()));

                MarkNodeAsVisited(node.GetHashNode());
            }
        }
    }
}
