/*
 * Turns filter nodes of the formula tree into dashboard filter configurations, and flattens
 * operation lists into a sequence of primitives. ProcessFilterStatement resolves the filter's
 * entity to a dataset field through _formulasService. It then builds either one in/notin filter
 * from literal values or, when compare nodes are present, a list of single comparisons joined by
 * AND/OR. Variable values are read from _variableConstValue, keyed by node hash, only after the
 * variable node has been visited with this visitor. Each method marks the nodes it handles as
 * visited.
 */
using System.Globalization;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Formulas.Extension;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Collections;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.CompareValues;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.Entities;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements.PartAggregateStatements;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;
using ZaldeTec.Formulas.GardeBex.Helpers;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Formulas.Visitors;

public sealed partial class OldFormulaVisitor : ASTTreeVisitor
{
    /// <summary>
    /// Results go into the caller's lists: one entry per filter in expressionFilters, or the field
    /// id in blockedFilters when the filter has no values. Identifier is set to _1 only for
    /// OneFilterASTNode and is otherwise left unchanged.
    /// </summary>
    private void ProcessFilterStatement(FilterASTNode filter, ref Identifiers identifier,
        List<List<DataConfigItem>> expressionFilters, List<int> blockedFilters)
    {
        if (filter is OneFilterASTNode)
            identifier = Identifiers._1;

        // Returning here leaves the filter unmarked as visited, although identifier may already
        // have been changed above.
        if (filter.Entity is null)
            return;

        // Item2 of the entity pair is passed first to GetField and is also used as the filter
        // title.
        DataSetFieldDTO field = _formulasService.GetField(filter.Entity.Value.Item2, filter.Entity.Value.Item1, _appId);

        DataConfigItem dataSetFieldFilter = new(
            ConfigValueType.field, new DataConfigItemProperties
            {
                Id     = field.Id,
                Title  = filter.Entity.Value.Item2,
                Values = []
            }
        );

        bool calculatedFilter = false;

        if (filter.FilterValues is not null)
        {
            // The in/notin choice applies only to the literal-value filter; the comparison path
            // sets its own FilterType on each item.
            dataSetFieldFilter.Properties.FilterType = filter.FilterValues.IsInclude
                ? FilterType.@in
                : FilterType.notin;

            // Values and Items are dereferenced without a null check, so enumeration requires both
            // to be present.
            foreach (IASTNode item in filter.FilterValues?.Values?.Items!)
            {
                // Node types not matched below add nothing to the filter.
                switch (item)
                {
                    case StringASTNode stringAstNode:
                        dataSetFieldFilter.Properties.Values.Add(stringAstNode.Value);
                        break;

                    case NumberASTNode numberAstNode:
                        // Invariant culture keeps the decimal point, so 1.5 is stored as "1.5"
                        // whatever the server locale.
                        dataSetFieldFilter.Properties.Values.Add(numberAstNode.Value.ToString(CultureInfo.InvariantCulture));
                        break;

                    // A negative literal arrives as a unary minus over a number, so -3 is stored
                    // as "-3".
                    case UnaryNegativeOperatorAstNode unaryNode when unaryNode.Children.FirstOrDefault() is NumberASTNode numberChild:
                        dataSetFieldFilter.Properties.Values.Add($"-{numberChild.Value.ToString(CultureInfo.InvariantCulture)}");
                        break;

                    case VariableExpressionASTNode variable:
                        // Visiting the variable first stores its constant value under the node
                        // hash read on the next line.
                        variable.Access(this);
                        dataSetFieldFilter.Properties.Values.Add(_variableConstValue[variable.GetHashNodeWithChildren()]);
                        break;

                    case ConstantsStatementASTNode constants:
                        // Boolean constants are stored as "1" and "0", null as the text "null",
                        // and any other kind as an empty string.
                        string constantsString = constants.TypeConstants switch
                        {
                            ConstantsStatementASTNode.TypeConstantsASTNode.Null  => "null",
                            ConstantsStatementASTNode.TypeConstantsASTNode.True  => "1",
                            ConstantsStatementASTNode.TypeConstantsASTNode.False => "0",
                            _                                                    => string.Empty
                        };
                        dataSetFieldFilter.Properties.Values.Add(constantsString);
                        break;

                    case CompareIntValueAstNode:
                    case CompareDoubleValueAstNode:
                    case CompareDateTimeValueAstNode:
                    case CompareUnknownValueAstNode:
                    case ComplexCompareASTNode:
                    case CompareVariableValueAstNode:
                        // One compare node is enough to switch the whole filter to the comparison
                        // path, where the literal values gathered into dataSetFieldFilter are not
                        // used.
                        calculatedFilter = true;
                        break;
                }
            }

            if (calculatedFilter)
            {
                List<IASTNode>        complexNodes = filter.FilterValues.Values.Items.Where(x => x is ICompareValueAstNode or ComplexCompareASTNode).ToList();
                List<DataConfigItem>  currentExpressionConfigurations = [];
                // Offset counts items emitted so far, so only the first item gets a null Join. For
                // x > 1 followed by (x < 5 or x = 9), the joins come out as null, OR, OR, and a
                // later simple comparison gets AND.
                int offset = 0;
                foreach (IASTNode complexNode in complexNodes)
                {
                    // A variable comparison takes its value from the visited variable through
                    // _variableConstValue rather than from GetValue.
                    if (complexNode is CompareVariableValueAstNode compareVariable)
                    {
                        VariableExpressionASTNode variableExpressionAstNode = compareVariable.GetNode();
                        variableExpressionAstNode.Access(this);

                        currentExpressionConfigurations.Add(new DataConfigItem(
                            ConfigValueType.field, new DataConfigItemProperties
                            {
                                FilterType = GetFilterType(compareVariable.GetOperator()),
                                Id = field.Id,
                                Join       = offset != 0 ? JoinType.AND : null,
                                Values = [_variableConstValue[variableExpressionAstNode.GetHashNodeWithChildren()]]
                            }
                        ));
                    }
                    else if (complexNode is ICompareValueAstNode compareValue)
                    {
                        currentExpressionConfigurations.Add(new DataConfigItem(
                            ConfigValueType.field, new DataConfigItemProperties
                            {
                                FilterType = GetFilterType(compareValue.GetOperator()),
                                Id = field.Id,
                                Join       = offset != 0 ? JoinType.AND : null,
                                Values     = [compareValue.GetValue()]
                            }
                        ));
                    }
                    else if (complexNode is ComplexCompareASTNode complexCompareAstNode)
                    {
                        // Items inside a complex comparison are joined with OR, and each one
                        // advances offset by itself.
                        foreach (ICompareValueAstNode orExpression in complexCompareAstNode.Items)
                        {
                            if (orExpression is CompareVariableValueAstNode orCompareVariable)
                            {
                                VariableExpressionASTNode variableExpressionAstNode = orCompareVariable.GetNode();
                                variableExpressionAstNode.Access(this);

                                currentExpressionConfigurations.Add(new DataConfigItem(
                                    ConfigValueType.field, new DataConfigItemProperties
                                    {
                                        FilterType = GetFilterType(orExpression.GetOperator()),
                                        Join       = offset != 0 ? JoinType.OR : null,
                                        Id         = field.Id,
                                        Values     = [_variableConstValue[variableExpressionAstNode.GetHashNodeWithChildren()]]
                                    }
                                ));
                            }
                            else
                            {
                                currentExpressionConfigurations.Add(new DataConfigItem(
                                    ConfigValueType.field, new DataConfigItemProperties
                                    {
                                        FilterType = GetFilterType(orExpression.GetOperator()),
                                        Join       = offset != 0 ? JoinType.OR : null,
                                        Id         = field.Id,
                                        Values     = [orExpression.GetValue()]
                                    }
                                ));
                            }
                            offset++;
                        }
                    }

                    // This runs after each complex group as well, so offset exceeds the item count
                    // from then on; it is only ever tested against zero.
                    offset++;
                }
                // All comparisons of one filter form a single inner list, in the order they appear
                // in the source.
                expressionFilters.Add(currentExpressionConfigurations);
            }
            else
            {
                // The literal path still adds a one-item list, so expressionFilters has the same
                // shape on both paths.
                expressionFilters.Add([dataSetFieldFilter]);
            }
        }
        else
        {
            // Without filter values, only the field id is recorded, and nothing is added to
            // expressionFilters.
            blockedFilters.Add(dataSetFieldFilter.Properties.Id);
        }

        // Marking the children's hash keeps the surrounding traversal from processing this
        // filter's nodes again.
        MarkNodeAsVisited(filter.GetChildrenNodeHash());
    }

