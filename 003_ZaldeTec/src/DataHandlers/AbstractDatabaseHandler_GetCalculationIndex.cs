/*
 * Builds the list of calculation items (FormulaItem) that a visualization needs. It walks the
 * measure formulas, then formula sorts, the top setting, conditional-format source fields and
 * extra flat data configs, in that order. GetFormulaItemsFromOneFormula splits each formula's
 * expression list into selected-count, field-selection and top-level aggregation items, plus one
 * item per outermost GardeBex aggregation block. An aggregation with set analysis gets its own
 * filter groups from GetDataFiltersWithSetAnalysis. That method copies the visualization's groups,
 * marks single filters deleted or restored, and appends the set-analysis groups. The dimension
 * id-to-title map is built once and shared by every item as its group-by set.
 */
using ZaldeTec.Core;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;
using ZaldeTec.Core.Interfaces.Formulas.Extension;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models.Enums;
using ZaldeTec.Repositories;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.SerializationTypes.Formulas;
using ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.DataHandlers;

public abstract partial class AbstractDatabaseHandler
{
    /// <summary>
    /// Items from measures get IgnoreMainQuery false. Items from sorts, top, conditional formats
    /// and extra hints get true. The returned list keeps the order in which the sources are
    /// visited.
    /// </summary>
    public List<FormulaItem> GetAllFormulasItem(Dictionary<string, DataConfig> dataConfigs, DataConfigAdditional dataConfigAdditional, int applicationId, CancellationToken cToken)
    {
        using (var traceEventsLogScope = TraceEventsLogger.DeriveTraceEventsLogScope("Getting all calculation index (formula items)"))
        {
            traceEventsLogScope.Log($"Data configs count: {dataConfigs.Count}");
            var formulaItems = new List<FormulaItem>();
            // Dimension data items are deduplicated by Properties.Id before ToDictionary, so an id
            // repeated across dimension configs does not throw, and the first title seen wins. For
            // example, id 7 titled "Region" in one config and "Area" in a later one gives {7:
            // "Region"}.
            var groupById = dataConfigs.Values.Where(w => w.Type == GraphDataConfigSchemaType.dimensions)
                                             .SelectMany(s => s.Data)
                                             .DistinctBy(x => x.Properties.Id)
                                             .ToDictionary(k => k.Properties.Id, v => v.Properties.Title);

            // Only configs of type measures produce items here, and each of their measures is
            // split with the visualization's own filter groups.
            foreach (var dataConfig in dataConfigs.Where(w => w.Value.Type == GraphDataConfigSchemaType.measures))
            {
                foreach (var measure in dataConfig.Value.Data)
                {
                    formulaItems.AddRange(GetFormulaItemsFromOneFormula(measure.Properties.FormulaExpressionPropertiesList, dataConfigAdditional.DataFilterGroups, groupById, false));
                }
            }

            if (dataConfigAdditional != null && dataConfigAdditional.DataSort != null && dataConfigAdditional.DataSort.Count > 0)
            {
                traceEventsLogScope.Log($"Data config additional data sort count: {dataConfigAdditional.DataSort.Count}");
                // Only sort entries whose value type is formula carry expressions to split; other
                // sort types are skipped.
                foreach (var dataSort in dataConfigAdditional.DataSort.Where(dataSort => dataSort.Properties.Type == ConfigValueType.formula))
                {
                    // Sort formulas get a new empty filter group list instead of the visualization
                    // filters, so their items are built without those filters.
                    formulaItems.AddRange(GetFormulaItemsFromOneFormula(dataSort.Properties.FormulaExpressionPropertiesList, new List<DataFilterGroup>(), groupById, true));
                }
            }

            if (dataConfigAdditional.DataTop != null)
            {
                traceEventsLogScope.Log("Data config additional has data top");
                var dataTop = dataConfigAdditional.DataTop;

                // The top setting is a single formula, so it adds one batch of items filtered by
                // the visualization's filter groups.
                formulaItems.AddRange(GetFormulaItemsFromOneFormula(dataTop.Properties.FormulaExpressionPropertiesList, dataConfigAdditional.DataFilterGroups, groupById, true));
            }

            if (dataConfigAdditional != null && dataConfigAdditional.ConditionalFormatSourceFields != null && dataConfigAdditional.ConditionalFormatSourceFields.Count > 0)
            {
                traceEventsLogScope.Log($"Data config additional conditional format data count: {dataConfigAdditional.ConditionalFormatSourceFields.Count}");
                foreach (var conditionalFormat in dataConfigAdditional.ConditionalFormatSourceFields)
                {
                    formulaItems.AddRange(GetFormulaItemsFromOneFormula(conditionalFormat.Properties.FormulaExpressionPropertiesList, dataConfigAdditional.DataFilterGroups, groupById, true));
                }
            }

            if (dataConfigAdditional?.ExtraHints != null
                && dataConfigAdditional.ExtraHints.FlatDataConfigs != null
                && dataConfigAdditional.ExtraHints.FlatDataConfigs.Count > 0)
            {
                traceEventsLogScope.Log($"Data config additional extra hits flat data configs count: {dataConfigAdditional.ExtraHints.FlatDataConfigs.Count}");
                // Every flat data config in the extra hints is split like a measure, but with
                // IgnoreMainQuery set.
                foreach (var dataConfig in dataConfigAdditional.ExtraHints.FlatDataConfigs.Values)
                {
                    formulaItems.AddRange(GetFormulaItemsFromOneFormula(dataConfig.Properties.FormulaExpressionPropertiesList, dataConfigAdditional.DataFilterGroups, groupById, true));
                }
            }

            traceEventsLogScope.Log($"Resulting calculation index (formula items) count: {formulaItems.Count}");
            return formulaItems;
        }
    }

