/*
 * Turns a query result into semicolon-separated UTF-8 text for a bubble chart export. Each result
 * row becomes a dictionary keyed by the display name that ExcelHelper.GetFunctionName derives from
 * the export config and original measure names, and every configured measure is summed along the
 * way. A totals row is appended, and the rows are loaded into a temporary EPPlus worksheet as a
 * styled table. That table range is then written out as text, headed by a description of any
 * active filters; the workbook itself is never saved.
 */
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using OfficeOpenXml;
using OfficeOpenXml.Table;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Helpers;
using ZaldeTec.Models.Enums;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.ViewModels.Export;
using System.Data;
using System.Text;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Export.Csv.Concrete;

public class CsvExportBubble : IExport
{
    private readonly ExportDataConfigViewModelOld _exportConfig;
    private readonly IStringLocalizer<SharedResource> _stringLocalizer;
    private readonly string[] _origMeasureNames;

    public CsvExportBubble(ExportDataConfigViewModelOld exportConfig, IStringLocalizer<SharedResource> stringLocalizer, string[] origMeasureNames)
    {
        _exportConfig = exportConfig;
        _stringLocalizer = stringLocalizer;
        _origMeasureNames = origMeasureNames;
    }

    public byte[] GetExportFileByteArray(BaseGraphResult data)
    {

        using (var excelPackage = new ExcelPackage())
        {
            var workSheet = excelPackage.Workbook.Worksheets.Add("Table");
            var newData = data.Data as QueryData;
            List<Dictionary<string, object>> values = new List<Dictionary<string, object>>();
            // Measure titles are collected across every data-config entry of type measures; these
            // are the column aliases whose values get summed.
            List<string> measureFields = _exportConfig.DataConfig.Values.Where(w => w.Type == GraphDataConfigSchemaType.measures).SelectMany(s => s.Data).Select(s => s.Properties.Title).ToList();
            // Each measure gets its own running total, starting at zero.
            Dictionary<string, double> cellTotals = measureFields.ToDictionary(s => s, _ => 0.0);

            foreach (var item in newData.QueryResult)
            {
                Dictionary<string, object> row = new Dictionary<string, object>();
                for (int i = 0; i < newData.FieldData.Count; i++)
                {
                    var arg = newData.FieldData[i];
                    if (measureFields.Contains(arg.ColumnAlias))
                    {
                        // A cell that fails to parse adds 0, so the values "2", "x" and "3" give a
                        // total of 5.
                        _ = double.TryParse(item.Value[i], out double val);
                        cellTotals[arg.ColumnAlias] += val;
                    }

                    // TryAdd keeps the first value when two columns map to the same display name,
                    // so later ones are dropped from the row.
                    _ = row.TryAdd(ExcelHelper.GetFunctionName(arg.ColumnAlias, _exportConfig, _origMeasureNames), item.Value[i]);
                }
                values.Add(row);
            }

            // The localized "Total" label goes under the first column's header, so FieldData must
            // hold at least one column or First throws; non-measure columns get no value in this
            // row.
            var totalsRow = new Dictionary<string, object> { { ExcelHelper.GetFunctionName(newData.FieldData.First().ColumnAlias, _exportConfig, _origMeasureNames), _stringLocalizer["Total"].ToString() } };

            foreach (var entry in cellTotals)
            {
                totalsRow.Add(ExcelHelper.GetFunctionName(entry.Key, _exportConfig, _origMeasureNames), entry.Value);
            }

            values.Add(totalsRow);

            // Table data starts at A3 with a header row of dictionary keys; the returned range
            // covers the header, the data rows and the totals row.
            var range = workSheet.Cells["A3"].LoadFromDictionaries(values, true, TableStyles.Medium9);

            var textExportParams = string.Empty;
            // The null-conditional chain leaves the header text empty when the config, its
            // additional part or the filter list is missing or empty.
            if (_exportConfig?.DataConfigAdditional?.DataFilters?.Count > 0)
            {
                textExportParams = ExcelHelper.GetFiltersDescription(_stringLocalizer, _exportConfig.DataConfigAdditional.DataFilters.SelectMany(s => s).ToList());
            }
            var exopt = new ExcelOutputTextFormat
            {
                Delimiter = ';',
                Header = textExportParams,
                Encoding = Encoding.UTF8,
            };

            // Only the loaded range is rendered, as ';'-delimited text preceded by the filter
            // description.
            var text = workSheet.Cells[range.ToString()].ToText(exopt);
            return Encoding.UTF8.GetBytes(text);
        }
    }
}
