/*
 * Writes a pivot table result to a worksheet as plain cells, not as an Excel pivot object. Row
 * labels go down the first column, column labels fill a header band stacked by level, and each
 * value lands at the positions of its keys in RowsKeys and ColumnsKeys. The constructor fixes the
 * layout coordinates. AddStaticPivotTableToSheet then writes the labels while recording which rows
 * and columns are totals or subtotals, merges repeated header labels, sizes the columns and styles
 * the sheet from those recorded positions. The recording lists are never cleared.
 */
using ClosedXML.Excel;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.SerializationTypes.GraphResults.Concrete;
using ZaldeTec.ViewModels.Dashboard.Item;
using ZaldeTec.ViewModels.Export;

namespace ZaldeTec.Infrastructure.Helpers;

public class ClosedXmlPivotTableBuilder
{
    private readonly ExportDataConfigViewModelOld _exportConfig;
    private readonly IStringLocalizer<SharedResource> _stringLocalizer;
    private readonly PivotTableResult _data;
    private readonly string? _filtersDescription;
    private readonly string[] _originalMeasureNames;
    /// <summary>
    /// These are 1-based sheet coordinates. The header band runs from _firstRowNum to
    /// _firstDataRowNum - 1, and row labels sit in _firstColNum.
    /// </summary>
    private readonly int _firstRowNum;
    private readonly int _firstColNum;
    private readonly int _firstDataRowNum;
    private readonly int _firstDataColNum;
    private readonly int _lastRowNum;
    private readonly int _lastColNum;
    private readonly int _numOfColLevels;
    private readonly int _numOfRowLevels;
    private readonly List<PivotTableElement> _rows;
    private readonly List<PivotTableElement> _cols;
    /// <summary>
    /// These hold sheet positions collected while labels are written: grand totals, level-0
    /// subtotals, and deeper subtotals. AdjustColumnLabels and ApplyStyling read them.
    /// </summary>
    private readonly List<int> _totalRowNums = new();
    private readonly List<int> _totalColNums = new();
    private readonly List<int> _topLevelSubtotalRowNums = new();
    private readonly List<int> _topLevelSubtotalColNums = new();
    private readonly List<int> _subtotalRowNums = new();
    private readonly List<int> _subtotalColNums = new();

    public ClosedXmlPivotTableBuilder(ExportDataConfigViewModelOld exportConfig,
        IStringLocalizer<SharedResource> stringLocalizer,
        PivotTableResult data,
        string? filtersDescription,
        string[] originalMeasureNames)
    {
        _exportConfig = exportConfig;
        _stringLocalizer = stringLocalizer;
        _data = data;
        _filtersDescription = filtersDescription;
        _originalMeasureNames = originalMeasureNames;
        // A filter description leaves two free rows above the table; the description itself goes
        // into the first cell near the end.
        _firstRowNum = _filtersDescription != null ? 3 : 1;
        _firstColNum = 1;
        // Levels start at 0, so the header band is one row deeper than the highest level, and Max
        // throws if Columns is empty. Example: with levels 0 and 1 and a description, the header
        // rows are 3-4 and data starts at row 5, column 2.
        _numOfColLevels = data.Columns.Values.Max(c => c.Level) + 1;
        _numOfRowLevels = 1;
        _firstDataRowNum = _firstRowNum + _numOfColLevels;
        _firstDataColNum = _firstColNum + _numOfRowLevels;
        // Only elements named in the key lists are kept, and they are kept in key-list order, so
        // their positions match the indexes used for the data cells.
        _rows = data.Rows.Values.Where(r => data.RowsKeys.Contains(r.Key)).OrderBy(r => data.RowsKeys.IndexOf(r.Key)).ToList();
        _cols = data.Columns.Values.Where(c => data.ColumnsKeys.Contains(c.Key)).OrderBy(c => data.ColumnsKeys.IndexOf(c.Key)).ToList();
        _lastRowNum = _firstRowNum + _numOfColLevels + _rows.Count - 1;
        _lastColNum = _firstColNum + _numOfRowLevels + _cols.Count - 1;
    }