    /// <summary>
    /// Разбивает одну формулу на подформулы с использованием родительских групп фильтров
    /// </summary>
    private List<FormulaItem> GetFormulaItemsFromOneFormula(List<ZaldeTec.Core.Interfaces.Formulas.Expression.IBaseExpressionProperties> expressionPropertiesList, List<DataFilterGroup> dataFilterGroups, Dictionary<int, string> groupBy, bool ignoreMainQuery)
    {
        var result = new List<FormulaItem>();

        // Each GetSelectedCount expression anywhere in the list becomes its own item, including
        // one nested inside an aggregation block. Its field and data set come from its
        // DataSetField, and it gets no group-by map.
        foreach (var expression in expressionPropertiesList.OfType<GetSelectedCountExpressionProperties>())
        {
            result.Add(new FormulaItem()
            {
                FormulaItemValue = new List<ZaldeTec.Core.Interfaces.Formulas.Expression.IBaseExpressionProperties>() { expression },
                DataFilterGroups = dataFilterGroups,
                TypeFormula = TypeFormulas.GetCountSelected,
                UIds = expression.UId,
                IgnoreMainQuery = ignoreMainQuery,
                FieldUsedInGardeBex = new FieldUsedInGardeBex()
                {
                    FieldIds = new List<int> { expression.DataSetField.Id },
                    DataSetIds = new List<int> { expression.DataSetField.DataSetId }
                }
            });
        }

        // GetFieldSelected expressions are handled the same way, with only the formula type
        // differing.
        foreach (var expression in expressionPropertiesList.OfType<GetFieldSelectedExpressionProperties>())
        {
            result.Add(new FormulaItem()
            {
                FormulaItemValue = new List<ZaldeTec.Core.Interfaces.Formulas.Expression.IBaseExpressionProperties>() { expression },
                DataFilterGroups = dataFilterGroups,
                TypeFormula = TypeFormulas.GetFieldSelection,
                UIds = expression.UId,
                IgnoreMainQuery = ignoreMainQuery,
                FieldUsedInGardeBex = new FieldUsedInGardeBex()
                {
                    FieldIds = new List<int> { expression.DataSetField.Id },
                    DataSetIds = new List<int> { expression.DataSetField.DataSetId }
                }
            });
        }

        // Nesting depth of Start/End aggregation markers in the first pass. A Start is counted
        // before the depth check, so the marker itself sits at depth one and is skipped. An End is
        // decremented first and so reaches the check at depth zero.
        int openExprCount = 0;
        ulong lastUid = 0;

        for (int i = 0; i < expressionPropertiesList.Count; i++)
        {
            var expression = expressionPropertiesList[i];

            if (expression is StartAggrGardeBexExpressionProperties)
            {
                openExprCount++;
            }

            if (expression is EndAggrGardeBexExpressionProperties)
            {
                openExprCount--;
            }

            if (openExprCount == 0)
            {
                // An expression directly followed by a Start marker is left out of this pass. The
                // second pass instead puts the outer aggregate that FormulaHelper returns for that
                // Start position at the head of the block item.
                if (!(expressionPropertiesList.Count > i + 1 && 
                      expressionPropertiesList[i + 1] is StartAggrGardeBexExpressionProperties))
                {
                    // Only expressions carrying a UId become Aggregation items. For [A, Start, x,
                    // End, B], A is skipped because Start follows it, and x is inside the block. B
                    // becomes an item if it implements IUIdExpression.
                    if (expression is IUIdExpression uIdExpression)
                    {
                        var formulaItem = new FormulaItem()
                        {
                            FormulaItemValue = new List<ZaldeTec.Core.Interfaces.Formulas.Expression.IBaseExpressionProperties>() { expression },
                            TypeFormula = TypeFormulas.Aggregation,
                            UIds = uIdExpression.UId,
                            DataFilterGroups = dataFilterGroups,
                            GroupByIdArray = groupBy,
                            IgnoreMainQuery = ignoreMainQuery,
                        };

                        if (expression is ISetAnalysisExpression setAnalysisExpressionProperties)
                        {
                            // The shared filter groups are replaced for this item only, by a copy
                            // adjusted with the expression's set analysis.
                            formulaItem.DataFilterGroups = GetDataFiltersWithSetAnalysis(dataFilterGroups, setAnalysisExpressionProperties);
                        }

                        if (expression is ITotalExpression totalGroup)
                        {
                            // A total expression replaces the shared group-by map with whatever
                            // GetGroupByWithTotal derives for it.
                            formulaItem.GroupByIdArray = GetGroupByWithTotal(totalGroup, groupBy);
                        }

                        if (expression is ISortWeightExpressionProperties sortWeightProperties)
                        {
                            formulaItem.SortWeight = new SortWeight(sortWeightProperties.SortType, sortWeightProperties.DataSetSortWeightField);
                        }

                        if (expression is IAggregateValueExpression aggregateValuesExpressionProperties)
                        {
                            // Data set ids are looked up in ApplicationDataContainer.DataSetFields
                            // by matching field ids and then deduplicated. Two fields from the
                            // same data set therefore give one data set id.
                            var fieldIds = aggregateValuesExpressionProperties.EntityFields.Select(s => s.Id);
                            var dataSetIds = ApplicationDataContainer.DataSetFields.Where(x => fieldIds.Contains(x.Id)).Select(s => s.DataSetId).Distinct();

                            formulaItem.FieldUsedInGardeBex = new FieldUsedInGardeBex()
                            {
                                FieldIds = new List<int>(fieldIds),
                                DataSetIds = new List<int>(dataSetIds)
                            };
                        }

                        result.Add(formulaItem);
                    }
                }
            }
        }
        
        // Second pass: gathers each outermost GardeBex block into one item, reusing the depth
        // counter from zero.
        openExprCount = 0;
        lastUid = 0;
        IEnumerable<ZaldeTec.Core.Interfaces.Formulas.Expression.IBaseExpressionProperties> curExpressionPropertiesList = new List<ZaldeTec.Core.Interfaces.Formulas.Expression.IBaseExpressionProperties>();
 
        for (int i = 0; i < expressionPropertiesList.Count; i++)
        {
            var expression = expressionPropertiesList[i];

            if (expression is StartAggrGardeBexExpressionProperties)
            {
                openExprCount++;

                // Each Start, nested ones included, appends the outer aggregate found for its
                // position before the marker itself. The cast on the next line requires that
                // aggregate to implement IUIdExpression, otherwise an InvalidCastException is
                // thrown.
                curExpressionPropertiesList = curExpressionPropertiesList.Append(FormulaHelper.GetOuterAggregateForAggrGardeBex(expressionPropertiesList, i));
                lastUid = ((IUIdExpression)FormulaHelper.GetOuterAggregateForAggrGardeBex(expressionPropertiesList, i)).UId;
            }

            // Because Start increments before this check and End decrements after it, both markers
            // are included. For [A, Start, x, End], the item holds [outer aggregate, Start, x,
            // End].
            if (openExprCount != 0)
            {
                curExpressionPropertiesList = curExpressionPropertiesList.Append(expression);
            }

            if (expression is EndAggrGardeBexExpressionProperties)
            {
                openExprCount--;
                
                // Only closing the outermost block emits an item, so nested blocks stay inside
                // their parent's expression list.
                if (openExprCount == 0)
                {
                    var formulaItem = new FormulaItem()
                    {
                        FormulaItemValue = curExpressionPropertiesList.ToList(),
                        TypeFormula = TypeFormulas.GardeBexAggr,
                        UIds = lastUid,
                        DataFilterGroups = dataFilterGroups,
                        GroupByIdArray = groupBy,
                        IgnoreMainQuery = ignoreMainQuery,
                    };
                    result.Add(formulaItem);
                    
                    // The accumulator is reset so the next block starts empty.
                    curExpressionPropertiesList = new List<ZaldeTec.Core.Interfaces.Formulas.Expression.IBaseExpressionProperties>();
                }
            }
        }
        
        return result;
    }

