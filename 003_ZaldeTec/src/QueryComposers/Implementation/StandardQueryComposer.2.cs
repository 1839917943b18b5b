using System.Text;
using System.Text.Json;
using ZaldeTec.Abstractions;
using ZaldeTec.Abstractions.Models.DimensionsQueryCachePlan;
using ZaldeTec.Core;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.DTOs.QueryComposersDTOs;
using ZaldeTec.Infrastructure.Exceptions;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models.Enums;
using ZaldeTec.QueryComposers.Models.Specifications.DataOptions;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.SerializationTypes.Formulas;
using ZaldeTec.SerializationTypes.QueryConstruction;

namespace ZaldeTec.QueryComposers.Implementation;

/// <summary>
/// Query формируется на основе шаблонного
/// </summary>
public class StandardQueryComposer : AbstractFormulasQueryComposer
{
    public StandardQueryComposer(QueryComposerDataDTO inputData) : base(inputData)
    {
    }
    #region  ----------------------------------------------------------- Public

    /// <summary>
    /// 1. Составление основного запроса.
    /// 2. Составление CTE запросов.
    /// 3. Составление запроса, в котором будут формироваться аргументы в select части.
    /// 4. Создание сводной части запроса (from, order).
    /// </summary>
    /// <returns></returns>
    public async Task<QueryBuilder> ComposeCteQueryAsync()
    {
        // Log
        using var mScopeConstructCteQuery = TraceEventsLogger.DeriveTraceEventsLogScope(operationName: "Compose CteQuery");

        // Название основного запроса
        string mainQueryAlias = "MainQuery";
        // Example: postfix "p1" with SQL-code filter fields gives "MainQuery_p1_TOP_Other".
        if (!String.IsNullOrEmpty(SubQueriesPostfix))
            mainQueryAlias += "_" + SubQueriesPostfix;
        if (FilterBySqlCode?.Fields is { Count: > 0 })
            mainQueryAlias += "_TOP_Other";

        // Получаем CTE  запросы для выполнения запроса, чтобы уже из них получить итоговый
        List<CTEBuilder> cteBuilders =
            await ConstructFormulaSubqueriesAsync(
                DataConfigAdditional,
                isSqlModeWithTop: FilterBySqlCode != null ? "SqlMode_TOP_Other" : "SqlMode",
                subQueriesPostfix: SubQueriesPostfix,
                DataConfigAdditional.DataFilterGroups?.Select(s => s?.DeepCopy()).ToList(),
                DataConfigAdditional.RlsFilters?.Select(s => s?.DeepCopy()).ToList());

        // Составляем основной запрос, на основе которого будет построена основная часть запроса
        var mainQuery = new CTEBuilder(DatabaseHandler);
        // Defaults to the main query alias. It is replaced by a reused CTE's alias, or by the
        // first CTE's alias when the main query is skipped.
        string finalQueryDimensionAlias = mainQueryAlias;

        // Флаг, который указывает нужно ли он в результирующем запросе
        bool withoutMainQuery = true; //бывают случаи, что необходимые данные уже представлены в одном из формул CTE: 

        // Log
        using (var mScopeMainQuery = TraceEventsLogger.DeriveTraceEventsLogScope(operationName: "Construction MainQuery"))
        {
            // Составляем основной запрос
            Dictionary<string, DataConfig> mainDataConfigs = new(DataConfigs.Count);

            // Every key is kept so the shape matches DataConfigs. Only dimensions keep their
            // items, so the main query groups by dimensions alone.
            foreach (var dataConfig in DataConfigs)
            {
                if (dataConfig.Value.Type == GraphDataConfigSchemaType.dimensions)
                {
                    var itemDimensions = new DataConfig(dataConfig.Value.Type, dataConfig.Value.Data);
                    mainDataConfigs.Add(dataConfig.Key, itemDimensions);
                }
                else
                {
                    var item = new DataConfig(dataConfig.Value.Type, new List<DataConfigItem>());
                    mainDataConfigs.Add(dataConfig.Key, item);
                }
            }

            if (!WithoutMainQuery(mainDataConfigs, cteBuilders))
            {  // Строим основной запрос
                // Here the top suffix comes first. Postfix "p1" with a filter gives
                // "_TOP_Other_p1".
                string transitGuids = "";
                if (FilterBySqlCode != null)
                    transitGuids = "_TOP_Other";
                if (!String.IsNullOrEmpty(SubQueriesPostfix))
                    transitGuids += "_" + SubQueriesPostfix;

                mainQuery = await ConstructAllDimensionsQueryAsync(mainDataConfigs, DataConfigs, DataConfigAdditional.DataFilterGroups?.ToList(), DataConfigAdditional.RlsFilters?.ToList(), cteBuilders,
                    DataConfigAdditional.DataTop != null, UsedGraphType, transitGuids);

                //нужно проверять вынесены ли необходимые нам формулы в другую кте
                var cte = FindDuplicateCte(mainQuery, cteBuilders);

                // A CTE with the same grouping and filters already holds the dimensions. Its alias
                // is read instead, and the main query is not emitted.
                if (cte != null)
                    finalQueryDimensionAlias = cte.CteAlias;
                else
                    withoutMainQuery = false;
            }
            else
            {
                // With no CTEs at all, the alias stays the main query alias.
                if (cteBuilders.Count > 0)
                    finalQueryDimensionAlias = cteBuilders[0].CteAlias;
            }
            mScopeMainQuery.Log($"Result main query: {mainQuery}");
        }

        Dictionary<string, string> selectArguments = new();

        // Log
        using (var mScopeSelectArguments = TraceEventsLogger.DeriveTraceEventsLogScope(operationName: "Collecting select arguments"))
        {
            #region Аргументы из основного запроса
            // Аргументы из основного запроса
            foreach (var kvp in DataConfigs.Where(x => x.Value.Type == GraphDataConfigSchemaType.dimensions))
            {
                // Items are grouped by id to find repeats. When the main query is skipped, a
                // repeated dimension is read from the column of its first title, the one the CTE
                // exposes.
                var item = kvp.Value.Data.GroupBy(g => g.Properties.Id).ToDictionary(k => k.Key, v => v.ToArray());
                foreach (var dataConfigGroup in kvp.Value.Data)
                {
                    var title = dataConfigGroup.Properties.Title;
                    // Если основной запрос отсутствует, то требуется брать первый запрос из всех.
                    if (withoutMainQuery && item[dataConfigGroup.Properties.Id].Length > 1)
                    {
                        title = item[dataConfigGroup.Properties.Id].First().Properties.Title;
                    }
                    // Add throws if two dimension items share a title, so dimension titles must be
                    // unique. Every later argument uses TryAdd, so a title already taken is
                    // dropped without error.
                    selectArguments.Add(dataConfigGroup.Properties.Title,
                        DatabaseHandler.QuoteIdentifier(finalQueryDimensionAlias)
                        + "." +
                        DatabaseHandler.QuoteIdentifier(title)
                    );
                }
            }
            #endregion
            #region SqlMode формулы
            // SqlMode формулы
            foreach (var dataConfigItem
                in DataConfigs.GetSqlModeFormulas(DataConfigAdditional)
                //В основном запросе не будет добавлен, тк запрос отправляется без использования with

            )
            {
                // Must match the alias given to the formula sub-queries above: "SqlMode", or
                // "SqlMode_TOP_Other" when a SQL-code filter is set.
                var sqlModeWithTop = "SqlMode";
                if (FilterBySqlCode != null)
                    sqlModeWithTop += "_TOP_Other";
                selectArguments.TryAdd(dataConfigItem.Properties.Title, DatabaseHandler.QuoteIdentifier(sqlModeWithTop) + "." + DatabaseHandler.QuoteIdentifier(dataConfigItem.Properties.Title));
            }
            #endregion

            #region dummy_field в pivot_table (если CTE)
            // dummy_field в pivot_table (если CTE)
            if (UsedGraphType is GraphType.pivot_table)
            {
                var dummyField = DatabaseHandler.QuoteIdentifier("dummy_field__6c7e9265");
                // The dummy field is selected only when the main query is emitted and actually
                // contains it.
                if (mainQuery.SelectElements.ContainsKey("dummy_field__6c7e9265") && !withoutMainQuery)
                    selectArguments.TryAdd("dummy_field__6c7e9265", DatabaseHandler.QuoteIdentifier(finalQueryDimensionAlias) + "." + dummyField);
            }
            #endregion

            #region Аргументы отвечающие за сортировку
            //Аргументы, которые отвечают за сортировку
            if (DataConfigAdditional.DataSort != null)
                foreach (var item in DataConfigAdditional.DataSort)
                {
                    var sortConditionStatement = string.Empty;
                    // Если данный sortCondition имеет тип Value (т.е. просто колонка по которой сортируем
                    if (UsedGraphType is GraphType.pivot_table && item.Properties.ApplyFor is not null
                        && item.Properties.Type == ConfigValueType.Value)
                    {
                        // Any ApplyFor other than ROW counts as columns. Example: "Region" applied
                        // to rows becomes "Region__sorting_rows".
                        string nameTitleForPivotTable =
                            item.Properties.ApplyFor.GetValueOrDefault() == RowOrColumnType.ROW
                                ? "__sorting_rows"
                                : "__sorting_cols";
                        var newTitle = item.Properties.Title + nameTitleForPivotTable;
                        selectArguments.
                            TryAdd(
                                newTitle
                                , DatabaseHandler.QuoteIdentifier(finalQueryDimensionAlias) + "." + DatabaseHandler.QuoteIdentifier(item.Properties.Title));
                        // A pivot value sort is fully handled here. It is read from the dimension
                        // alias under the suffixed name.
                        continue;
                    }
                    // нужно ли в итоговый запрос включать что-то отвечающее за сортировку
                    else if (item.Properties.Type == ConfigValueType.FormulaExpression)
                    {
                        // Compiled with TotalPart as the alias flag, against the dimension alias
                        // and the CTEs.
                        sortConditionStatement = await DatabaseHandler.ConvertExpressionPropertiesToSqlAsync(item.Properties.FormulaExpressionPropertiesList, item, DataConfigs, withAlias: TotalPart, cteBuilders, dimensionQueryAlias: finalQueryDimensionAlias, CancellationToken);
                    }
                    //если является dimension, то в сортировке передается просто ключ
                    else if (item.Properties.Type == ConfigValueType.Value)
                        continue;
                    if (UsedGraphType is GraphType.pivot_table && item.Properties.ApplyFor is not null)
                    {
                        string nameTitleForPivotTable =
                            item.Properties.ApplyFor.GetValueOrDefault() == RowOrColumnType.ROW
                                ? "__sorting_rows"
                                : "__sorting_cols";
                        var newTitle = item.Properties.Title + nameTitleForPivotTable;
                        selectArguments.
                            TryAdd(
                                newTitle
                                , sortConditionStatement);
                        continue;

                    }
                    // An empty expression adds no column.
                    if (!string.IsNullOrEmpty(sortConditionStatement))
                    {
                        var title = item.Properties.Title;
                        selectArguments.TryAdd(title, sortConditionStatement);
                    }
                }
            #endregion
            #region Форматы и параметры
            //аргументы, которые отвечают за форматы и параметры
            await GetFormulaSelectArgumentsAsync(selectArguments, cteBuilders, DataConfigAdditional.ConditionalFormatSourceFields, finalQueryDimensionAlias);

            #endregion
            #region Аргументы, которые отвечают hints
            if (DataConfigAdditional.ExtraHints != null)
            {
                await GetFormulaSelectArgumentsAsync(
                    selectArguments,
                    cteBuilders,
                    DataConfigAdditional.ExtraHints.FlatDataConfigs.Values.ToList(),
                    finalQueryDimensionAlias);
            }
            #endregion

            #region Measures
            foreach (var kvp in DataConfigs.Where(x => x.Value.Type == GraphDataConfigSchemaType.measures))
            {
                //Аргументы, которые отвечают measures
                await GetFormulaSelectArgumentsAsync(selectArguments, cteBuilders, kvp.Value.Data, finalQueryDimensionAlias);
            }
            #endregion

            #region Отбор top
            if (DataConfigAdditional.DataTop != null)
            {
                var topExpression = await DatabaseHandler.ConvertExpressionPropertiesToSqlAsync(
                    DataConfigAdditional.DataTop.Properties.FormulaExpressionPropertiesList,
                    DataConfigAdditional.DataTop, DataConfigs,
                    withAlias: TotalPart,
                    cteBuilders: cteBuilders,
                    dimensionQueryAlias: finalQueryDimensionAlias,
                    CancellationToken);
                //Попадаем сюда в сводной формуле ранга
                if (!string.IsNullOrEmpty(topExpression))
                    selectArguments.TryAdd(DataConfigAdditional.DataTop.Properties.Title, topExpression);
            }

            #endregion

            #region Расчетные элементы графика перевод
            // The same text serves as both the column name and the select expression.
            if (!String.IsNullOrEmpty(AddToSelectArguments))
                selectArguments.TryAdd(AddToSelectArguments, AddToSelectArguments);
            #endregion

            mScopeSelectArguments.Log($"Total select arguments count: {selectArguments.Count}");
        }



        #region Сборка итогового запроса

        var resultFromPart = string.Empty;

        // With neither CTEs nor main query text, the query gets no FROM part.
        if (cteBuilders.Count > 0 || !string.IsNullOrEmpty(mainQuery.StringRepresentation))
        {
            resultFromPart = GetCteFromPart(cteBuilders, DataConfigs,
                finalQueryDimensionAlias);
        }

        //потанцуем с бубном, чтобы orderpart был в итоговом запросе
        var orderPart = await GetCteOrderPartStandardQueryComposeAsync(cteBuilders, finalQueryDimensionAlias);

        var queryBuilder = new QueryBuilder(DatabaseHandler)
        {
            FromPart = resultFromPart,
            OrderByPart = orderPart
        };
        queryBuilder.AddSelectElements(selectArguments);

        // in case we print whole combined query (not just CTE)
        // Важно добавлять в итоговый сначала все остальные cte, а потом основной => Иначе база данных пытается сначала создать cte из основной
        // а для этого требуются другие cte, которые изначально идут после

        //Помещается в конец
        if (!withoutMainQuery)
            queryBuilder.AddCte(mainQueryAlias, (QueryBuilder)mainQuery);

        // Every CTE collected by the formula sub-queries is carried into the final query under its
        // own key.
        foreach (var item in cteBuilders.SelectMany(s => s.CTEs))
            queryBuilder.AddCte(item.Key, item.Value);

        if (Options != null)
        {
            // Hide options wrap the built query only when they yield a non-empty WHERE part.
            var wherePart = GetHideOptionsWherePart();
            if (!string.IsNullOrEmpty(wherePart))
                queryBuilder = await GetHideOptionsQueryAsync(queryBuilder, cteBuilders, wherePart, withoutMainQuery);
        }

        // Lets callers know which alias holds the dimension columns.
        queryBuilder.QueryDimensionAlias = finalQueryDimensionAlias;
        #endregion
        // Log
        mScopeConstructCteQuery.Log($"Resulting cte query: {queryBuilder}");
        return queryBuilder;
    }

