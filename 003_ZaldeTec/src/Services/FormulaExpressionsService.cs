/*
 * Turns a dashboard item's chart configuration into a flat list of FormulaItem entries, one per
 * computable formula piece. GetAllFormulasItem builds a dimension id-to-title map and then hands
 * each formula expression list it finds to GetFormulaItemsFromOneFormula, together with that map
 * and the dashboard filter groups. The lists come from measures first, then from sort, top,
 * conditional-format and extra-hint fields. GetFormulaItemsFromOneFormula scans a list for
 * selected-count and field-selection properties, for plain aggregates outside gardebex blocks, and
 * for whole gardebex blocks bounded by Start and End markers. For each aggregate, a set-analysis
 * expression gets a rewritten copy of the filter groups and a total expression gets a narrowed
 * group-by map.
 */
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.SerializationTypes.Formulas;
using ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;
using ZaldeTec.Core.Interfaces.Formulas.Extension;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.SerializationTypes.DashboardItem;

namespace ZaldeTec.Services;

public class FormulaExpressionsService : IFormulaExpressionsService
{
    /// <summary>
    /// Source of the data-set field catalogue, read only to map an aggregate's field ids to the ids
    /// of the data sets that own them.
    /// </summary>
    private IApplicationDataContainer _applicationDataContainer;
    /// <summary>
    /// Opens the trace scope that GetAllFormulasItem writes its counts into.
    /// </summary>
    private ITraceEventsLogger<TraceEventsLog> _traceEventsLogger;

    public FormulaExpressionsService(
        IApplicationDataContainer applicationDataContainer,
        ITraceEventsLogger<TraceEventsLog> traceEventsLogger)
    {
        _applicationDataContainer = applicationDataContainer;
        _traceEventsLogger = traceEventsLogger;
    }

