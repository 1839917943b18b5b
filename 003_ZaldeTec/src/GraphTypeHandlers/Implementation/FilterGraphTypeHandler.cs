/*
 * Builds a hierarchical filter tree from the category columns. A second query, run with the filter
 * groups cleared, yields every available combination of values, and the current filtered result
 * marks which combinations are active. Each tree level corresponds to one category column, and
 * UpdateActiveFlag walks the full tree and the filtered tree together, matching by name.
 */
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.SerializationTypes.GraphResults.Concrete;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.GraphResults;

namespace ZaldeTec.GraphTypeHandlers.Implementation;

public sealed class FilterGraphTypeHandler : AbstractGraphTypeHandler
{
    public override GraphType GraphType
    {
        get { return GraphType.filter; }
    }

    public override async Task<BaseGraphResult> GetResultAsync()
    {
        var result = new BaseGraphResult
        {
            QueryStrings = [QueryString]
        };

        if (!DataConfigs.TryGetValue("categories", out DataConfig config))
        {
            return result;
        }

        if (config.Data != null && config.Data.Count != 0)
        {
            // The indexes come from the filtered result's fields but are applied to both results,
            // so both queries must place the category columns at the same positions.
            var categoryIndexes = config.Data.Select(category =>
                QueryResult.QueryData.FieldData.FindIndex(f => f.ColumnAlias == category.Properties.Title)).ToArray();

            var afterFiltersQuery = await ExecuteQueryAsync(null, DataConfigAdditional with
            {
                DataFilterGroups = null
            });
            result.QueryStrings.Add(afterFiltersQuery.ExecutedQueryString);

            var queryAllOnlyCategories =
                GetOnlyCategories(afterFiltersQuery, categoryIndexes);
            var queryFiltersOnlyCategories = GetOnlyCategories(QueryResult, categoryIndexes);

            var allGroups = GetResultRecursive(queryAllOnlyCategories);
            var filteredGroups = GetResultRecursive(queryFiltersOnlyCategories);

            UpdateActiveFlag(allGroups, filteredGroups);

            var filterGraphResult = new FilterGraphTypeResult();
            filterGraphResult.Data.AddRange(allGroups);
            result.Data = filterGraphResult;
        }

        return result;
    }

    /// <summary>
    /// Keeps only the category columns of each row, in their original column order rather than the
    /// config order.
    /// </summary>
    private static string[][] GetOnlyCategories(
        QueryResult queryResult,
        IEnumerable<int> categoryIndexes)
    {
        return queryResult.QueryData.QueryResult.Values.Select(x =>
                x.Where((_, index) => categoryIndexes.Contains(index))
                    .ToArray())
            .ToArray();
    }

    /// <summary>
    /// Groups the rows on column init and recurses into each group on the next column, and the last
    /// column gets null Children. For example, rows [A,x], [A,y] and [B,x] become A with children x
    /// and y, and B with child x.
    /// </summary>
    private List<FilterGraphTypeData> GetResultRecursive(string[][] values, int init = 0)
    {
        if (values == null || values.Length == 0 || init > values[0].Length)
        {
            return new List<FilterGraphTypeData>();
        }

        int i = init;
        return values
            .GroupBy(x => x[i])
            .Select(categoryGroup => new FilterGraphTypeData
            {
                Name = categoryGroup.Key,
                Children = i + 1 != values[0].Length
                    ? GetResultRecursive(categoryGroup.ToArray(), i + 1)
                    : null
            }).ToList();
    }

    /// <summary>
    /// Matches items by name level by level. A target item with no counterpart in the source keeps
    /// its Active value.
    /// </summary>
    private void UpdateActiveFlag(List<FilterGraphTypeData> target, List<FilterGraphTypeData> source)
    {
        foreach (var sourceItem in source)
        {
            foreach (var targetItem in target)
            {
                if (sourceItem.Name == targetItem.Name)
                {
                    targetItem.Active = true;
                    if (sourceItem.Children != null && sourceItem.Children.Any())
                    {
                        UpdateActiveFlag(targetItem.Children, sourceItem.Children);
                    }
                }
            }
        }
    }

    public override IBaseGraphData GetEmptyGraphData()
    {
        return new FilterGraphTypeResult();
    }
}
