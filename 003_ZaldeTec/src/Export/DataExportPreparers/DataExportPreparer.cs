/*
 * Turns a query result into the DataForExport shape that the exporters use. PrepareData walks each
 * row and field, skips hidden aliases, parses each cell by its field data type, and passes the row
 * dictionaries to GetDataForExport. GetDataForExport takes Labels from the first row's keys and
 * the rows from each dictionary's values. It then adds the field-name groups, the data types and
 * the starting cell. Subclasses override GetFieldsNames to change the groups, or PrepareData to
 * build or trim rows, and reuse GetStartingCell and ParseIfNotNullOrEmpty.
 */
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.ViewModels.Export;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Helpers;

namespace ZaldeTec.Export.DataExportPreparers
{
    /// <summary>
    /// Flattens a QueryData result into one dictionary per row, keyed by column alias. Subclasses
    /// either change the field-name groups or supply their own rows.
    /// </summary>
    public class DataExportPreparer : IDataExportPreparer
    {
        public virtual DataForExport PrepareData(BaseGraphResult graphResult, ExportDataConfigViewModelOld exportConfig, IStringLocalizer<SharedResource> stringLocalizer, string[] hiddenColumnsNames)
        {
            // The cast throws InvalidCastException unless Data is a QueryData.
            var queryResult = (QueryData)graphResult.Data;
            var preparedData = new List<Dictionary<string, object>>();
            foreach (var tableRow in queryResult.QueryResult)
            {
                var parsedEntry = new Dictionary<string, object>();

                for (var i = 0; i < queryResult.FieldData.Count; i++)
                {
                    var fieldData = queryResult.FieldData[i];
                    // Cell i of a row is matched to FieldData[i] by position, so each row's Value
                    // needs at least as many entries as FieldData. Hidden aliases are dropped here
                    // and again in GetFieldsDataTypes, which keeps the labels and the type map in
                    // step.
                    if (!hiddenColumnsNames.Contains(queryResult.FieldData[i].ColumnAlias))
                    {
                        // TryAdd keeps the first value when two columns share an alias. Every
                        // row adds keys in the same order, so rows stay aligned with
                        // Labels.
                        parsedEntry.TryAdd(fieldData.ColumnAlias, ParseIfNotNullOrEmpty(tableRow.Value[i], fieldData.DataType));
                    }
                }

                preparedData.Add(parsedEntry);
            }

            return GetDataForExport(exportConfig, graphResult, preparedData, hiddenColumnsNames);
        }

        protected DataForExport GetDataForExport(ExportDataConfigViewModelOld exportConfig, BaseGraphResult graphResult, List<Dictionary<string, object>> preparedData, string[] hiddenColumnsNames)
        {
            var fieldNames = GetFieldsNames(exportConfig);
            // Labels come from the first row alone, so a result with no rows makes First() throw
            // InvalidOperationException.
            var excelData = new DataForExport
            {
                Labels = preparedData.First().Keys.ToList(),
                DataRows = preparedData.Select(d => d.Values.ToList()).ToList(),
                FieldsNames = fieldNames,
                FieldsDataTypes = GetFieldsDataTypes(graphResult, hiddenColumnsNames),
                StartingCell = GetStartingCell(exportConfig)
            };

            return excelData;
        }

        protected string GetStartingCell(ExportDataConfigViewModelOld exportConfig)
        {
            // With one or more filters the data starts at "A3". A null DataConfigAdditional, a
            // null DataFilters or an empty list all make the comparison false, which gives "A1".
            return exportConfig.DataConfigAdditional?.DataFilters?.Count > 0 ? "A3" : "A1";
        }
        /// <summary>
        /// "categories" and "values" are read by indexer, so both must be configured; "values" is
        /// stored under the key "measures", and "series" is added only when present. Each group
        /// lists the Title of every configured item in order.
        /// </summary>
        protected virtual Dictionary<string, List<string>> GetFieldsNames(ExportDataConfigViewModelOld exportConfig)
        {
            var fieldNames = new Dictionary<string, List<string>>
            {
                { "categories", exportConfig.DataConfig["categories"].Data.Select(item => item.Properties.Title).ToList() },
                { "measures", exportConfig.DataConfig["values"].Data.Select(item => item.Properties.Title).ToList() }
            };

            if (exportConfig.DataConfig.TryGetValue("series", out DataConfig series))
            {
                fieldNames.Add("series", series.Data.Select(item => item.Properties.Title).ToList());
            }

            return fieldNames;
        }

        protected virtual Dictionary<string, DataSetFieldDataType> GetFieldsDataTypes(BaseGraphResult graphResult, string[] hiddenNames)
        {
            // Keyed by raw ColumnAlias, as Labels are. Duplicate aliases make ToDictionary throw.
            return ((QueryData)graphResult.Data).FieldData
                .Where(p => !hiddenNames.Contains(p.ColumnAlias))
                .ToDictionary(field => field.ColumnAlias, field => field.DataType);
        }

        protected static object ParseIfNotNullOrEmpty(string value, DataSetFieldDataType dataSetFieldDataType)
        {
            // Null and empty cells skip Parser.Parse and become string.Empty, so a blank cell
            // exports as an empty string whatever its data type.
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            else
            {
                return Parser.Parse(value, dataSetFieldDataType, false, null);
            }
        }
    }
}