    /// <summary>
    /// Items are appended in a fixed order: measure items come first, then sort, top,
    /// conditional-format and extra-hint items. Only measure items are built with ignoreMainQuery
    /// false, and every other source passes true. Every call shares the same groupBy map and the
    /// same DataFilterGroups list from dataConfigAdditional.
    /// </summary>
    public List<FormulaItem> GetAllFormulasItem(
        Dictionary<string, DataConfig> dataConfigs,
        DataConfigAdditional dataConfigAdditional,
        int applicationId,
        CancellationToken cToken)
    {
        using var traceEventsLogScope = _traceEventsLogger.DeriveTraceEventsLogScope($"Getting all calculation index (formula items)");

        traceEventsLogScope.Log($"Data configs count: {dataConfigs.Count}");

        var resuls = new List<FormulaItem>();

        // One entry per distinct dimension field id, keyed by id with the title as value.
        // DistinctBy keeps the first occurrence, so ToDictionary cannot throw on a duplicate key.
        // For example, field 7 appearing in two dimension configs gives a single entry for 7
        // holding the first title met.
        var groupBy = dataConfigs.Values
            .Where(w => w.Type == GraphDataConfigSchemaType.dimensions)
            .SelectMany(s => s.Data)
            .DistinctBy(x => x.Properties.Id)
            .ToDictionary(k => k.Properties.Id, v => v.Properties.Title);
        //обработка данных в Y и Y Measurements
        foreach (var dataConfig in dataConfigs.Where(w => w.Value.Type == GraphDataConfigSchemaType.measures))
        {
            foreach (var additionaldata in dataConfig.Value.Data)
            {
                resuls.AddRange(GetFormulaItemsFromOneFormula(
                    additionaldata.Properties.FormulaExpressionPropertiesList,
                    dataConfigAdditional.DataFilterGroups,
                    groupBy,
                    false));
            }
        }

        if (dataConfigAdditional is not null)
        {
            if (dataConfigAdditional.DataSort is not null && dataConfigAdditional.DataSort.Count > 0)
            {
                traceEventsLogScope.Log($"Data config additional data sort count: {dataConfigAdditional.DataSort.Count}");
                foreach (var additionaldata in dataConfigAdditional.DataSort)
                {
                    //обрабатывать только формулы этого типа, все остальное обработается в итоговых полях
                    if (additionaldata.Properties.Type == ConfigValueType.formula)
                    {
                        resuls.AddRange(GetFormulaItemsFromOneFormula(
                            additionaldata.Properties.FormulaExpressionPropertiesList,
                            dataConfigAdditional.DataFilterGroups,
                            groupBy,
                            true));
                    }
                }
            }

            if (dataConfigAdditional.DataTop is not null)
            {
                traceEventsLogScope.Log($"Data config additional has data top");

                var dataConfigItem = dataConfigAdditional.DataTop;

                // DataTop is a single item rather than a collection, so only its one expression
                // list is scanned.
                resuls.AddRange(GetFormulaItemsFromOneFormula(
                    dataConfigItem.Properties.FormulaExpressionPropertiesList,
                    dataConfigAdditional.DataFilterGroups,
                    groupBy,
                    true));
            }

            if (dataConfigAdditional.ConditionalFormatSourceFields is not null && dataConfigAdditional.ConditionalFormatSourceFields.Count > 0)
            {
                traceEventsLogScope.Log($"Data config additional conditional format data count: {dataConfigAdditional.ConditionalFormatSourceFields.Count}");
                foreach (var condFormat in dataConfigAdditional.ConditionalFormatSourceFields)
                {
                    resuls.AddRange(GetFormulaItemsFromOneFormula(
                        condFormat.Properties.FormulaExpressionPropertiesList,
                        dataConfigAdditional.DataFilterGroups,
                        groupBy,
                        true));
                }
            }

            // FlatDataConfigs is a dictionary, and only its values are scanned; its keys play no
            // part.
            if (dataConfigAdditional.ExtraHints is not null
                && dataConfigAdditional.ExtraHints.FlatDataConfigs is not null && dataConfigAdditional.ExtraHints.FlatDataConfigs.Count > 0)
            {
                traceEventsLogScope.Log($"Data config additional extra hits flat data configs count: {dataConfigAdditional.ExtraHints.FlatDataConfigs.Count}");
                foreach (var extraHint in dataConfigAdditional.ExtraHints.FlatDataConfigs.Values)
                {
                    resuls.AddRange(GetFormulaItemsFromOneFormula(
                        extraHint.Properties.FormulaExpressionPropertiesList,
                        dataConfigAdditional.DataFilterGroups,
                        groupBy,
                        true));
                }
            }
        }
        traceEventsLogScope.Log($"Resulting calculation index (formula items) count: {resuls.Count}");

        return resuls;
    }

