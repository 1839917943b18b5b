/*
 * Produces bar graph results. The base handler builds the common graph data, which is wrapped in a
 * `BarGraphResult` before reference lines are added to it. `AddSeries` attaches conditional
 * formats to each series in the category.
 */
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Resources;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.SerializationTypes.GraphResults.Concrete;
using ZaldeTec.Database.Models.DashboardItem;

namespace ZaldeTec.GraphTypeHandlers.Implementation {
    public sealed class BarGraphTypeHandler :  GraphWithReferenceLineHandler {
        public override GraphType GraphType => GraphType.bar;

        public override IBaseGraphData GetEmptyGraphData() {
            return new CommonGraphResult();
        }

        /// <summary>
        /// The base result is built before reference lines are added, because adding them replaces
        /// `DataConfigAdditional`.
        /// </summary>
        public override async Task<BaseGraphResult> GetResultAsync() {
            var result = await base.GetResultAsync();
          
            // `as` yields null when the base data is not a `CommonGraphResult`.
            var data = new BarGraphResult(result.Data as CommonGraphResult);
            await AddReferenceLinesAsync(data, DataConfigAdditional, FlatDataConfigs);

            result.Data = data;
            return result;
        }


        /// <summary>
        /// Formats are computed only when source fields are configured. An empty format map is sent
        /// as null, so series with no matching format carry no `Format`.
        /// </summary>
        protected override void AddSeries(CommonGraphResult commonGraphData, CategoryElement categoryElement, string[] row, string name, string value) {
            Dictionary<string, FormatValue> result = new Dictionary<string, FormatValue>();

            var formats = DataConfigAdditional.ConditionalFormatSourceFields;

            if (formats != null && formats.Count > 0) {
                result = GetFormats(row, name);
            }

            categoryElement.Series.Add(new SeriesElement {
                Name = name,
                Format = result.Count > 0 ? result:null,
                Value = value,
            });
        }
    }
}
