/*
 * Turns the rows of an already executed query into a paged table result for sankey charts, with an
 * optional totals row fetched by a second query. GetResultAsync reads the inherited DataConfigs,
 * DataConfigAdditional and QueryResult, converts rows through GetQueryResultRepresentation, and
 * calls GetTableTotalsAsync only in the branches that need totals. The totals path writes hashed
 * titles into the shared config items before building its query and maps them back to formulas on
 * the returned result.
 */
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.DashboardQueryDTOs;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.SerializationTypes.GraphResults.Concrete;
using ZaldeTec.Database.Entities;
using ZaldeTec.Services;

namespace ZaldeTec.GraphTypeHandlers.Implementation;

public sealed class SankeyGraphTypeHandler : TableGraphTypeHandler
{
    /// <summary>
    /// Stores the configs and the executed query result that GetResultAsync later reads.
    /// </summary>
    public SankeyGraphTypeHandler(Dictionary<string, DataConfig> dataConfigs,
        DataConfigAdditional dataConfigAdditional, QueryResult queryResult)
    {
        DataConfigs = dataConfigs;
        DataConfigAdditional = dataConfigAdditional;
        QueryResult = queryResult;
    }

    /// <summary>
    /// Assigns nothing, so DataConfigs, DataConfigAdditional and QueryResult must be set before
    /// GetResultAsync runs, since it dereferences all three.
    /// </summary>
    public SankeyGraphTypeHandler()
    {

    }

    public override GraphType GraphType => GraphType.sankey;

    /// <summary>
    /// This limit is both the default page size and the row limit passed to the totals query.
    /// </summary>
    public override int? QueryLimit => 500;

    /// <summary>
    /// Returns null unless at least one dimension item is not in SQL mode; callers must handle that
    /// null.
    /// </summary>
    private async Task<QueryResult?> GetTableTotalsAsync()
    {
        if (DataConfigs.Values.Where(w => w.Type == GraphDataConfigSchemaType.dimensions)
            .SelectMany(s => s.Data).Where(w => w.Properties.IsSqlMode is false).Any())
        {
            // Titles are overwritten in place on the shared config items, so the totals query and
            // any later reader of DataConfigs see the 15-character hash prefix until the result
            // maps measures back.
            foreach (var item in DataConfigs.Values.SelectMany(v => v.Data).Where(w => w.Properties.IsHashCodeTitle))
            {
                item.Properties.Title = CryptographyHelper.GetHash(item.Properties.Formula).Substring(0, 15);
            }

            var dashboardQueryDTO = new DashboardQueryDTO
            {
                ApplicationId = ApplicationId,
                DataSourceType = DataSource!.DataSourceType,
                DataConfigs = DataConfigs,
                DataConfigAdditional = DataConfigAdditional,
                FlatDataConfigs = FlatDataConfigs
            };

            QueryBuilder totalsQueryBuilder = await DashboardQueryService.ConstructTableTotalQueryAsync(dashboardQueryDTO);

            var queryResult = await QueryDataService.GetDataSourceQueryResultAsync(
                DataSource, totalsQueryBuilder, QueryLimit, true, false);

            // Restores formula text as measure titles in the result, undoing the hashing above.
            queryResult.ReplaceHashCodeTitlesToFormulaOnMeasures(DataConfigs);

            return queryResult;
        }

        return null;
    }

    public override async Task<BaseGraphResult> GetResultAsync()
    {
        int perPage = ViewOptions?.Pager?.Size ?? QueryLimit ?? 100;
        int currentPage = ViewOptions?.Pager?.Page ?? 1;

        // The null-forgiving dereferences below assume both "categories" and "values" entries are
        // present.
        DataConfigs.TryGetValue("categories", out DataConfig? categoriesDataConfig);
        DataConfigs.TryGetValue("values", out DataConfig? valueDataConfig);

        List<string> categoryNames = categoriesDataConfig!
            .Data
            .Select(d => d.Properties.Title)
            .ToList();

        List<string> valueNames = valueDataConfig!
            .Data
            .Select(d => d.Properties.Title)
            .ToList();

        List<Dictionary<string, GraphResultValue>> queryResult = GetQueryResultRepresentation(null);

        Dictionary<string, GraphResultValue> totals = new();
        QueryResult? totalsQueryResult = null;

        // A single row with no categories is treated as a grand total and replaced by the totals
        // query's single row.
        if (queryResult.Count == 1 && categoryNames.Count == 0)
        {
            totalsQueryResult = await GetTableTotalsAsync();
            totals = GetQueryResultRepresentation(totalsQueryResult.QueryData).Single();
        }
        else if (queryResult.Count > 0)
        {
            if (valueNames.Any())
            {
                totalsQueryResult = await GetTableTotalsAsync();
                if (totalsQueryResult is not null)
                {
                    totals = GetQueryResultRepresentation(totalsQueryResult.QueryData).Single();
                    // Category columns carry no totals, so their keys are dropped from the totals
                    // row.
                    categoryNames.ForEach(n => totals.Remove(n));
                }
            }

            // Empty rows are removed only in this branch, after the row count has already chosen
            // it.
            queryResult.RemoveAll(dict => dict.Any() is false);

            if (ExportMode)
            {
                if (DataConfigAdditional.ExplorationConfigs?.Schemes is not null && DataConfigAdditional.ExplorationConfigs?.Schemes?.Count > 0)
                {
                    List<Dictionary<string, GraphResultValue>> tempData = new();
                    List<string?> titles = FlatDataConfigs
                        .Where(x => DataConfigAdditional.ExplorationConfigs.Schemes.ContainsKey(x.Key))
                        .Select(item => item.Value.Properties.Title)
                        .ToList();

                    // Keys absent from titles get IndexOf -1 and sort first; OrderBy is stable, so
                    // e.g. titles ["b","a"] turn row {a,x,b} into {x,b,a}.
                    queryResult.ForEach(dict => tempData.Add(dict
                        .OrderBy(kvp => titles.IndexOf(kvp.Key))
                        .ToDictionary(kvp => kvp.Key, kvp => kvp.Value)));
                    queryResult = tempData;
                }
            }
        }
        else
        {
            // With no rows, only the main query string is reported and no table is built.
            return new BaseGraphResult
            {
                Data = null,
                QueryStrings = [ QueryString ]
            };
        }

        var tableGraphResult = new TableGraphResult
        {
            Columns = QueryResult.QueryData.FieldData.Where(d =>
                d.ColumnName.StartsWith("flat:", StringComparison.Ordinal) is false &&
                d.ColumnName.Contains("_ExtraHints_", StringComparison.Ordinal) is false).Select(d => new TableColumn
                {
                    Name = d.ColumnName,
                    Alias = d.ColumnAlias,
                    DataType = d.DataType
                }).ToArray(),
            Pager = new TablePager
            {
                Page = currentPage,
                Count = perPage
            },
            Totals = totals,
            Values = queryResult
        };

        return new BaseGraphResult
        {
            Data = tableGraphResult,
            QueryStrings = [ QueryString, totalsQueryResult?.ExecutedQueryString ],
            FromCache = Enum.GetName(QueryResult.FromCache)
        };
    }

    /// <summary>
    /// Gives the same table shape that GetResultAsync fills.
    /// </summary>
    public override IBaseGraphData GetEmptyGraphData() => new TableGraphResult();
}
