/*
 * Builds the final query for a chart by turning formula subqueries and an optional dimension query
 * into CTEs of one QueryBuilder. The select list, FROM/JOIN part and ORDER BY all read from one
 * chosen source alias. ComposeCteQueryAsync drives the flow using inherited state (DataConfigs,
 * DataConfigAdditional, TotalPart, UsedGraphType, SubQueriesPostfix, FilterBySqlCode) and
 * base-class helpers. It calls GetSqlModeAlias first so that the select and sort columns of
 * SQL-mode formulas name the same alias. It calls GetCteFromPart and
 * GetCteOrderPartStandardQueryComposeAsync only after the source alias is fixed.
 */
using ZaldeTec.CloneExtensions;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.QueryComposersDTOs;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.QueryBuilders;
using System.Text;

namespace ZaldeTec.QueryComposers.Implementation;

public class StandardQueryComposer : AbstractFormulasQueryComposer
{
    public StandardQueryComposer(QueryComposerDataDTO inputData) : base(inputData)
    {
    }

    /// <summary>
    /// The returned builder's QueryDimensionAlias names the alias that holds the dimension columns:
    /// the main query alias when that query is emitted, otherwise the alias of a reused formula
    /// CTE. It falls back to the main query alias when there is no formula CTE.
    /// </summary>
    public async Task<QueryBuilder> ComposeCteQueryAsync()
    {
        using var mScopeConstructCteQuery = TraceEventsLogger.DeriveTraceEventsLogScope("Compose CteQuery");

        var mainQueryAlias = "MainQuery";
        if (!string.IsNullOrEmpty(SubQueriesPostfix))
        {
            // With postfix "P" and filter fields present, the alias becomes
            // "MainQuery_P_TOP_Other".
            mainQueryAlias += "_" + SubQueriesPostfix;
        }
        if (FilterBySqlCode?.Fields is { } fields && fields.Count > 0)
        {
            mainQueryAlias += "_TOP_Other";
        }
        string sqlModeAlias = GetSqlModeAlias();

        // Formula subqueries get DeepCopy results of the filter groups and RLS filters, while the
        // dimension query below receives the original lists. A null list stays null through the ?.
        // chain.
        var cteBuilders = await ConstructFormulaSubqueriesAsync(DataConfigAdditional, sqlModeAlias, SubQueriesPostfix, DataConfigAdditional.DataFilterGroups?.Select(s => s?.DeepCopy()).ToList(), DataConfigAdditional.RlsFilters?.Select(s => s?.DeepCopy()).ToList());
        // Starts as a fresh builder and is replaced only when dimensions exist, so the checks
        // below always have an instance to read.
        var mainQuery = new CTEBuilder(DatabaseQueryHandler);
        var finalQueryDimensionAlias = mainQueryAlias;

        bool withoutMainQuery;

        using (var mScopeMainQuery = TraceEventsLogger.DeriveTraceEventsLogScope("Construction MainQuery"))
        {
            // Keeps only dimension entries, keyed as in DataConfigs, each rewrapped in a new
            // DataConfig built from its Type and Data; the dimension query is built from this
            // dictionary.
            var dataConfigsDu = new Dictionary<string, DataConfig>(DataConfigs.Count);
            foreach (var item in DataConfigs)
            {
                if (item.Value.Type == GraphDataConfigSchemaType.dimensions)
                {
                    var dataConfig = new DataConfig(item.Value.Type, item.Value.Data);
                    dataConfigsDu.Add(item.Key, dataConfig);
                }
            }

            // Becomes _TOP_Other whenever FilterBySqlCode is non-null, even with no fields, and
            // the subquery postfix goes after it: for postfix "P" this gives "_TOP_Other_P".
            var queryPostfix = "";
            if (FilterBySqlCode != null)
            {
                queryPostfix = "_TOP_Other";
            }

            if (!string.IsNullOrEmpty(SubQueriesPostfix))
            {
                queryPostfix = queryPostfix + "_" + SubQueriesPostfix;
            }

            var missingFormulaDimensions = GetMissingFormulaDimensions(dataConfigsDu, DataConfigs);
            // The dimension query is built only when some dimension entry has at least one item or
            // GetMissingFormulaDimensions returns any entries; otherwise mainQuery keeps its
            // initial builder.
            if (dataConfigsDu
                    .Values.Where(w => w.Type == GraphDataConfigSchemaType.dimensions)
                    .SelectMany(s => s.Data).Any()
                || missingFormulaDimensions.Count > 0)
            {
                mainQuery = await ConstructAllDimensionsQueryAsync(dataConfigsDu, DataConfigs,
                    DataConfigAdditional.DataFilterGroups?.ToList(), DataConfigAdditional.RlsFilters?.ToList(), cteBuilders, DataConfigAdditional.DataTop != null,
                    UsedGraphType, queryPostfix);
            }

            // This decision fixes withoutMainQuery and the alias that every select, join and sort
            // reads from. A total part never emits the main query and reads from the first formula
            // CTE if there is one. Missing formula dimensions always force the main query in.
            if (TotalPart)
            {
                if (cteBuilders.Count > 0)
                {
                    finalQueryDimensionAlias = cteBuilders[0].CteAlias;
                }

                withoutMainQuery = true;
            }
            else if (missingFormulaDimensions.Count == 0)
            {

                // When FindDuplicateCte returns a formula CTE, that CTE's alias replaces the main
                // query alias and the main query is left out.
                var duplicateQueryBuilder = FindDuplicateCte(mainQuery, cteBuilders);
                if (duplicateQueryBuilder != null)
                {
                    finalQueryDimensionAlias = duplicateQueryBuilder.CteAlias;
                    withoutMainQuery = true;
                }
                else
                {
                    // An empty OuterQuery leaves the main query out; dimensions are then read from
                    // the first formula CTE, or from the unchanged main alias when there is none.
                    if (string.IsNullOrEmpty(mainQuery.OuterQuery))
                    {
                        withoutMainQuery = true;
                        if (cteBuilders.Count > 0)
                        {
                            finalQueryDimensionAlias = cteBuilders[0].CteAlias;
                        }
                    }
                    else
                    {
                        withoutMainQuery = false;
                    }
                }
            }
            else
            {
                withoutMainQuery = false;
            }

            mScopeMainQuery.Log($"Result main query: {mainQuery}");
        }

        var selectArguments = new Dictionary<string, string>();
        using (var mScopeMainQuery = TraceEventsLogger.DeriveTraceEventsLogScope("Collecting select arguments"))
        {
            foreach (var dataConfig in DataConfigs.Where(x => x.Value.Type == GraphDataConfigSchemaType.dimensions))
            {
                // Groups items by Properties.Id so repeated uses of one Id can be found; each
                // group keeps its items in source order.
                var dataConfigItemsGroupById = dataConfig.Value.Data.GroupBy(g => g.Properties.Id).ToDictionary(k => k.Key, v => v.ToArray());

                foreach (var itemDataConfig in dataConfig.Value.Data)
                {
                    var titleName = itemDataConfig.Properties.Title;
                    // When the main query is left out and several items share an Id, each of them
                    // reads the column titled after the first item of that Id but keeps its own
                    // title as the select key. Dictionary.Add throws if two dimension items share
                    // a Title.
                    if (withoutMainQuery && dataConfigItemsGroupById[itemDataConfig.Properties.Id].Length > 1)
                    {
                        titleName = dataConfigItemsGroupById[itemDataConfig.Properties.Id].First().Properties.Title;
                    }

                    selectArguments.Add(itemDataConfig.Properties.Title, DatabaseQueryHandler.QuoteIdentifier(finalQueryDimensionAlias) + "." + DatabaseQueryHandler.QuoteIdentifier(titleName));
                }
            }
            // SQL-mode formula columns come from the alias given by GetSqlModeAlias. From here on
            // TryAdd keeps the first entry for a title, so an earlier dimension key wins over a
            // later column with the same name.
            foreach (var field in DataConfigs.GetSqlModeFormulas(DataConfigAdditional))
            {
                selectArguments.TryAdd(field.Properties.Title, DatabaseQueryHandler.QuoteIdentifier(sqlModeAlias) + "." + DatabaseQueryHandler.QuoteIdentifier(field.Properties.Title));
            }
            if (UsedGraphType == GraphType.pivot_table)
            {
                string dummyField = DatabaseQueryHandler.QuoteIdentifier("dummy_field__6c7e9265");

                // The pivot helper column is selected only when the main query both defines it and
                // is emitted, because only then is the main query the source alias.
                if (mainQuery.SelectElements.ContainsKey("dummy_field__6c7e9265") && !withoutMainQuery)
                {
                    selectArguments.TryAdd("dummy_field__6c7e9265", DatabaseQueryHandler.QuoteIdentifier(finalQueryDimensionAlias) + "." + dummyField);
                }
            }

            if (DataConfigAdditional.DataSort != null)
            {
                foreach (var item in DataConfigAdditional.DataSort)
                {
                    var convertExpressionsToQueryPart = string.Empty;

                    // Pivot field sorts bound to rows or columns become extra columns named Title
                    // plus __sorting_rows or __sorting_cols, which the ORDER BY refers to by that
                    // name. Example: a rows sort on Region adds the key Region__sorting_rows,
                    // reading Region from the source alias.
                    if (UsedGraphType == GraphType.pivot_table && item.Properties.ApplyFor != null && item.Properties.Type == ConfigValueType.field)
                    {
                        var selectElementName = item.Properties.ApplyFor == RowOrColumnType.rows ? "__sorting_rows" : "__sorting_cols";
                        selectArguments.TryAdd(item.Properties.Title + selectElementName, DatabaseQueryHandler.QuoteIdentifier(finalQueryDimensionAlias) + "." + DatabaseQueryHandler.QuoteIdentifier(item.Properties.Title));
                        continue;
                    }

                    if (item.Properties.Type == ConfigValueType.formula)
                    {
                        // Here the instance's TotalPart flag is passed through; the ORDER BY
                        // conversion later passes false.
                        convertExpressionsToQueryPart = await DatabaseFormulaHandler.ConvertExpressionPropertiesToSqlAsync(item.Properties.FormulaExpressionPropertiesList, item, DataConfigs, TotalPart, cteBuilders, finalQueryDimensionAlias, CancellationToken);
                    }
                    else if (item.Properties.Type == ConfigValueType.field)
                    {
                        // Other field sorts add no column, because the ORDER BY names them
                        // directly.
                        continue;
                    }

                    // A pivot formula sort bound to rows or columns is added under its suffixed
                    // name even when the conversion returned an empty string; other formulas are
                    // added only when non-empty.
                    if (UsedGraphType == GraphType.pivot_table && item.Properties.ApplyFor != null)
                    {
                        var selectElementName = item.Properties.ApplyFor == RowOrColumnType.rows ? "__sorting_rows" : "__sorting_cols";
                        selectArguments.TryAdd(item.Properties.Title + selectElementName, convertExpressionsToQueryPart);
                        continue;
                    }

                    if (!string.IsNullOrEmpty(convertExpressionsToQueryPart))
                    {
                        selectArguments.TryAdd(item.Properties.Title, convertExpressionsToQueryPart);
                    }
                }
            }

            // Conditional format sources, extra hints, measures, the DataTop formula and
            // AddToSelectArguments are processed in this order, and the explicit TryAdd calls
            // among them keep any key already present.
            await GetFormulaSelectArgumentsAsync(selectArguments, cteBuilders, DataConfigAdditional.ConditionalFormatSourceFields, finalQueryDimensionAlias);
            if (DataConfigAdditional.ExtraHints != null)
            {
                await GetFormulaSelectArgumentsAsync(selectArguments, cteBuilders, DataConfigAdditional.ExtraHints.FlatDataConfigs.Values.ToList(), finalQueryDimensionAlias);
            }

            foreach (var dc in DataConfigs.Where(x => x.Value.Type == GraphDataConfigSchemaType.measures))
            {
                await GetFormulaSelectArgumentsAsync(selectArguments, cteBuilders, dc.Value.Data, finalQueryDimensionAlias);
            }

            if (DataConfigAdditional.DataTop != null)
            {
                var dataTopFormula = await DatabaseFormulaHandler.ConvertExpressionPropertiesToSqlAsync(DataConfigAdditional.DataTop.Properties.FormulaExpressionPropertiesList, DataConfigAdditional.DataTop, DataConfigs, TotalPart, cteBuilders, finalQueryDimensionAlias, CancellationToken);
                if (!string.IsNullOrEmpty(dataTopFormula))
                {
                    selectArguments.TryAdd(DataConfigAdditional.DataTop.Properties.Title, dataTopFormula);
                }
            }

            if (!string.IsNullOrEmpty(AddToSelectArguments))
            {
                // The same text is used as key and as expression, so it is selected verbatim.
                selectArguments.TryAdd(AddToSelectArguments, AddToSelectArguments);
            }

            mScopeMainQuery.Log($"Total select arguments count: {selectArguments.Count}");
        }

        var resultFromPart = string.Empty;
        // A FROM clause is produced only when there is a CTE to read from; with no formula CTEs
        // and no main query, the select has no FROM part.
        if (cteBuilders.Count > 0 || !withoutMainQuery)
        {
            resultFromPart = GetCteFromPart(cteBuilders, DataConfigs, finalQueryDimensionAlias);
        }
        string cteOrderPart = await GetCteOrderPartStandardQueryComposeAsync(cteBuilders, finalQueryDimensionAlias, sqlModeAlias);

        var query = new QueryBuilder(DatabaseQueryHandler)
        {
            FromPart = resultFromPart,
            OrderByPart = cteOrderPart
        };
        query.AddSelectElements(selectArguments);
        if (!withoutMainQuery)
        {
            // Registered before the formula CTEs; in this case mainQueryAlias equals
            // finalQueryDimensionAlias, so the FROM part points at this CTE.
            query.AddCte(mainQueryAlias, mainQuery);
        }

        // Every formula builder may carry several CTEs; all are flattened in builder order.
        foreach (var cte in cteBuilders.SelectMany(s => s.CTEs))
        {
            query.AddCte(cte.Key, cte.Value);
        }

        //hide options
        if (Options != null)
        {
            // The query is rewritten only when hide options produce a non-empty WHERE fragment,
            // and GetHideOptionsQueryAsync returns the builder that replaces query.
            var addWherePart = GetHideOptionsWherePart();
            if (!string.IsNullOrEmpty(addWherePart))
            {
                query = await GetHideOptionsQueryAsync(query, cteBuilders, addWherePart, withoutMainQuery);
            }
        }

        // Set last so that a builder returned by the hide-options step also carries the source
        // alias.
        query.QueryDimensionAlias = finalQueryDimensionAlias;
        mScopeConstructCteQuery.Log($"Resulting cte query: {query}");
        return query;
    }

