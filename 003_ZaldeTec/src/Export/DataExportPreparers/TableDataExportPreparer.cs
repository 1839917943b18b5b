/*
 * Turns a table graph result into export rows, where each row maps a visible column alias to its
 * value parsed by that column's data type. A totals row is appended when measures are configured
 * and the result carries totals. The finished rows go to the base class's GetDataForExport along
 * with the hidden column names. GetFieldsDataTypes supplies the alias-to-type map for the visible
 * columns only.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.SerializationTypes.GraphResults.Concrete;
using ZaldeTec.ViewModels.Export;
using Microsoft.Extensions.Localization;

namespace ZaldeTec.Export.DataExportPreparers
{
    public sealed class TableDataExportPreparer : DataExportPreparer
    {
        public override DataForExport PrepareData(SerializationTypes.GraphResults.BaseGraphResult graphResult, ExportDataConfigViewModelOld exportConfig,
            IStringLocalizer<SharedResource> stringLocalizer, string[] hiddenColumnsNames)
        {
            // The cast assumes graphResult.Data holds a TableGraphResult, and any other type
            // throws InvalidCastException.
            TableGraphResult tableGraphResult = (TableGraphResult)graphResult.Data;

            // This map is built from all columns, hidden ones included, so type lookups below work
            // for any column. ToDictionary throws if two columns share an alias.
            Dictionary<string, DataSetFieldDataType> columnTypes = tableGraphResult.Columns
                .ToDictionary(col => col.Alias, col => col.DataType);

            List<Dictionary<string, object>> data = tableGraphResult.Values
                .Select(dict =>
                {
                    // Hidden keys are dropped before parsing. A value key with no matching column
                    // makes the columnTypes indexer throw KeyNotFoundException.
                    return dict.Where(p => !hiddenColumnsNames.Contains(p.Key))
                        .ToDictionary(kvp => kvp.Key, kvp => ParseIfNotNullOrEmpty(kvp.Value.Value, columnTypes[kvp.Key]));
                })
                .ToList();

            // With no rows, no totals row is added, so an empty table never exports a lone Total
            // line.
            if (data.Count == 0)
                return GetDataForExport(exportConfig, graphResult, data, hiddenColumnsNames);

            // A totals row is built only if some measures-type config entry has at least one data
            // item and the result's totals are non-empty.
            if (exportConfig.DataConfig.Values.Where(x => x.Type == GraphDataConfigSchemaType.measures).SelectMany(s => s.Data).Any())
            {
                if (tableGraphResult.Totals?.Count > 0)
                {
                    // The first column's cell gets the localized "Total" label even when that
                    // column is hidden.
                    var totals = new Dictionary<string, object>
                    {
                        { tableGraphResult.Columns.First().Alias, stringLocalizer["Total"].ToString() }
                    };

                    // Every other visible column starts with an empty cell, so the totals row
                    // shares the data rows' keys. Cells of columns that have a total are
                    // overwritten below.
                    foreach (var totalColumn in tableGraphResult.Columns.Where(p => !hiddenColumnsNames.Contains(p.Alias)).Skip(1))
                    {
                        totals.Add(totalColumn.Alias, string.Empty);
                    }

                    foreach (TableColumn column in tableGraphResult.Columns)
                    {
                        // When no total matches this column, the default pair's null Value skips
                        // it.
                        var valueTotal = tableGraphResult.Totals.FirstOrDefault(p => p.Key == column.Alias);
                        if (valueTotal.Value != null)
                        {
                            string key = valueTotal.Key;
                            DataSetFieldDataType type = columnTypes[valueTotal.Key];
                            // Decimal totals get a fallback path. If the typed parse throws, the
                            // raw text, or an empty string for null, is parsed again with
                            // Parser.Parse as Decimal.
                            if (type == DataSetFieldDataType.Decimal)
                            {
                                object formattedValue;

                                try
                                {
                                    formattedValue = ParseIfNotNullOrEmpty(valueTotal.Value.Value, columnTypes[valueTotal.Key]);
                                }
                                catch (Exception)
                                {
                                    formattedValue = Parser.Parse(valueTotal.Value.Value ?? string.Empty, DataSetFieldDataType.Decimal);
                                }

                                totals[key] = formattedValue;
                            }
                            else
                                totals[key] = ParseIfNotNullOrEmpty(valueTotal.Value.Value, type);
                        }
                    }

                    // The totals row is appended after all data rows, so it is always last.
                    data.Add(totals);
                }
            }

            return GetDataForExport(exportConfig, graphResult, data, hiddenColumnsNames);
        }

        /// <summary>
        /// Unlike the columnTypes map in PrepareData, this map leaves out hidden columns.
        /// </summary>
        protected override Dictionary<string, DataSetFieldDataType> GetFieldsDataTypes(SerializationTypes.GraphResults.BaseGraphResult graphResult, string[] hiddenNames)
        {
            return ((TableGraphResult)graphResult.Data).Columns
                .Where(p => !hiddenNames.Contains(p.Alias))
                .ToDictionary(c => c.Alias, c => c.DataType);
        }
    }
}