    public void AddStaticPivotTableToSheet(IXLWorksheet sheet)
    {
        var rowNum = _firstDataRowNum;
        foreach (var row in _rows)
        {
            if (IsGrandTotal(row))
            {
                _totalRowNums.Add(rowNum);
            }
            else if (row.IsSubtotal && row.Level == 0)
            {
                _topLevelSubtotalRowNums.Add(rowNum);
            }
            else if (row.IsSubtotal)
            {
                _subtotalRowNums.Add(rowNum);
            }
            // This is the indent the user sees. AdjustWidthOfColumnsToContents only imitates it
            // with spaces while it measures.
            sheet.Cell(rowNum, _firstColNum).SetValue(GetLabel(row)).Style.Alignment.SetIndent(row.Level * 2);
            rowNum++;
        }

        var colNum = _firstDataColNum;
        foreach (var col in _cols)
        {
            if (IsGrandTotal(col))
            {
                _totalColNums.Add(colNum);
            }
            else if (col.IsSubtotal && col.Level == 0)
            {
                _topLevelSubtotalColNums.Add(colNum);
            }
            else if (col.IsSubtotal)
            {
                _subtotalColNums.Add(colNum);
            }
            // Each column's label goes into the header row for its level, and its ancestors from
            // ColumnsKeysHierarchies fill the rows above. Neighbouring columns therefore repeat
            // parent labels until AdjustColumnLabels merges them.
            sheet.Cell(_firstRowNum + col.Level, colNum).SetValue(GetLabel(col));
            if (_data.ColumnsKeysHierarchies.TryGetValue(col.Key, out Dictionary<int, string> hierarchie))
            {
                foreach (string hierarchieItem in hierarchie.Values)
                {
                    if (col.Key != hierarchieItem)
                    {
                        var parentCol = _data.Columns[hierarchieItem];
                        sheet.Cell(_firstRowNum + parentCol.Level, colNum).SetValue(GetLabel(parentCol));
                    }
                }
            }
            colNum++;
        }

        // This must run after both loops, because it reads the header cells and the total and
        // subtotal column lists that the loops fill.
        AdjustColumnLabels(sheet);

        foreach (string ck in _data.Data.Keys)
        {
            foreach (string ck2 in _data.Data[ck].Keys)
            {
                // The measure, and so the parse type and number format, comes from the row element
                // when measures are in rows, and from the column element otherwise.
                string measure = _exportConfig.DataConfigAdditional.PivotTable.MeasuresPosition.MeasuresInRows ? _data.Rows[ck].Measure : _data.Columns[ck2].Measure;
                var type = _data.DataTypes[measure];
                string? rawValue = _data.Data[ck][ck2].Value;
                object? value = rawValue == null ? null : Parser.Parse(rawValue, type, false, null);
                sheet.Cell(_firstDataRowNum + _data.RowsKeys.IndexOf(ck), _firstDataColNum + _data.ColumnsKeys.IndexOf(ck2)).SetValue(XLCellValue.FromObject(value)).Style.NumberFormat.SetFormat(ExportHelper.GetNumberFormat(type));
            }
        }

        AdjustWidthOfColumnsToContents(sheet);
        if (_filtersDescription != null)
        {
            // The description is written after the widths are fixed, so its length does not widen
            // the label column.
            sheet.FirstCell().SetValue(_filtersDescription);
        }
        ApplyStyling(sheet);
    }

    /// <summary>
    /// Nameless grand totals get the localized grand-total word plus the measure's function name,
    /// if there is one. Other null names show (null), empty names show the localized Empty word in
    /// brackets, the marker name below shows the localized Values word, and any other name goes
    /// through GetFunctionName.
    /// </summary>
    private string GetLabel(PivotTableElement element)
    {
        if (element.Name == null)
        {
            if (IsGrandTotal(element))
            {
                var gt = _stringLocalizer["GrandTotal"].ToString();
                if (element.Measure is not null)
                {
                    return gt + " " + ExportHelper.GetFunctionName(element.Measure, _exportConfig, _originalMeasureNames);
                }
                return gt;
            }
            return "(null)";
        }
        if (element.Name == string.Empty)
        {
            return $"({_stringLocalizer["Empty"]})";
        }
        if (element.Name == "no_label_values__b035d6f1")
        {
            return _stringLocalizer["Values"].ToString();
        }
        return ExportHelper.GetFunctionName(element.Name, _exportConfig, _originalMeasureNames);
    }

