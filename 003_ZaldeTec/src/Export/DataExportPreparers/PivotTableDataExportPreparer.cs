/*
 * Builds pivot table exports from the rows and data types that a PivotTableResult already holds.
 * It bypasses the QueryData walk of the base PrepareData but still reuses its cell parsing and
 * starting cell logic, with its own set of field-name groups.
 */
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.SerializationTypes.GraphResults.Concrete;
using ZaldeTec.ViewModels.Export;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Helpers;

namespace ZaldeTec.Export.DataExportPreparers
{
    public sealed class PivotTableDataExportPreparer : DataExportPreparer
    {
        public override DataForExport PrepareData(BaseGraphResult graphResult, ExportDataConfigViewModelOld exportConfig, IStringLocalizer<SharedResource> stringLocalizer, string[] hiddenColumnsNames)
        {
            // Throws InvalidCastException unless Data is a PivotTableResult.
            var queryResult = (PivotTableResult)graphResult.Data;
            var tableData = queryResult.DataForExport;
            var fieldsDataTypes = queryResult.DataTypes;
            var fieldNames = GetFieldsNames(exportConfig);

            // Hidden columns are filtered by raw key. Every remaining key needs an entry in
            // DataTypes, or the lookup throws.
            var preparedData = tableData
                .Select(entry => entry
                    .Where(p => !hiddenColumnsNames.Contains(p.Key))
                .ToDictionary(
                    kvp => kvp.Key,
                    kvp => ParseIfNotNullOrEmpty(kvp.Value.Value, fieldsDataTypes[kvp.Key])
                ))
                .ToList();

            // Labels come only from the first row, so an empty table makes First() throw, and
            // DataRows line up with the labels only while every row has the same keys in the same
            // order. FieldsDataTypes is filtered from DataTypes itself, so it can hold types for
            // keys that no row contains.
            var listsOfListsOfValues = new DataForExport
            {
                Labels = preparedData.First().Keys.ToList(),
                DataRows = preparedData.Select(d => d.Values.ToList()).ToList(),
                FieldsNames = fieldNames,
                FieldsDataTypes = fieldsDataTypes.Where(p => !hiddenColumnsNames.Contains(p.Key))
                .ToDictionary(p => p.Key, p => p.Value),
                StartingCell = GetStartingCell(exportConfig)
            };

            return listsOfListsOfValues;
        }

        /// <summary>
        /// Only "values" is required, and it is exported as "measures". The "columns" and "rows"
        /// groups are added when configured, and there is no categories group.
        /// </summary>
        protected override Dictionary<string, List<string>> GetFieldsNames(ExportDataConfigViewModelOld exportConfig)
        {
            var fieldNames = new Dictionary<string, List<string>>
            {
                { "measures", exportConfig.DataConfig["values"].Data.Select(item => item.Properties.Title).ToList() }
            };

            if (exportConfig.DataConfig.TryGetValue("columns", out DataConfig columns))
            {
                fieldNames.Add("columns", columns.Data.Select(item => item.Properties.Title).ToList());
            }
            if (exportConfig.DataConfig.TryGetValue("rows", out DataConfig rows))
            {
                fieldNames.Add("rows", rows.Data.Select(item => item.Properties.Title).ToList());
            }

            return fieldNames;
        }
    }
}
