/*
 * Turns an already-executed query result into heatmap data. Rows are grouped by their categories_x
 * value into categories, and each category holds one cell per row, positioned by the index of that
 * row's categories_y value among all distinct y values. A missing config, or a values config
 * without exactly one item, yields a result holding only the query string.
 */
using ZaldeTec.GraphTypeHandlers.Attributes;
using ZaldeTec.Models.Enums;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.SerializationTypes.GraphResults.Concrete;
using System.Linq;
using System.Threading.Tasks;

namespace ZaldeTec.GraphTypeHandlers.Implementation;

public sealed class HeatmapGraphTypeHandler : AbstractExtraHintedGraphTypeHandler
{
    public HeatmapGraphTypeHandler() : base() { }
    public override GraphType GraphType => GraphType.heatmap;
    public HeatmapGraphTypeHandler(System.Collections.Generic.Dictionary<string, DataConfig> dataConfigs, DataConfigAdditional dataConfigAdditional, QueryResult queryResult) : base(dataConfigs, dataConfigAdditional, queryResult) { }
    public override Task<BaseGraphResult> GetResultAsync()
    {
        BaseGraphResult result = new BaseGraphResult
        {
            QueryStrings = new() { QueryString }
        };

        if (!DataConfigs.TryGetValue("categories_x", out DataConfig categoryX))
        {
            return Task.FromResult(result);
        }

        if (!DataConfigs.TryGetValue("categories_y", out DataConfig categoryY))
        {
            return Task.FromResult(result);
        }

        if (!DataConfigs.TryGetValue("values", out DataConfig series))
        {
            return Task.FromResult(result);
        }

        // Exactly one value field is required; zero or several give the same data-less result.
        if (series.Data.Count != 1)
        {
            return Task.FromResult(result);
        }

        // Only the first item of each category config is used. A title with no matching column
        // yields -1.
        int category1 = QueryResult.QueryData.FieldData.FindIndex(x => x.ColumnName == categoryX.Data[0].Properties.Title);
        int category2 = QueryResult.QueryData.FieldData.FindIndex(x => x.ColumnName == categoryY.Data[0].Properties.Title);
        int series1 = QueryResult.QueryData.FieldData.FindIndex(x => x.ColumnName == series.Data[0].Properties.Title);

        // Distinct y values keep first-seen row order, and a cell's Id is its position here. For
        // example, rows (A,p,1), (A,q,2) and (B,p,3) give series [p,q], category A with cells
        // {0:1} and {1:2}, and category B with {0:3}.
        var unique = QueryResult.QueryData.QueryResult.Values.Select(x => x[category2]).Distinct().ToList();

        var resultCollection = QueryResult.QueryData.QueryResult.Values.GroupBy(x => x[category1]).Select(x => new HeatMapCategory
        {
            Name = x.Key,
            Series = x.Select(y => new SeriesCount { Id = unique.IndexOf(y[category2]), Value = y[series1] }),
            CustomHints = x.SelectMany(GetCustomHintsList).ToList()
        });


        // Series and Categories are deferred LINQ queries, evaluated whenever the result is
        // enumerated.
        HeatmapGraphResult heatmapGraphResult = new HeatmapGraphResult
        {
            Series = unique.Select(x => new SeriesElement { Name = x }),
            Categories = resultCollection
        };

        return Task.FromResult(new BaseGraphResult
        {
            QueryStrings = new() { QueryString },
            Data = heatmapGraphResult,
            FromCache = FromCacheState.GetName(QueryResult.FromCache)
        });
    }
    public override IBaseGraphData GetEmptyGraphData()
    {
        return new HeatmapGraphResult();
    }
}
