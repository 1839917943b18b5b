/*
 * Builds the SQL query for a table's totals row by splitting the measures by their totals mode and
 * combining up to two queries. Measures whose mode is AUTO go to the dashboard query service as a
 * separate totals query (TotalPart true) over trimmed copies of the non-measure configs. Measures
 * with any other mode are aggregated over an inner query built from the full configs. That inner
 * query is wrapped in a CTE and aggregated once per item, using the function its mode maps to. The
 * two results are cross-joined when both exist; otherwise whichever one exists is returned, or an
 * empty QueryBuilder.
 */
using ZaldeTec.CloneExtensions;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.Function;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.DashboardQueryDTOs;
using ZaldeTec.DTOs.QueryComposersDTOs;
using ZaldeTec.Infrastructure.Extensions.StartupExtensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryBuilders;
using ZaldeTec.ViewModels.Dashboard.Item;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZaldeTec.QueryComposers.Implementation
{
    public class TableTotalsQueryComposer : AbstractFormulasQueryComposer
    {
        /// <summary>
        /// Per-item lookup passed to GetMeasureTotalModes, which resolves the totals mode of each
        /// measure.
        /// </summary>
        private Dictionary<string, DataConfigItem> FlatDataConfigs { get; }

        public TableTotalsQueryComposer(QueryComposerDataDTO inputData, Dictionary<string, DataConfigItem> flatDataConfigs) : base(inputData)
        {
            FlatDataConfigs = flatDataConfigs;
        }

        public async Task<QueryBuilder> ComposeCteQueryAsync()
        {
            var withTotalMode = DataConfigs.GetMeasureTotalModes(DataConfigAdditional.TotalsMode, FlatDataConfigs, 
                DataConfigAdditional.ConditionalFormatSourceFields, DataConfigAdditional.ExtraHints);

            // Items in SQL mode are left out of both sets, so they get no column in the totals
            // query.
            var autoMeasureItems = withTotalMode.Where(w => w.Value is TotalsMode.AUTO &&
                                                            w.Key.Properties.IsSqlMode is false).ToArray();
            var nonAutoMeasureItems = withTotalMode.Where(w => w.Value is not TotalsMode.AUTO &&
                                                               w.Key.Properties.IsSqlMode is false).ToArray();

            QueryBuilder autoMeasuresQuery = null;
            QueryBuilder nonAutoMeasuresQuery = null;

            if (autoMeasureItems.Any()) 
            {
                var dataConfigForAuto = new Dictionary<string, DataConfig>();

                // Configs of the measures type are skipped here. From the others, only items that
                // equal (==) one of the AUTO keys are kept, and those are deep-copied before going
                // to the query service.
                foreach (var dataConfig in DataConfigs.Where(dataConfig => dataConfig.Value.Type is not GraphDataConfigSchemaType.measures))
                {
                    var dataConfigItems = dataConfig.Value.Data.Where(w => w.Properties.IsSqlMode is false && 
                                                                           autoMeasureItems.Any(a => a.Key == w))
                                                    .Select(x => x.DeepCopy()).ToList();

                    // A config with no matching items is dropped rather than added empty.
                    if (dataConfigItems.Count != 0)
                    {
                        var dataConfigCopy = new DataConfig(dataConfig.Value.Type, dataConfigItems);
                        dataConfigForAuto.Add(dataConfig.Key, dataConfigCopy);
                    }
                }

                // When the top-N settings ask to merge the rest into an "other" group, the auto
                // query gets a copy without DataTop. The `with` expression leaves
                // DataConfigAdditional itself unchanged.
                var visualizationCompleteData = DataConfigAdditional;
                if (DataConfigAdditional.DataTop?.Properties != null)
                {
                    if (DataConfigAdditional.DataTop.Properties.MergeOther != null)
                    {
                        if (DataConfigAdditional.DataTop.Properties.MergeOther == true)
                        {
                            visualizationCompleteData = DataConfigAdditional with { DataTop = null };
                        }
                    }
                }
                    

                // The conditional-format source fields are added as an extra measures config, so
                // the auto totals query selects them too.
                var conditionalFormatDataConfig = new DataConfig(GraphDataConfigSchemaType.measures, DataConfigAdditional.ConditionalFormatSourceFields);
                dataConfigForAuto.Add("conditionalForma", conditionalFormatDataConfig);

                // The postfix keeps this query's subquery names apart from those of the non-auto
                // inner query.
                var autoMeasuresDataDTO = new DashboardQueryDTO
                {
                    ApplicationId = ApplicationId,
                    DataSourceType = ApplicationDataContainer.DataSource.DataSourceType,
                    DataConfigs = dataConfigForAuto,
                    DataConfigAdditional = visualizationCompleteData,
                    ColumnNames = ColumnNames,
                    GraphType = GraphType.table,
                    AddToSelectArguments = AddToSelectArguments,
                    TotalPart = true,
                    SubQueriesPostfix = "AutoMeasuresQuery",
                    CancellationToken = CancellationToken
                };

                autoMeasuresQuery = await DashboardQueryService.ConstructDashboardQueryAsync(autoMeasuresDataDTO);
            }

            if (nonAutoMeasureItems.Length != 0)
            {
                var dataConfigForTotal = new Dictionary<string, DataConfig>();

                // Measure configs are passed through as they are. Other configs are copied without
                // SQL-mode items and without the TotalCount_b3f2e9c8 item, which is instead
                // computed as COUNT(*) in the outer query.
                foreach (var dataConfig in DataConfigs)
                {
                    if (dataConfig.Value.Type == GraphDataConfigSchemaType.measures)
                    {
                        dataConfigForTotal.Add(dataConfig.Key, dataConfig.Value);
                    }
                    else
                    {
                        var dataConfigItems = dataConfig.Value.Data.Where(w => w.Properties.IsSqlMode is false &&
                                                                               w.Properties.Title != "TotalCount_b3f2e9c8")
                                                        .Select(x => x.DeepCopy()).ToList();
                        if (dataConfigItems.Count != 0)
                        {
                            var dataConfigCopy = new DataConfig(dataConfig.Value.Type, dataConfigItems);
                            dataConfigForTotal.Add(dataConfig.Key, dataConfigCopy);
                        }
                    }
                }

                // The filter groups and RLS filters are deep-copied element by element; null lists
                // stay null because of the ?. operators. The resulting formula subqueries feed
                // GetDimensionFilter below.
                var formulaSubqueriesForNonAuto = await ConstructFormulaSubqueriesAsync(DataConfigAdditional, "empty_alias",
                                                    SubQueriesPostfix, DataConfigAdditional.DataFilterGroups?.Select(s => s?.DeepCopy()).ToList(),
                                                    DataConfigAdditional.RlsFilters?.Select(s => s?.DeepCopy()).ToList());

                var dataFilterGroups = GetDimensionFilter(DataConfigs, DataConfigAdditional.DataFilterGroups, formulaSubqueriesForNonAuto).ToList();

                // Unlike the auto query, this one is not a totals part. It uses the derived filter
                // groups and only the hide flags from the view options.
                var nonAutoMeasuresDataDTO = new DashboardQueryDTO
                {
                    ApplicationId = ApplicationId,
                    DataSourceType = ApplicationDataContainer.DataSource.DataSourceType,
                    DataConfigs = dataConfigForTotal,
                    DataConfigAdditional = DataConfigAdditional with { DataFilterGroups = dataFilterGroups },
                    Options = GetHideOptionsForNonAutoInnerQuery(),
                    ColumnNames = ColumnNames,
                    GraphType = GraphType.table,
                    AddToSelectArguments = AddToSelectArguments,
                    TotalPart = false,
                    SubQueriesPostfix = "NonAutoMeasuresInnerQuery",
                    CancellationToken = CancellationToken
                };

                var nonAutoMeasuresInnerQuery = await DashboardQueryService.ConstructDashboardQueryAsync(nonAutoMeasuresDataDTO);

                // The inner query becomes a CTE and the outer query reads from it. No GROUP BY is
                // added, so the aggregates below yield one row.
                nonAutoMeasuresQuery = new QueryBuilder(DatabaseQueryHandler);
                var word = "nonAutoMeasuresInnerQuery";
                nonAutoMeasuresQuery.AddCte(word, nonAutoMeasuresInnerQuery);
                nonAutoMeasuresQuery.FromPart = DatabaseQueryHandler.QuoteIdentifier(word);

                // Each item's total refers to the inner query's column by the item's title, so the
                // inner query must expose its columns under those titles.
                foreach (var pair in nonAutoMeasureItems)
                {
                    var functionTypeForItem = GetItemFunctionType(pair);
                    // The TotalCount_b3f2e9c8 item with COUNT mode counts the inner query's rows
                    // instead of a column.
                    if (pair.Key.Properties.Title == "TotalCount_b3f2e9c8" && functionTypeForItem == FunctionType.COUNT)
                    {
                        nonAutoMeasuresQuery.AddSelectElement("COUNT(*)", pair.Key.Properties.Title);
                        continue;
                    }
                    // The pattern reads as "null or (not Date and not DateTime)". So MIN or MAX on
                    // a field that is untyped or not a date emits SUM(0) rather than an aggregate
                    // of the column. For example, MAX on a DateTime field falls to the else branch
                    // and gets a real MAX.
                    if (functionTypeForItem is FunctionType.MIN or FunctionType.MAX
                        && pair.Key.Properties.DataType is null or not DataSetFieldDataType.Date
                           and not DataSetFieldDataType.DateTime)
                    {
                        nonAutoMeasuresQuery.AddSelectElement("SUM(0)", pair.Key.Properties.Title);
                    }
                    else
                    {
                        // Wraps the quoted title column in the dialect's form of SUM, MAX, MIN,
                        // AVG or COUNT.
                        var rep = QueryConstructionHelper.GetFunctionRepresentation(DatabaseQueryHandler.ExpressionBuilder, functionTypeForItem, DatabaseQueryHandler.QuoteIdentifier(pair.Key.Properties.Title));
                        nonAutoMeasuresQuery.AddSelectElement(rep, pair.Key.Properties.Title);
                    }
                }
            }

            // A query that was built but has nothing in it counts the same as one that was never
            // built.
            var autoQueryIsEmpty = autoMeasuresQuery is null || autoMeasuresQuery.IsEmpty();
            var noAutoQueryIsEmpty = nonAutoMeasuresQuery is null || nonAutoMeasuresQuery.IsEmpty();

            if (autoQueryIsEmpty && noAutoQueryIsEmpty)
                return new QueryBuilder(DatabaseQueryHandler);

            if (!autoQueryIsEmpty && noAutoQueryIsEmpty)
                return autoMeasuresQuery;

            if (autoQueryIsEmpty && !noAutoQueryIsEmpty)
                return nonAutoMeasuresQuery;

            // Both sides are non-empty. Each becomes a named CTE, and a CROSS JOIN places the
            // non-auto side's single row of totals beside every row of the auto side.
            var mainQuery = new QueryBuilder(DatabaseQueryHandler);

            var autoMeasuresName = "autoMeasuresSubquery";
            var noAutoMeasuresName = "nonAutoMeasuresSubquery";
            mainQuery.AddCte(autoMeasuresName, autoMeasuresQuery);
            mainQuery.AddCte(noAutoMeasuresName, nonAutoMeasuresQuery);


            mainQuery.SelectPart = "*";
            mainQuery.FromPart = DatabaseQueryHandler.QuoteIdentifier(autoMeasuresName) + " CROSS JOIN " +
                                 DatabaseQueryHandler.QuoteIdentifier(noAutoMeasuresName);

            return mainQuery;
        }

        /// <summary>
        /// Returns null when no options were given. Otherwise copies only the two hide flags, so no
        /// other view option reaches the non-auto inner query.
        /// </summary>
        private DashboardItemViewOptionsViewModel GetHideOptionsForNonAutoInnerQuery()
        {
            if (Options == null)
            {
                return null;
            }

            DashboardItemViewOptionsViewModel options = new()
            {
                HideEmptyDimensions = Options.HideEmptyDimensions,
                HideZeroMeasures = Options.HideZeroMeasures,
            };

            return options;
        }

        /// <summary>
        /// Only the five concrete modes map to a function; any other value, AUTO included, throws.
        /// AUTO items never reach this method because they were split off earlier.
        /// </summary>
        private static FunctionType GetItemFunctionType(KeyValuePair<DataConfigItem, TotalsMode> pair)
        {
            return pair.Value switch
            {
                TotalsMode.SUM => FunctionType.SUM,
                TotalsMode.MAX => FunctionType.MAX,
                TotalsMode.MIN => FunctionType.MIN,
                TotalsMode.AVG => FunctionType.AVG,
                TotalsMode.COUNT => FunctionType.COUNT,
                _ => throw new ArgumentOutOfRangeException($"TotalsMode value '{pair.Value}' is not applicable in this context")
            };
        }
    }
}
