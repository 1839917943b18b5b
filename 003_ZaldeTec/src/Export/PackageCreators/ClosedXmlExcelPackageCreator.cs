/*
 * Turns export data into ClosedXML workbooks wrapped in Excel packages. Plain exports are split
 * across "Table N" sheets of at most MaxRowsPerSheet data rows, each with the labels as its header
 * row and number formats applied per column. When the graph type id is 7, the rows instead go into
 * a single hidden "Data" table that feeds two pivot tables on their own sheets, one with collapsed
 * fields and one expanded. A filters description, built from the export config's nested filter
 * groups, is written into the first cell of each generated sheet.
 */
using ClosedXML.Excel;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Enums;
using ZaldeTec.SerializationTypes.GraphResults.Concrete;
using ZaldeTec.Export.Packages;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.ViewModels.Export;
using System.Globalization;

namespace ZaldeTec.Export.PackageCreators;

public sealed class ClosedXmlExcelPackageCreator : IExcelPackageCreator
{
    /// <summary>
    /// Data rows per sheet, not counting the header row that each slice gets.
    /// </summary>
    private static readonly int MaxRowsPerSheet = 1048500;

    private static XLTableTheme DefaultTableTheme => XLTableTheme.TableStyleMedium9;

    private static XLPivotTableTheme DefaultPivotTableTheme => XLPivotTableTheme.None;

    public IExcelPackage CreatePackageForPivotTable(ExportDataConfigViewModelOld exportConfig, IStringLocalizer<SharedResource> stringLocalizer,
        PivotTableResult data)
    {
        var workbook = new XLWorkbook();
        IXLWorksheet sheet = workbook.Worksheets.Add(); // Default name for the first worksheet is "Sheet1"

        // Computed here and handed to ClosedXmlPivotTableBuilder, which places it on the sheet.
        string? filtersDescription = GetFiltersDescription(exportConfig, stringLocalizer);
        var pivotTableHelper = new ClosedXmlPivotTableBuilder(exportConfig, stringLocalizer, data, filtersDescription);
        pivotTableHelper.AddStaticPivotTableToSheet(sheet);

        return new ClosedXmlExcelPackage(workbook);
    }

    private static string? GetFiltersDescription(ExportDataConfigViewModelOld exportConfig, IStringLocalizer<SharedResource> stringLocalizer)
    {
        // Returns null when there are no filters, so callers skip writing the description.
        if (exportConfig.DataConfigAdditional?.DataFilters is { Count: > 0 } dataFilters)
        {
            // The filters come in groups, so they are flattened into a single list before the
            // description is built.
            var dataFilterItems = dataFilters.SelectMany(f => f).ToList();
            return ExportHelper.GetFiltersDescription(stringLocalizer, dataFilterItems);
        }

        return null;
    }

    public IExcelPackage CreatePackage(ExportDataConfigViewModelOld exportConfig, IStringLocalizer<SharedResource> stringLocalizer, DataForExport data)
    {
        string? filtersDescription = GetFiltersDescription(exportConfig, stringLocalizer);
        
        if (exportConfig.GraphTypeId == 7) // Crosstable
            return CreatePackageForPivotTable(exportConfig, data, filtersDescription);

        var workbook = new XLWorkbook();

        int sheetCounter = 1;

        var labelsRowValues = data.Labels.Select(l => (object)l).ToList();
        int dataRowsIndex = 0;

        // With 2,100,000 rows, sheet 1 holds rows 0 to 1,048,499, sheet 2 holds rows 1,048,500 to
        // 2,096,999, and sheet 3 holds the remaining 3,000. If DataRows is empty, the loop never
        // runs and the workbook has no worksheet.
        while (dataRowsIndex < data.DataRows.Count)
        {
            int start = (sheetCounter - 1) * MaxRowsPerSheet;
            var dataSlice = data.DataRows.Skip(start).Take(MaxRowsPerSheet).ToList();

            // Every slice gets its own copy of the labels at the top, so each sheet's table has a
            // header row.
            dataSlice.Insert(0, labelsRowValues);

            var sheet = workbook.AddWorksheet("Table " + sheetCounter);

            IXLTable table = sheet.Cell(data.StartingCell)!
                .InsertData(dataSlice)
                .CreateTable();
            table.Theme = DefaultTableTheme;

            // Columns are matched to data types by position, so the order of FieldsDataTypes
            // values has to follow the label order.
            FormatTable(table, data.FieldsDataTypes.Values.ToArray());

            if (dataSlice.Count < 10_000)
            {
                // This operation gets slower when there number of rows increases. For this reason it is executed only for tables with less than 10,000 rows
                sheet.Columns().AdjustToContents();
            }

            // This runs after the table exists and writes straight into the sheet's first cell.
            if (filtersDescription is not null)
                sheet.FirstCell()!.Value = filtersDescription;

            sheetCounter++;
            dataRowsIndex += MaxRowsPerSheet;
        }

        return new ClosedXmlExcelPackage(workbook);
    }

