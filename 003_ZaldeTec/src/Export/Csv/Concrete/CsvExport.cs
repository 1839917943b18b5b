/*
 * Turns a query result into semicolon-separated UTF-8 text. It loads the rows into a throwaway
 * EPPlus worksheet and exports that range with the worksheet's text writer. Each row becomes a
 * dictionary keyed by its field's display name, so the header shows the same names as the Excel
 * exports. Any active data filters are described in a text header placed before the data.
 */
using Microsoft.Extensions.Localization;
using OfficeOpenXml;
using OfficeOpenXml.Table;
using ZaldeTec.Helpers;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.ViewModels.Export;
using System.Text;

namespace ZaldeTec.Export.Csv.Concrete
{
    public class CsvExport : IExport
    {
        private readonly ExportDataConfigViewModelOld _exportConfig;
        private readonly IStringLocalizer<SharedResource> _stringLocalizer;
        private readonly string[] _origMeasureNames;

        public CsvExport(ExportDataConfigViewModelOld exportConfig,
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

                QueryData queryData = data.Data as QueryData;

                List<Dictionary<string, object>> items = new List<Dictionary<string, object>>();

                // Each row's values are read by position, so the i-th value is taken to belong to
                // the i-th entry of FieldData.
                foreach (var kvp in queryData.QueryResult)
                {
                    var valueToDict = new Dictionary<string, object>();

                    for (int i = 0; i < queryData.FieldData.Count; i++)
                    {
                        var fieldData = queryData.FieldData[i];
                        // TryAdd keeps the first value when two fields map to the same display
                        // name, so the later column is dropped instead of throwing.
                        valueToDict.TryAdd(ExcelHelper.GetFunctionName(fieldData.ColumnAlias, _exportConfig, _origMeasureNames), kvp.Value[i]);
                    }
                    items.Add(valueToDict);

                }

                // The returned address covers only the loaded header and rows, so the start cell
                // has no effect on the text output. For example, two fields and three rows give
                // A3:B6.
                var rangeAddress = worksheet.Cells["A3"].LoadFromDictionaries(items, true, TableStyles.Medium9);

                string headerText = string.Empty;

                if (_exportConfig?.DataConfigAdditional?.DataFilters?.Count > 0)
                {
                    // The filter groups are flattened into one list before they are described.
                    var filters = _exportConfig?.DataConfigAdditional?.DataFilters.SelectMany(s => s).ToList();
                    headerText = ExcelHelper.GetFiltersDescription(_stringLocalizer, filters);

                }

                var options = new ExcelOutputTextFormat()
                {
                    Delimiter = ';',
                    Header = headerText,

                    Encoding = Encoding.UTF8
                };

                // Only the loaded range is written out, with the filter description as the text
                // header ahead of it.
                string result = worksheet.Cells[rangeAddress.ToString()].ToText(options);

                Encoding encoding = Encoding.UTF8;
                byte[] resultBytes = encoding.GetBytes(result);


                return resultBytes;
            }
        }
    }
}
