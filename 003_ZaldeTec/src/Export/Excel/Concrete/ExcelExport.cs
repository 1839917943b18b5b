/*
 * Turns a query result into a single-sheet Excel workbook. Each result row becomes a dictionary
 * keyed by the header name from ExcelHelper.GetFunctionName, and the list is loaded as a styled
 * table with a header row. The table is then formatted by each column's data type, auto-fitted and
 * given an auto-filter. When the export config carries data filters, the table starts at A3 and a
 * description of those filters is written to A1.
 */
using Microsoft.Extensions.Localization;
using OfficeOpenXml;
using OfficeOpenXml.Table;
using ZaldeTec.Helpers;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.ViewModels.Export;
using ZaldeTec.Core.Infrastructure.Helpers;

namespace ZaldeTec.Export.Excel.Concrete;

public class ExcelExport(ExportDataConfigViewModelOld? exportConfig,
    IStringLocalizer<SharedResource> stringLocalizer, string[] origMeasureNames) : IExport
{
    private readonly ExportDataConfigViewModelOld? _exportConfig = exportConfig;
    private readonly IStringLocalizer<SharedResource> _stringLocalizer = stringLocalizer;
    private readonly string[] _origMeasureNames = origMeasureNames;

    public byte[] GetExportFileByteArray(BaseGraphResult data)
    {
        using ExcelPackage package = new();
        ExcelWorksheet worksheet = package.Workbook.Worksheets.Add("Table");

        // Starting at A3 leaves A1 for the filter text and row 2 empty as a gap.
        string startCellAddress = _exportConfig is { DataConfigAdditional.DataFilters.Count: > 0 } ? "A3" : "A1";

        var queryData = data.Data as QueryData ?? throw new NullReferenceException();
        List<Dictionary<string, object?>> dictionaries = [];
        // Row values are matched to FieldData by position, so row[i] must hold the value of field
        // i.
        foreach (var (_, row) in queryData.QueryResult)
        {
            Dictionary<string, object?> rowDictionary = [];
            for (var i = 0; i < queryData.FieldData.Count; i++)
            {
                var field = queryData.FieldData[i];
                // TryAdd keeps the first value when two fields map to the same header name.
                rowDictionary.TryAdd(ExcelHelper.GetFunctionName(field.ColumnAlias, _exportConfig, _origMeasureNames),
                    Parser.Parse(row[i], field.DataType));
            }

            dictionaries.Add(rowDictionary);
        }

        worksheet.Cells[startCellAddress]
            .LoadFromDictionaries(dictionaries, true, TableStyles.Medium3);
        // Data types are passed in field order, so they line up with the table columns by
        // position.
        ExcelHelper.FormatTable(worksheet, queryData.FieldData.Select(@field => @field.DataType).ToArray());
        worksheet.Cells[worksheet.Dimension.Address].AutoFitColumns();

        worksheet.Protection.AllowSort = true;
        worksheet.Protection.AllowAutoFilter = true;

        worksheet.Cells[worksheet.Dimension.Address].AutoFilter = true;

        // The filter text goes into A1 only after AutoFitColumns and AutoFilter have run, so those
        // steps used a Dimension starting at A3 and leave A1 alone.
        if (_exportConfig is {DataConfigAdditional.DataFilters.Count: > 0})
        {
            ExcelRange cell = worksheet.Cells["A1"];
            var filters = _exportConfig.DataConfigAdditional.DataFilters.SelectMany(s => s).ToList();
            cell.Value = ExcelHelper.GetFiltersDescription(_stringLocalizer, filters);
        }

        package.Save();
        return package.GetAsByteArray();
    }
}
