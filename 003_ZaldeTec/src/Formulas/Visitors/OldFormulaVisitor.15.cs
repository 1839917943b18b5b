/*
 * Turns one aggregate call in a parsed formula, such as SUM over a field with optional filter and
 * total clauses, into one of eight expression-property objects. Each object describes the SQL
 * aggregate template, its set-analysis filter items and its total grouping fields. GetExpression
 * resolves fields through the formulas service and formats the template. It then walks the
 * statements under the node, visiting variable nodes so that their evaluated values appear in the
 * shared _variableConstValue cache under each node's hash. GetFilterType and GetStringFilterType
 * convert between operator text and FilterType values, and ResolveFieldNodeType reads a field's
 * data type as an AST node type.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.DTOs.ExpressionProperties;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.GardeBex;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.Extension;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Collections;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.CompareValues;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.Entities;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements.PartAggregateStatements;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;
using ZaldeTec.Services.Interfaces;
using FilterType = ZaldeTec.Core.Enums.FilterType;


namespace ZaldeTec.Formulas.Visitors;

public sealed partial class OldFormulaVisitor : ASTTreeVisitor
{
    /// <summary>
    /// Builds the expression properties for one aggregate node. Every GetField call takes the field
    /// name from Item2 of an entity tuple, the dataset name from Item1, and the given id. The
    /// node's parent must be an AggregationFunctionASTNode, because its function name and formula
    /// text are read through a null-forgiving cast.
    /// </summary>
    private IBaseExpressionProperties GetExpression(IFormulasService service, int id, AggregateStatementWithFuncASTNode node)
    {
        using var _ = _traceLogger.DeriveTraceEventsLogScope("Getting node expression");
        _.Log($"Node type: '{node.Type}'");
            
        var entity = service.GetField(node.Entity.Value.Item2, node.Entity.Value.Item1!, id);

        // The aggregate template's argument is the resolved field id in formula-pattern form, not
        // the title written in the formula.
        var entityName = NamingHelper.GetFieldIdInFormulaPattern(entity.Id);

        var aggregateFuncNode = node.Parent as AggregationFunctionASTNode;
        // The hash comes from the parent aggregate call rather than from this node, and every
        // result type below receives it.
        var nodeHash = node.Parent.GetHashNodeWithChildren();

        // Uppercasing makes the SUM and COUNT checks and the template independent of how the
        // formula spelled the name, so "sum" becomes "SUM ({0})".
        var function = aggregateFuncNode!.AggregateFunction.ToUpper();

        // DISTINCT comes from how the entity was parsed, not from the function name. The same flag
        // also picks the Distinct twin of whichever result type is returned.
        var isDistinct = node.Entity.PrimitiveType == PrimitiveASTNodeEnum.DistinctEntity;

        string formulaFormat;
        // Median is handed to the ClickHouse helper, which builds its own template from the
        // placeholder and the distinct flag. Every other function is written as its name followed
        // by the argument in parentheses.
        if (ClickHouseMedianSqlHelper.IsMedian(function))
        {
            // The doubled braces in the interpolated string yield the literal placeholder {0}, the
            // same one the other branch uses.
            formulaFormat = ClickHouseMedianSqlHelper.GetValueExpression($"{{0}}", isDistinct);
        }
        else
        {
            // Example: COUNT on a distinct entity gives "COUNT (DISTINCT({0}))", and otherwise
            // gives "COUNT ({0})".
            formulaFormat = isDistinct
                ? function + " (DISTINCT({0}))"
                : function + " ({0})";
        }

        var expression = new AggregateExpression(entityName, formulaFormat);
            
        var aggregateFunctionType = FormulaHelper.GetFunctionTypeAggregate(function);

        // hasAnalysis becomes true only when a Total statement is present, and isSumOrCount is
        // true for just those two function names.
        bool hasAnalysis = false;
        var isSumOrCount = function == "SUM" || function == "COUNT";
        // variableType starts as Dollar and switches to _1 once any OneFilterASTNode is seen. A _1
        // value alone is enough to select a set-analysis result below, even if no filter produced
        // any items.
        var variableType = Identifiers.Dollar;
        var identifierFieldsItems = new List<KeyValuePair<int, string>>();
        // analysisIds holds field ids of filters that name a field but give no values.
        // analysisItems holds one list of config items per filter that has values.
        var analysisIds = new List<int>();
        var analysisItems = new List<List<DataConfigItem>>();
            
        // The aggregated field is the only entry here, so filter and total fields are not added to
        // this list.
        var aggregationFields = new List<DataSetFieldDTO>([entity]);

        // With no statements the loop is skipped and the method falls through to the simple
        // expression at the end.
        if (node.Statements is { })
            foreach (var statement in node.Statements.Items)
                switch (statement.StatementType)
                {
                    case StatementASTNodeEnum.Filter:
                        var filter = (FilterASTNode)statement;
                        var hasCompareValues = false;

                        // This check runs before the entity check, so it applies even to a filter
                        // that names no field.
                        if (filter is OneFilterASTNode)
                            variableType = Identifiers._1;

                        if (filter.Entity != null)
                        {
                            // The filter's field is resolved once, and its id is carried by every
                            // config item built for this filter.
                            var analysisEntity = service.GetField(filter.Entity.Value.Item2, filter.Entity.Value.Item1!, id);
                            var analysisItem = new DataConfigItem(ConfigValueType.field,
                                new DataConfigItemProperties
                                {
                                    Id = analysisEntity.Id,
                                    Title = filter.Entity.Value.Item2,
                                    Values = new List<string>()
                                });
                            // A filter with no values contributes only its field id to
                            // analysisIds, further down.
                            if (filter.FilterValues != null)
                            {
                                // IsInclude picks eq or neq for the plain value list, whereas
                                // comparison nodes carry their own operator.
                                analysisItem.Properties.FilterType = filter.FilterValues.IsInclude
                                    ? FilterType.eq
                                    : FilterType.neq;

                                // Literals become text: strings as written, numbers with invariant
                                // culture so decimals use a dot. For example 2.5 gives "2.5", and
                                // a negated 3 gives "-3".
                                foreach (var filterValue in filter.FilterValues?.Values?.Items)
                                    switch (filterValue)
                                    {
                                        case StringASTNode stringNode:
                                            analysisItem.Properties.Values.Add( stringNode.Value);
                                            break;
                                        case NumberASTNode numberNode:
                                            analysisItem.Properties.Values.Add(numberNode.Value.ToString(CultureInfo.InvariantCulture));
                                            break;
                                        // Only a negation wrapping a number literal is handled;
                                        // any other value type matching no case adds nothing.
                                        case UnaryNegativeOperatorAstNode unaryNegativeNode when unaryNegativeNode.Children.FirstOrDefault() is NumberASTNode numberNode:
                                            analysisItem.Properties.Values.Add("-" + numberNode.Value.ToString(CultureInfo.InvariantCulture));
                                            break;
                                        case VariableExpressionASTNode variableExpressionNode:
                                            // A text variable is rebuilt as a constant-variable
                                            // node with the same expression, name and position,
                                            // and that new node is what gets visited and looked
                                            // up.
                                            if (variableExpressionNode is VariableTextExpressionASTNode variableText)
                                            {
                                                var emptyNode = new VariableConstantExpressionASTNode(variableText.Expression,
                                                    variableText.Name, variableText.StartPositionSymbol);
                                                // Visiting must come before the lookup, because
                                                // visiting is what stores the evaluated value in
                                                // _variableConstValue under the node's hash, and the
                                                // next line reads that entry.
                                                emptyNode.Access(this);
                                                analysisItem.Properties.Values.Add(_variableConstValue[emptyNode.GetHashNodeWithChildren()]);

                                                break;
                                            }

                                            variableExpressionNode.Access(this);
                                            analysisItem.Properties.Values.Add(_variableConstValue[variableExpressionNode.GetHashNodeWithChildren()]);

                                            break;
                                        // Null, True and False become "null", "1" and "0"; any
                                        // other constant kind adds an empty string.
                                        case ConstantsStatementASTNode constantsNode:
                                        {
                                            var constant = string.Empty;
                                            if (constantsNode.TypeConstants == ConstantsStatementASTNode.TypeConstantsASTNode.Null)
                                                constant = "null";
                                            else if (constantsNode.TypeConstants == ConstantsStatementASTNode.TypeConstantsASTNode.True)
                                                constant = "1";
                                            else if (constantsNode.TypeConstants == ConstantsStatementASTNode.TypeConstantsASTNode.False)
                                                constant = "0";

                                            analysisItem.Properties.Values.Add(constant);
                                            break;
                                        }
                                        // Comparison nodes are only flagged here and converted
                                        // after the loop. One comparison anywhere in the list
                                        // switches the whole filter to comparison form.
                                        case CompareIntValueAstNode:
                                        case CompareDoubleValueAstNode:
                                        case CompareDateTimeValueAstNode:
                                        case CompareUnknownValueAstNode:
                                        case ComplexCompareASTNode:
                                        case CompareVariableValueAstNode:
                                            hasCompareValues = true;
                                            break;
                                    }
                                // In comparison form the eq/neq item built above is dropped, and
                                // only the comparison nodes become config items, each with its own
                                // operator.
                                if (hasCompareValues)
                                {
                                    var filterValues = filter.FilterValues.Values.Items
                                        .Where(x => x is ICompareValueAstNode || x is ComplexCompareASTNode)
                                        .ToList();
                                    var dataConfigItems = new List<DataConfigItem>();

                                    // i counts items emitted so far and sets the join: the first
                                    // item gets none, later top-level comparisons use AND, and
                                    // parts of a complex comparison use OR. Trace for [>5,
                                    // complex(<1, >9)]: >5 gets no join and i becomes 1; <1 gets
                                    // OR and i becomes 2; >9 gets OR and i becomes 3; the loop end
                                    // then makes i 4.
                                    var i = 0;
                                    foreach (var val in filterValues)
                                    {
                                        switch (val)
                                        {
                                            // A variable comparison is matched before the general
                                            // interface case, so its variable is visited and the
                                            // cached value is used instead of GetValue.
                                            case CompareVariableValueAstNode compareVariableValue:
                                                var variableNode = compareVariableValue.GetNode();
                                                variableNode.Access(this);
                                                dataConfigItems.Add(new DataConfigItem(ConfigValueType.field,
                                                    new DataConfigItemProperties
                                                    {
                                                        FilterType = GetFilterType(((CompareValueAstNode<VariableExpressionASTNode>)compareVariableValue).GetOperator()),
                                                        Id = analysisEntity.Id,
                                                        Join = i != 0 ? JoinType.AND : null,
                                                        Values = new List<string> { _variableConstValue[variableNode.GetHashNodeWithChildren()] }
                                                    }));

                                                break;
                                            case ICompareValueAstNode unaryAst:
                                                dataConfigItems.Add(new DataConfigItem(ConfigValueType.field,
                                                    new DataConfigItemProperties
                                                    {
                                                        FilterType = GetFilterType(unaryAst.GetOperator()),
                                                        Id = analysisEntity.Id,
                                                        Join = i != 0 ? JoinType.AND : null,
                                                        Values = new List<string> { unaryAst.GetValue() }
                                                    }));
                                                break;
                                            // The counter advances once per part here and once
                                            // more after the whole complex node.
                                            case ComplexCompareASTNode complexCompareAst:
                                                foreach (var item in complexCompareAst.Items)
                                                {
                                                    if (item is CompareVariableValueAstNode compareVariableValue)
                                                    {
                                                        var itemVariableNode = compareVariableValue.GetNode();
                                                        itemVariableNode.Access(this);

                                                        dataConfigItems.Add(new DataConfigItem(ConfigValueType.field,
                                                            new DataConfigItemProperties
                                                            {
                                                                FilterType = GetFilterType(item.GetOperator()),
                                                                Id = analysisEntity.Id,
                                                                Join = i != 0 ? JoinType.OR : null,
                                                                Values = new List<string> { _variableConstValue[itemVariableNode.GetHashNodeWithChildren()] }
                                                            }));
                                                        i++;
                                                        continue;
                                                    }

                                                    dataConfigItems.Add(new DataConfigItem(ConfigValueType.field,
                                                        new DataConfigItemProperties
                                                        {
                                                            FilterType = GetFilterType(item.GetOperator()),
                                                            Id = analysisEntity.Id,
                                                            Join = i != 0 ? JoinType.OR : null,
                                                            Values = new List<string> { item.GetValue() }
                                                        }));
                                                    i++;
                                                }

                                                break;
                                        }
                                        i++;
                                    }
                                    // The comparison list is stored, and continue moves on to the
                                    // next statement, so this filter's field id never reaches
                                    // analysisIds.
                                    analysisItems.Add(dataConfigItems);
                                    continue;
                                }

                                // break leaves the switch, so this path also skips analysisIds.
                                // Only a filter with a field and no values reaches the next line.
                                analysisItems.Add(new List<DataConfigItem> { analysisItem });
                                break;
                            }
                            analysisIds.Add(analysisItem.Properties.Id);
                        }

                        break;
                    case StatementASTNodeEnum.Total:
                        hasAnalysis = true;
                        // Total fields are mapped from field id to title. ToDictionary throws
                        // ArgumentException if two entities resolve to the same id, and a later
                        // Total statement replaces the list of an earlier one.
                        identifierFieldsItems = ((TotalASTNode)statement).Entities?.Items?.Select(x =>
                            {
                                var entity = service.GetField(x.Value.Item2, x.Value.Item1!, id);
                                return new { key = entity.Id, value = x.Value.Item2 };
                            }).ToDictionary(k => k.key, e => e.value).ToList();
                        break;
                }
            
        // The alias depends only on the aggregate call's formula text, hashed and cut to its first
        // ten characters.
        var alias = CryptographyHelper.GetHash(aggregateFuncNode.Formula).Substring(0, 10);
        if (node.Statements is { })
        {
            // Result choice: Total plus filter data or a one-filter gives the combined type; Total
            // alone gives the total type; filter data alone gives the set-analysis type; otherwise
            // the result is simple.
            if (hasAnalysis)
            {
                if (analysisIds.Count > 0 || analysisItems.Count > 0 || variableType == Identifiers._1)
                {
                    return isDistinct 
                        ? new DistinctSetAnalysisAndTotalExpression(node.Level, expression, alias, analysisItems, analysisIds, identifierFieldsItems, isSumOrCount, variableType, nodeHash, aggregationFields, aggregateFunctionType)
                        : new SetAnalysisAndTotalExpression(node.Level, expression, alias, analysisItems, analysisIds, identifierFieldsItems, isSumOrCount, variableType, nodeHash, aggregationFields, aggregateFunctionType);
                }
            }
            // Reached with hasAnalysis true only when no filter data was collected and no
            // one-filter was seen.
            if (hasAnalysis)
            {
                return isDistinct ?
                    new DistinctTotalExpressionProperties(node.Level, expression, alias, identifierFieldsItems, isSumOrCount, nodeHash, aggregationFields, aggregateFunctionType)
                    : new TotalExpressionProperties(node.Level, expression, alias, identifierFieldsItems, isSumOrCount, nodeHash, aggregationFields, aggregateFunctionType);
            }

            // Example: SUM with one filter listing the value "A" and no Total returns
            // SetAnalysisExpressionProperties.
            if (analysisIds.Count > 0 || analysisItems.Count > 0 || variableType == Identifiers._1)
            {
                return isDistinct
                    ? new DistinctSetAnalysisExpressionProperties(node.Level, expression, alias, analysisItems, analysisIds, isSumOrCount, variableType, nodeHash, aggregationFields, aggregateFunctionType)
                    : new SetAnalysisExpressionProperties(node.Level, expression, alias, analysisItems, analysisIds, isSumOrCount, variableType, nodeHash, aggregationFields, aggregateFunctionType);
            }
        }

        // Reached when there are no statements, or when they produced nothing, such as a plain
        // filter that names no field.
        return isDistinct
            ? new DistinctSimpleExpressionProperties(node.Level, expression, alias, isSumOrCount, nodeHash, aggregationFields, aggregateFunctionType)
            : new SimpleExpressionProperties(node.Level, expression, alias, isSumOrCount, nodeHash, aggregationFields, aggregateFunctionType);
    }

    /// <summary>
    /// Maps operator text to FilterType, where "-=" is the not-equals spelling. Any other text,
    /// "!=" included, throws ArgumentOutOfRangeException, which propagates out of GetExpression.
    /// </summary>
    private static FilterType GetFilterType(string oper)
    {
        return oper switch
        {
            ">" => FilterType.gt,
            "<" => FilterType.lt,
            "=" => FilterType.eq,
            "-=" => FilterType.neq,
            ">=" => FilterType.gteq,
            "<=" => FilterType.lteq,
            _ => throw new ArgumentOutOfRangeException(nameof(oper), oper, null)
        };
    }

    /// <summary>
    /// Reverse of GetFilterType for the same six values; null or any other FilterType gives an
    /// empty string instead of throwing.
    /// </summary>
    private static string GetStringFilterType(Core.Enums.FilterType? oper)
    {
        return oper switch
        {
            Core.Enums.FilterType.gt => ">",
            Core.Enums.FilterType.lt => "<",
            Core.Enums.FilterType.eq => "=",
            Core.Enums.FilterType.neq => "-=",
            Core.Enums.FilterType.gteq => ">=",
            Core.Enums.FilterType.lteq => "<=",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Looks up the field by alias in the named dataset for the current app id and casts its
    /// numeric data type directly to ASTNodeType.
    /// </summary>
    private ASTNodeType ResolveFieldNodeType(string fieldAlias, string dsName)
    {
        // DataSetFieldDataType and ASTNodeType number String..Boolean/Bool alike (1..7).
        return (ASTNodeType)_formulasService.GetField(fieldAlias, dsName, _appId).DataType;
    }
}
