/*
 * Builds an Excel workbook for a pivot-table result. It holds a flat data table on the "Table"
 * sheet and two pivot tables over that range, one with field items expanded and one with them
 * collapsed. Flat values are parsed by field type and their keys renamed to display names.
 * Measures become data fields, each with an aggregate chosen from the export configuration. When
 * data filters are active the table starts at A3 so that A1 can hold a filter description, and
 * both pivot tables are anchored at that same cell on their own sheets. Input that is not a
 * pivot-table result is rejected.
 */
using Microsoft.Extensions.Localization;
using OfficeOpenXml;
using OfficeOpenXml.Table;
using OfficeOpenXml.Table.PivotTable;
using ZaldeTec.Export.Excel;
using ZaldeTec.Models.Enums;
using ZaldeTec.SerializationTypes.GraphResults.Concrete;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.ViewModels.Export;
using ZaldeTec.Helpers;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Core.Infrastructure.Helpers;

namespace ZaldeTec.Export.Excel.Concrete
{
    public sealed class ExcelPivotTableExport : IExport
    {
        /// <summary>
        /// Selects whether AddFields reads and fills the column fields or the row fields of a pivot
        /// table.
        /// </summary>
        private enum FieldType
        {
            Column,
            Row,
        }
        private readonly ExportDataConfigViewModelOld _exportConfig;
        private readonly IStringLocalizer<SharedResource> _stringLocalizer;
        private readonly string[] _origMeasureNames;

        public ExcelPivotTableExport(ExportDataConfigViewModelOld exportConfig,
            IStringLocalizer<SharedResource> stringLocalizer,
            string[] origMeasureNames)
        {
            _exportConfig = exportConfig;
            _stringLocalizer = stringLocalizer;
            _origMeasureNames = origMeasureNames;
        }

        public byte[] GetExportFileByteArray(BaseGraphResult input)
        {
            using (var package = new ExcelPackage())
            {
                var table = package.Workbook.Worksheets.Add("Table");
                var pivotWs1 = package.Workbook.Worksheets.Add("PivotTable1");
                var pivotWs2 = package.Workbook.Worksheets.Add("PivotTable2");

                if (input.Data is PivotTableResult pt)
                {
                    var data = pt.DataForExport;

                    // Each flat row is rekeyed by display name and each value is parsed by its
                    // field's data type. Every key must be present in FieldDataTypes or the lookup
                    // throws.
                    var dataFlat = data.FlatData.Select(dict => dict.ToDictionary(kvp => ExcelHelper.GetFunctionName(kvp.Key, _exportConfig, _origMeasureNames), kvp => Parser.Parse(kvp.Value?.Value, data.FieldDataTypes[kvp.Key]))).ToList();

                    // Two rows are left free above the table when filters exist, because the
                    // filter description is written to A1 afterwards.
                    string dataSheetAddress = _exportConfig?.DataConfigAdditional?.DataFilters?.Count > 0 ? "A3" : "A1";
                    var tableRange = table.Cells[dataSheetAddress].LoadFromDictionaries(dataFlat, c =>
                    {
                        c.PrintHeaders = true;
                        c.HeaderParsingType = OfficeOpenXml.LoadFunctions.Params.HeaderParsingTypes.Preserve;
                        c.TableStyle = TableStyles.Medium9;
                    });

                    ExcelHelper.FormatTable(table, data.FieldDataTypes.Values.ToArray());

                    // Both pivot tables read the same source range and differ only in whether
                    // their field items show details.
                    CreatePivotTable(pivotWs1, tableRange, data, "PivotTable1", false, dataSheetAddress);
                    CreatePivotTable(pivotWs2, tableRange, data, "PivotTable2", true, dataSheetAddress);
                    tableRange.AutoFitColumns();

                    if (_exportConfig?.DataConfigAdditional?.DataFilters?.Count > 0)
                    {
                        var cell = table.Cells["A1"];
                        var filters = _exportConfig.DataConfigAdditional.DataFilters.SelectMany(s => s).ToList();
                        cell.Value = ExcelHelper.GetFiltersDescription(_stringLocalizer, filters);
                    }
                }
                else
                {
                    throw new ArgumentException($"'{nameof(input.Data)}' is not {nameof(PivotTableResult)}", nameof(input.Data));
                }

                package.Save();
                return package.GetAsByteArray();
            }
        }

        private void CreatePivotTable(ExcelWorksheet sheet, ExcelRangeBase range, DataForExport data, string tableName, bool showDetails, string tableCell)
        {
            // The pivot table is anchored at the same cell address as the source table, but on its
            // own sheet.
            var pivotTable = sheet.PivotTables.Add(sheet.Cells[tableCell], range, tableName);

            if (data.ElementNames.Rows.Count > 0)
            {
                AddFields(pivotTable, data, FieldType.Row, showDetails);
            }

            if (data.ElementNames.Columns.Count > 0)
            {
                AddFields(pivotTable, data, FieldType.Column, showDetails);
            }

            // Each measure is looked up by its display name, which matches the header written into
            // the source table.
            foreach (var measure in data.ElementNames.Values)
            {
                try
                {
                    var measureRef = pivotTable.DataFields.Add(pivotTable.Fields[ExcelHelper.GetFunctionName(measure, _exportConfig, _origMeasureNames)]);
                    measureRef.Format = ExcelHelper.GetNumberFormat(data.FieldDataTypes[measure]);
                    var funcType = ExcelHelper.GetFunctionType(measure, _exportConfig);
                    // Count and CountDistinct both map to the plain Count aggregate, and any other
                    // function type falls back to Sum.
                    measureRef.Function = funcType switch
                    {
                        Core.Enums.FunctionType.Count or Core.Enums.FunctionType.CountDistinct => DataFieldFunctions.Count,
                        Core.Enums.FunctionType.Avg => DataFieldFunctions.Average,
                        Core.Enums.FunctionType.Min => DataFieldFunctions.Min,
                        Core.Enums.FunctionType.Max => DataFieldFunctions.Max,
                        _ => DataFieldFunctions.Sum
                    };
                }
                catch (Exception)
                {
                    // Catching errors, when Pivot datafield does not exist
                }
            }

            // With DataOnRows false, several measures are laid out side by side in columns rather
            // than stacked in rows.
            pivotTable.DataOnRows = false;
        }

        private void AddFields(ExcelPivotTable pt, DataForExport data, FieldType type, bool showDetails)
        {
            // Row or column element names are used directly as pivot field names, without the
            // display-name mapping applied to measures.
            var fields = type == FieldType.Column ? data.ElementNames.Columns : data.ElementNames.Rows;
            foreach (var measure in fields)
            {
                ExcelPivotTableField pivotTableField = null;
                if (type == FieldType.Column)
                {
                    pivotTableField = pt.ColumnFields.Add(pt.Fields[measure]);
                }
                else if (type == FieldType.Row)
                {
                    pivotTableField = pt.RowFields.Add(pt.Fields[measure]);
                }

                if (pivotTableField != null)
                {
                    // Items are refreshed from the source data first, so that ShowDetails has the
                    // field's items to act on.
                    pivotTableField.Items.Refresh();
                    pivotTableField.Items.ShowDetails(showDetails);
                    // The field's number format follows its data type, the same way the measure
                    // formats are chosen.
                    pivotTableField.Format = ExcelHelper.GetNumberFormat(data.FieldDataTypes[measure]);
                }
            }
        }
    }
}
