/*
 * Builds a line chart from the base handler's common result, wrapped in a LineGraphResult, then
 * adds reference lines. Output is produced only when both the categories and values configs hold
 * items; otherwise an empty BaseGraphResult is returned.
 */
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.SerializationTypes.GraphResults.Concrete;

namespace ZaldeTec.GraphTypeHandlers.Implementation
{
    public sealed class LineGraphTypeHandler : GraphWithReferenceLineHandler
    {
        public override GraphType GraphType => GraphType.line;

        /// <summary>
        /// The flat configs are kept here because the base constructor doesn't take them, and
        /// GetResultAsync later passes them on to AddReferenceLinesAsync.
        /// </summary>
        public LineGraphTypeHandler(Dictionary<string, DataConfig> dataConfigs, DataConfigAdditional dataConfigAdditional, QueryResult queryResult, Dictionary<string, Core.SerializationTypes.DashboardItem.DataConfigItem>? flatDataConfigs = null) : base(dataConfigs, dataConfigAdditional, queryResult)
        {
            FlatDataConfigs = flatDataConfigs;
        }

        public LineGraphTypeHandler()
        {
        }

        public override IBaseGraphData GetEmptyGraphData()
        {
            return new CommonGraphResult();
        }

        public override async Task<BaseGraphResult> GetResultAsync()
        {
            // A missing key, null Data or an empty list in either slot skips the query result
            // entirely.
            if (DataConfigs.TryGetValue("categories", out var categories) &&
               categories.Data?.Count > 0 &&
               DataConfigs.TryGetValue("values", out var values) &&
               values.Data?.Count > 0)
            {
                var resultData = await base.GetResultAsync();
                // The wrapper replaces resultData.Data before reference lines are added, so the
                // lines land on the returned object; the as-cast gives null if the base data isn't
                // a CommonGraphResult.
                var lineData = new LineGraphResult(resultData.Data as CommonGraphResult);
                resultData.Data = lineData;
                await AddReferenceLinesAsync(lineData, DataConfigAdditional, FlatDataConfigs);
                return resultData;
            }

            return new BaseGraphResult();
        }
    }
}
