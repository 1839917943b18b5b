/*
 * Turns one aggregate statement node into the expression-properties object that describes how the
 * aggregate is computed. It first walks the node's operations to build a SQL-like body and an
 * aggregate template around a "{0}" placeholder, and resolves each entity to a dataset field
 * through the formulas service. It then walks the optional statements to collect filter settings
 * (field lists, value lists or comparison chains) and total fields. A final cascade picks one of
 * eight result classes from three facts: whether there are filters or a level-1 filter, whether a
 * total was requested, and whether any entity was distinct. Variable values are read from
 * _variableConstValue, which is filled by visiting each variable node just before the lookup.
 */
using System.Globalization;
using System.Linq.Expressions;
using ZaldeTec.Core.DTOs;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.DTOs.ExpressionProperties;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.GardeBex;
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.Extension;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes;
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

namespace ZaldeTec.Formulas.Visitors;

public sealed partial class OldFormulaVisitor : ASTTreeVisitor
{
    /// <summary>
    /// The node's parent must be an AggregationFunctionASTNode, because both the function name and
    /// the formula hash are read from it. The id is passed unchanged to every service.GetField call
    /// so that fields resolve within one context.
    /// </summary>
    private IBaseExpressionProperties GetExpression(IFormulasService service, int id, AggregateStatementWithOperationsASTNode node)
    {
        // The scope is disposed at the end of the method, so every log entry written here is
        // grouped under this step.
        using var _ = _traceLogger.DeriveTraceEventsLogScope("Getting node expression");
        _.Log($"Node type: '{node.Type}'"); 

        // The null-forgiving cast does not check anything; with any other parent type, the next
        // line throws a NullReferenceException.
        var astAgg = (node.Parent as AggregationFunctionASTNode)!; 
        // The name is uppercased so that the median check and the "SUM"/"COUNT" test below work
        // regardless of how the formula spells the function.
        var aggregateFunction = astAgg.AggregateFunction.ToUpper();
        // For a median, the template comes from the ClickHouse median helper instead of
        // "NAME({0})", and distinct entities are not wrapped in DISTINCT here.
        var isMedian = ClickHouseMedianSqlHelper.IsMedian(aggregateFunction);

        List<string> values = new List<string>();
        // The operations come in formula order, and values keeps that order, so operators stay
        // between their operands.
        var operations = GetListOperations(node.Operations);
        var isDistinct = false;

        List<DataSetFieldDTO> fields = new List<DataSetFieldDTO>();

        // count covers entity, string and number operands but not math operators; only
        // SimpleExpressionProperties receives it.
        int count = 0;


        foreach (var operation in operations)
        {
            // Item2 is passed to GetField as the first argument and Item1 as the second, the same
            // order used for the filter and total entities below.
            if (operation is SimpleEntityASTNode entity)
            {
                var field = service.GetField(entity.Value.Item2, entity.Value.Item1, id);

                // For a distinct entity in a non-median function the field pattern is wrapped as
                // "DISTINCT ( ... )"; otherwise the bare pattern is used, with an empty string if
                // the pattern is null.
                var value = entity.PrimitiveType == PrimitiveASTNodeEnum.DistinctEntity && !isMedian ? $"DISTINCT ( {NamingHelper.GetFieldIdInFormulaPattern(field.Id)} )" : NamingHelper.GetFieldIdInFormulaPattern(field.Id) ?? "";
                values.Add(value);
                // The flag stays set once any entity is distinct, even for a median. It then
                // selects the Distinct* result classes, and the median helper receives it.
                if(!isDistinct)  isDistinct = entity.PrimitiveType == PrimitiveASTNodeEnum.DistinctEntity;
                fields.Add(field);


                count++;
            }
            else if (operation is MathOperationPrimitiveASTNode mathOperation)
            {
                // Operators are copied verbatim and are not counted as operands.
                values.Add(mathOperation.Value);
            }
            else if (operation is StringASTNode stringASTNode)
            {
                // String literals go into the body as they are, without added quoting.
                values.Add(stringASTNode.Value);
                count++;

            }
            else if (operation is NumberASTNode numberASTNode)
            {
                values.Add(numberASTNode.Value.ToString(CultureInfo.InvariantCulture));
                count++;
            }
        }

        // The check is true only when at least one field exists and all fields normalize to the
        // same type. With no fields, Distinct().Count() is 0, so the check is false.
        var isRelations = fields.Select(s => s.DataType).Select(NormalizeType).Distinct().Count() == 1;

        // Example: values ["f1", "+", "f2"] with SUM give the body "f1 + f2" and the template
        // "SUM({0})". Because Aggregate only runs when fields exist, it never sees an empty list;
        // mixed types or field-less operands give the body "null".
        var expression = new AggregateExpression(
            isRelations ? values.Aggregate((a, b) => a + " " + b) : "null",
            isMedian
                ? ClickHouseMedianSqlHelper.GetValueExpression("{0}", isDistinct)
                : aggregateFunction + "({0})");

        // Получение типа функции
        var aggregateFunctionType = FormulaHelper.GetFunctionTypeAggregate(aggregateFunction);
        var hashNodeWithChildren = node.Parent.GetHashNodeWithChildren();
        
        // Установка аналитики
        var analysisOnSelect = false;
            
        // This test applies to the uppercased name, so "sum" and "Sum" also match.
        var aggregateFunctionCountOrSum = aggregateFunction is "SUM" or "COUNT";
            
        // A later Total statement replaces this list, so only the last total's fields are kept.
        List<KeyValuePair<int, string>> totalFields = [];
        // Collects the ids of filter fields that have no value list; the field is named but no
        // values are set.
        List<int> dashboardItemIdAnalysis = [];
        // Holds one inner list per filter that has values. Each inner list is either a single
        // eq/notin item or a chain of comparison items.
        List<List<DataConfigItem>> valuesDataConfigAnalysis = [];
            
        // Dollar is the default level. Any OneFilterASTNode switches it to _1, and nothing
        // switches it back.
        Identifiers level = Identifiers.Dollar;

        if (node.Statements is not null)
        {
            foreach (var itemStatement in node.Statements.Items)
            {
                var isComplexCompareASTNode = false;
                    
                switch (itemStatement.StatementType)
                {
                    case StatementASTNodeEnum.Filter:
                    {
                        var statement = (FilterASTNode)itemStatement;

                        // The level is set before the entity check, so a one-filter with no entity
                        // still forces a set-analysis result below.
                        if (statement is OneFilterASTNode) level = Identifiers._1;

                        // Filters without an entity add nothing to either analysis list.
                        if (statement.Entity is not null)
                        {
                            var field = service.GetField(statement.Entity.Value.Item2, statement.Entity.Value.Item1, id);

                            // Title keeps the entity name as written in the formula, while Id is
                            // the resolved field id.
                            var dataConfigItem = new DataConfigItem(ConfigValueType.field, new ()
                            {
                                Id = field.Id,
                                Title = statement.Entity.Value.Item2,
                                Values = [],
                            });
                                
                            if (statement.FilterValues != null)
                            {
                                // This setting is only kept when the filter has no comparison
                                // nodes; otherwise dataConfigItem is dropped and the comparison
                                // chain replaces it.
                                dataConfigItem.Properties.FilterType = statement.FilterValues.IsInclude ? FilterType.eq : FilterType.notin;

                                foreach (var value in statement.FilterValues?.Values?.Items!)
                                {
                                    if (value is StringASTNode stringASTNode)
                                    {
                                        dataConfigItem.Properties.Values.Add(stringASTNode.Value);
                                        continue;
                                    }
                                        
                                    if (value is NumberASTNode numberASTNode)
                                    {
                                        dataConfigItem.Properties.Values.Add(numberASTNode.Value.ToString(CultureInfo.InvariantCulture));
                                        continue;
                                    }

                                    // Only a negative literal number is accepted. Example: -5 is
                                    // stored as "-5", and any other operand of the minus sign is
                                    // skipped.
                                    if (value is UnaryNegativeOperatorAstNode unaryNegativeOperatorAstNode)
                                    {
                                        var number = unaryNegativeOperatorAstNode.Children.FirstOrDefault() as NumberASTNode;

                                        if (number is null) continue;
                                        dataConfigItem.Properties.Values.Add($"-{number.Value.ToString(CultureInfo.InvariantCulture)}");
                                        continue;
                                    }
                                        
                                    if (value is VariableExpressionASTNode variableExpression)
                                    {
                                        // A text variable is rebuilt as a constant-expression node
                                        // and visited. Its value is then read under the hash of
                                        // the new node, not the original one.
                                        if (variableExpression is VariableTextExpressionASTNode)
                                        {
                                            var node1 = new VariableConstantExpressionASTNode(variableExpression.Expression, variableExpression.Name, variableExpression.StartPositionSymbol);
                                            node1.Access(this);
                                            // The lookup must come after Access(this); the visit
                                            // is what stores the value under this hash, and the
                                            // indexer throws if the key is missing.
                                            dataConfigItem.Properties.Values.Add(_variableConstValue[node1.GetHashNodeWithChildren()]);
                                            continue;
                                        }
                                                
                                        variableExpression.Access(this);
                                        dataConfigItem.Properties.Values.Add(_variableConstValue[variableExpression.GetHashNodeWithChildren()]);
                                        continue;
                                    }

                                    if (value is ConstantsStatementASTNode constantsStatement)
                                    {
                                        var valueConstant = string.Empty;

                                        if (constantsStatement.TypeConstants == ConstantsStatementASTNode.TypeConstantsASTNode.Null)
                                            valueConstant = "null";
                                        else if (constantsStatement.TypeConstants == ConstantsStatementASTNode.TypeConstantsASTNode.True)
                                            valueConstant = "1";
                                        else if (constantsStatement.TypeConstants == ConstantsStatementASTNode.TypeConstantsASTNode.False)
                                            valueConstant = "0";
                                            
                                        dataConfigItem.Properties.Values.Add(valueConstant);

                                        continue;
                                    }

                                    // Comparison nodes are not added to Values here. They only set
                                    // the flag, and are handled as a whole after the loop.
                                    if (value is CompareIntValueAstNode or CompareDoubleValueAstNode or CompareDateTimeValueAstNode or CompareUnknownValueAstNode or ComplexCompareASTNode or CompareVariableValueAstNode)
                                    {
                                        isComplexCompareASTNode = true;
                                    }
                                }

                                // All plain values collected above for this filter are ignored in
                                // this branch.
                                if (isComplexCompareASTNode)
                                {
                                    var items =
                                        statement.FilterValues.Values.Items
                                            .Where(x => x is ICompareValueAstNode or ComplexCompareASTNode)
                                            .ToList();

                                    List<DataConfigItem> valueOfDataConfigAnalysis = [];

                                    // i counts emitted comparison items across the whole filter.
                                    // Only the first item gets a null Join; each later one joins
                                    // with AND or OR.
                                    var i = 0;
                                    for (var itemIndex = 0; itemIndex < items.Count; itemIndex++, i++)
                                    {
                                        var item = items[itemIndex];

                                        if (item is CompareVariableValueAstNode compareVariableValueAstNode)
                                        {
                                            VariableExpressionASTNode variableNode = compareVariableValueAstNode.GetNode();
                                                
                                            variableNode.Access(this);
                                                
                                            // Variable comparisons are visited first so that
                                            // _variableConstValue holds their value when it is
                                            // read. There is no continue here because the
                                            // complex-node check below cannot match this item.
                                            valueOfDataConfigAnalysis.Add(new(ConfigValueType.field,new ()
                                            {
                                                FilterType = GetFilterType(((CompareValueAstNode<VariableExpressionASTNode>)compareVariableValueAstNode).GetOperator()),
                                                Id = field.Id,
                                                Join = i != 0 ? JoinType.AND : null,
                                                Values = [_variableConstValue[variableNode.GetHashNodeWithChildren()]]
                                            }));
                                        }
                                        else if (item is ICompareValueAstNode compareValue)
                                        {
                                            valueOfDataConfigAnalysis.Add(new(ConfigValueType.field,new ()
                                            {
                                                FilterType = GetFilterType(compareValue.GetOperator()),
                                                Id = field.Id,
                                                Join = i != 0 ? JoinType.AND : null,
                                                Values = [compareValue.GetValue()]
                                            }));
                                            continue;
                                        }
                                            

                                        // Each inner item of a complex comparison joins with OR,
                                        // unless it is the very first item of the filter.
                                        if (item is ComplexCompareASTNode complexCompareAst)
                                        {
                                            foreach (var complexCompareItem in complexCompareAst.Items)
                                            {
                                                if (complexCompareItem is CompareVariableValueAstNode variableValueAstNode)
                                                {
                                                    VariableExpressionASTNode variableNode = variableValueAstNode.GetNode();
                                                    variableNode.Access(this);
                                                        
                                                    valueOfDataConfigAnalysis.Add(new(ConfigValueType.field,new ()
                                                    {
                                                        FilterType = GetFilterType(complexCompareItem.GetOperator()),
                                                        Id = field.Id,
                                                        Join = i != 0 ? JoinType.OR : null,
                                                        Values = [_variableConstValue[variableNode.GetHashNodeWithChildren()]]
                                                    }));
                                                } else
                                                {
                                                    valueOfDataConfigAnalysis.Add(new(ConfigValueType.field,new ()
                                                    {
                                                        FilterType = GetFilterType(complexCompareItem.GetOperator()),
                                                        Id = field.Id,
                                                        Join = i != 0 ? JoinType.OR : null,
                                                        Values = [complexCompareItem.GetValue()]
                                                    }));
                                                }
                                                    
                                                // i also grows per inner item. Example: [A,
                                                // Complex{B, C}] gives A with no join, B with OR and
                                                // C with OR.
                                                i++;
                                            }

                                        }
                                    }
                                        
                                    // The whole chain for one filter is stored as one inner list,
                                    // so its joins stay together.
                                    valuesDataConfigAnalysis.Add(valueOfDataConfigAnalysis);

                                }
                                else
                                {
                                    // Without comparisons, the filter becomes a one-item list
                                    // holding the eq/notin item with its collected values.
                                    valuesDataConfigAnalysis.Add([
                                        dataConfigItem
                                    ]);
                                }
                            }
                            else
                            {
                                // With no value list, only the field id is recorded.
                                dashboardItemIdAnalysis.Add(dataConfigItem.Properties.Id);
                            }
                        }

                        break;
                    }
                    case StatementASTNodeEnum.Total:

                        analysisOnSelect = true;

                        // Any total switches the result to a total variant, even when it lists no
                        // entities.
                        var entities = ((TotalASTNode)itemStatement).Entities;

                        // Each entity maps field id to entity name. ToDictionary throws on two
                        // entities that resolve to the same id, and a null Entities or Items makes
                        // the whole chain null.
                        totalFields = entities?.Items?.Select(x =>
                                new KeyValuePair<int, string>(
                                    service.GetField(x.Value.Item2, x.Value.Item1, id).Id, x.Value.Item2))
                            .ToDictionary(k => k.Key, e => e.Value)
                            .ToList();
                        break;
                }
            }
        }

        // The first 10 characters of the hash of the parent's formula text tag the result, so
        // identical formulas get the same tag.
        var hashComponent =
            CryptographyHelper.GetHash(((AggregationFunctionASTNode)node.Parent!).Formula).Substring(0, 10);

        if (node.Statements != null)
        {
            if (analysisOnSelect)
            {
                // A total combined with any filter data or a level-1 filter gives the combined
                // set-analysis-and-total class.
                if (dashboardItemIdAnalysis.Count > 0 || valuesDataConfigAnalysis.Count > 0 || level == Identifiers._1)
                {
                    return isDistinct
                        ? new DistinctSetAnalysisAndTotalExpression(node.Level, expression, hashComponent,
                            valuesDataConfigAnalysis,
                            dashboardItemIdAnalysis, totalFields, aggregateFunctionCountOrSum, level,
                            hashNodeWithChildren, fields, aggregateFunctionType)
                        : new SetAnalysisAndTotalExpression(node.Level, expression, hashComponent,
                            valuesDataConfigAnalysis,
                            dashboardItemIdAnalysis, totalFields, aggregateFunctionCountOrSum, level,
                            hashNodeWithChildren, fields, aggregateFunctionType);
                }
            }

            // This is reached only when the total had no filter data and the level is still
            // Dollar.
            if (analysisOnSelect)
            {
                return isDistinct
                    ? new DistinctTotalExpressionProperties(node.Level, expression, hashComponent, totalFields, aggregateFunctionCountOrSum, hashNodeWithChildren, fields, aggregateFunctionType)
                    : new TotalExpressionProperties(node.Level, expression, hashComponent, totalFields, aggregateFunctionCountOrSum, hashNodeWithChildren, fields, aggregateFunctionType);
            }


            // Filters without a total give a set-analysis result; the lists are passed as they
            // are, including ids from filters without values.
            if (dashboardItemIdAnalysis.Count > 0 || valuesDataConfigAnalysis.Count > 0 || level == Identifiers._1)
            {
                return isDistinct
                    ? new DistinctSetAnalysisExpressionProperties(node.Level, expression, hashComponent,
                        valuesDataConfigAnalysis,
                        dashboardItemIdAnalysis, aggregateFunctionCountOrSum,
                        level, hashNodeWithChildren, fields, aggregateFunctionType)
                    : new SetAnalysisExpressionProperties(node.Level, expression, hashComponent,
                        valuesDataConfigAnalysis,
                        dashboardItemIdAnalysis,
                        aggregateFunctionCountOrSum, level, hashNodeWithChildren, fields, aggregateFunctionType);
            }
                
        }

        // This is reached when there are no statements or when the statements add no filter or
        // total. Only the non-distinct simple class receives the operand count.
        return isDistinct
            ? new DistinctSimpleExpressionProperties(node.Level, expression, hashComponent, aggregateFunctionCountOrSum, hashNodeWithChildren, fields, aggregateFunctionType)
            : new SimpleExpressionProperties(node.Level, expression, hashComponent, aggregateFunctionCountOrSum, hashNodeWithChildren, fields, count, aggregateFunctionType);
    }
}