    #endregion

    #region  ----------------------------------------------------------- Private
    /// <summary>
    /// Составление From части
    /// </summary>
    /// <param name="allCte"></param>
    /// <param name="dataConfigs"></param>
    /// <returns></returns>
    private string GetCteFromPart(List<CTEBuilder> allCte,
        Dictionary<string, DataConfig> dataConfigs,
        string queryNameForSelectDimensions)
    {
        StringBuilder builder = new();
        // The dimension source is the base of the FROM. Every other CTE is joined to it.
        builder.Append($" FROM {DatabaseHandler.QuoteIdentifier(queryNameForSelectDimensions)}");
        // The alias match ignores case, so the base is never joined to itself.
        foreach (var item in allCte.Where(w => !w.CteAlias.Equals(queryNameForSelectDimensions
            , StringComparison.OrdinalIgnoreCase)))
        {
            var joins = GetCteJoins(item, dataConfigs, queryNameForSelectDimensions);
            if (joins == string.Empty)
            {
                // With no join condition, each row of the base is paired with every row of that
                // CTE.
                builder.Append($" CROSS JOIN {DatabaseHandler.QuoteIdentifier(item.CteAlias)}");
            }
            else builder.Append($" LEFT JOIN {DatabaseHandler.QuoteIdentifier(item.CteAlias)} ON {joins}");
        }
        return builder.ToString();
    }
    /// <summary>
    /// Составление параметров орбестировки для запроса StandardQuery
    /// </summary>
    /// <param name="cteBuilders"></param>
    /// <param name="dimensionSubQueryAlias"> название запроса для подстановки</param>
    /// <returns></returns>
    private async Task<string> GetCteOrderPartStandardQueryComposeAsync(List<CTEBuilder> cteBuilders,
        string dimensionSubQueryAlias)