    private static bool IsGrandTotal(PivotTableElement element)
    {
        // Grand totals are recognised only by these key prefixes, for rows and columns alike.
        return element.Key.StartsWith("summary_column_system_key") || element.Key.StartsWith("summary_row_system_key");
    }

    private void AdjustColumnLabels(IXLWorksheet sheet)
    {
        ZaldeTec.SerializationTypes.DashboardItem.MeasuresPosition measuresPosition = _exportConfig.DataConfigAdditional.PivotTable.MeasuresPosition;
        // The value stays -1 when measures are in rows. Otherwise it is the measure's level plus
        // one, or the level count when the index is -1 or past the last level. Example: first row
        // 1, two levels and index -1 give 2, which equals the last header row, so that row is not
        // merged.
        int columnDimensionsCoveringResultColumns = -1;
        if (!measuresPosition.MeasuresInRows)
        {
            columnDimensionsCoveringResultColumns =
                measuresPosition.Index == -1 || measuresPosition.Index > _numOfColLevels - 1
                    ? _numOfColLevels
                    : measuresPosition.Index + 1;
        }

        for (int rowNum = _firstRowNum; rowNum < _firstDataRowNum; rowNum++)
        {
            if (rowNum == columnDimensionsCoveringResultColumns
                && columnDimensionsCoveringResultColumns == _firstDataRowNum - 1)
            {
                continue;
            }
            IXLCell? mergeTo = null;
            // The scan goes right to left. A cell equal to its left neighbour opens a run that
            // ends at the rightmost such cell, and the first cell that differs closes the run by
            // merging from itself to that end. Example: A A B B in columns 2-5 merges 4-5, then
            // 2-3, if column 1 differs. Empty cells are skipped without closing a run.
            for (int colNum = _lastColNum; colNum >= _firstDataColNum; colNum--)
            {
                var cell = sheet.Cell(rowNum, colNum);
                string label = cell.GetString();
                if (label != string.Empty)
                {
                    if (cell.CellLeft().GetString() == label)
                    {
                        if (mergeTo == null)
                        {
                            mergeTo = cell;
                        }
                    }
                    else if (mergeTo != null)
                    {
                        sheet.Range(cell, mergeTo).Merge();
                        mergeTo = null;
                    }
                }
            }
        }

        // The bottom header cell of a total or subtotal column is empty at this point and is
        // filled here.
        if (_exportConfig.ViewOptions.Subtotals.SubtotalColumnsPlacement != SubtotalsPlacement.disabled)
        {
            string sublabel = _stringLocalizer["Subtotal"].ToString();
            IXLCell? mergeSubTo = null;
            for (int colNum = _firstDataColNum; colNum <= _lastColNum; colNum++)
            {
                var subCell = sheet.Cell(_firstDataRowNum - 1, colNum);
                if (subCell.GetString() == string.Empty)
                {
                    if (_totalColNums.Contains(colNum))
                    {
                        var aboveCell = sheet.Cell(_firstRowNum, colNum);
                        string aboveValue = aboveCell.GetString();
                        // The grand total column becomes one cell from the top header row down to
                        // the bottom, and the top label is written back into it.
                        var range = sheet.Range(aboveCell, subCell).Merge();
                        range.FirstCell().SetValue(aboveValue);
                    }
                    else if (_subtotalColNums.Contains(colNum) || _topLevelSubtotalColNums.Contains(colNum))
                    {
                        var emptyAboveCell = subCell.CellAbove();
                        // The loop climbs through empty, unmerged cells so the Subtotal label
                        // covers the whole gap. If the cell directly above holds text or is
                        // merged, only the bottom cell gets the label.
                        while (!emptyAboveCell.IsMerged() && emptyAboveCell.GetString() == string.Empty)
                        {
                            mergeSubTo = emptyAboveCell;
                            emptyAboveCell = emptyAboveCell.CellAbove();
                        }
                        if (mergeSubTo != null)
                        {
                            var range = sheet.Range(mergeSubTo, subCell).Merge();
                            range.FirstCell().SetValue(sublabel);
                            mergeSubTo = null;
                        }
                        else {
                            subCell.SetValue(sublabel);
                        }
                    }
                }
            }
        }
    }

