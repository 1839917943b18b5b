/*
 * Picks an IExport implementation from the requested file format and chart type once, at
 * construction, and later hands it the stored graph result when the file bytes are requested.
 * Excel output has dedicated exporters for table, pivot table, waterfall and bubble charts, while
 * line, area, column, bar, pie, gauge and combo charts share one generic exporter. CSV output
 * covers the same charts except table and pivot table. A static helper builds a file with no data
 * for either format without creating an exporter.
 */
using System.Text;
using Microsoft.Extensions.Localization;
using OfficeOpenXml;
using ZaldeTec.Export.Csv.Concrete;
using ZaldeTec.Export.Excel.Concrete;
using ZaldeTec.Models.Enums;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.ViewModels.Export;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Export;

public sealed class DataExporter
{
    private readonly IExport _export;
    private readonly BaseGraphResult _data;

    public DataExporter(GraphType graphType, ExportFormat format, BaseGraphResult data,
        ExportDataConfigViewModelOld? exportConfig, IStringLocalizer<SharedResource> localizerShared,
        string[] origMeasureNames)
    {
        _data = data;

        if (format == ExportFormat.Xlsx)
        {
            _export = graphType switch
            {
                GraphType.table => new ExcelTableExport(exportConfig, localizerShared, origMeasureNames),
                GraphType.pivot_table => new ExcelPivotTableExport(exportConfig, localizerShared, origMeasureNames),
                GraphType.waterfall => new ExcelExportWaterfall(exportConfig, localizerShared, origMeasureNames),
                GraphType.bubble => new ExcelExportBubble(exportConfig, localizerShared, origMeasureNames),
                GraphType.line or GraphType.area or GraphType.column or GraphType.bar or GraphType.pie
                    or GraphType.gauge or GraphType.combo => new ExcelExport(exportConfig, localizerShared,
                        origMeasureNames),
                _ => throw new NotImplementedException()
            };
        }
        else if (format == ExportFormat.Csv)
        {
            // There is no CSV arm for table or pivot_table, so those chart types reach the default
            // arm and throw NotImplementedException, as does any type listed in neither switch.
            _export = graphType switch
            {
                GraphType.waterfall => new CsvExportWaterfall(exportConfig, localizerShared, origMeasureNames),
                GraphType.bubble => new CsvExportBubble(exportConfig, localizerShared, origMeasureNames),
                GraphType.line or GraphType.area or GraphType.column or GraphType.bar or GraphType.pie
                    or GraphType.gauge or GraphType.combo => new CsvExport(exportConfig, localizerShared,
                        origMeasureNames),
                _ => throw new NotImplementedException(),
            };
        }
    }

    /// <summary>
    /// Delegates to the exporter chosen in the constructor and passes it the graph result captured
    /// there.
    /// </summary>
    public byte[] GetFileByteArray() => _export.GetExportFileByteArray(_data);

    public static byte[] GetEmptyFileByteArray(ExportFormat format)
    {
        switch (format)
        {
            case ExportFormat.Xlsx:
            {
                // The empty workbook still gets one worksheet named Table, the same sheet name the
                // Excel exporters use, so it opens as a single blank sheet.
                using var package = new ExcelPackage();
                package.Workbook.Worksheets.Add("Table");
                return package.GetAsByteArray();
            }
            case ExportFormat.Csv:
                var content = string.Empty;
                return Encoding.UTF8.GetBytes(content);
            default:
                // Any other format value is rejected here rather than turned into an empty array.
                throw new ArgumentOutOfRangeException(nameof(format), format, null);
        }
    }
}
