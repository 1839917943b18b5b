/*
 * Prepares a funnel chart by removing rows from the shared query result and then handing the
 * result to the pie handler's result building. A row is dropped when any "values" column is empty
 * or parses to zero or less. Without a "values" config, nothing is removed.
 */
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.SerializationTypes;
using System.Globalization;

namespace ZaldeTec.GraphTypeHandlers.Implementation;

public sealed class FunnelGraphTypeHandler : PieGraphTypeHandler
{
    public override GraphType GraphType
    {
        get => GraphType.funnel;
    }

    public FunnelGraphTypeHandler(
        Dictionary<string, DataConfig> dataConfigs,
        DataConfigAdditional dataConfigAdditional,
        QueryResult queryResult) : base(dataConfigs, dataConfigAdditional, queryResult)
    {
    }

    public FunnelGraphTypeHandler()
    {
    }

    public override Task<SerializationTypes.GraphResults.BaseGraphResult> GetResultAsync()
    {
        var queryDataFieldData = QueryResult.QueryData.FieldData;
        if (!DataConfigs.TryGetValue("values", out DataConfig config))
        {
            return base.GetResultAsync();
        }

        var valueIndexes = config.Data
            .Select(d => queryDataFieldData.FirstOrDefault(f => f.ColumnAlias == d.Properties.Title))
            .Select(f => queryDataFieldData.IndexOf(f))
            .ToArray();

        List<int> rowsToRemove = new();
        foreach ((int index, string[] row) in QueryResult.QueryData.QueryResult)
        {
            foreach (int valueIndex in valueIndexes)
            {
                var value = row[valueIndex];
                // Parsing uses the invariant culture, so a value that is not a number in that
                // format makes decimal.Parse throw.
                if (value.IsNullOrEmptyString() || decimal.Parse(value, CultureInfo.InvariantCulture) <= decimal.Zero)
                {
                    rowsToRemove.Add(index);
                }
            }
        }
        // Removal waits until after the loop so the collection is not changed while it is being
        // enumerated. A row that fails on several columns appears in the list more than once.
        rowsToRemove.ForEach(x => QueryResult.QueryData.QueryResult.Remove(x));

        return base.GetResultAsync();
    }
}