    /// <summary>
    /// Подготовка формул и данных к ним из формул при: поиск агрегирующих формул, формул с установонным фильтром, подсчета выбранных полей, выбор данных по формуле, формул с установкой максимального колиства записей, формулам со строками для группировки.
    /// </summary>
    /// <param name="expressionPropertiesList">Формулы.</param>
    /// <param name="dataFilterGroups">Фильтры доступные в дашборде.</param>
    /// <param name="groupBy">Для какой группировки есть формула.</param>
    /// <param name="ignoreMainQuery">Статус: Нужно ли игнорировать основной запрос в выводе.</param>
    /// <returns>Элементы формул и данных к ним в формуле.</returns>
    private List<FormulaItem> GetFormulaItemsFromOneFormula(
        List<IBaseExpressionProperties> expressionPropertiesList,
        List<DataFilterGroup> dataFilterGroups,
        Dictionary<int, string> groupBy,
        bool ignoreMainQuery)
    {
        // Items are appended in four passes, so within one list the order is: all selected-count
        // items, all field-selection items, plain aggregation items, then gardebex blocks. This
        // order holds whatever the positions of the elements in the list.
        List<FormulaItem> formulas = [];

        // Every selected-count and field-selection property becomes its own item wherever it
        // stands in the list, including inside gardebex blocks.
        foreach (var countExpressionProperties in expressionPropertiesList.OfType<GetSelectedCountExpressionProperties>())
        {
            // The item carries just this one property and records its single field and that
            // field's data set, taken straight from DataSetField rather than from the container
            // lookup used for aggregates.
            formulas.Add(new FormulaItem
            {
                FormulaItemValue = new List<IBaseExpressionProperties> { countExpressionProperties },
                DataFilterGroups = dataFilterGroups,
                TypeFormula = TypeFormulas.GetCountSelected,
                UIds = countExpressionProperties.UId,
                IgnoreMainQuery = ignoreMainQuery,
                FieldUsedInGardeBex = new FieldUsedInGardeBex()
                {
                    FieldIds = new List<int> { countExpressionProperties.DataSetField.Id },
                    DataSetIds = new List<int> { countExpressionProperties.DataSetField.DataSetId }
                },
            });
        }

        foreach (var countExpressionProperties in expressionPropertiesList.OfType<GetFieldSelectedExpressionProperties>())
        {
            // Same shape as the count item above but typed GetFieldSelection; neither kind sets
            // GroupByIdArray.
            formulas.Add(new FormulaItem
            {
                FormulaItemValue = new List<IBaseExpressionProperties> { countExpressionProperties },
                DataFilterGroups = dataFilterGroups,
                TypeFormula = TypeFormulas.GetFieldSelection,
                UIds = countExpressionProperties.UId,
                IgnoreMainQuery = ignoreMainQuery,
                FieldUsedInGardeBex = new FieldUsedInGardeBex()
                {
                    FieldIds = new List<int> { countExpressionProperties.DataSetField.Id },
                    DataSetIds = new List<int> { countExpressionProperties.DataSetField.DataSetId }
                },
            });
        }

        //агрегирующие простые формулы
        var countIntPixExpress = 0;
        // A Start marker raises the depth and an End marker lowers it before the zero test. A
        // Start is therefore already at depth one when checked, while an End closing the outermost
        // block is tested at depth zero. An End with no matching Start takes the counter below
        // zero, and every later element then fails the zero test.
        for (int i = 0; i < expressionPropertiesList.Count; i++)
        {
            var expressProperties = expressionPropertiesList[i];

            if (expressProperties is StartAggrGardeBexExpressionProperties)
            {
                countIntPixExpress++;
            }

            if (expressProperties is EndAggrGardeBexExpressionProperties)
            {
                countIntPixExpress--;
            }

            if (countIntPixExpress == 0)
            {
                // At depth zero, an element directly followed by a Start marker does not become an
                // Aggregation item. The block that follows is emitted by the gardebex loop below
                // instead.
                if (expressionPropertiesList.Count > i + 1
                    && expressionPropertiesList[i + 1] is StartAggrGardeBexExpressionProperties is true)
                {
                    continue;
                }

                // Only elements exposing a UId become Aggregation items; anything else at depth
                // zero produces nothing in this pass.
                if (expressProperties is IUIdExpression uIdExpression)
                {
                    // Defaults are the shared dashboard filters and the full group-by map. The
                    // checks below replace them by capability, and one element may match several
                    // of the interfaces.
                    var formula = new FormulaItem
                    {
                        FormulaItemValue = new List<IBaseExpressionProperties> { expressProperties },
                        TypeFormula = TypeFormulas.Aggregation,
                        UIds = uIdExpression.UId,
                        DataFilterGroups = dataFilterGroups,
                        GroupByIdArray = groupBy,
                        IgnoreMainQuery = ignoreMainQuery,
                    };

                    if (expressProperties is ISetAnalysisExpression setAnalysisExpressionProperties)
                    {
                        // Set analysis works on a copy, so the filter groups shared with other
                        // items keep their IsDeleted flags.
                        formula.DataFilterGroups = GetDataFiltersWithSetAnalysis(dataFilterGroups, setAnalysisExpressionProperties);
                    }

                    if (expressProperties is ITotalExpression totalExpressionProperties)
                    {
                        formula.GroupByIdArray = GetGroupByWithTotal(totalExpressionProperties, groupBy);
                    }

                    if (expressProperties is ISortWeightExpressionProperties sortWeightProperties)
                    {
                        formula.SortWeight = new SortWeight(sortWeightProperties.SortType, sortWeightProperties.DataSetSortWeightField);
                    }

                    if (expressProperties is IAggregateValueExpression aggregate)
                    {
                        // fieldIds is lazy, so the container query runs when the lists below are
                        // built. Data set ids come from the container rather than the fields, so a
                        // field id missing from the container contributes no data set.
                        var fieldIds = aggregate.EntityFields.Select(s => s.Id);
                        var datasetIds = _applicationDataContainer.DataSetFields
                            .Where(x => fieldIds.Contains(x.Id))
                            .Select(s => s.DataSetId)
                            .Distinct();

                        formula.FieldUsedInGardeBex = new FieldUsedInGardeBex()
                        {
                            FieldIds = new List<int>(fieldIds),
                            DataSetIds = new List<int>(datasetIds),
                        };
                    }

                    formulas.Add(formula);
                }
            }
        }

        // This pass restarts the depth at zero and gathers each outermost block into one item.
        // Example: for [A, Start, x, End] the first pass skipped A because it precedes Start.
        // Here, i = 1 adds the outer aggregate the helper finds for position 1, followed by Start,
        // x and End. All four are emitted as one GardeBexAggr item when the depth returns to zero.
        countIntPixExpress = 0;
        // uid is not reset between blocks; each Start overwrites it.
        ulong uid = 0;
        List<IBaseExpressionProperties> expressionProperties = [];
        //формулы gardebex aggr
        for (int i = 0; i < expressionPropertiesList.Count; i++)
        {
            var expressProperties = expressionPropertiesList[i];

            if (expressProperties is StartAggrGardeBexExpressionProperties)
            {
                countIntPixExpress++;
                // Each Start, nested ones included, appends the helper's outer aggregate before
                // the marker itself and sets uid again. In a nested block, the item's UIds
                // therefore comes from the last Start met.
                expressionProperties.Add(FormulaHelper.GetOuterAggregateForAggrGardeBex(expressionPropertiesList, i));
                uid = ((IUIdExpression)FormulaHelper.GetOuterAggregateForAggrGardeBex(expressionPropertiesList, i)).UId;
            }

            if (countIntPixExpress != 0)
            {
                // This check runs before the End test, so the closing End marker is kept in the
                // block.
                expressionProperties.Add(expressProperties);
            }

            if (expressProperties is EndAggrGardeBexExpressionProperties)
            {
                countIntPixExpress--;

                if (countIntPixExpress == 0)
                {
                    var item = new FormulaItem
                    {
                        FormulaItemValue = expressionProperties,
                        TypeFormula = TypeFormulas.GardeBexAggr,
                        UIds = uid,
                        DataFilterGroups = dataFilterGroups,
                        GroupByIdArray = groupBy,
                        IgnoreMainQuery = ignoreMainQuery,
                    };
                    formulas.Add(item);

                    // A new list is started because the emitted item keeps the old one as its
                    // FormulaItemValue.
                    expressionProperties = new List<IBaseExpressionProperties>();
                }
            }
        }

        return formulas;
    }