    /// <summary>
    /// Starts FROM the source alias and attaches every other formula CTE, comparing aliases
    /// case-insensitively so the source is never joined to itself. Each CTE is LEFT JOINed on the
    /// condition from GetCteJoins, or CROSS JOINed when that condition is empty. Example: source
    /// MainQuery with CTEs A and B, where GetCteJoins gives a condition for A and an empty string
    /// for B, yields FROM MainQuery LEFT JOIN A ON ... CROSS JOIN B, with identifiers quoted by
    /// DatabaseQueryHandler.
    /// </summary>
    private string GetCteFromPart(List<CTEBuilder> allCte, Dictionary<string, DataConfig> dataConfigs, string queryNameForSelectDimensions)
    {
        StringBuilder cteFromPart = new StringBuilder();

        cteFromPart.Append($" FROM {DatabaseQueryHandler.QuoteIdentifier(queryNameForSelectDimensions)}");

        foreach (var subQuery in allCte.Where(w => !w.CteAlias.Equals(queryNameForSelectDimensions, StringComparison.OrdinalIgnoreCase)))
        {

            var joinPart = GetCteJoins(subQuery, dataConfigs, queryNameForSelectDimensions);

            if (joinPart == string.Empty)
            {
                cteFromPart.Append($" CROSS JOIN {DatabaseQueryHandler.QuoteIdentifier(subQuery.CteAlias)}");
            }
            else
            {
                cteFromPart.Append($" LEFT JOIN {DatabaseQueryHandler.QuoteIdentifier(subQuery.CteAlias)} ON {joinPart}");
            }
        }

        return cteFromPart.ToString();
    }

