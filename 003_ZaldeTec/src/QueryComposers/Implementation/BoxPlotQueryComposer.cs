/*
 * Builds the SQL for a box-plot dashboard item by layering common table expressions over the
 * regular dashboard query. The regular query is produced first. If the data configuration supports
 * a box plot, it is wrapped as "DashboardItemQuery". A box CTE then supplies Median, Q1, Q3, Min
 * and Max, and an emissions CTE supplies Emissions and Names_Emissions. The box CTE is the FROM
 * source, and the other CTEs are cross joined or left joined to it. Optional CTEs for
 * measure-based sorting and for extra hints are composed by separate query builders and joined on
 * the dimension column.
 */
using ZaldeTec.Core;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.Infrastructure.Extensions.StartupExtensions;
using ZaldeTec.DTOs.DashboardQueryDTOs;
using ZaldeTec.DTOs.QueryComposersDTOs;
using ZaldeTec.ViewModels.Dashboard;
using ZaldeTec.QueryBuilders;
using ZaldeTec.ViewModels.Dashboard.Item;
using ZaldeTec.SerializationTypes.Constants;

namespace ZaldeTec.QueryComposers.Implementation
{
    /// <summary>
    /// Composer for box-plot items; all inputs come from the base composer state set by the
    /// constructor.
    /// </summary>
    public class BoxPlotQueryComposer : AbstractQueryComposer
    {
        public BoxPlotQueryComposer(QueryComposerDataDTO inputData)
            : base(inputData)
        {
        }