    {
        if (DataConfigAdditional.DataSort == null || DataConfigAdditional.DataSort.Count == 0)
        {
            return string.Empty;
        }
        List<string> listOrderBy = new();

        // Sorts sharing an id are applied once, using the first.
        foreach (var item in DataConfigAdditional.DataSort.DistinctBy(d => d.Properties.Id))
        {
            // формируем строку
            var title = item.Properties.Title;
            if (UsedGraphType is GraphType.pivot_table)
            {
                if (item.Properties.ApplyFor != null)
                {
                    string nameTitleForPivotTable =
                        item.Properties.ApplyFor.GetValueOrDefault() == RowOrColumnType.ROW
                            ? "__sorting_rows"
                            : "__sorting_cols";
                    title += nameTitleForPivotTable;
                }
            }
            // For pivot tables with ApplyFor, the title carries the same suffix as the select
            // column added in ComposeCteQueryAsync.
            var sortArgument = DatabaseHandler.QuoteIdentifier(title) + " " + DatabaseHandler.ExpressionBuilder.GetSortOrderPart(item.Properties.SortType.GetValueOrDefault());

            // если значение vale, то указываем название dimension
            if (item.Properties.Type == ConfigValueType.Value)
            {
                // для pivot таблицы  в select запросе formula exppresion записывается с постфиксом, следовательно в order будет только само название. 
                if (UsedGraphType is GraphType.pivot_table && item.Properties.ApplyFor != null)
                {
                    // The pivot column exists only under its suffixed select alias, so it is
                    // referenced without a table prefix.
                    listOrderBy.Add(sortArgument);
                    continue;
                }
                // A plain dimension is qualified with the alias that holds the dimension columns.
                listOrderBy.Add(DatabaseHandler.QuoteIdentifier(dimensionSubQueryAlias) + "." + sortArgument);
            }
            // в другом случае, указываем название формула
            else
            {
                if (item.Properties.IsSqlMode == true)
                {
                    //Добавляем префикс т.к. запрос для сортировки разделился
                    var formulaTitle = DatabaseHandler.QuoteIdentifier("SqlMode")
                        + "." + DatabaseHandler.QuoteIdentifier(item.Properties.Title);

                    formulaTitle += " " + DatabaseHandler.ExpressionBuilder.GetSortOrderPart(
                        item.Properties.SortType.GetValueOrDefault());
                    listOrderBy.Add(formulaTitle);
                    continue;
                }
                if (item.Properties.Type == ConfigValueType.FormulaExpression)
                {
                    // Compiled without aliases, so ORDER BY repeats the expression itself. An
                    // empty result adds no sort term.
                    var sortConditionOrderByStatement = await DatabaseHandler.ConvertExpressionPropertiesToSqlAsync(item.Properties.FormulaExpressionPropertiesList, item, DataConfigs, withAlias: false, cteBuilders, dimensionQueryAlias: dimensionSubQueryAlias, CancellationToken);

                    if (!string.IsNullOrEmpty(sortConditionOrderByStatement))
                    {
                        sortConditionOrderByStatement +=
                            " " + DatabaseHandler.ExpressionBuilder.GetSortOrderPart(item.Properties.SortType.GetValueOrDefault());
                        listOrderBy.Add(sortConditionOrderByStatement);
                    }
                }
            }
        }
        // If every sort item was skipped, no ORDER BY is emitted.
        if (listOrderBy.Count == 0)
        {
            return string.Empty;
        }
        return " ORDER BY " + string.Join(", ", listOrderBy);
    }

