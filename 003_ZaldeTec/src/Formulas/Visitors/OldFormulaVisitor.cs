/*
 * Walks a parsed formula tree and turns selected nodes into a flat list of expression property
 * objects, appended in visit order to one shared list. Each Visit override first checks the node's
 * hash against the visited set kept by the base visitor. It then decides from the node's ancestor
 * types whether to emit a dimension, literal, null or comparison property. Variable constants are
 * compiled into their own subtree, walked by a fresh nested visitor, evaluated through the
 * formulas service, and either cached by hash or emitted as a typed literal. After a traversal,
 * callers read the list with GetFormulas and call Reset before reusing the instance.
 */
using ZaldeTec.Core;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.Entities;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;
using System.Globalization;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.DateExpression;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.DateExpression.Interface;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements.PartAggregateStatements;
using Microsoft.Extensions.Localization;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.BinaryOperations;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.If;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.StringExpressions;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;
using ZaldeTec.Formulas.GardeBex.Generators;
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Formulas.GardeBex.Helpers;
using QuarterStartExpressionAstNode = ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.DateExpression.QuarterStartExpressionAstNode;
using QuarterEndExpressionAstNode = ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.DateExpression.QuarterEndExpressionAstNode;
using YearStartExpressionAstNode = ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.DateExpression.YearStartExpressionAstNode;
using YearEndExpressionAstNode = ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.DateExpression.YearEndExpressionAstNode;
using MonthStartExpressionAstNode = ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.DateExpression.MonthStartExpressionAstNode;
using MonthEndExpressionAstNode = ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.DateExpression.MonthEndExpressionAstNode;
using System.Threading;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.MathExpression.Interface;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.StringExpressions.Interfaces;

namespace ZaldeTec.Formulas.Visitors;

