/*
 * Turns waterfall query data into export rows that map each visible column alias to its parsed
 * value. It then appends a Subtotal row and a Total row before handing the rows to
 * GetDataForExport. Both sums come from the column whose alias equals the title of the first
 * dimensions config entry. Total adds every parseable value in that column, while Subtotal adds
 * only the positive ones.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.SerializationTypes;
using ZaldeTec.ViewModels.Export;
using Microsoft.Extensions.Localization;
using System.Globalization;

namespace ZaldeTec.Export.DataExportPreparers
{
    public sealed class WaterfallDataExportPreparer : DataExportPreparer
    {
        public override DataForExport PrepareData(SerializationTypes.GraphResults.BaseGraphResult graphResult, ExportDataConfigViewModelOld exportConfig,
            IStringLocalizer<SharedResource> stringLocalizer, string[] hiddenColumnsNames)
        {
            // The cast assumes graphResult.Data holds QueryData, and any other type throws
            // InvalidCastException.
            QueryData data = (QueryData)graphResult.Data;
            List<Dictionary<string, object>> preparedData = new List<Dictionary<string, object>>();

            // In waterfall configuration there is only one value field, so it will be firstOrDefault,
            // also first value field also has some properties for all graph, for example title property.
            double total = 0;
            double totalSubtotal = 0;
            // First throws if no dimensions entry exists, and the title lookup below throws if
            // that entry has no data items.
            KeyValuePair<string, DataConfig> valueField = exportConfig.DataConfig
                .First(w => w.Value.Type == GraphDataConfigSchemaType.dimensions);
            string titleAlias = valueField.Value.Data.First().Properties.Title;

            foreach (KeyValuePair<int, string[]> row in data.QueryResult)
            {
                Dictionary<string, object> obj = new Dictionary<string, object>();
                for (int i = 0; i < data.FieldData.Count; i++)
                {
                    var column = data.FieldData[i];
                    if (!hiddenColumnsNames.Contains(data.FieldData[i].ColumnAlias))
                    {
                        // Only the title column is summed, and only when a culture for reading its
                        // text as a double is found. Other cells are only parsed and copied.
                        if (titleAlias == column.ColumnAlias && GlobalizationHelper.TryGetDoubleCultureInfo(row.Value[i], out CultureInfo cInfo))
                        {
                            var isParseSuccess = double.TryParse(row.Value[i], cInfo, out double currentValue);
                            // Values that fail to parse add nothing. For values 10, -4 and 6,
                            // total ends at 12 and totalSubtotal at 16.
                            total += isParseSuccess ? currentValue : 0;
                            if (isParseSuccess)
                            {
                                totalSubtotal += currentValue > 0 ? currentValue : 0;
                            }
                        }

                        // TryAdd keeps the first value if two fields share an alias. Each row's
                        // cells line up by index with FieldData.
                        obj.TryAdd(column.ColumnAlias, ParseIfNotNullOrEmpty(row.Value[i], column.DataType));
                    }
                }

                preparedData.Add(obj);
            }

            // Both summary rows put their label under the first field's alias and the sum under
            // the title alias. They contain no other columns.
            preparedData.Add(new Dictionary<string, object>
            {
                { data.FieldData.First().ColumnAlias, stringLocalizer["Subtotal"].ToString() },
                { titleAlias, totalSubtotal }
            });

            // Total is appended after Subtotal, so it is always the final exported row.
            preparedData.Add(new Dictionary<string, object>
            {
                { data.FieldData.First().ColumnAlias, stringLocalizer["Total"].ToString() },
                { titleAlias, total }
            });

            return GetDataForExport(exportConfig, graphResult, preparedData, hiddenColumnsNames);
        }
    }
}