        /// <summary>
        /// Returns either the plain dashboard query or a box-plot query built on top of it,
        /// depending on whether the data configuration passes the box-plot check.
        /// </summary>
        public async Task<QueryBuilder> ComposeCteQueryAsync()
        {
            // Extra hints are cleared here, so the inner query never carries them; they are built
            // later as their own CTE and joined. Only the two hide options are copied from the
            // item options.
            var dashboardQueryArgs = new DashboardQueryDTO
            {
                ApplicationId = ApplicationId,
                DataSourceType = ApplicationDataContainer.DataSource.DataSourceType,
                DataConfigs = DataConfigs,
                DataConfigAdditional = DataConfigAdditional with { ExtraHints = null},
                Options = new DashboardItemViewOptionsViewModel
                {
                    HideZeroMeasures = Options.HideZeroMeasures,
                    HideEmptyDimensions = Options.HideEmptyDimensions,
                },
                ColumnNames = ColumnNames,
                GraphType = GraphType.boxPlot,
                AddToSelectArguments = AddToSelectArguments,
                CancellationToken = CancellationToken,
            };

            QueryBuilder dashboardQueryCteQuery = await DashboardQueryService.ConstructDashboardQueryAsync(dashboardQueryArgs);

            var boxPlotQueryResult = DataConfigs.IsBoxPlotApplicable(out var valuesDataConfig);

            // When the box-plot check fails, the unwrapped dashboard query is returned as is.
            if (!boxPlotQueryResult)
            {
                return dashboardQueryCteQuery;
            }

            // The new builder reuses the inner query's database handler, so both emit the same
            // dialect.
            var query = new QueryBuilder(dashboardQueryCteQuery.DbHandler);
            query.AddCte("DashboardItemQuery", dashboardQueryCteQuery);

            string? dimensionAlias = null;
            string? dimensionTitleForEmissionsQuery = null;

            // A dimension column exists only with two or more category items: the first item's
            // title feeds the emissions query and the last item's title names the grouped column.
            // With one or no items, dimensionAlias stays null and a single box is computed over
            // all rows.
            if (DataConfigs.TryGetValue(DataConfigConstants.CATEGORIES, out var categoriesDataConfig) && categoriesDataConfig.Data.Count > 1)
            {
                dimensionTitleForEmissionsQuery = categoriesDataConfig.Data[0].Properties.Title;
                dimensionAlias = categoriesDataConfig.Data[^1].Properties.Title;
            }

            var boxPlotSortQueryAlias = DatabaseQueryHandler.QuoteIdentifier("BoxPlotSortQuery");

            // All later joins are appended to this FROM text, so BoxQuery is always the driving
            // row set.
            query.FromPart = @"FROM ""BoxQuery""";

            // Only the first values item is used for the box statistics.
            var valuesDataConfigItemProperties = valuesDataConfig.Data[0].Properties;

            // Single-box case: the box and emissions queries get no grouping column, and the
            // emissions row is cross joined onto the one box row.
            if (dimensionAlias is null)
            {
                query.AddCte("BoxQuery", DatabaseQueryHandler.ConstructBoxQuery(valuesDataConfigItemProperties, @"""DashboardItemQuery""", Options.Mustache));

                // The first category item's title is passed as the dimension for emissions.
                var dimensionTitle = categoriesDataConfig!.Data[0].Properties.Title;

                query.AddCte("EmissionsQuery", DatabaseQueryHandler.ConstructEmissionsQuery(valuesDataConfigItemProperties, dimensionTitle, @"""DashboardItemQuery"""));

                query.AddSelectElement($@"""EmissionsQuery"".{DatabaseQueryHandler.QuoteIdentifier("Emissions")}", "Emissions");
                query.AddSelectElement($@"""EmissionsQuery"".{DatabaseQueryHandler.QuoteIdentifier("Names_Emissions")}", "Names_Emissions");
                query.FromPart += @" CROSS JOIN ""EmissionsQuery""";
            }
            else
            {
                // True when any sort entry is something other than a plain field, such as a
                // measure. Such entries cannot be read from BoxQuery, so a separate sort query is
                // needed.
                var dataSortHasMeasures = DataConfigAdditional.DataSort is not null &&
                                          DataConfigAdditional.DataSort.Exists(a => a.Properties.Type != ConfigValueType.field);

                var configValues = new Dictionary<string, DataConfig>();

                if (dataSortHasMeasures)
                {
                    // The sort query groups by the second category item and uses the non-field
                    // sort entries as its measures.
                    var dimensionDataConfigItem = DataConfigs["categories"].Data[1];

                    configValues["categories"] = new DataConfig(GraphDataConfigSchemaType.dimensions, new List<DataConfigItem>
                    {
                        dimensionDataConfigItem
                    });

                    // Each non-field sort entry becomes a values item whose type is taken from its
                    // own properties, or the enum default when unset.
                    List<DataConfigItem> sortingDataConfigItems = DataConfigAdditional.DataSort!.Where(w => w.Properties.Type != ConfigValueType.field)
                        .Select(s => new DataConfigItem(s.Properties.Type.GetValueOrDefault(), s.Properties)).ToList();

                    configValues["values"] = new DataConfig(GraphDataConfigSchemaType.measures, sortingDataConfigItems);

                    var dashboardDataConfigAdditional = GetMainDataConfigAdditional();

                    // Standard composition is reused with no filter SQL and no total part. The
                    // postfix keeps its sub-query names apart from the main query's.
                    var sortQueryResult = await new StandardQueryComposer(InputData with
                    {
                        DataConfigs = configValues,
                        DataConfigAdditional = dashboardDataConfigAdditional,
                        FilterBySqlCode = null,
                        TotalPart = false,
                        SubQueriesPostfix = "BoxPlotSortQuery"

                    }).ComposeCteQueryAsync();

                    query.AddCte("BoxPlotSortQuery", sortQueryResult);
                }

                // Grouped case: box statistics are computed per value of dimensionAlias.
                query.AddCte("BoxQuery", DatabaseQueryHandler.ConstructBoxQuery(valuesDataConfigItemProperties, dimensionAlias, @"""DashboardItemQuery""", Options.Mustache));

                query.AddCte("EmissionsQuery", DatabaseQueryHandler.ConstructEmissionsQuery(valuesDataConfigItemProperties, dimensionAlias, dimensionTitleForEmissionsQuery, @"""DashboardItemQuery"""));

                query.AddSelectElement($@"""BoxQuery"".{DatabaseQueryHandler.QuoteIdentifier(dimensionAlias)}", dimensionAlias);
                query.AddSelectElement($@"""EmissionsQuery"".{DatabaseQueryHandler.QuoteIdentifier("Emissions")}", "Emissions");
                query.AddSelectElement($@"""EmissionsQuery"".{DatabaseQueryHandler.QuoteIdentifier("Names_Emissions")}", "Names_Emissions");

                if (dataSortHasMeasures)
                {
                    // Left join, so every box row is kept even if the sort query has no row for
                    // that dimension value.
                    query.FromPart += $" {"LEFT JOIN"} {boxPlotSortQueryAlias} {"ON"} {@"""BoxQuery"""}.{DatabaseQueryHandler.QuoteIdentifier(dimensionAlias)} = {boxPlotSortQueryAlias}.{DatabaseQueryHandler.QuoteIdentifier(dimensionAlias)}";
                }

                // Emissions are joined per dimension value, again without dropping box rows.
                query.FromPart += $" {"LEFT JOIN"} {@"""EmissionsQuery"""} {"ON"} {@"""BoxQuery"""}.{DatabaseQueryHandler.QuoteIdentifier(dimensionAlias)} = {@"""EmissionsQuery"""}.{DatabaseQueryHandler.QuoteIdentifier(dimensionAlias)}";

                if (dataSortHasMeasures)
                {
                    var sortingOrder = new List<string>();

                    // Sort keys are built in DataSort order and read from the sort query's
                    // columns.
                    foreach (var item in DataConfigAdditional.DataSort!)
                    {
                        var realName = item.Properties.Title;

                        // A field entry is kept only if it matches by Id a field item in the sort
                        // query's configuration. Because the sort measures carry non-field types,
                        // this in practice means the dimension item; any other field entry is
                        // skipped.
                        if (item.Properties.Type == ConfigValueType.field)
                        {
                            if (!configValues.Values.SelectMany(dataConfig => dataConfig.Data)
                                    .Where(w => w.Type == ConfigValueType.field).Select(dataConfigItem => dataConfigItem.Properties.Id).Contains(item.Properties.Id))
                            {
                                continue;
                            }

                            // The column name comes from the first item with the same Id across
                            // all data configs, since the sort entry's own title may differ.
                            realName = DataConfigs.Values.SelectMany(dataConfig => dataConfig.Data)
                                .First(x => x.Properties.Id == item.Properties.Id).Properties.Title;
                        }

                        var sortOrderPart = DatabaseQueryHandler.ExpressionBuilder.GetSortOrderPart(item.Properties.SortType.GetValueOrDefault());
                        var orderByPart = $"{DatabaseQueryHandler.QuoteIdentifier(realName)} {sortOrderPart}";
                        // For example, a measure titled Total with a descending sort becomes the
                        // sort query alias followed by the quoted "Total" and the sort direction
                        // part.
                        sortingOrder.Add($"{boxPlotSortQueryAlias}.{orderByPart}");
                    }

                    query.OrderByPart = $"ORDER BY {string.Join(", ", sortingOrder)}";
                }
                else
                {
                    // Without measure sorting, rows are ordered by the dimension column. The
                    // direction comes from a sort entry whose title equals dimensionAlias; if
                    // there is none, the empty string leaves the database default direction.
                    var sortOrder = string.Empty;

                    var sortInfo = DataConfigAdditional.DataSort?.FirstOrDefault(f =>
                        f.Properties.Title == dimensionAlias);

                    if (sortInfo is not null)
                    {
                        sortOrder = DatabaseQueryHandler.ExpressionBuilder.GetSortOrderPart(sortInfo.Properties.SortType.GetValueOrDefault());
                    }

                    query.OrderByPart = $"ORDER BY {@"""BoxQuery"""}.{DatabaseQueryHandler.QuoteIdentifier(dimensionAlias)} {sortOrder}";
                }
            }

            // These five statistic columns are selected in both the single-box and grouped cases.
            query.AddSelectElement($@"""BoxQuery"".{DatabaseQueryHandler.QuoteIdentifier("Median")}", "Median");
            query.AddSelectElement($@"""BoxQuery"".{DatabaseQueryHandler.QuoteIdentifier("Q1")}", "Q1");
            query.AddSelectElement($@"""BoxQuery"".{DatabaseQueryHandler.QuoteIdentifier("Q3")}", "Q3");
            query.AddSelectElement($@"""BoxQuery"".{DatabaseQueryHandler.QuoteIdentifier("Min")}", "Min");
            query.AddSelectElement($@"""BoxQuery"".{DatabaseQueryHandler.QuoteIdentifier("Max")}", "Max");

            {
                // Extra hints are handled only when present on the item, and they run as a
                // separate query.
                if (DataConfigAdditional.ExtraHints is not null)
                {
                    var extraHintsQuery = await GetExtraHintsQueryBuilderAsync();

                    query.AddCte(@"""ExtraHintsQuery""", extraHintsQuery);

                    // Each flattened hint config adds one column, aliased by its quoted title.
                    foreach (var extraHintQueryConfig in DataConfigAdditional.ExtraHints.FlatDataConfigs)
                    {
                        var extraHintQueryAlias = DatabaseQueryHandler.QuoteIdentifier(extraHintQueryConfig.Value.Properties.Title);
                        query.AddSelectElement($@"""ExtraHintsQuery"".{extraHintQueryAlias}", extraHintQueryAlias);
                    }

                    // Hints follow the box shape: joined on the dimension when grouped, cross
                    // joined onto the single row otherwise.
                    if (dimensionAlias is not null)
                    {
                        query.FromPart += $" {"LEFT JOIN"} {@"""ExtraHintsQuery"""} {"ON"} {@"""BoxQuery"""}.{DatabaseQueryHandler.QuoteIdentifier(dimensionAlias)} = {@"""ExtraHintsQuery"""}.{DatabaseQueryHandler.QuoteIdentifier(dimensionAlias)}";
                    }
                    else
                    {
                        query.FromPart += $@" CROSS JOIN ""ExtraHintsQuery""";
                    }
                }
            }

            return query;
        }

        /// <summary>
        /// Builds the extra-hints dashboard query. When there are two or more category items, it is
        /// grouped by the last one, the same column used as dimensionAlias. Otherwise no categories
        /// are passed, which yields an ungrouped query that is cross joined by the caller.
        /// </summary>
        private Task<QueryBuilder> GetExtraHintsQueryBuilderAsync()
        {
            var configValuesForExtraHintsQuery = new Dictionary<string, DataConfig>();

            if (DataConfigs.TryGetValue(DataConfigConstants.CATEGORIES, out var categoriesDataConfigValue))
            {
                if (categoriesDataConfigValue.Data is { Count: > 1 })
                {
                    var dimensionDataConfigItem = categoriesDataConfigValue.Data[^1];

                    configValuesForExtraHintsQuery[DataConfigConstants.CATEGORIES] = new DataConfig(categoriesDataConfigValue.Type, new List<DataConfigItem>
                    {
                        dimensionDataConfigItem
                    });
                }
            }

            // Sorting is dropped because ordering is applied by the outer box-plot query.
            var dashboardDataConfigAdditional = DataConfigAdditional with { DataSort = null};
            // No graph type is given and the "EXH" postfix separates its sub-query names. Extra
            // hints stay in the additional config here, unlike the first dashboard query.
            var dashboardQueryArgs = new DashboardQueryDTO
            {
                ApplicationId = ApplicationId,
                DataSourceType = ApplicationDataContainer.DataSource.DataSourceType,
                DataConfigs = configValuesForExtraHintsQuery,
                DataConfigAdditional = dashboardDataConfigAdditional,
                Options = new DashboardItemViewOptionsViewModel
                {
                    HideZeroMeasures = Options.HideZeroMeasures,
                    HideEmptyDimensions = Options.HideEmptyDimensions,
                },
                ColumnNames = ColumnNames,
                GraphType = null,
                AddToSelectArguments = AddToSelectArguments,
                SubQueriesPostfix = "EXH",
                CancellationToken = CancellationToken,
            };

            // The service task is returned without awaiting, and the caller awaits it.
            return DashboardQueryService.ConstructDashboardQueryAsync(dashboardQueryArgs);
        }
    }
}