    /// <summary>
    /// Nested embedded statements are expanded recursively and wrapped in "(" and ")" string nodes,
    /// so the flat list keeps its grouping.
    /// </summary>
    private IEnumerable<IASTNode> GetListOperations(OperationsASTNode node)
    {
        List<IASTNode> items = [];

        foreach (OperationASTNode opNode in node.Items)
        {
            // Only these primitive kinds and embedded statements add items; any other operation is
            // dropped but still marked visited below.
            if (opNode.Operation is SimpleEntityASTNode or NumberASTNode or MathOperationPrimitiveASTNode or BoolFunctionASTNode)
                items.Add(opNode.Operation);
            else if (opNode.Operation is EmbeddedStatementASTNode embeddedStatementAstNode)
            {
                // Both parenthesis markers take the embedded statement's start position.
                items.Add(new StringASTNode("(", embeddedStatementAstNode.StartPositionSymbol));
                // The embedded statement is cast with as, so this recursion expects an
                // OperationsASTNode.
                items.AddRange(GetListOperations(embeddedStatementAstNode.EmbeddedStatement as OperationsASTNode));
                items.Add(new StringASTNode(")", embeddedStatementAstNode.StartPositionSymbol));
            }

            MarkNodeAsVisited(opNode.Operation.GetHashNode());
            MarkNodeAsVisited(opNode.GetHashNode());
        }

        // The container is marked last, after every operation and its wrapper have been marked.
        MarkNodeAsVisited(node.GetHashNode());

        return items;
    }

    /// <summary>
    /// Collapses equivalent types so they compare equal: Numeric and Decimal become Decimal, Date
    /// becomes DateTime, and every other type is returned unchanged.
    /// </summary>
    private DataSetFieldDataType NormalizeType(DataSetFieldDataType type)
    {
        return
            type switch
            {
                DataSetFieldDataType.Numeric      => DataSetFieldDataType.Decimal,
                DataSetFieldDataType.Decimal  => DataSetFieldDataType.Decimal,
                DataSetFieldDataType.Date     => DataSetFieldDataType.DateTime,
                _                             => type
            };
    }
}