public sealed partial class OldFormulaVisitor(IStringLocalizer localizer,
    [NotNull] IFormulasService formulasService,
    int appId,
    DataSourceType dataSourceType,
    DataConfigAdditional configAdditional,
    ITraceEventsLogger<TraceEventsLog> traceLogger = null) : ASTTreeVisitor(traceLogger)
{
    private readonly IFormulasService _formulasService = formulasService;
    private readonly IStringLocalizer _localizer = localizer;
    private readonly DataConfigAdditional _configAdditional = configAdditional;
    private readonly ITraceEventsLogger<TraceEventsLog> _traceLogger = traceLogger;
    private readonly int _appId = appId;
    private readonly DataSourceType _dataSourceType = dataSourceType;

    /// <summary>
    /// Output of the traversal, in the order nodes were visited; GetFormulas hands out this same
    /// list instance rather than a copy.
    /// </summary>
    private readonly List<IBaseExpressionProperties> _propertiesList = [];

    /// <summary>
    /// Evaluated variable-constant results keyed by the node's hash including its children, filled
    /// only for constants under a filter-values parent or at the tree root.
    /// </summary>
    private readonly Dictionary<ulong, string> _variableConstValue = [];

    /// <summary>
    /// Clears the visited set and cached constant values but keeps the accumulated list. A second
    /// traversal without Reset would append to the list already returned.
    /// </summary>
    public List<IBaseExpressionProperties> GetFormulas()
    {
        ClearVisitedChildren();
        _variableConstValue.Clear();

        return _propertiesList;
    }

    /// <summary>
    /// Clears all three pieces of state so the next traversal starts from an empty output list and
    /// no node counts as already visited.
    /// </summary>
    public void Reset()
    {
        ClearVisitedChildren();
        _variableConstValue.Clear();
        _propertiesList.Clear();
    }

    public override void Visit(SimpleEntityASTNode node)
    {
        using TraceEventsLogScope<TraceEventsLog> scope = _traceLogger.DeriveTraceEventsLogScope("Visit entity AST node");
        // The null-conditional cast logs an empty value when the node is not a (source, field)
        // tuple primitive.
        scope.Log($"Source: {(node as PrimitiveASTNode<(string source, string field)>)?.Value.source}");
        scope.Log($"Field: {(node as PrimitiveASTNode<(string source, string field)>)?.Value.field}");

        // A node with an already-seen hash is skipped, so the same entity reached twice yields at
        // most one dimension property.
        if (IsVisitedChildren(node.GetHashNode()))
        {
            return;
        }

        // Entities only become dimensions when some ancestor is a condition, result, string,
        // compare, math or date construct; a bare field reference emits nothing here.
        if (node.IsParentType(typeof(IfConditionASTNode)) || node.IsParentType(typeof(IfResultASTNode)) ||
            node.IsParentTypeInherit<IStringFunctionAstNode>() || node.IsParentType(typeof(CompareOperationAstNode)) ||
            node.IsParentTypeInherit<MathOperationExpressionASTNode>() ||
            node.IsParentTypeInherit<DateExpressionAstNode>() ||
            node.IsParentTypeInherit<AddMonthsExpressionAstNode>() || node.IsParentTypeInherit<AddYearsExpressionAstNode>() ||
            node.IsParentTypeInherit<MakeDateExpressionAstNode>()
            || node.IsParentTypeInherit<QuarterStartExpressionAstNode>()
            || node.IsParentTypeInherit<QuarterEndExpressionAstNode>()
            || node.IsParentTypeInherit<YearStartExpressionAstNode>() || node.IsParentTypeInherit<YearEndExpressionAstNode>()
            || node.IsParentTypeInherit<MonthStartExpressionAstNode>() || node.IsParentTypeInherit<MonthEndExpressionAstNode>()
            || node.IsParentTypeInherit<NowExpressionAstNode>() || node.IsParentTypeInherit<IMathFunctionAstNode>())
        {
            // Excluded even under those ancestors: the aggregate-with-function and bool-function
            // matches tested with arguments 1 and 1, and any field-selection or selected-count
            // ancestor.
            if (!node.IsParentTypeWhichNumber(typeof(AggregateStatementWithFuncASTNode), 1, 1) &&
                !node.IsParentTypeWhichNumber(typeof(BoolFunctionASTNode), 1, 1) &&
                !node.IsParentType(typeof(GetFieldSelectionExpressionAstNode)) &&
                !node.IsParentType(typeof(GetSelectedCountExpressionAstNode)))
            {
                // Item2 is the field and Item1 the source, going by the tuple names used in the
                // logging above, so the service receives field before source.
                var field = _formulasService.GetField(node.Value.Item2, node.Value.Item1,  _appId);

                if (node.IsParentType(typeof(AggrGardeBexStatementASTNode)))
                {
                    // Inside an aggregate statement, a dimension is added only when the
                    // if-condition ancestor's level value is greater than the aggregate
                    // statement's. Otherwise nothing is emitted for this entity.
                    int aggrStLvl = node.ParentTypeLvl(typeof(AggrGardeBexStatementASTNode));

                    if (node.ParentTypeLvl(typeof(IfConditionASTNode)) > aggrStLvl)
                    {
                        // The suffix keeps this aggregate-category column apart from a plain
                        // dimension on the same field alias.
                        _propertiesList.Add(new DimensionExpressionProperties { Id = field.Id, Title = field.ColumnAlias + "_AGGR_CATEGORY" });
                    }
                }
                else
                {
                    _propertiesList.Add(new DimensionExpressionProperties { Id = field.Id, Title = field.ColumnAlias });
                }
            }
        }

        // Marked visited whether or not a property was added, so later visits of the same hash
        // return immediately.
        MarkNodeAsVisited(node.GetHashNode());
    }

    public override void Visit(VariableConstantExpressionASTNode node, CancellationToken cToken = default)
    {
        using TraceEventsLogScope<TraceEventsLog> scope = _traceLogger.DeriveTraceEventsLogScope($"Visit variable constant node.", $"Node expression: '{node.Expression}'");
        scope.Log($"Node name: '{node.Name}'");

        if (IsVisitedChildren(node.GetHashNode()))
        {
            return;
        }

        // Variables are fetched with the configuration's overrides when a configuration exists,
        // and with null overrides otherwise; the type visitor receives its own fetch of them.
        FormulaGenerator generator = new(_localizer, _formulasService.GetVariables(_configAdditional?.VariableOverrides), _formulasService.GetPublicFormula(), _traceLogger);

        TypeFormulaVisitor typeFormulaVisitor = new(ResolveFieldNodeType, _formulasService.GetVariables(_configAdditional?.VariableOverrides), _formulasService.GetPublicFormula(), _localizer);

        // A null expression is compiled as an empty string. The result carries both the compiled
        // subtree and the variable expression text later sent for evaluation.
        FormulaGenerator.TreeVariableResult treeVariableResult =
            generator.GetTreeVariableConst(node.Expression ?? "", typeFormulaVisitor);

        // A separate visitor keeps the constant's inner properties out of this visitor's list. It
        // is built without a trace logger, so the nested walk runs with the default null logger.
        OldFormulaVisitor oldFormulaVisitor = new(_localizer, _formulasService, _appId, _dataSourceType, _configAdditional);
        treeVariableResult.Node.Access(oldFormulaVisitor);
        var expressionPropertiesList = oldFormulaVisitor.GetFormulas();

        CalculateValueVariableConstants(node, expressionPropertiesList, treeVariableResult.Variable, cToken);

        MarkNodeAsVisited(node.GetHashNode());
    }

    private void CalculateValueVariableConstants(VariableExpressionASTNode node,
        List<IBaseExpressionProperties> expressionPropertiesList, string variableExpression, CancellationToken cToken)
    {
        // The service evaluates the inner properties for this app; only the first cell of the
        // first row is used below.
        QueryData queryData =
            _formulasService.GetCalculatedVariable(expressionPropertiesList, _appId, variableExpression, _configAdditional, cToken);

        if (node.IsParentType(typeof(FilterValuesAstNode)) || node.Parent == null)
        {
            // Under a filter-values parent or at the root, the value is cached instead of emitted.
            // TryAdd keeps the first value if the same hash is evaluated again.
            _variableConstValue.TryAdd(node.GetHashNodeWithChildren(), queryData.QueryResult[0][0]);
        }
        else if (node.IsParentType(typeof(ConcatAggregationFunctionASTNode)) || node.Parent == null)
        {
            _variableConstValue.TryAdd(node.GetHashNodeWithChildren(), queryData.QueryResult[0][0]);
        }
        else
        {
            // A null first cell becomes a null literal at the node's level, regardless of the
            // reported field type.
            if (queryData.QueryResult[0][0] == null)
            {
                _propertiesList.Add(new NullExpressionProperties(node.Level));
                return;
            }

            // The first field's data type picks the literal kind. Numbers and plain strings are
            // passed through as returned, while dates, date-times and unrecognized types are
            // quoted.
            switch (queryData.FieldData[0].DataType)
            {
                case DataSetFieldDataType.Numeric or DataSetFieldDataType.Decimal:
                    _propertiesList.Add(new NumberExpressionProperties(node.Level, queryData.QueryResult[0][0]));
                    break;
                case DataSetFieldDataType.String:
                    _propertiesList.Add(new StringExpressionProperties(node.Level, queryData.QueryResult[0][0]));
                    break;
                case DataSetFieldDataType.Date:
                    _propertiesList.Add(new DateExpressionProperties(node.Level, QuoteLiteral(queryData.QueryResult[0][0])));
                    break;
                case DataSetFieldDataType.DateTime:
                    _propertiesList.Add(new ZaldeTec.SerializationTypes.Formulas.ExpressionProperties.ToDateTimeExpressionProperties(node.Level, QuoteLiteral(queryData.QueryResult[0][0])));
                    break;
                default:
                    _propertiesList.Add(new StringExpressionProperties(node.Level, QuoteLiteral(queryData.QueryResult[0][0])));
                    break;
            }
        }
    }

    private static string QuoteLiteral(string value)
    {
        // Wraps the value in single quotes and doubles embedded quotes, so O'Brien becomes
        // 'O''Brien'; a null value yields just the two quotes.
        return $"'{value?.Replace("'", "''")}'";
    }

    public override void Visit(Formulas.GardeBex.AST.ASTNodes.Primitives.NumberASTNode node)
    {
        using TraceEventsLogScope<TraceEventsLog> scope = _traceLogger.DeriveTraceEventsLogScope("Visit NumberASTNode");
        if (IsVisitedChildren(node.GetHashNode()))
        {
            return;
        }

        // Numbers directly feeding an aggregation are skipped unless a math operation also sits
        // among the ancestors. These early returns do not mark the node visited.
        if (node.IsParentType(typeof(AggregationFunctionASTNode)) && !node.IsParentType(typeof(MathOperationExpressionASTNode)))
        {
            return;
        }

        if (node.IsParentType(typeof(FilterValuesAstNode)))
        {
            return;
        }

        // Invariant culture keeps the decimal point as a dot, so 1.5 is emitted as "1.5" under any
        // thread culture.
        _propertiesList.Add(new NumberExpressionProperties(node.Level, node.Value.ToString(CultureInfo.InvariantCulture)));

        MarkNodeAsVisited(node.GetHashNode());
    }

    public override void Visit(StringASTNode node)
    {
        using TraceEventsLogScope<TraceEventsLog> scope = _traceLogger.DeriveTraceEventsLogScope("Visit StringASTNode");
        if (IsVisitedChildren(node.GetHashNode()))
        {
            return;
        }

        // The && binds tighter than ||, so this reads as (inside an if condition but not filter
        // values) or (inside a string-length expression).
        if (node.IsParentType(typeof(IfConditionASTNode)) && !node.IsParentType(typeof(FilterValuesAstNode)) ||
            node.IsParentType(typeof(StringLenExpressionAstNode)))
        {
            _propertiesList.Add(new StringExpressionProperties(node.Level, QuoteLiteral(node.Value)));
            MarkNodeAsVisited(node.GetHashNode());
            return;
        }

        // Date-function checks come before the aggregation check, so a string under both is still
        // emitted.
        if (node.IsParentType<IDateFunctionAstNode>())
        {
            _propertiesList.Add(new StringExpressionProperties(node.Level, QuoteLiteral(node.Value)));
            MarkNodeAsVisited(node.GetHashNode());
            return;
        }

        // Strings under an aggregation function that matched neither earlier case are dropped
        // without being marked visited.
        if (node.IsParentType(typeof(AggregationFunctionASTNode)))
        {
            return;
        }

        _propertiesList.Add(new StringExpressionProperties(node.Level, QuoteLiteral(node.Value)));
        MarkNodeAsVisited(node.GetHashNode());
    }

    public override void Visit(CompareOperatorAstNode node)
    {
        using TraceEventsLogScope<TraceEventsLog> scope = _traceLogger.DeriveTraceEventsLogScope("Visit CompareOperatorAstNode");
        if (IsVisitedChildren(node.GetHashNode()))
        {
            return;
        }

        // "<>" is rewritten to "!="; any other operator passes through unchanged, and a null value
        // becomes an empty string.
        _propertiesList.Add(new CompareOperatorExpressionProperties(node.Value == "<>" ? "!=" : node.Value ?? "", node.Level));

        MarkNodeAsVisited(node.GetHashNode());
    }
}
