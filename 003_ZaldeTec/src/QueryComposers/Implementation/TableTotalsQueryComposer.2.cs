/*
 * Builds the query for a table widget's totals by splitting measures by their totals mode.
 * Measures in AUTO mode go straight to the dashboard query constructor, together with the
 * conditional-format source fields. Every other measure is first queried next to the dimensions in
 * an inner CTE, and each is then aggregated over that CTE with the function its mode names. When
 * both groups exist, their queries become two CTEs joined with CROSS JOIN. Otherwise the one
 * builder that was made is returned. The base class supplies the shared DataConfigs,
 * DataConfigAdditional, DatabaseHandler, ColumnNames and cancellation token.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.DTOs.QueryComposersDTOs;
using ZaldeTec.Infrastructure.Extensions.StartupExtensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Helpers.DataSetSchemaProvider;
using ZaldeTec.Models.Enums;
using ZaldeTec.SerializationTypes.DashboardItem;

namespace ZaldeTec.QueryComposers.Implementation;

/// <summary>
/// The flat configs given to the constructor are used only to work out the totals mode of each
/// measure item.
/// </summary>
public class TableTotalsQueryComposer(
    QueryComposerDataDTO inputData,
    Dictionary<string, DataConfigItem> flatDataConfigs
) : AbstractQueryComposer(inputData)
{
    private Dictionary<string, DataConfigItem> FlatDataConfigs { get; } = flatDataConfigs;

    public async Task<QueryBuilder> ComposeCteQueryAsync()
    {
        // Each entry pairs a measure item with its totals mode, and later lookups match the item
        // itself against each pair's Key.
        var measureItems = DataConfigs.GetMeasureTotalModes(
            DataConfigAdditional.TotalsMode,
            FlatDataConfigs,
            DataConfigAdditional.ConditionalFormatSourceFields,
            DataConfigAdditional.ExtraHints
        );

        // Every pair lands in exactly one of these two arrays, so each measure is totalled by one
        // path only.
        var autoMeasureItems = measureItems.Where(w => w.Value == TotalsMode.AUTO).ToArray();
        var nonAutoMeasureItems = measureItems.Where(w => w.Value != TotalsMode.AUTO).ToArray();

        QueryBuilder? autoMeasuresQuery = null;
        QueryBuilder? nonAutoMeasuresQuery = null;

        // auto measures
        if (autoMeasureItems.Any())
        {
            var autoMeasuresConfigs = new Dictionary<string, DataConfig>();
            foreach (var (key, dataConfig) in DataConfigs)
            {
                // Dimension configs are left out of the auto query, while the non-auto branch
                // keeps them whole.
                if (dataConfig.Type == GraphDataConfigSchemaType.dimensions)
                {
                    continue;
                }

                // This keeps only items that are not in SQL mode and whose mode is AUTO, passing
                // each through DeepCopy before it goes into the new DataConfig.
                var autoMeasuresConfig = dataConfig
                    .Data.Where(w =>
                        w.Properties.IsSqlMode == false
                        && autoMeasureItems.Any(a => a.Key == w)
                    )
                    .Select(x => x.DeepCopy())
                    .ToList();

                // A config with no matching items is dropped, so no key is added with an empty
                // item list.
                if (autoMeasuresConfig.Count == 0)
                {
                    continue;
                }

                var dc = new DataConfig(dataConfig.Type, autoMeasuresConfig);
                autoMeasuresConfigs.Add(key, dc);
            }

            // do not pass data top to the auto measures query, we will apply data top as global widget filter
            var additional = DataConfigAdditional;
            // DataTop is removed only when its Properties exist and MergeOther is true; otherwise
            // the additional config goes through unchanged.
            if (DataConfigAdditional.DataTop is { Properties: not null })
            {
                if (DataConfigAdditional.DataTop.Properties.MergeOther is true)
                {
                    additional = DataConfigAdditional with { DataTop = null };
                }
            }

            /*
             * Conditional formatting requires its source fields in the query,
             * so we add a dynamic measures configuration that queries only what is relevant to the conditional formatting
             */
            var conditionalFormatDummy = new DataConfig(
                GraphDataConfigSchemaType.measures,
                DataConfigAdditional.ConditionalFormatSourceFields
            );
            // This entry is added even when the source-field list is empty. Dictionary.Add throws
            // if a DataConfigs key is already "conditionalForma".
            autoMeasuresConfigs.Add("conditionalForma", conditionalFormatDummy);

            autoMeasuresQuery = await DatabaseHandler.ConstructDashboardQuery(
                ApplicationId,
                autoMeasuresConfigs,
                additional,
                null,
                null,
                ColumnNames,
                GraphType.table,
                AddToSelectArguments,
                true,
                "AutoMeasuresQuery",
                CancellationToken
            );
        }

        // non auto measures
        if (nonAutoMeasureItems.Any())
        {
            var nonAutoMeasuresConfigs = new Dictionary<string, DataConfig>();
            foreach (var (key, dataConfig) in DataConfigs)
            {
                // Keeping the dimensions puts their fields in the inner query next to the measures
                // that are aggregated over it.
                if (dataConfig.Type == GraphDataConfigSchemaType.dimensions)
                {
                    // add to all queries
                    nonAutoMeasuresConfigs.Add(key, dataConfig);
                    continue;
                }

                var nonAutoMeasuresConfig = dataConfig
                    .Data.Where(w =>
                        w.Properties.IsSqlMode == false
                        && nonAutoMeasureItems.Any(a => a.Key == w)
                    )
                    .Select(x => x.DeepCopy())
                    .ToList();

                if (nonAutoMeasuresConfig.Count == 0)
                {
                    continue;
                }

                var dc = new DataConfig(dataConfig.Type, nonAutoMeasuresConfig);
                nonAutoMeasuresConfigs.Add(key, dc);
            }
            // Unlike the auto query, this one gets the full DataConfigAdditional, including
            // DataTop.
            var nonAutoMeasuresClause = await DatabaseHandler.ConstructDashboardQuery(
                ApplicationId,
                nonAutoMeasuresConfigs,
                DataConfigAdditional,
                null,
                null,
                ColumnNames,
                GraphType.table,
                AddToSelectArguments,
                false,
                "NonAutoMeasuresInnerQuery",
                CancellationToken
            );

            nonAutoMeasuresQuery = new QueryBuilder(DatabaseHandler);
            const string nonAutoMeasuresInnerClauseName = "nonAutoMeasuresInnerQuery";

            // The inner query becomes a named CTE, and the outer builder selects from it by its
            // quoted name.
            nonAutoMeasuresQuery.AddCte(nonAutoMeasuresInnerClauseName, nonAutoMeasuresClause);

            nonAutoMeasuresQuery.FromPart = DatabaseHandler.QuoteIdentifier(
                nonAutoMeasuresInnerClauseName
            );

            foreach (var nonAutoMeasureItem in nonAutoMeasureItems)
            {
                var functionType = GetItemFunctionType(nonAutoMeasureItem);

                // A COUNT total on a field whose data type is neither FLOAT nor INTEGER gets the
                // constant expression SUM(0) under the field's title instead of a real aggregate.
                if (
                    functionType is FunctionType.COUNT or FunctionType.COUNT_DISTINCT
                    && nonAutoMeasureItem.Key.Properties.DataType is not (
                        DataSetFieldDataType.FLOAT
                        or DataSetFieldDataType.INTEGER
                    )
                )
                {
                    // handle non-conventional measure types
                    nonAutoMeasuresQuery.AddSelectElement(
                        "SUM(0)",
                        nonAutoMeasureItem.Key.Properties.Title
                    );

                    continue;
                }

                // Otherwise the function is applied to the inner CTE column named by the quoted
                // title. For example, a SUM total on "Revenue" aggregates the quoted "Revenue"
                // column and keeps "Revenue" as its alias.
                var renderedValue = QueryConstructionHelper.GetFunctionRepresentation(
                    DatabaseHandler.ExpressionBuilder,
                    functionType,
                    DatabaseHandler.QuoteIdentifier(nonAutoMeasureItem.Key.Properties.Title)
                );

                nonAutoMeasuresQuery.AddSelectElement(
                    renderedValue!,
                    nonAutoMeasureItem.Key.Properties.Title
                );
            }
        }

        // The null-forgiving operator holds here because the auto branch ran and set this builder.
        if (autoMeasureItems.Any() && !nonAutoMeasureItems.Any())
        {
            return autoMeasuresQuery!;
        }

        // Likewise, the non-auto branch ran and set this builder.
        if (!autoMeasureItems.Any() && nonAutoMeasureItems.Any())
        {
            return nonAutoMeasuresQuery!;
        }

        // With both groups present, the two CTEs are cross joined, so SELECT * returns the auto
        // columns and the non-auto columns side by side.
        var query = new QueryBuilder(DatabaseHandler);
        const string autoMeasuresClauseName = "autoMeasuresSubquery";
        const string nonAutoMeasuresClauseName = "nonAutoMeasuresSubquery";

        query.AddCte(autoMeasuresClauseName, autoMeasuresQuery!);
        query.AddCte(nonAutoMeasuresClauseName, nonAutoMeasuresQuery!);

        query.SelectPart = "*";

        query.FromPart =
            DatabaseHandler.QuoteIdentifier(autoMeasuresClauseName)
            + " CROSS JOIN "
            + DatabaseHandler.QuoteIdentifier(nonAutoMeasuresClauseName);

        return query;
    }

    /// <summary>
    /// This maps a non-AUTO totals mode to its SQL function. AUTO, or any mode not listed, throws
    /// ArgumentOutOfRangeException, and only pairs from the non-auto array reach it.
    /// </summary>
    private static FunctionType GetItemFunctionType(
        KeyValuePair<DataConfigItem, TotalsMode> pair
    ) =>
        pair.Value switch
        {
            TotalsMode.MIN => FunctionType.MIN,
            TotalsMode.MAX => FunctionType.MAX,
            TotalsMode.AVG => FunctionType.AVG,
            TotalsMode.SUM => FunctionType.SUM,
            TotalsMode.COUNT => FunctionType.COUNT,
            _ => throw new ArgumentOutOfRangeException(
                $"TotalsMode value '{pair.Value}' is not applicable in this context"
            )
        };
}
