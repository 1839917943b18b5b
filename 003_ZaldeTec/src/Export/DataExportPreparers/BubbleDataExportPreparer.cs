using Microsoft.Extensions.Localization;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.ViewModels.Export;

namespace ZaldeTec.Export.DataExportPreparers
{
    /// <summary>
    /// Exports a bubble result row by row and appends a total row with the sum of every measure
    /// column (x, y and bubble size), labelled under the first column.
    /// </summary>
    public sealed class BubbleDataExportPreparer : DataExportPreparer
    {
        public override DataForExport PrepareData(BaseGraphResult graphResult, ExportDataConfigViewModelOld exportConfig,
            IStringLocalizer<SharedResource> stringLocalizer, string[] hiddenColumnsNames)
        {
            var dataForExport = base.PrepareData(graphResult, exportConfig, stringLocalizer, hiddenColumnsNames);
            var queryData = (QueryData)graphResult.Data;

            var measureColumns = exportConfig.DataConfig.Values
                .Where(w => w.Type == GraphDataConfigSchemaType.measures)
                .SelectMany(s => s.Data)
                .Select(s => s.Properties.Title)
                .ToHashSet();

            // Values that do not parse as numbers count as 0.
            var totals = new Dictionary<string, double>();
            for (var i = 0; i < queryData.FieldData.Count; i++)
            {
                var alias = queryData.FieldData[i].ColumnAlias;
                if (measureColumns.Contains(alias))
                {
                    totals[alias] = queryData.QueryResult.Values.Sum(row => double.TryParse(row[i], out var value) ? value : 0);
                }
            }

            // The row follows Labels; columns that are neither the first nor a measure stay empty.
            dataForExport.DataRows.Add(dataForExport.Labels
                .Select((label, index) => index == 0
                    ? stringLocalizer["Total"].ToString()
                    : totals.TryGetValue(label, out var total) ? total : (object)string.Empty)
                .ToList());

            return dataForExport;
        }

        protected override Dictionary<string, List<string>> GetFieldsNames(ExportDataConfigViewModelOld exportConfig)
        {
            // A bubble has its x, y and size measures under three keys; a missing key counts as empty.
            return new Dictionary<string, List<string>>
            {
                { "categories", GetTitles(exportConfig, "categories") },
                { "measures", GetTitles(exportConfig, "values_x").Concat(GetTitles(exportConfig, "values_y")).Concat(GetTitles(exportConfig, "values")).ToList() }
            };
        }

        private static List<string> GetTitles(ExportDataConfigViewModelOld exportConfig, string key) =>
            exportConfig.DataConfig.TryGetValue(key, out DataConfig? dataConfig)
                ? dataConfig.Data.Select(item => item.Properties.Title).ToList()
                : [];
    }
}
