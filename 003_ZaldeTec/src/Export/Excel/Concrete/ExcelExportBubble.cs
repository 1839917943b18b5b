/*
 * Builds the Excel workbook for bubble charts the same way as the generic table export, but also
 * sums each measure column across all rows and appends one Total row. Measure columns are the
 * titles found in the config's measures groups. The Total row puts the localized word Total under
 * the first field's header and each measure's sum under that measure's header. As in the other
 * Excel exporters, a non-empty filter list moves the table down to A3 and puts a filter
 * description in A1.
 */
using Microsoft.Extensions.Localization;
using OfficeOpenXml;
using OfficeOpenXml.Table;
using ZaldeTec.Helpers;
using ZaldeTec.Models.Enums;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.ViewModels.Export;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Export.Excel.Concrete;

public class ExcelExportBubble(ExportDataConfigViewModelOld? exportConfig,
    IStringLocalizer<SharedResource> stringLocalizer, string[] origMeasureNames) : IExport
{
    private readonly ExportDataConfigViewModelOld? _exportConfig = exportConfig;
    private readonly IStringLocalizer<SharedResource> _stringLocalizer = stringLocalizer;
    private readonly string[] _origMeasureNames = origMeasureNames;

    public byte[] GetExportFileByteArray(BaseGraphResult data)
    {
        using ExcelPackage package = new();
        ExcelWorksheet worksheet = package.Workbook.Worksheets.Add("Table");

        string startCellAddress = _exportConfig is { DataConfigAdditional.DataFilters.Count: > 0} ? "A3" : "A1";

        var queryData = data.Data as QueryData ?? throw new NullReferenceException();
        List<Dictionary<string, object?>> dictionaries = [];

        // The config is dereferenced with !, so this exporter needs a non-null exportConfig. Only
        // groups of type measures contribute titles, and these are later matched against each
        // field's ColumnAlias.
        List<string> measureColumns = _exportConfig!.DataConfig.Values
            .Where(w => w.Type == GraphDataConfigSchemaType.measures)
            .SelectMany(s => s.Data).Select(s => s.Properties.Title).ToList();

        // Every measure starts at 0.0, and ToDictionary throws if two measure titles are equal.
        Dictionary<string, double> subtotals = measureColumns.ToDictionary(s => s, _ => 0.0);
        foreach (var (_, row) in queryData.QueryResult)
        {
            Dictionary<string, object?> rowDictionary = [];
            for (var i = 0; i < queryData.FieldData.Count; i++)
            {
                var field = queryData.FieldData[i];
                if (measureColumns.Contains(field.ColumnAlias))
                {
                    // Values that fail to parse add 0. For example, the values 2, x and 5 in one
                    // measure column give a subtotal of 7.
                    var parsed = double.TryParse(row[i], out var result);
                    subtotals[field.ColumnAlias] += parsed ? result : 0;
                }

                // Assigning through the indexer, rather than TryAdd as in the other exporters,
                // lets a later field overwrite an earlier one that maps to the same header name.
                rowDictionary[ExcelHelper.GetFunctionName(field.ColumnAlias, _exportConfig, _origMeasureNames)] =
                    Parser.Parse(row[i], field.DataType);
            }

            dictionaries.Add(rowDictionary);
        }

        // The Total row is keyed by the first field's header, so FieldData must not be empty. If
        // that header equals a measure's header, the Add below throws on the duplicate key.
        var totals = new Dictionary<string, object?>
        {
            {
                ExcelHelper.GetFunctionName(queryData.FieldData.First().ColumnAlias, _exportConfig, _origMeasureNames),
                _stringLocalizer["Total"].ToString()
            }
        };

        foreach (var (column, total) in subtotals)
        {
            totals.Add(ExcelHelper.GetFunctionName(column, _exportConfig, _origMeasureNames), total);
        }
        // The totals row is added to the list before loading, so it becomes the last row of the
        // Excel table.
        dictionaries.Add(totals);


        worksheet.Cells[startCellAddress]
            .LoadFromDictionaries(dictionaries, true, TableStyles.Medium3);
        ExcelHelper.FormatTable(worksheet, queryData.FieldData.Select(@field => @field.DataType).ToArray());
        worksheet.Cells[worksheet.Dimension.Address].AutoFitColumns();

        worksheet.Protection.AllowSort = true;
        worksheet.Protection.AllowAutoFilter = true;

        // The auto-filter covers the whole table, including the appended Total row.
        worksheet.Cells[worksheet.Dimension.Address].AutoFilter = true;

        if (_exportConfig is { DataConfigAdditional.DataFilters.Count: > 0 })
        {
            ExcelRange cell = worksheet.Cells["A1"];
            var filters = _exportConfig.DataConfigAdditional.DataFilters.SelectMany(s => s).ToList();
            cell.Value = ExcelHelper.GetFiltersDescription(_stringLocalizer, filters);
        }

        package.Save();
        return package.GetAsByteArray();
    }
}
