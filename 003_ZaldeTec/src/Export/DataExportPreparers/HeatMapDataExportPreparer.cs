/*
 * Exports heat map data by running the base row flattening and then dropping a localized total
 * row, and names two category axes instead of one.
 */
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.ViewModels.Export;
using ZaldeTec.Database.Models.DashboardItem;

namespace ZaldeTec.Export.DataExportPreparers
{
    public class HeatMapDataExportPreparer : DataExportPreparer
    {
        public override DataForExport PrepareData(BaseGraphResult graphResult, ExportDataConfigViewModelOld exportConfig, IStringLocalizer<SharedResource> stringLocalizer, string[] hiddenColumnsNames)
        {
            var parsedHeatMapData = base.PrepareData(graphResult, exportConfig, stringLocalizer, hiddenColumnsNames);
            // The base PrepareData does not use the localizer; here it supplies the text that
            // marks the total row, so the match follows the current culture.
            var totalCol = stringLocalizer["Total"].ToString();
            
            // A row matches when any of its cell values equals that text under object equality.
            // Only the first match is removed, and Labels and FieldsNames are left unchanged.
            var totalRow = parsedHeatMapData.DataRows.FirstOrDefault(e => e.Contains(totalCol));
            if(totalRow != null) parsedHeatMapData.DataRows.Remove(totalRow);

            return parsedHeatMapData;
        }

        protected override Dictionary<string, List<string>> GetFieldsNames(ExportDataConfigViewModelOld exportConfig)
        {
            // categories_x, categories_y and values are read by indexer and must all be
            // configured; series is optional.
            var fieldNames = new Dictionary<string, List<string>> {
                    { "categories_x", exportConfig.DataConfig["categories_x"].Data.Select(item => item.Properties.Title).ToList() },
                    { "categories_y", exportConfig.DataConfig["categories_y"].Data.Select(item => item.Properties.Title).ToList() },
                    { "measures", exportConfig.DataConfig["values"].Data.Select(item => item.Properties.Title).ToList() }
                };

            if (exportConfig.DataConfig.TryGetValue("series", out DataConfig series))
            {
                fieldNames.Add("series", series.Data.Select(item => item.Properties.Title).ToList());
            }

            return fieldNames;
        }
    }
}
