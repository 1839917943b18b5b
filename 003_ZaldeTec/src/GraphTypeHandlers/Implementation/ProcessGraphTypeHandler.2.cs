/*
 * Builds a process-flow graph from a query whose rows each describe one from→to step.
 * PrepareDataConfigs replaces the "duration" config with a "values" measure set (count, average,
 * median) whose titles GetResultAsync later looks up by name. GetResultAsync turns each result row
 * into a column-name dictionary, collects distinct activities from both ends of every row, emits
 * one transition per row, and then fills each activity's Count from its outgoing transitions, with
 * one fallback to incoming ones.
 */
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.SerializationTypes.GraphResults.Concrete;
using ZaldeTec.Models.Enums;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Core.Enums;
using ZaldeTec.SerializationTypes.DashboardItem;

namespace ZaldeTec.GraphTypeHandlers.Implementation;

public sealed class ProcessGraphTypeHandler : AbstractGraphTypeHandler
{
    public override GraphType GraphType => GraphType.process_graph;

    public override Task<BaseGraphResult> GetResultAsync()
    {
        // The query string is recorded even when a missing config causes an early empty return.
        var baseResult = new BaseGraphResult { QueryStrings = new List<string> { QueryString } };

        // Проверяем наличие конфигураций, если нет, возвращаем пустой результат
        if (!DataConfigs.TryGetValue("from", out var nodesFromConfig)) return Task.FromResult(baseResult);
        if (!DataConfigs.TryGetValue("to", out var nodesToConfig)) return Task.FromResult(baseResult);
        if (!DataConfigs.TryGetValue("values", out var valuesConfig)) return Task.FromResult(baseResult);

        // Получаем названия источников и целей
        string nodesFromName = nodesFromConfig.Data.First().Properties.Title;
        string nodesToName = nodesToConfig.Data.First().Properties.Title;
        var valueKeys = valuesConfig.Data.Select(d => d.Properties.Title).ToList();

        // Преобразуем результат запроса в список словарей (Key → GraphResultValue)
        var queryValuesDictList = new List<Dictionary<string, GraphResultValue>>(QueryResult.QueryData.QueryResult.Values.Count);
        foreach (var valuesArray in QueryResult.QueryData.QueryResult.Values)
        {
            var valuesDict = new Dictionary<string, GraphResultValue>(valuesArray.Length);

            // Values are matched to columns by position: the i-th value of a row gets
            // FieldData[i].ColumnName, and a repeated column name makes Add throw.
            int queryValueIndex = 0;
            foreach (string queryValue in valuesArray)
            {
                var resultItemValue = new GraphResultValue { Value = queryValue };
                valuesDict.Add(QueryResult.QueryData.FieldData[queryValueIndex].ColumnName, resultItemValue);
                queryValueIndex++;
            }

            queryValuesDictList.Add(valuesDict);
        }

        // 1) ACTIVITIES: объединяем все activities
        // Каждая запись породит Activity, потом объединим по имени и уберём дубли
        var activities = queryValuesDictList
            .SelectMany(dict => new List<Activity>
            {
                new Activity { Name = dict[nodesFromName].Value },
                new Activity { Name = dict[nodesToName].Value }
            })
            .DistinctBy(a => a.Name)
            .ToList();

        // 2) TRANSITIONS
        var countKey = valueKeys.FirstOrDefault(v => v == "count");
        // Each key is either the literal title or null when that measure is absent, and a null key
        // skips its lookup below.
        var avgKey = valueKeys.FirstOrDefault(v => v == "average");
        var medKey = valueKeys.FirstOrDefault(v => v == "median");

        var transitions = queryValuesDictList.Select(dict =>
        {
            int count = 0;
            string averageTimeSeconds = "";
            string medianTimeSeconds = "";

            // A missing or non-integer count leaves count at 0, since TryParse writes 0 on
            // failure.
            if (countKey != null && dict.TryGetValue(countKey, out var cVal))
            {
                int.TryParse(cVal.Value, out count);
            }
            if (avgKey != null && dict.TryGetValue(avgKey, out var aVal))
            {
                averageTimeSeconds = aVal.Value;
            }
            if (medKey != null && dict.TryGetValue(medKey, out var mVal))
            {
                medianTimeSeconds = mVal.Value;
            }

            return new Transition
            {
                From = dict[nodesFromName].Value,
                To = dict[nodesToName].Value,
                Count = count,
                AverageTimeSeconds = averageTimeSeconds,
                MedianTimeSeconds = medianTimeSeconds
            };
        }).ToList();

        // 3) Корректируем Activity.Count — сумма исходящих переходов.
        foreach (var activity in activities)
        {
            // Sums Count over transitions leaving this activity, and FirstOrDefault yields 0 when
            // there are none; e.g. A→B count 3 and A→C count 2 give A a Count of 5.
            activity.Count = 
                transitions
                    .Where(t => t.From == activity.Name)
                    .GroupBy(t => t.From)
                    .Select(g => g.Sum(x => x.Count))
                    .FirstOrDefault();
        }

        // Чтобы конечная точка (обычно "END") тоже получила корректный Count,
        // считаем сумму входящих переходов (т.е. t.To == activity.Name).
        var endActivity = activities.FirstOrDefault(a => a.Count == 0);
        // Only the first zero-count activity, in first-appearance order, gets the incoming sum;
        // e.g. A→END 5 and B→END 2 give END 7, while any later zero-count activity stays 0.
        if (endActivity != null)
        {
            endActivity.Count = 
                transitions
                    .Where(t => t.To == endActivity.Name)
                    .GroupBy(t => t.To)
                    .Select(g => g.Sum(x => x.Count))
                    .FirstOrDefault();
        }

        // Финальный результат
        var result = new ProcessGraphResult
        {
            Activities = activities,
            Transitions = transitions
        };

        baseResult.Data = result;
        baseResult.QueryStrings = new[] { QueryString };

        return Task.FromResult(baseResult);
    }


