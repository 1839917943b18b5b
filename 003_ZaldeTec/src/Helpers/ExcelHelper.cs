/*
 * Provides helpers for Excel export with EPPlus: a localized line describing active filters,
 * column headers that prefix measures with their aggregate function, and number formats chosen per
 * field data type. FormatTable applies those formats over a sheet's used range. It treats the
 * first row as text headers and formats each later column by the matching entry in the field type
 * array. The filter description reads filter titles from an embedded JSON resource on every call.
 */
using Microsoft.Extensions.Localization;
using OfficeOpenXml;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Models.Enums;
using ZaldeTec.Resources;
using ZaldeTec.Resources.FileResources;
using ZaldeTec.ViewModels.Export;
using GraphDataConfigSchemaType = ZaldeTec.Database.Models.Enums.GraphDataConfigSchemaType;
using System.Globalization;
using System.Text;
using System.Text.Json;
using ZaldeTec.Core.Enums.Function;

namespace ZaldeTec.Helpers
{
    public static class ExcelHelper
    {
        public static string GetFiltersDescription(IStringLocalizer<SharedResource> stringLocalizer, List<DataConfigItem> itemDataConfigs)
        {
            // Get filter names
            var jsonFilterTypes = System.Text.Encoding.UTF8.GetString(FileResources.filterTypes);
            // The resource groups filter entries into String, Boolean, Numeric and Datetime lists,
            // each entry having a Name and a Title.
            var filterTypes = System.Text.Json.JsonSerializer.Deserialize<FilterTypes>(jsonFilterTypes);

            // Build result string
            var res = stringLocalizer["Filters"].ToString();
            for (var i = 0; i < itemDataConfigs.Count; i++)
            {
                var itemDataConfig = itemDataConfigs[i];
                // Searches the four groups in that order and takes the first Title whose Name
                // equals the enum name; a filter type absent from every list is shown as its raw
                // enum name.
                var filterTypeName = filterTypes.String.FirstOrDefault(f => f.Name == itemDataConfig.Properties.FilterType.ToString())?.Title ??
                    filterTypes.Boolean.FirstOrDefault(f => f.Name == itemDataConfig.Properties.FilterType.ToString())?.Title ??
                    filterTypes.Numeric.FirstOrDefault(f => f.Name == itemDataConfig.Properties.FilterType.ToString())?.Title ??
                    filterTypes.Datetime.FirstOrDefault(f => f.Name == itemDataConfig.Properties.FilterType.ToString())?.Title ??
                    itemDataConfig.Properties.FilterType.ToString();

                if (itemDataConfig?.Properties?.Values != null)
                {
                    res += $" {itemDataConfig.Properties.Title} {filterTypeName} {string.Join(",", itemDataConfig.Properties.Values)}";
                }
                // Commas go after every entry but the last. For example, configs Region (values A,
                // B) and Year (no values) yield "Filters Region <title> A,B," with the trailing
                // comma left by the skipped entry.
                if (i != itemDataConfigs.Count - 1)
                {
                    res += ",";
                }
            }

            return res;
        }

        public static FunctionType? GetFunctionType(string aliasName, ExportDataConfigViewModelOld exportConfig)
        {
            // Only measure-type configs are searched; the result is the Func of the first item
            // titled with the alias, or null if none matches.
            return exportConfig.DataConfig.Values.Where(w => w.Type == GraphDataConfigSchemaType.measures)
                .SelectMany(s => s.Data)
                .FirstOrDefault(w => w.Properties.Title == aliasName)?.Properties.Func;
        }

        public static string GetFunctionName(this string aliasName, ExportDataConfigViewModelOld exportConfig, IEnumerable<string> origMeasureNames)
        {
            // Only names in the original measure list get a prefix. For example, alias Revenue
            // whose measure uses function F becomes "F (Revenue)", while any other column name is
            // returned unchanged.
            if (origMeasureNames.FirstOrDefault(w => w == aliasName) == null)
            {
                return aliasName;
            }
            var funcType = GetFunctionType(aliasName, exportConfig)?.ToString();
            if (funcType == null)
            {
                return aliasName;
            }
            return funcType + " (" + aliasName + ")";
        }

        /// <summary>
        /// Excel format codes: "@" forces text, "#,##0" groups thousands with no decimals, and
        /// "#,##0.00" keeps two decimals.
        /// </summary>
        public static string GetNumberFormat(DataSetFieldDataType dataType)
        {
            return dataType switch
            {
                DataSetFieldDataType.String => "@",
                DataSetFieldDataType.Numeric => "#,##0",
                DataSetFieldDataType.Decimal => "#,##0.00",
                DataSetFieldDataType.Date => "yyyy-MM-dd",
                DataSetFieldDataType.Time => "HH:mm:ss",
                DataSetFieldDataType.DateTime => "yyyy-MM-dd HH:mm:ss",
                _ => "General"
            };
        }

        /// <summary>
        /// Text and number formats stay culture-neutral, while date and time patterns follow the
        /// given culture; for example, en-US gives M/d/yyyy for Date and h:mm:ss tt for Time.
        /// </summary>
        public static string GetNumberFormat(DataSetFieldDataType dataType, CultureInfo info)
        {
            return dataType switch
            {
                DataSetFieldDataType.String => GetNumberFormat(dataType),
                DataSetFieldDataType.Numeric => GetNumberFormat(dataType),
                DataSetFieldDataType.Decimal => GetNumberFormat(dataType),
                DataSetFieldDataType.Date => info.DateTimeFormat.ShortDatePattern,
                DataSetFieldDataType.Time => info.DateTimeFormat.LongTimePattern,
                DataSetFieldDataType.DateTime => info.DateTimeFormat.ShortDatePattern + " " + info.DateTimeFormat.LongTimePattern,
                _ => "General"
            };
        }

        /// <summary>
        /// Set style columns for excel export result
        /// </summary>
        /// <param name="fieldDataTypes"></param>
        public static ExcelWorksheet FormatTable(this ExcelWorksheet sheet, DataSetFieldDataType[] fieldDataTypes)
        {
            // Dimension is null on an empty sheet, so data must be written before this is called.
            var colStart = sheet.Dimension.Start.Column;
            var rowStart = sheet.Dimension.Start.Row;
            var colEnd = sheet.Dimension.End.Column;
            var rowEnd = sheet.Dimension.End.Row;
            var colCount = sheet.Dimension.Columns;

            // The first used row is the header row and is always formatted as text.
            sheet.Cells[rowStart, colStart, rowStart, colEnd].Style.Numberformat.Format = GetNumberFormat(DataSetFieldDataType.String);


            // The current thread's culture decides the date patterns, so the same data can export
            // differently per request culture.
            var numberFormatInfo = System.Globalization.CultureInfo.CurrentCulture;
            // fieldDataTypes needs at least colCount entries, with index 0 matching the first used
            // column. For example, a used range of B1:D10 gives colCount 3, and B2:B10 is
            // formatted with fieldDataTypes[0].
            for (var i = 0; i < colCount; i++)
            {
                var dataFormatType = fieldDataTypes[i];
                sheet.Cells[rowStart + 1, i + colStart, rowEnd, i + colStart].Style.Numberformat.Format = GetNumberFormat(dataFormatType, numberFormatInfo);
            }

            // Returns the same sheet so calls can be chained.
            return sheet;
        }
    }
}
