/*
 * Builds a single-sheet Excel workbook for a table result. The data goes in as a styled table at
 * B3, with values parsed by column type and headers renamed to display names. A totals row is
 * appended when the configuration has any dimension data; otherwise only a "Total" label is
 * written beside the first data row. Columns are auto-fitted and auto-filtered, and a filter
 * description goes to B1 when data filters are active. Input that is not a table result is
 * rejected.
 */
using Microsoft.Extensions.Localization;
using OfficeOpenXml;
using OfficeOpenXml.Table;
using ZaldeTec.Export.Excel;
using ZaldeTec.Helpers;
using ZaldeTec.Models.Enums;
using ZaldeTec.SerializationTypes.GraphResults.Concrete;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.ViewModels.Export;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Export.Excel.Concrete
{
    public sealed class ExcelTableExport : IExport
    {
        private readonly ExportDataConfigViewModelOld _exportConfig;
        private readonly IStringLocalizer<SharedResource> _stringLocalizer;
        private readonly string[] _origMeasureNames;

        public ExcelTableExport(ExportDataConfigViewModelOld exportConfig,
            IStringLocalizer<SharedResource> stringLocalizer,
            string[] origMeasureNames)
        {
            _exportConfig = exportConfig;
            _stringLocalizer = stringLocalizer;
            _origMeasureNames = origMeasureNames;
        }

        public byte[] GetExportFileByteArray(BaseGraphResult data)
        {
            using (var package = new ExcelPackage())
            {
                var worksheet = package.Workbook.Worksheets.Add("Table");

                if (data.Data is TableGraphResult tableResult)
                {
                    // Column data types are keyed by raw alias, so each value is parsed using its
                    // original key before the key is renamed.
                    var columnTypes = tableResult.Columns.ToDictionary(col => col.Alias, col => col.DataType);
                    var values = tableResult.Values.Select(dict => dict.ToDictionary(kvp => ExcelHelper.GetFunctionName(kvp.Key, _exportConfig, _origMeasureNames), kvp => Parser.Parse(kvp.Value?.Value, columnTypes[kvp.Key]))).ToList();
                    // With no rows the workbook is returned with an empty sheet, without the
                    // filter description.
                    if (values.Count == 0)
                    {
                        return package.GetAsByteArray();
                    }

                    string tableAddress = "B3";
                    // Any dimension entry in the data configuration means the rows are grouped,
                    // which is what decides whether a real totals row is appended.
                    bool hasOtherThanFunctionColumns = _exportConfig.DataConfig.Values.Where(x => x.Type == GraphDataConfigSchemaType.dimensions).SelectMany(s => s.Data).Any();
                    if (hasOtherThanFunctionColumns)
                    {
                        // The first column carries the localized Total label. Each total is added
                        // under its display name and parsed like the row values.
                        var totalRow = new Dictionary<string, object>() { { tableResult.Columns.First().Alias, _stringLocalizer["Total"].ToString() } };
                        foreach (var kvp in tableResult.Totals)
                        {
                            var key = ExcelHelper.GetFunctionName(kvp.Key, _exportConfig, _origMeasureNames);
                            totalRow.Add(key, Parser.Parse(kvp.Value?.Value, columnTypes[kvp.Key]));
                        }
                        values.Add(totalRow);
                    }

                    worksheet.Cells[tableAddress].LoadFromDictionaries(values, true, TableStyles.Medium9);
                    ExcelHelper.FormatTable(worksheet, tableResult.Columns.Select(col => col.DataType).ToArray());
                    // Auto-fit and the auto filter run before A4 and B1 are filled. At this point
                    // the used range is just the table, so those later cells neither widen columns
                    // nor join the filter range.
                    worksheet.Cells[worksheet.Dimension.Address].AutoFitColumns();

                    // These flags let users sort and filter even when the sheet is protected.
                    worksheet.Protection.AllowSort = true;
                    worksheet.Protection.AllowAutoFilter = true;
                    worksheet.Cells[worksheet.Dimension.Address].AutoFilter = true;

                    // The header is on row 3, so A4 sits beside the first data row and labels it
                    // Total when only measure columns are exported.
                    if (!hasOtherThanFunctionColumns) // Total placeholder
                    {
                        worksheet.Cells["A4"].Value = _stringLocalizer["Total"].ToString();
                    }

                    if (_exportConfig?.DataConfigAdditional?.DataFilters?.Count > 0)
                    {
                        var cell = worksheet.Cells["B1"];
                        var filters = _exportConfig.DataConfigAdditional.DataFilters.SelectMany(s => s).ToList();
                        cell.Value = ExcelHelper.GetFiltersDescription(_stringLocalizer, filters);
                    }
                }
                else
                {
                    throw new ArgumentException($"'{nameof(data.Data)}' is not {nameof(TableGraphResult)}", nameof(data.Data));
                }

                package.Save();
                return package.GetAsByteArray();
            }
        }
    }
}
