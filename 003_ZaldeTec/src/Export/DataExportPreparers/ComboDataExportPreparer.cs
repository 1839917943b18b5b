/*
 * Builds the field-name map for a combo chart export from the data config keys: "categories",
 * "measures" and, when configured, "series", each a list of item titles read through GetTitles.
 */
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.ViewModels.Export;

namespace ZaldeTec.Export.DataExportPreparers
{
    /// <summary>
    /// Exports a combo result like any query result; its measures come from the bar and the line
    /// value keys instead of "values".
    /// </summary>
    public sealed class ComboDataExportPreparer : DataExportPreparer
    {
        protected override Dictionary<string, List<string>> GetFieldsNames(ExportDataConfigViewModelOld exportConfig)
        {
            // Measure titles keep their order: every bar title first, then every line title; a
            // missing key adds nothing.
            var fieldNames = new Dictionary<string, List<string>>
            {
                { "categories", GetTitles(exportConfig, "categories") },
                { "measures", GetTitles(exportConfig, "values_bar").Concat(GetTitles(exportConfig, "values_line")).ToList() }
            };

            // "series" appears only when the config has that key, so the map holds two or three
            // entries.
            if (exportConfig.DataConfig.ContainsKey("series"))
            {
                fieldNames.Add("series", GetTitles(exportConfig, "series"));
            }

            return fieldNames;
        }

        /// <summary>
        /// A key absent from the config yields an empty list rather than an error.
        /// </summary>
        private static List<string> GetTitles(ExportDataConfigViewModelOld exportConfig, string key) =>
            exportConfig.DataConfig.TryGetValue(key, out DataConfig? dataConfig)
                ? dataConfig.Data.Select(item => item.Properties.Title).ToList()
                : [];
    }
}