    private void AdjustWidthOfColumnsToContents(IXLWorksheet sheet)
    {
        // Merged ranges are split while widths are measured and merged again afterwards, so each
        // column is sized from its own cells.
        var mergedRanges = sheet.MergedRanges.ToList();
        foreach (var range in mergedRanges)
        {
            range.Unmerge();
        }
        var col1Values = new List<string>();
        for (int i = 0, j = _firstDataRowNum; i < _rows.Count; i++, j++)
        {
            var cell = sheet.Cell(j, _firstColNum);
            string value = cell.GetString();
            col1Values.Add(value);
            // Six spaces per level stand in for the indent during measuring. The original text is
            // restored below, and the minimum width is 8.
            cell.SetValue(new string(' ', _rows[i].Level * 6) + value);
        }
        sheet.Columns().AdjustToContents(8d, double.MaxValue);
        foreach (var range in mergedRanges)
        {
            range.Merge();
        }
        for (int i = 0, j = _firstDataRowNum; i < _rows.Count; i++, j++)
        {
            sheet.Cell(j, _firstColNum).SetValue(col1Values[i]);
        }
    }

    /// <summary>
    /// Later border settings overwrite earlier ones where ranges share edges, so the outer table
    /// border, applied last, stays uniform around the whole table.
    /// </summary>
    private void ApplyStyling(IXLWorksheet sheet)
    {
        var gridColor = XLColor.FromArgb(3563666);
        sheet.Range(_firstRowNum, _firstColNum, _firstDataRowNum - 1, _lastColNum)
            .Style.Fill.SetBackgroundColor(XLColor.FromArgb(5210557))
                  .Font.SetFontColor(XLColor.White)
                  .Font.SetBold()
                  .Alignment.SetVertical(XLAlignmentVerticalValues.Top);
        sheet.Range(_firstDataRowNum, _firstColNum, _lastRowNum, _lastColNum)
            .Style.Fill.SetBackgroundColor(XLColor.White);

        foreach (int rowNum in _topLevelSubtotalRowNums)
        {
            sheet.Range(rowNum, _firstColNum, rowNum, _lastColNum)
                .Style.Fill.SetBackgroundColor(XLColor.FromArgb(14477041))
                      .Font.SetBold();
        }

        foreach (int rowNum in _subtotalRowNums)
        {
            sheet.Range(rowNum, _firstColNum, rowNum, _lastColNum)
                .Style.Font.SetBold();
        }

        foreach (int colNum in _topLevelSubtotalColNums)
        {
            sheet.Range(_firstRowNum + 1, colNum, _lastRowNum, colNum)
                .Style.Border.SetOutsideBorder(XLBorderStyleValues.Medium)
                      .Border.SetOutsideBorderColor(XLColor.FromArgb(12111076))
                      .Font.SetBold();
        }

        sheet.Range(_firstRowNum, _firstColNum, _lastRowNum, _firstColNum)
            .Style.Border.SetOutsideBorder(XLBorderStyleValues.Medium)
                  .Border.SetOutsideBorderColor(gridColor);

        foreach (int colNum in _totalColNums)
        {
            sheet.Range(_firstRowNum, colNum, _lastRowNum, colNum)
                .Style.Border.SetOutsideBorder(XLBorderStyleValues.Medium)
                      .Border.SetOutsideBorderColor(gridColor);
        }

        foreach (int rowNum in _totalRowNums)
        {
            sheet.Range(rowNum, _firstColNum, rowNum, _lastColNum)
                .Style.Border.SetOutsideBorder(XLBorderStyleValues.Medium)
                      .Border.SetOutsideBorderColor(gridColor)
                      .Font.SetBold();
        }

        sheet.Range(_firstRowNum, _firstColNum, _lastRowNum, _lastColNum)
            .Style.Border.SetOutsideBorder(XLBorderStyleValues.Medium)
                  .Border.SetOutsideBorderColor(gridColor);
    }
}