    /// <summary>
    /// Если нижние DataType не имеют Data или all scan и имеется top графика, то возвращается verysql query, не формируя cte.
    /// Также если они пустые и нет сортировки.
    /// Если CTE что Main - отличаются только групбай => приганяем cte под main
    /// Нужна ли дальнейшая формирование кте, исход из dimensions и measures
    /// Если нет в dimensions и measures (или есть в одной из них, но в другой пусто), то делается только Main query и с него делаются запросы
    /// </summary>
    /// <param name="mainDataConfigs"></param>
    /// <returns></returns>
    private bool WithoutMainQuery(Dictionary<string, DataConfig> mainDataConfigs, List<CTEBuilder> cteBuilders)
    {
        //Не null и не пустой: тк в dimensions могут попасть пустые таблицы
        List<DataConfig> dataConfigsWitchData = mainDataConfigs.Values.Where(w => w.Data.Count > 0).ToList();
        // With filter groups, a sort and data only in dimensions, the main query is always built,
        // whatever the checks below would say.
        if (DataConfigAdditional.DataFilterGroups is { Count: > 0 })
            //проверка accumulation,scatter,treemap
            if (dataConfigsWitchData.TrueForAll(a => a.Type == GraphDataConfigSchemaType.dimensions)
                && dataConfigsWitchData.Any() && DataConfigAdditional.DataSort is { Count: > 0 })
            {
                return false;
            }

        // True when no config, dimension or other, holds any item. Then no main query is built.
        bool isAllEmpty = mainDataConfigs.Values.SelectMany(s => s.Data).ToList().Count == 0;
        bool hasNotFormulaSql = GetDataConfigWithSqlModeFormula().Count == 0;

        //true, если в кте не могут лежать измерения (нет сводной формулы с измерениями или данные не без группировки)
        bool isWithoutDimension = !IsSetAnalysisWithDimensions(mainDataConfigs, cteBuilders) ||
                                  !IsFullScan(mainDataConfigs, DataConfigs, cteBuilders);


        //формула с точной группировкой
        var formulaItems = cteBuilders.SelectMany(s => s.FormulaItemList).ToList();
        //приганяю под main если есть хотя бы одна не совпадающая aggr
        bool matchingAggregation = !formulaItems.Exists(a => a.GroupByIdArray?.Count == 0);


        //якщо groupby dimensions та measures не відрізняються => значить вони можуть впасти в одну cte
        bool isOnlyAggregation = cteBuilders.Count == 1 && formulaItems.TrueForAll(a =>
            a.TypeFormula == TypeFormulas.Aggregation);

        // The comparison is on sorted ids with their counts, so CTE grouping {B, A} matches
        // dimensions {A, B}, but a dimension id listed twice does not match a CTE that groups by
        // it once.
        bool matchMainQueryAndCteDimensions = true;
        if (isOnlyAggregation) //починаємо робити перевірки у cte для визначення того що main не потрібен
            matchMainQueryAndCteDimensions = cteBuilders[0].GetGroupByIdArray().Select(s => s.Key).Order()
                .SequenceEqual(mainDataConfigs.Values.SelectMany(s => s.Data).Select(s => s.Properties.Id)
                    .Order());

        // && binds tighter than ||, so an empty configuration always skips the main query.
        // Otherwise all five conditions must hold: one pure-aggregation CTE, matching grouping, no
        // SqlMode formula, no dimensions in the CTEs and no formula with an empty group-by list.
        return isAllEmpty || isOnlyAggregation && matchMainQueryAndCteDimensions && hasNotFormulaSql && isWithoutDimension && matchingAggregation;
    }

