/*
 * Builds a semicolon-separated UTF-8 export of a waterfall chart's query result. Each row is
 * copied into a dictionary keyed by display column name, while the first configured measure is
 * summed in two ways: a total of all values and a subtotal of only the positive ones. Both sums
 * are appended as labeled rows after the data. The rows are then loaded into a temporary EPPlus
 * worksheet at A3, and that range is rendered as text with an optional filter description header.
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
using System.Text;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Export.Csv.Concrete;

public class CsvExportWaterfall : IExport
{
    private readonly ExportDataConfigViewModelOld _exportConfig;
    private readonly IStringLocalizer<SharedResource> _stringLocalizer;
    private readonly string[] _origMeasureNames;

    public CsvExportWaterfall(ExportDataConfigViewModelOld exportConfig, IStringLocalizer<SharedResource> stringLocalizer, string[] origMeasureNames)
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
            var values = new List<Dictionary<string, object>>();
            double total = 0.0;
            double subtotal = 0.0;
            // Only the first data-config entry of type measures, and its first field, is summed;
            // First throws if no measure is configured.
            var firstMeasure = _exportConfig.DataConfig.First(w => w.Value.Type == GraphDataConfigSchemaType.measures);
            var measureField = firstMeasure.Value.Data.First().Properties.Title;

            foreach (var item in newData.QueryResult)
            {
                var row = new Dictionary<string, object>();
                for (var i = 0; i < newData.FieldData.Count; i++)
                {
                    var arg = newData.FieldData[i];
                    // The match is by column alias against the measure title, so all other columns
                    // are only copied.
                    if (measureField == arg.ColumnAlias)
                    {
                        // A cell that cannot be parsed counts as 0 toward both sums.
                        _ = double.TryParse(item.Value[i], out var val);
                        total += val;
                        // For the values 5, -2 and 3, the total is 6 and the subtotal is 8, since
                        // -2 is left out of the subtotal.
                        if (val > 0)
                            subtotal += val;
                    }
                    // TryAdd drops any column whose display name repeats one already in the row.
                    _ = row.TryAdd(ExcelHelper.GetFunctionName(arg.ColumnAlias, _exportConfig, _origMeasureNames), item.Value[i]);
                }
                values.Add(row);
            }

            // The subtotal row puts the localized label under the first column's header, which
            // requires at least one column, and the positive-only sum under the measure column.
            values.Add(new Dictionary<string, object> {
                {
                    ExcelHelper.GetFunctionName(newData.FieldData.First().ColumnAlias, _exportConfig, _origMeasureNames), _stringLocalizer["Subtotal"].ToString()
                },
                {
                    ExcelHelper.GetFunctionName(measureField, _exportConfig, _origMeasureNames),
                    subtotal
                }
            });

            // The total row follows the subtotal row and holds the signed sum of every measure
            // value.
            values.Add(new Dictionary<string, object> {
                {
                    ExcelHelper.GetFunctionName(newData.FieldData.First().ColumnAlias, _exportConfig, _origMeasureNames), _stringLocalizer["Total"].ToString()
                },
                {
                    ExcelHelper.GetFunctionName(measureField, _exportConfig, _origMeasureNames),
                    total
                }
            });

            // The range returned here spans the header row through the Total row and is the only
            // part exported.
            var range = workSheet.Cells["A3"].LoadFromDictionaries(values, true, TableStyles.Medium9);

            var textExportParams = string.Empty;
            // Filter groups are flattened into one list before being described, and the header
            // stays empty when there are no filters.
            if (_exportConfig?.DataConfigAdditional?.DataFilters?.Count > 0)
            {
                var filters = _exportConfig.DataConfigAdditional.DataFilters.SelectMany(s => s).ToList();
                textExportParams = ExcelHelper.GetFiltersDescription(_stringLocalizer, filters);
            }

            var exopt = new ExcelOutputTextFormat
            {
                Delimiter = ';',
                Header = textExportParams,
                Encoding = Encoding.UTF8,
            };

            // Cells are joined with ';' and the text is re-encoded as UTF-8 bytes for the caller.
            var text = workSheet.Cells[range.ToString()].ToText(exopt);
            return Encoding.UTF8.GetBytes(text);
        }
    }
}
