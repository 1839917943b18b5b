/*
 * Builds the Excel workbook for waterfall charts. The query rows are loaded as a styled table like
 * the generic export, and two summary rows are appended for the config's first measure. The
 * Subtotal row holds the sum of that measure's positive values only, and the Total row holds the
 * sum of all its values, so the two differ by the size of the negative steps. Filter handling
 * matches the other Excel exporters: the table starts at A3 and a filter description goes in A1
 * when filters exist.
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

public class ExcelExportWaterfall : IExport
{
    private readonly ExportDataConfigViewModelOld? _exportConfig;
    private readonly IStringLocalizer<SharedResource> _stringLocalizer;
    private readonly string[] _origMeasureNames;

    public ExcelExportWaterfall(ExportDataConfigViewModelOld? exportConfig,
        IStringLocalizer<SharedResource> stringLocalizer, string[] origMeasureNames)
    {
        _stringLocalizer = stringLocalizer;
        _origMeasureNames = origMeasureNames;
        _exportConfig = exportConfig;
    }

    public byte[] GetExportFileByteArray(BaseGraphResult data)
    {
        using ExcelPackage package = new();
        ExcelWorksheet worksheet = package.Workbook.Worksheets.Add("Table");

        string startCellAddress = _exportConfig is { DataConfigAdditional.DataFilters.Count: > 0} ? "A3" : "A1";

        var queryData = data.Data as QueryData ?? throw new NullReferenceException();
        List<Dictionary<string, object?>> dictionaries = [];
        // totalDiff accumulates every parsed value of the measure column, and totalMax only the
        // positive ones. For the values 10, -4 and 6 they end at 12 and 16.
        var totalDiff = 0.0;
        var totalMax = 0.0;
        // Only the first measures group and its first data item are used. First throws
        // InvalidOperationException if there is none, and a null exportConfig fails at the !
        // dereference.
        var measureConfig = _exportConfig!.DataConfig
            .First(w => w.Value.Type == GraphDataConfigSchemaType.measures);
        var measureColumn = measureConfig.Value.Data.First().Properties.Title;
        foreach (var (_, row) in queryData.QueryResult)
        {
            Dictionary<string, object?> rowDictionary = [];
            for (var i = 0; i < queryData.FieldData.Count; i++)
            {
                var field = queryData.FieldData[i];
                if (measureColumn == field.ColumnAlias)
                {
                    // A cell that fails to parse adds 0 to totalDiff and is skipped for totalMax,
                    // so it has no effect on either sum.
                    var parsed = double.TryParse(row[i], out var result);
                    totalDiff += parsed ? result : 0;
                    if (parsed)
                    {
                        totalMax += result > 0 ? result : 0;
                    }
                }

                // TryAdd keeps the first value when two fields map to the same header name.
                rowDictionary.TryAdd(ExcelHelper.GetFunctionName(field.ColumnAlias, _exportConfig, _origMeasureNames),
                    Parser.Parse(row[i], field.DataType));
            }

            dictionaries.Add(rowDictionary);
        }

        // Subtotal is added before Total, so the sheet shows the positive-only sum first and the
        // net sum last. Both rows are keyed by the first field's header, which needs FieldData to
        // be non-empty, and the initializer throws if the measure's header equals that header.
        dictionaries.Add(new Dictionary<string, object?>
        {
            {
                ExcelHelper.GetFunctionName(queryData.FieldData.First().ColumnAlias, _exportConfig, _origMeasureNames),
                _stringLocalizer["Subtotal"].ToString()
            },
            { ExcelHelper.GetFunctionName(measureColumn, _exportConfig, _origMeasureNames), totalMax }
        });

        dictionaries.Add(new Dictionary<string, object?>
        {
            {
                ExcelHelper.GetFunctionName(queryData.FieldData.First().ColumnAlias, _exportConfig, _origMeasureNames),
                _stringLocalizer["Total"].ToString()
            },
            { ExcelHelper.GetFunctionName(measureColumn, _exportConfig, _origMeasureNames), totalDiff }
        });

        worksheet.Cells[startCellAddress]
            .LoadFromDictionaries(dictionaries, true, TableStyles.Medium3);
        ExcelHelper.FormatTable(worksheet, queryData.FieldData.Select(@field => @field.DataType).ToArray());
        worksheet.Cells[worksheet.Dimension.Address].AutoFitColumns();

        worksheet.Protection.AllowSort = true;
        worksheet.Protection.AllowAutoFilter = true;

        worksheet.Cells[worksheet.Dimension.Address].AutoFilter = true;

        // A1 is written after auto-fit and auto-filter have run, so those steps cover only the
        // table from A3 down.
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