    /// <summary>
    /// When both "from" and "duration" exist, the duration field is turned into three measures and
    /// its config is removed, leaving "values" for GetResultAsync.
    /// </summary>
    protected override void PrepareDataConfigs(bool exportMode)
    {
        base.PrepareDataConfigs(exportMode);

        if (DataConfigs.TryGetValue("from", out var DCFrom) && DataConfigs.TryGetValue("duration", out var DCDur))
        {
            // Both fields are resolved by the Id of the config's first item; First() throws if no
            // dataset field has that Id.
            var dsfFrom = ApplicationDataContainer.DataSetFields.First(dsf => dsf.Id == DCFrom.Data[0].Properties.Id);
            var dsfDuration = ApplicationDataContainer.DataSetFields.First(dsf => dsf.Id == DCDur.Data[0].Properties.Id);

            // Count is taken over the from column, average and median over the duration column;
            // the titles are the exact strings GetResultAsync matches.
            var count = new DataConfigItem(ConfigValueType.MeasureField,
                new DataConfigItemProperties
                {
                    Formula = $"COUNT('{dsfFrom.DataSetName}'[{dsfFrom.ColumnName}])",
                    Title = "count"
                });

            var avg = new DataConfigItem(ConfigValueType.MeasureField,
                new DataConfigItemProperties
                {
                    Formula = $"AVG('{dsfDuration.DataSetName}'[{dsfDuration.ColumnName}])",
                    Title = "average"
                });

            var median = new DataConfigItem(ConfigValueType.MeasureField,
                new DataConfigItemProperties
                {
                    Formula = $"Median('{dsfDuration.DataSetName}'[{dsfDuration.ColumnName}])",
                    Title = "median"
                });

            // Dictionary.Add throws if a "values" config already exists.
            DataConfigs.Add("values", new DataConfig(GraphDataConfigSchemaType.measures, new List<DataConfigItem> { count, avg, median }));
            DataConfigs.Remove("duration");

            // Sort settings are cleared only on this rewrite path; when either config is missing
            // they are kept.
            DataConfigAdditional.DataSort = null;
        }
    }

    public override IBaseGraphData GetEmptyGraphData()
    {
        return new ProcessGraphResult();
    }
}
