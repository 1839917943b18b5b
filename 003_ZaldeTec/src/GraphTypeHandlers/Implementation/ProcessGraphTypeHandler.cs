/*
 * Builds a process-flow graph from a query result, reading each row as a transition from a 'from'
 * activity to a 'to' activity, with optional count, average and median measures. When both 'from'
 * and 'duration' are configured, PrepareDataConfigs replaces 'duration' with a 'values' measure
 * config made of COUNT, AVG and Median formulas titled count, average and median. GetResultAsync
 * looks up those titles as column names to fill each transition, collects the distinct activity
 * names, and sums the outgoing counts for each activity. If the from, to or values config is
 * missing, it returns a result that carries only the query string.
 */
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.SerializationTypes.GraphResults.Concrete;

namespace ZaldeTec.GraphTypeHandlers.Implementation;

public sealed class ProcessGraphTypeHandler : AbstractGraphTypeHandler
{
    public override GraphType GraphType => GraphType.process_graph;

    public override Task<BaseGraphResult> GetResultAsync()
    {
        var result = new BaseGraphResult
        {
            QueryStrings = [QueryString]
        };
        // Without all three configs there are no columns to map, so no graph data is built.
        if (!DataConfigs.TryGetValue("from", out var fromConfig)
            || !DataConfigs.TryGetValue("to", out var toConfig)
            || !DataConfigs.TryGetValue("values", out var valuesConfig))
        {
            return Task.FromResult(result);
        }

        // Only the first item's title is used for each endpoint; rows are later indexed by these
        // titles, so a title with no matching column makes the indexer throw KeyNotFoundException.
        var nodesFromName = fromConfig.Data.First().Properties.Title!;
        var nodesToName = toConfig.Data.First().Properties.Title!;
        var valueNames = valuesConfig.Data.Select(d => d.Properties.Title!).ToList();

        var values = new List<Dictionary<string, GraphResultValue>>(QueryResult.QueryData!.QueryResult!.Values.Count);
        foreach (var dataRow in QueryResult.QueryData.QueryResult.Values)
        {
            // Pairs the i-th cell with the i-th field's column name; a repeated column name would
            // make Add throw.
            var rowData = new Dictionary<string, GraphResultValue>(dataRow.Length);
            var i = 0;
            foreach (var rawValue in dataRow!)
            {
                var graphResultValue = new GraphResultValue { Value = rawValue };
                rowData.Add(QueryResult.QueryData.FieldData![i].ColumnName!, graphResultValue);
                ++i;
            }
            values.Add(rowData);
        }

        // Each row contributes its from and to names, and DistinctBy keeps the first activity for
        // each name, so the order follows first appearance: rows A→B and B→C give A, B, C.
        var activities = values
            .Select(dict => new List<Activity> { new()
            {
                Name = dict[nodesFromName].Value,
            },
            new()
            {
                Name = dict[nodesToName].Value,
            } })
            .SelectMany(list => list)
            .DistinctBy(a => a.Name)
            .ToList();
        // Each key is null unless a values item has exactly that title, as set in
        // PrepareDataConfigs; a null key leaves that measure at its default.
        var countKey = valueNames.FirstOrDefault(v => v == "count");
        var averageKey = valueNames.FirstOrDefault(v => v == "average");
        var medianKey = valueNames.FirstOrDefault(v => v == "median");

        var transitions = values.Select(dict =>
        {
            // Mapping for time values
            var count = 0;
            var averageTimeSeconds = "";
            var medianTimeSeconds = "";

            // Extract count if exists
            if (countKey != null && dict.TryGetValue(countKey, out var c))
            {
                // A value that is not an int leaves count at 0, because TryParse writes 0 on
                // failure.
                int.TryParse(c.Value, out count);
            }

            // Extract average if exists
            if (averageKey != null && dict.TryGetValue(averageKey, out var avg))
            {
                averageTimeSeconds = avg.Value;
            }

            // Extract median if exists
            if (medianKey != null && dict.TryGetValue(medianKey, out var med))
            {
                medianTimeSeconds = med.Value;
            }

            return new Transition()
            {
                From = dict[nodesFromName].Value,
                To = dict[nodesToName].Value,
                Count = count,
                AverageTimeSeconds = averageTimeSeconds,
                MedianTimeSeconds = medianTimeSeconds
            };
        }).ToList();

        foreach (var activity in activities)
        {
            // Sums the counts of transitions that leave the activity; with none, FirstOrDefault
            // gives 0. For example, A→B with count 3 and A→C with count 2 give A a count of 5.
            activity.Count = transitions
                .Where(t => t.From == activity.Name)
                .GroupBy(t => t.From)
                .Select(g => g.Sum(x => x.Count))
                .FirstOrDefault();
        }

        // Only the first activity whose count is 0 is treated as the end, and it gets the sum of
        // its incoming counts instead: with A→B 3 and B→C 2, C becomes 2. Any other zero-count
        // activities stay at 0.
        var endActivity = activities.FirstOrDefault(a => a.Count == 0);
        if (endActivity != null)
        {
            endActivity.Count = transitions
                .Where(t => t.To == endActivity.Name)
                .GroupBy(t => t.To)
                .Select(g => g.Sum(x => x.Count))
                .FirstOrDefault();
        }

        var graphResult = new ProcessGraphResult
        {
            Activities = activities,
            Transitions = transitions
        };
        return Task.FromResult(new BaseGraphResult()
        {
            Data = graphResult,
            QueryStrings = [QueryString]
        });
    }

    protected override void PrepareDataConfigs(bool exportMode)
    {
        base.PrepareDataConfigs(exportMode);

        // First throws if either configured field id is not among the application's data set
        // fields.
        if (DataConfigs.TryGetValue("from", out var fromDataConfig)
            && DataConfigs.TryGetValue("duration", out var durationDataConfig))
        {
            var fromDataSetField = ApplicationDataContainer.DataSetFields.First(dsf => dsf.Id == fromDataConfig.Data[0].Properties.Id);
            var durationDataSetField = ApplicationDataContainer.DataSetFields.First(dsf => dsf.Id == durationDataConfig.Data[0].Properties.Id);

            // creating default values
            var countValue = new DataConfigItem(Core.Enums.ConfigValueType.formula, new DataConfigItemProperties()
            {
                Formula = $"COUNT('{fromDataSetField.DataSetName}'[{fromDataSetField.ColumnName}])",
                Title = "count"
            });
            var averageValue = new DataConfigItem(Core.Enums.ConfigValueType.formula, new DataConfigItemProperties()
            {
                Formula = $"AVG('{durationDataSetField.DataSetName}'[{durationDataSetField.ColumnName}])",
                Title = "average"
            });
            var medianValue = new DataConfigItem(Core.Enums.ConfigValueType.formula, new DataConfigItemProperties()
            {
                Formula = $"Median('{durationDataSetField.DataSetName}'[{durationDataSetField.ColumnName}])",
                Title = "median"
            });
            // The three measures take the place of duration under the values key, with the titles
            // that GetResultAsync matches, and the data sort is cleared.
            DataConfigs.Add("values", new DataConfig(Database.Models.Enums.GraphDataConfigSchemaType.measures,
                [countValue, averageValue, medianValue]));
            DataConfigs.Remove("duration");
            DataConfigAdditional.DataSort = null;
        }
    }

    public override IBaseGraphData GetEmptyGraphData()
    {
        return new ProcessGraphResult();
    }
}