    public IExcelPackage CreateEmptyPackage()
    {
        var workbook = new XLWorkbook();
        workbook.AddWorksheet();
        return new ClosedXmlExcelPackage(workbook);
    }

    /// <summary>
    /// This path does not split into pages: all rows go into one table named "Data", which is the
    /// source for both pivot tables.
    /// </summary>
    private static IExcelPackage CreatePackageForPivotTable(ExportDataConfigViewModelOld exportConfig, DataForExport data, string? filtersDescription)
    {
        var workbook = new XLWorkbook();

        var congSheet = workbook.AddWorksheet("Data");
        var pivotTable1Sheet = workbook.AddWorksheet("PivotTable1");
        var pivotTable2Sheet = workbook.AddWorksheet("PivotTable2");

        var dataRows = data.DataRows.ToList();
        dataRows.Insert(0, data.Labels.Select(l => (object)l).ToList());
        IXLTable table = congSheet.Cell(data.StartingCell)!
            .InsertData(dataRows)
            .CreateTable("Data");
        table.Theme = DefaultTableTheme;

        FormatTable(table, data.FieldsDataTypes.Values.ToArray());
        
        // Both pivots share the same fields and the same source table, and differ only in whether
        // their fields start collapsed.
        CreatePivotTable(pivotTable1Sheet, table, data, "PivotTable1", true, exportConfig);
        CreatePivotTable(pivotTable2Sheet, table, data, "PivotTable2", false, exportConfig);

        pivotTable1Sheet.ColumnWidth = pivotTable2Sheet.ColumnWidth = 16; // Arbitrary size, unrelated with pivot table (but needed to have a better formatting)

        congSheet.Columns().AdjustToContents();
        pivotTable1Sheet.Columns().AdjustToContents();
        pivotTable2Sheet.Columns().AdjustToContents();

        if (filtersDescription is not null)
        {
            congSheet.FirstCell()!.Value = filtersDescription;
            pivotTable1Sheet.FirstCell()!.Value = filtersDescription;
            pivotTable2Sheet.FirstCell()!.Value = filtersDescription;
        }

        // The source sheet is hidden after it has been filled, so only the pivot sheets show up in
        // the workbook.
        congSheet.Hide();

        // Refreshing the caches fills them from the "Data" table.
        foreach (var pivotTable in pivotTable1Sheet.PivotTables)
        {
            pivotTable.PivotCache.Refresh();
        }

        foreach (var pivotTable in pivotTable2Sheet.PivotTables)
        {
            pivotTable.PivotCache.Refresh();
        }

        return new ClosedXmlExcelPackage(workbook);
    }

    /// <summary>
    /// The table's range includes the header, so data rows run from row 2 to RowSpan and each
    /// column uses its own format.
    /// </summary>
    private static void FormatTable(IXLTable table, DataSetFieldDataType[] fieldDataTypes)
    {
        int columnsCount = table.RangeAddress.ColumnSpan;
        int rowsCount = table.RangeAddress.RowSpan;

        // First row contains the labels
        table.Range(1, 1, 1, columnsCount).Style.NumberFormat.Format = ExportHelper.GetNumberFormat(DataSetFieldDataType.String);

        for (int i = 0; i < columnsCount; i++)
        {
            // An index error is thrown here if fieldDataTypes has fewer entries than the table has
            // columns.
            table.Range(2, i + 1, rowsCount, i + 1).Style.NumberFormat.Format =
                ExportHelper.GetNumberFormat(fieldDataTypes[i], CultureInfo.CurrentCulture);
        }
    }

    private static IXLPivotTable CreatePivotTable(IXLWorksheet sheet, IXLTable table, DataForExport data, string tableName, bool collapsed,
        ExportDataConfigViewModelOld exportConfig)
    {
        // The pivot sits at the same StartingCell on its own sheet as the data table does on the
        // Data sheet.
        var pivot = sheet.PivotTables.Add(tableName, sheet.Cell(data.StartingCell), table);
        pivot.Theme = DefaultPivotTableTheme;

        string numberFormat = ExportHelper.GetNumberFormat(DataSetFieldDataType.String); // All labels are strings

        // FieldsNames has to contain both the "columns" and "rows" keys, otherwise the indexer
        // throws.
        foreach (string column in data.FieldsNames["columns"])
        {
            pivot.ColumnLabels.Add(column)
                .SetCollapsed(collapsed)
                .StyleFormats.Label.Style.NumberFormat.SetFormat(numberFormat);
        }

        foreach (string row in data.FieldsNames["rows"])
        {
            pivot.RowLabels.Add(row)
                .SetCollapsed(collapsed)
                .StyleFormats.Label.Style.NumberFormat.SetFormat(numberFormat);
        }

#pragma warning disable CA1416
        return pivot.SetSubtotals(XLPivotSubtotals.AtTop);
#pragma warning restore CA1416
    }
}