    /// <summary>
    /// Builds the ORDER BY from DataSort, keeping the first sort item per Id. Each entry refers to
    /// a column the select list exposes: the unqualified suffixed name for pivot row/column fields,
    /// the unqualified result column for measures, the source alias for other fields and the
    /// SQL-mode alias for SQL-mode items. Formulas get a freshly converted expression. Returns an
    /// empty string when nothing applies, otherwise text with a leading space, entries joined by ",
    /// ".
    /// </summary>
    private async Task<string> GetCteOrderPartStandardQueryComposeAsync(List<CTEBuilder> cteBuilders, string dimensionSubQueryAlias, string sqlModeAlias)
    {
        if (DataConfigAdditional.DataSort == null || DataConfigAdditional.DataSort.Count == 0)
        {
            return string.Empty;
        }

        var listOrderBy = new List<string>();
        foreach (var item in DataConfigAdditional.DataSort.DistinctBy(d => d.Properties.Id))
        {
            var sortingName = item.Properties.Title;
            if (UsedGraphType == GraphType.pivot_table)
            {
                if (item.Properties.ApplyFor != null)
                {
                    var propName = item.Properties.ApplyFor == RowOrColumnType.rows ? "__sorting_rows" : "__sorting_cols";
                    sortingName += propName;
                }
            }
            // A null SortType falls back to the enum's default value through GetValueOrDefault.
            string convertExpressionsToQueryPart = DatabaseQueryHandler.QuoteIdentifier(sortingName)
                + " "
                + DatabaseQueryHandler.ExpressionBuilder.GetSortOrderPart(item.Properties.SortType.GetValueOrDefault());

            // Field type is checked first, so a field sort never takes the SQL-mode branch even if
            // IsSqlMode is set.
            if (item.Properties.Type == ConfigValueType.field)
            {
                if (UsedGraphType == GraphType.pivot_table)
                {
                    if (item.Properties.ApplyFor != null)
                    {
                        // Matches the suffixed select key added for this sort in
                        // ComposeCteQueryAsync, so no alias prefix is used.
                        listOrderBy.Add(convertExpressionsToQueryPart);
                        continue;
                    }
                }
                // A measure's default sort (GetDefaultSorting) names the measure's output column, which the dimension
                // subquery does not have: it is ordered by that column of the result.
                if (DataConfigs.Values.Where(c => c.Type == GraphDataConfigSchemaType.measures).SelectMany(c => c.Data).Any(m => m.Properties.Title == item.Properties.Title))
                {
                    listOrderBy.Add(convertExpressionsToQueryPart);
                    continue;
                }
                listOrderBy.Add(DatabaseQueryHandler.QuoteIdentifier(dimensionSubQueryAlias) + "." + convertExpressionsToQueryPart);
            }
            else if (item.Properties.IsSqlMode == true)
            {
                convertExpressionsToQueryPart = DatabaseQueryHandler.QuoteIdentifier(sqlModeAlias) + "." + DatabaseQueryHandler.QuoteIdentifier(item.Properties.Title) + " " +
                    DatabaseQueryHandler.ExpressionBuilder.GetSortOrderPart(item.Properties.SortType.GetValueOrDefault());

                listOrderBy.Add(convertExpressionsToQueryPart);
            }
            else if (item.Properties.Type == ConfigValueType.formula)
            {
                // Converted with TotalPart false whatever the instance flag is; an empty result
                // adds no sort entry.
                convertExpressionsToQueryPart = await DatabaseFormulaHandler.ConvertExpressionPropertiesToSqlAsync(item.Properties.FormulaExpressionPropertiesList, item, DataConfigs, false, cteBuilders, dimensionSubQueryAlias, CancellationToken);
                if (!string.IsNullOrEmpty(convertExpressionsToQueryPart))
                {
                    convertExpressionsToQueryPart = convertExpressionsToQueryPart + " " + DatabaseQueryHandler.ExpressionBuilder.GetSortOrderPart(item.Properties.SortType.GetValueOrDefault());
                    listOrderBy.Add(convertExpressionsToQueryPart);
                }
            }
        }

        return listOrderBy.Count > 0 ? " ORDER BY " + string.Join(", ", listOrderBy) : string.Empty;
    }

    /// <summary>
    /// With filter fields present and postfix "P" the alias is "SqlMode_TOP_Other_P"; with neither
    /// it stays "SqlMode".
    /// </summary>
    private string GetSqlModeAlias()
    {
        var sqlModeAlias = "SqlMode";
        if (this.FilterBySqlCode?.Fields is { } fields && fields.Count > 0)
        {
            sqlModeAlias += "_TOP_Other";
        }
        if (!string.IsNullOrEmpty(SubQueriesPostfix))
        {
            sqlModeAlias += "_" + SubQueriesPostfix;
        }
        return sqlModeAlias;
    }
}
