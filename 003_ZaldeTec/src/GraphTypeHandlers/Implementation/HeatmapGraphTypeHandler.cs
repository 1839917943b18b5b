/*
 * Builds heatmap data from a tabular query result. Three data configs name the x-category,
 * y-category and value columns. Rows are grouped by their x value, and each cell points at its y
 * value by index in a shared list of distinct y values, which an x-axis sort entry can reorder
 * before any cells are built. Missing or malformed configs yield a result carrying only the query
 * string.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.SerializationTypes.GraphResults.Concrete;
using System.Threading.Tasks;

namespace ZaldeTec.GraphTypeHandlers.Implementation;

public sealed class HeatmapGraphTypeHandler : AbstractExtraHintedGraphTypeHandler
{
    public HeatmapGraphTypeHandler()
    {
    }

    public override GraphType GraphType => GraphType.heatmap;

    public HeatmapGraphTypeHandler(Dictionary<string, DataConfig> dataConfigs, DataConfigAdditional dataConfigAdditional,
        QueryResult queryResult)
        : base(dataConfigs, dataConfigAdditional, queryResult)
    {
    }

    public override Task<BaseGraphResult> GetResultAsync()
    {
        // Each early exit returns this result as is, so the caller still gets the query string but
        // no data.
        var graphResult = new BaseGraphResult { QueryStrings = new List<string?> { QueryString } };
        if (!DataConfigs.TryGetValue("categories_x", out var categoryX))
        {
            return Task.FromResult(graphResult);
        }

        if (!DataConfigs.TryGetValue("categories_y", out var categoryY))
        {
            return Task.FromResult(graphResult);
        }

        if (!DataConfigs.TryGetValue("values", out var series))
        {
            return Task.FromResult(graphResult);
        }

        // A heatmap takes exactly one value column; zero or several leave the result empty.
        if (series.Data.Count != 1)
        {
            return Task.FromResult(graphResult);
        }

        // Config items are matched to query columns by comparing their title with the column name;
        // only the first item of each category config is used.
        var indexOfCategory1 =
            QueryResult.QueryData.FieldData.FindIndex(x => x.ColumnName == categoryX.Data[0].Properties.Title);
        var indexOfCategory2 =
            QueryResult.QueryData.FieldData.FindIndex(x => x.ColumnName == categoryY.Data[0].Properties.Title);
        var valuesIndex =
            QueryResult.QueryData.FieldData.FindIndex(x => x.ColumnName == series.Data[0].Properties.Title);
        // Distinct keeps first-appearance order, e.g. y values p, q, p give [p, q]; these
        // positions become the cell ids.
        var serieNames =
            QueryResult.QueryData.QueryResult.Values.Select(x => x[indexOfCategory2]).Distinct().ToList();
        var sortedByXAxis = DataConfigAdditional?.DataSort?.Find(x => 
            x.Properties.Axis == SortAxis.x);
        if (sortedByXAxis != null)
        {
            // Sorting compares values parsed with the y column's data type rather than the raw
            // strings.
            var dataType = QueryResult.QueryData.FieldData[indexOfCategory2].DataType;
            serieNames =
                sortedByXAxis.Properties.SortType == ConfigSortType.Asc
                    ? serieNames
                        .OrderBy(x =>
                            Parser.Parse(x, dataType))
                        .ToList()
                    : serieNames
                        .OrderByDescending(x =>
                            Parser.Parse(x, dataType))
                        .ToList();
        }

        // Worked case: rows (A,p,1), (A,q,2), (B,p,3) with series names [p, q] give category A
        // with cells {0,1},{1,2} and B with {0,3}. This is deferred LINQ, so grouping runs only
        // when the result is enumerated.
        var categories = QueryResult.QueryData.QueryResult.Values.GroupBy(x => 
            x[indexOfCategory1]).Select(x => new HeatMapCategory
        {
            Name = x.Key,
            Series = x.Select(y => new SeriesCount
            {
                Id = serieNames.IndexOf(y[indexOfCategory2]),
                Value = y[valuesIndex]
            }),
            CustomHints = x.SelectMany(GetCustomHintsList).ToList()
        });

        var resultPayload = new HeatmapGraphResult
        {
            Series = serieNames.Select(x => new SeriesElement
            {
                Name = x,
            }),
            Categories = categories
        };
        return Task.FromResult(new BaseGraphResult { QueryStrings = new List<string?> { QueryString }, Data = resultPayload, FromCache = Enum.GetName(QueryResult.FromCache) });
    }

    public override IBaseGraphData GetEmptyGraphData()
    {
        return new HeatmapGraphResult();
    }

    protected override void PrepareDataConfigs(bool exportMode)
    {
        // The sort list is rebuilt after base preparation: first y-axis entry, then first x-axis
        // entry, others dropped; a null DataSort becomes an empty list.
        base.PrepareDataConfigs(exportMode);
        var list = new List<DataConfigItem>();
        var itemX = DataConfigAdditional.DataSort?.Find((x) => x.Properties.Axis == SortAxis.y);
        if (itemX != null)
        {
            list.Add(itemX);
        }
        var itemY = DataConfigAdditional.DataSort?.Find((x) => x.Properties.Axis == SortAxis.x);
        if (itemY != null)
        {
            list.Add(itemY);
        }
        DataConfigAdditional.DataSort = list;
    }
}