    /// <summary>
    /// Возвращает группы данных с фильтрами из set analysis для конретного агрегирующего выражения.
    /// Собирается группа фильтров из групп верхнего уровня и set analysis
    /// </summary>
    /// <param name="dataFilterGroups"> Фильтры для визуализации </param>
    /// <param name="setAnalysisExpressionProperties"> Фильтры для set analysis </param>
    private List<DataFilterGroup> GetDataFiltersWithSetAnalysis(List<DataFilterGroup> dataFilterGroups, ISetAnalysisExpression setAnalysisExpressionProperties)
    {
        // The filter groups are copied down to each filter's properties and value list. Setting
        // IsDeleted below therefore leaves the caller's groups untouched, and those groups are
        // shared by the other items. Only the listed properties are carried over. A null group
        // list yields null here and becomes an empty list just below.
        var dataFilters = dataFilterGroups?.Select(filterGroup => new DataFilterGroup()
        {
            DataFilters = filterGroup.DataFilters.Select(filter => new DataConfigItem(
            ConfigValueType.filter,
            new DataConfigItemProperties()
            {
                Id = filter.Properties.Id,
                Title = filter.Properties.Title,
                IsDeleted = filter.Properties.IsDeleted,
                Join = filter.Properties.Join,
                FilterType = filter.Properties.FilterType,
                NotNullSwitch = filter.Properties.NotNullSwitch,
                Values = filter.Properties.Values.ToList()
            }))
            .ToList(),
            JoinType = filterGroup.JoinType
        })
        .ToList();

        if (dataFilters == null)
        {
            dataFilters = new List<DataFilterGroup>();
        }

        // The result is the same list instance as dataFilters. Groups appended to it are therefore
        // seen by the later JoinType checks that scan dataFilters.
        var result = dataFilters;

        //set analysis filters with exclude semantics
        if (setAnalysisExpressionProperties.Identifier == Identifiers.Dollar)
        {
            // With the dollar identifier, blocked filter ids are removed from the upper-level
            // groups by marking them deleted.
            if (setAnalysisExpressionProperties.BlockedFilters.Count > 0)
            {
                foreach (var filter in dataFilters.SelectMany(filterGroup =>
                    filterGroup.DataFilters.Where(filter =>
                        setAnalysisExpressionProperties.BlockedFilters.Contains(filter.Properties.Id)
                    )))
                {
                    filter.Properties.IsDeleted = true;
                }
            }

            if (setAnalysisExpressionProperties.ExpressionFilters.Count > 0)
            {
                //set analysis expression filters has union from elements
                foreach (var exFilter in setAnalysisExpressionProperties.ExpressionFilters.SelectMany(filterGroup => filterGroup))
                {
                    // Any upper filter whose id also appears in the expression filters is marked
                    // deleted, so the set-analysis condition replaces it. Two cases are kept:
                    // upper filters with NotNullSwitch true, and expression filters of type
                    // isnull.
                    foreach (var item in dataFilters.SelectMany(filterGroup => filterGroup.DataFilters))
                    {
                        //without this exception for NotNull and IsNull filters they stops working
                        if (exFilter.Properties.Id == item.Properties.Id
                            && item.Properties.NotNullSwitch != true
                            && exFilter.Properties.FilterType != FilterType.isnull)
                        {
                            item.Properties.IsDeleted = true;
                        }
                    }
                }

                foreach (var exFilter in setAnalysisExpressionProperties.ExpressionFilters)
                {
                    // Each inner list of expression filters becomes its own group. JoinType is OR
                    // only when at least one group exists and all its filters are deleted;
                    // otherwise it is null. With one upper group whose only filter was just
                    // deleted, the new group gets OR.
                    var expressionDataGroup = new DataFilterGroup()
                    {
                        DataFilters = exFilter,
                        JoinType = dataFilters.Count != 0 && dataFilters.SelectMany(x=>x.DataFilters).All(x=>x.Properties?.IsDeleted == true) ? JoinType.OR : null
                    };

                    result.Add(expressionDataGroup);
                }
            }
        }
        //set analysis filters with include semantics
        else if (setAnalysisExpressionProperties.Identifier == Identifiers._1)
        {
            //setting for filters to have "IsDeleted" flag in the upper level group
            foreach (var item in dataFilters.SelectMany(filterGroup => filterGroup.DataFilters))
            {
                // With the _1 identifier, every upper-level filter starts out deleted.
                item.Properties.IsDeleted = true;
            }

            //set IsDeleted = false for filter values from the upper level groups
            if (setAnalysisExpressionProperties.BlockedFilters.Count > 0)
            {
                foreach (var filter in dataFilters.SelectMany(filterGroup =>
                    filterGroup.DataFilters.Where(filter =>
                        setAnalysisExpressionProperties.BlockedFilters.Contains(filter.Properties.Id)
                    )))
                {
                    // In this mode the blocked filter ids are the ones kept, so they are restored.
                    filter.Properties.IsDeleted = false;
                }
            }

            foreach (var exFilter in setAnalysisExpressionProperties.ExpressionFilters)
            {
                // The same JoinType rule applies. Without blocked filters, any non-empty set of
                // upper filters is now all deleted, so the appended groups get OR.
                var expressionDataGroup = new DataFilterGroup()
                {
                    DataFilters = exFilter,
                    JoinType = dataFilters.Count != 0 && dataFilters.SelectMany(x=>x.DataFilters).All(x=>x.Properties?.IsDeleted == true) ? JoinType.OR : null
                };

                result.Add(expressionDataGroup);
            }
        }

        // For any other identifier, the copied groups come back unchanged.
        return result;
    }
}