    /// <summary>
    /// Returns a rewritten copy of the filter groups for a set-analysis aggregate. Only the listed
    /// filter properties are carried over, into new objects with a new Values list, so IsDeleted
    /// changes here stay local; a null input yields an empty list. Dollar starts from the current
    /// filters and hides blocked ones and ones the expression overrides. _1 hides every filter and
    /// restores only blocked ones. Any other identifier returns the copy unchanged.
    /// </summary>
    private List<DataFilterGroup> GetDataFiltersWithSetAnalysis(List<DataFilterGroup> dataFilterGroups, ISetAnalysisExpression setAnalysisExpressionProperties)
    {
        var newFilterGroups = dataFilterGroups?.Select(filterGroup => new DataFilterGroup
        {
            DataFilters = filterGroup.DataFilters.Select(filter => new DataConfigItem(
                ConfigValueType.filter,
                new DataConfigItemProperties
                {
                    Id = filter.Properties.Id,
                    Title = filter.Properties.Title,
                    IsDeleted = filter.Properties.IsDeleted,
                    Join = filter.Properties.Join,
                    FilterType = filter.Properties.FilterType,
                    NotNullSwitch = filter.Properties.NotNullSwitch,
                    Values = filter.Properties.Values.ToList()
                })).ToList(),
            JoinType = filterGroup.JoinType
        }).ToList() ?? [];

        if (setAnalysisExpressionProperties.Identifier == Identifiers.Dollar)
        {
            if (setAnalysisExpressionProperties.BlockedFilters.Count > 0)
            {
                foreach (var filter in newFilterGroups.SelectMany(filterGroup => filterGroup.DataFilters)
                    .Where(filter => setAnalysisExpressionProperties.BlockedFilters.Contains(filter.Properties.Id)))
                {
                    filter.Properties.IsDeleted = true;
                }
            }

            if (setAnalysisExpressionProperties.ExpressionFilters.Count != 0)
            {
                foreach (var filterCondition in setAnalysisExpressionProperties.ExpressionFilters
                    .SelectMany(filterGroup => filterGroup))
                {
                    foreach (var filter in newFilterGroups.SelectMany(filterGroup => filterGroup.DataFilters))
                    {
                        // An existing filter is hidden when the expression filters on the same id.
                        // It is left in place when it has NotNullSwitch set to true or when the
                        // expression's condition is a between filter.
                        if (filterCondition.Properties.Id == filter.Properties.Id
                            && filter.Properties.NotNullSwitch != true
                            && filterCondition.Properties.FilterType != FilterType.between)
                        {
                            filter.Properties.IsDeleted = true;
                        }
                    }
                }

                foreach (var addFilters in setAnalysisExpressionProperties.ExpressionFilters)
                {
                    // Each expression filter list becomes its own group. JoinType is null when no
                    // groups exist yet or every filter collected so far is marked deleted, and AND
                    // otherwise. The check runs per added group and counts groups added earlier in
                    // this loop. Example: one existing group whose only filter was hidden above,
                    // plus two expression lists, gives the first added group null. The second gets
                    // AND unless the first group's filters are all marked deleted.
                    newFilterGroups.Add(new DataFilterGroup
                    {
                        DataFilters = addFilters,
                        JoinType = newFilterGroups.Count == 0 || newFilterGroups.SelectMany(x => x.DataFilters).All(x => x.Properties?.IsDeleted is true) ? null : JoinType.AND
                    });
                }
            }
        }

        else if (setAnalysisExpressionProperties.Identifier == Identifiers._1)
        {
            // The current selections are ignored: every copied filter is hidden first, then
            // blocked ids are restored, the reverse of the Dollar branch.
            foreach (var filter in newFilterGroups.SelectMany(s => s.DataFilters))
            {
                filter.Properties.IsDeleted = true;
            }

            if (setAnalysisExpressionProperties.BlockedFilters.Count > 0)
            {
                foreach (var filter in newFilterGroups.SelectMany(filterGroup => filterGroup.DataFilters)
                    .Where(filter => setAnalysisExpressionProperties.BlockedFilters.Contains(filter.Properties.Id)))
                {
                    filter.Properties.IsDeleted = false;
                }
            }

            // With no blocked filters, every existing filter is deleted at this point, so the
            // first added group gets a null JoinType.
            foreach (var addFilters in setAnalysisExpressionProperties.ExpressionFilters)
            {
                newFilterGroups.Add(new DataFilterGroup
                {
                    DataFilters = addFilters,
                    JoinType = newFilterGroups.Count == 0 ||
                        newFilterGroups.SelectMany(x => x.DataFilters).All(x => x.Properties?.IsDeleted is true) ? null : JoinType.AND
                });
            }
        }

        return newFilterGroups;
    }

    /// <summary>
    /// Keeps only the group-by entries whose ids appear as keys of TotalGrouping; keys absent from
    /// groupBy are ignored. Example: groupBy ids {3, 8, 12} with TotalGrouping keys {8, 20} give a
    /// map holding only 8 with its title. An empty TotalGrouping yields an empty map.
    /// </summary>
    private Dictionary<int, string> GetGroupByWithTotal(ITotalExpression totalExpressionProperties, Dictionary<int, string> groupBy)
    {
        var totalGroupingIds = totalExpressionProperties.TotalGrouping.Select(totalGroup => totalGroup.Key).ToHashSet();

        return groupBy.Where(w => totalGroupingIds.Contains(w.Key)).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
    }
}
