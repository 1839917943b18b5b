/*
 * Narrows the inherited export to gauge field groups. Row flattening, data types and the starting
 * cell all come from DataExportPreparer, and only the field-name groups differ.
 */
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.ViewModels.Export;
using ZaldeTec.Database.Models.DashboardItem;

namespace ZaldeTec.Export.DataExportPreparers
{
    public sealed class GaugeDataExportPreparer : DataExportPreparer
    {
        /// <summary>
        /// Only "values" is required, and it is stored as "measures"; there is no categories or
        /// series group. The min, max and target groups are each added under their own config key
        /// when present, so a gauge configured with only a target yields two groups.
        /// </summary>
        protected override Dictionary<string, List<string>> GetFieldsNames(ExportDataConfigViewModelOld exportConfig)
        {
            var fieldNames = new Dictionary<string, List<string>> 
            {
                { "measures", exportConfig.DataConfig["values"].Data.Select(item => item.Properties.Title).ToList() }
            };

            if (exportConfig.DataConfig.TryGetValue("values_min", out DataConfig values_min))
            {
                fieldNames.Add("values_min", values_min.Data.Select(item => item.Properties.Title).ToList());
            }
            if (exportConfig.DataConfig.TryGetValue("values_max", out DataConfig values_max))
            {
                fieldNames.Add("values_max", values_max.Data.Select(item => item.Properties.Title).ToList());
            }
            if (exportConfig.DataConfig.TryGetValue("values_target", out DataConfig values_target))
            {
                fieldNames.Add("values_target", values_target.Data.Select(item => item.Properties.Title).ToList());
            }

            return fieldNames;
        }
    }
}