    /// <summary>
    /// Поиск дубликата. Если groupby у main и у cte (или cte1) совпадают, и фильтры так же у обоих,
    /// То можно использовать данный CTEQuery для формулы.
    /// </summary>
    /// <param name="mainQuery"></param>
    /// <param name="cteBuilders"></param>
    /// <returns></returns>
    private CTEBuilder? FindDuplicateCte(CTEBuilder mainQuery, List<CTEBuilder> cteBuilders)
    {
        // With no CTEs there is nothing to reuse, so the main query is kept.
        if (cteBuilders is { Count: 0 })
            return null;

        var mainQueryGroupsIds = mainQuery.GetGroupByIdArray().Select(s => s.Key).ToArray();
        // Filters are compared by their serialized JSON with ordinal comparison, so the same
        // filters in another order or with any differing property count as different.
        var mainFilters = JsonSerializer.Serialize(mainQuery.GetDataFilterGroups());

        // Group ids are compared in their given order, unlike the sorted check in
        // WithoutMainQuery. The first matching CTE wins.
        return cteBuilders.Find(c =>
            mainFilters.Equals(JsonSerializer.Serialize(c.GetDataFilterGroups()),
                StringComparison.Ordinal)
            && mainQueryGroupsIds.SequenceEqual(c.GetGroupByIdArray()
                .Select(s => s.Key)));
    }

    #endregion
}
