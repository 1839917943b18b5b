/*
 * Writes a PivotTableResult into a ClosedXML worksheet as a static grid. Row labels go in one
 * column, stacked column-header levels sit above the values, and each value is parsed by its
 * measure's data type and given a number format. The constructor works out the sheet coordinates.
 * AddStaticPivotTableToSheet then writes the labels while recording where grand totals and
 * subtotals fall, merges repeated header labels, writes the values, sizes the columns, puts the
 * filters description at the top left and applies styling. The later steps read the row and column
 * lists filled by the label pass, so that pass must come first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Office2010.Excel;
using ZaldeTec.Core;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.SerializationTypes.GraphResults.Concrete;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.Dashboard;
using ZaldeTec.ViewModels.Dashboard.Item;
using ZaldeTec.ViewModels.Export;

namespace ZaldeTec.Infrastructure.Helpers
{
    public class ClosedXmlPivotTableBuilder
    {
        private readonly ExportDataConfigViewModelOld _exportConfig;
        private readonly IStringLocalizer<SharedResource> _stringLocalizer;
        private readonly PivotTableResult _data;
        private readonly string _filtersDescription;

        private readonly int _firstRowNum;
        private readonly int _firstColNum;

        /// <summary>
        /// Top-left cell of the value grid: the rows above it hold the column-header levels, and
        /// the column to its left holds the row labels.
        /// </summary>
        private readonly int _firstDataRowNum;
        private readonly int _firstDataColNum;

        private readonly int _lastRowNum;
        private readonly int _lastColNum;

        private readonly int _numOfColLevels;
        private readonly int _numOfRowLevels;

        private readonly List<PivotTableElement> _rows;
        private readonly List<PivotTableElement> _cols;

        /// <summary>
        /// Sheet row and column numbers of grand-total and subtotal lines. They are filled while
        /// labels are written in AddStaticPivotTableToSheet and read afterwards by
        /// AdjustColumnLabels and ApplyStyling.
        /// </summary>
        private readonly List<int> _totalRowNums = new List<int>();
        private readonly List<int> _totalColNums = new List<int>();
        private readonly List<int> _topLevelSubtotalRowNums = new List<int>();
        private readonly List<int> _topLevelSubtotalColNums = new List<int>();
        private readonly List<int> _subtotalRowNums = new List<int>();
        private readonly List<int> _subtotalColNums = new List<int>();

        public ClosedXmlPivotTableBuilder(ExportDataConfigViewModelOld exportConfig, IStringLocalizer<SharedResource> stringLocalizer, PivotTableResult data, string filtersDescription)
        {
            _exportConfig = exportConfig;
            _stringLocalizer = stringLocalizer;

            _data = data;
            _filtersDescription = filtersDescription;

            // When there is a filters description, it goes in row 1 and row 2 stays empty, so the
            // table starts at row 3; otherwise the table starts at row 1.
            _firstRowNum = (_filtersDescription != null) ? 3 : 1;
            _firstColNum = 1;

            // Levels are zero based, hence the +1. Max throws on an empty Columns collection, so
            // at least one column element is required.
            _numOfColLevels = data.Columns.Values.Max(c => c.Level) + 1;
            _numOfRowLevels = 1;

            _firstDataRowNum = _firstRowNum + _numOfColLevels;
            _firstDataColNum = _firstColNum + _numOfRowLevels;

            // Only elements whose keys appear in RowsKeys and ColumnsKeys are shown, ordered by
            // their position in those lists; data cells are placed by the same lists.
            _rows = data.Rows.Values.Where(r => data.RowsKeys.Contains(r.Key)).OrderBy(r => data.RowsKeys.IndexOf(r.Key)).ToList();
            _cols = data.Columns.Values.Where(c => data.ColumnsKeys.Contains(c.Key)).OrderBy(c => data.ColumnsKeys.IndexOf(c.Key)).ToList();

            // Example: with a filters description (first row 3), two column levels and 10 rows,
            // the last row is 3 + 2 + 10 - 1 = 14.
            _lastRowNum = _firstRowNum + _numOfColLevels + _rows.Count - 1;
            _lastColNum = _firstColNum + _numOfRowLevels + _cols.Count - 1;
        }

        public void AddStaticPivotTableToSheet(IXLWorksheet sheet)
        {
            var row = _firstDataRowNum;
            foreach (var r in _rows)
            {
                // Grand total is checked first, so a grand-total element is never also recorded as
                // a subtotal.
                if (IsGrandTotal(r))
                {
                    _totalRowNums.Add(row);
                }
                else if (r.IsSubtotal && r.Level == 0)
                {
                    _topLevelSubtotalRowNums.Add(row);
                }
                else if (r.IsSubtotal)
                {
                    _subtotalRowNums.Add(row);
                }

                // Each row label is indented two steps per level of the row element.
                sheet.Cell(row, _firstColNum)
                    .SetValue(GetLabel(r))
                    .Style.Alignment.SetIndent(r.Level * 2);

                row++;
            }

            var col = _firstDataColNum;
            foreach (var c in _cols)
            {
                if (IsGrandTotal(c))
                {
                    _totalColNums.Add(col);
                }
                else if (c.IsSubtotal && c.Level == 0)
                {
                    _topLevelSubtotalColNums.Add(col);
                }
                else if (c.IsSubtotal)
                {
                    _subtotalColNums.Add(col);
                }

                // Each column label is written in the header row of its own level.
                sheet.Cell(_firstRowNum + c.Level, col)
                    .SetValue(GetLabel(c));

                // Ancestor labels from the column's hierarchy are written into the header rows
                // above, so every column carries its full label path; AdjustColumnLabels later
                // merges neighbours that repeat the same text.
                if (_data.ColumnsKeysHierarchies.TryGetValue(c.Key, out var hierarchy))
                {
                    foreach (var cKey in hierarchy.Values)
                    {
                        if (c.Key != cKey)
                        {
                            var h = _data.Columns[cKey];
                            sheet.Cell(_firstRowNum + h.Level, col)
                                .SetValue(GetLabel(h));
                        }
                    }
                }

                col++;
            }

            // Merging needs every header label in place, so it runs only after both label loops.
            AdjustColumnLabels(sheet);

            foreach (var rKey in _data.Data.Keys)
            {
                foreach (var cKey in _data.Data[rKey].Keys)
                {
                    // The measure, and with it the data type and number format, comes from the row
                    // element when measures are laid out in rows and from the column element
                    // otherwise.
                    var measure = (_exportConfig.DataConfigAdditional.PivotTable.MeasuresPosition.MeasuresInRows) ? _data.Rows[rKey].Measure : _data.Columns[cKey].Measure;
                    var dataType = _data.DataTypes[measure];

                    var valueString = _data.Data[rKey][cKey].Value;
                    // A null value string skips parsing and is passed on as null.
                    var value = valueString == null
                        ? null
                        : Parser.Parse(valueString, dataType);

                    // Cells are placed by the key's index in RowsKeys and ColumnsKeys, the same
                    // order used for the label rows and columns.
                    sheet.Cell(_firstDataRowNum + _data.RowsKeys.IndexOf(rKey), _firstDataColNum + _data.ColumnsKeys.IndexOf(cKey))
                        .SetValue(XLCellValue.FromObject(value))
                        .Style.NumberFormat.SetFormat(ExportHelper.GetNumberFormat(dataType));
                }
            }

            // Widths are computed before the filters description is written, so that long text
            // does not widen the first column.
            AdjustWidthOfColumnsToContents(sheet);

            if (_filtersDescription != null)
                sheet.FirstCell().SetValue(_filtersDescription);

            ApplyStyling(sheet);
        }

        private string GetLabel(PivotTableElement element)
        {
            if (element.Name == null)
            {
                if (IsGrandTotal(element))
                {
                    var label = _stringLocalizer["GrandTotal"];
                    return (element.Measure != null) ? $"{label} {element.Measure}" : label;
                }
                else
                {
                    return $"(null)";
                }
            }

            if (element.Name == String.Empty)
                return $"({_stringLocalizer["Empty"]})";

            // This fixed marker name labels the measures element and is shown as the localized
            // "Values".
            if (element.Name == "no_label_values__b035d6f1")
                return _stringLocalizer["Values"];

            return element.Name;
        }

        private static bool IsGrandTotal(PivotTableElement element)
        {
            return element.Key.StartsWith("summary_column_system_key") || element.Key.StartsWith("summary_row_system_key");
        }

        private void AdjustColumnLabels(IXLWorksheet sheet)
        {
            var measuresPosition = _exportConfig.DataConfigAdditional.PivotTable.MeasuresPosition;
            // When measures are in columns, range is the measures' header level counted from 1,
            // falling back to the last level when the index is -1 or out of range; it stays -1
            // when measures are in rows.
            int range = -1;
            if (!measuresPosition.MeasuresInRows)
            {
                range = (measuresPosition.Index == -1 ||
                                measuresPosition.Index > _numOfColLevels - 1)
                                ? _numOfColLevels
                                : measuresPosition.Index + 1;
            }

            for (var r = _firstRowNum; r < _firstDataRowNum; r++)
            {
                // Merging is skipped for a row only when r equals range and range is the last
                // header row. Example: no filters description, two column levels, measures in
                // columns with index -1 gives range 2 and last header row 2, so row 2 is not
                // merged.
                if (r != range || range != (_firstDataRowNum - 1))
                {
                    var lastCell = default(IXLCell);
                    // Scans right to left. lastCell marks the right end of a run of equal labels,
                    // and the run is merged once a cell whose left neighbour differs closes it.
                    // Example: B, C and D all holding X, with A different, merge into B:D.
                    for (var c = _lastColNum; c >= _firstDataColNum; c--)
                    {
                        var cell = sheet.Cell(r, c);
                        var value = cell.GetString();
                        if (value != string.Empty)
                        {
                            if (cell.CellLeft().GetString() == value)
                            {
                                if (lastCell == null)
                                    lastCell = cell;
                            }
                            else if (lastCell != null)
                            {
                                sheet.Range(cell, lastCell).Merge();

                                lastCell = null;
                            }
                        }
                    }
                }
            }

            // Fills in labels for total and subtotal columns whose lowest header cell is still
            // empty, because those columns have no label at the deepest level.
            if (_exportConfig.ViewOptions.Subtotals.SubtotalColumnsPlacement != SubtotalsPlacement.disabled)
            {
                var subtotalLabel = _stringLocalizer["Subtotal"].Value;

                var subtotalCell = default(IXLCell);

                for (var c = _firstDataColNum; c <= _lastColNum; c++)
                {
                    var firstFieldCell = sheet.Cell(_firstDataRowNum - 1, c);

                    if (firstFieldCell.GetString() == string.Empty)
                    {
                        // A grand-total column is merged from the first header row down to the
                        // lowest header row, and the first row's text is written back into the
                        // merged cell.
                        if (_totalColNums.Contains(c))
                        {
                            var firstRowCell = sheet.Cell(_firstRowNum, c);
                            var firstRowValue = firstRowCell.GetString();

                            sheet.Range(firstRowCell, firstFieldCell).Merge().FirstCell().SetValue(firstRowValue);
                        }
                        else if (_subtotalColNums.Contains(c) || _topLevelSubtotalColNums.Contains(c))
                        {
                            // Walks upward over empty, unmerged cells to find the highest free
                            // cell, so the subtotal label spans every unused header level of that
                            // column.
                            for (var previousCell = firstFieldCell.CellAbove(); !previousCell.IsMerged() && previousCell.GetString() == string.Empty; previousCell = previousCell.CellAbove())
                            {
                                subtotalCell = previousCell;
                            }

                            if (subtotalCell != null)
                            {
                                sheet.Range(subtotalCell, firstFieldCell).Merge().FirstCell().SetValue(subtotalLabel);

                                subtotalCell = null;
                            }
                            else
                            {
                                // When the cell directly above is filled or merged, only the
                                // lowest header cell receives the label.
                                firstFieldCell.SetValue(subtotalLabel);
                            }
                        }
                    }
                }
            }
        }

        private void AdjustWidthOfColumnsToContents(IXLWorksheet sheet)
        {
            // The merged ranges are copied to a list before unmerging, so the same ranges can be
            // merged again after the widths are measured.
            var mergedRanges = sheet.MergedRanges.ToList();

            foreach (var mR in mergedRanges)
            {
                mR.Unmerge();
            }

            var rowLabels = new List<string>();
            for (int i = 0, row = _firstDataRowNum; i < _rows.Count; i++, row++)
            {
                var rowLabelCell = sheet.Cell(row, _firstColNum);
                var rowLabel = rowLabelCell.GetString();
                rowLabels.Add(rowLabel);

                // Row labels are padded with six spaces per level while the widths are computed,
                // so the measured width accounts for their indentation; the plain labels are
                // restored afterwards.
                rowLabelCell.SetValue(new string(' ', _rows[i].Level * 6) + rowLabel);
            }

            // Every column gets at least width 8.
            sheet.Columns().AdjustToContents(8, Double.MaxValue);

            foreach (var mR in mergedRanges)
            {
                mR.Merge();
            }

            for (int i = 0, row = _firstDataRowNum; i < _rows.Count; i++, row++)
            {
                sheet.Cell(row, _firstColNum).SetValue(rowLabels[i]);
            }
        }

        /// <summary>
        /// Later styles override earlier ones on shared cells: fills come first, then borders on
        /// subtotal columns, the label column, total columns and total rows, and the outer frame
        /// last so it stays on top.
        /// </summary>
        private void ApplyStyling(IXLWorksheet sheet)
        {
            var lineColor = 0x366092;

            sheet.Range(_firstRowNum, _firstColNum, _firstDataRowNum - 1, _lastColNum)
            .Style
                .Fill.SetBackgroundColor(XLColor.FromArgb(0x4F81BD))
            .Font.SetFontColor(XLColor.White)
            .Font.SetBold()
            .Alignment.SetVertical(XLAlignmentVerticalValues.Top);

            sheet.Range(_firstDataRowNum, _firstColNum, _lastRowNum, _lastColNum)
            .Style
                .Fill.SetBackgroundColor(XLColor.White);

            foreach (var rowNum in _topLevelSubtotalRowNums)
            {
                sheet.Range(rowNum, _firstColNum, rowNum, _lastColNum)
                .Style
                    .Fill.SetBackgroundColor(XLColor.FromArgb(0xDCE6F1))
                .Font.SetBold();
            }

            foreach (var rowNum in _subtotalRowNums)
            {
                sheet.Range(rowNum, _firstColNum, rowNum, _lastColNum)
                .Style
                    .Font.SetBold();
            }

            // Borders on top-level subtotal columns start one row below the first header row.
            foreach (var colNum in _topLevelSubtotalColNums)
            {
                sheet.Range(_firstRowNum + 1, colNum, _lastRowNum, colNum)
                .Style
                    .Border.SetOutsideBorder(XLBorderStyleValues.Medium)
                    .Border.SetOutsideBorderColor(XLColor.FromArgb(0xB8CCE4))
                .Font.SetBold();
            }

            sheet.Range(_firstRowNum, _firstColNum, _lastRowNum, _firstColNum)
            .Style
                .Border.SetOutsideBorder(XLBorderStyleValues.Medium)
                .Border.SetOutsideBorderColor(XLColor.FromArgb(lineColor));

            foreach (var colNum in _totalColNums)
            {
                sheet.Range(_firstRowNum, colNum, _lastRowNum, colNum)
                .Style
                    .Border.SetOutsideBorder(XLBorderStyleValues.Medium)
                    .Border.SetOutsideBorderColor(XLColor.FromArgb(lineColor));
            }

            foreach (var rowNum in _totalRowNums)
            {
                sheet.Range(rowNum, _firstColNum, rowNum, _lastColNum)
                .Style
                    .Border.SetOutsideBorder(XLBorderStyleValues.Medium)
                    .Border.SetOutsideBorderColor(XLColor.FromArgb(lineColor))
                .Font.SetBold();
            }

            sheet.Range(_firstRowNum, _firstColNum, _lastRowNum, _lastColNum)
            .Style
                .Border.SetOutsideBorder(XLBorderStyleValues.Medium)
                .Border.SetOutsideBorderColor(XLColor.FromArgb(lineColor));
        }
    }
}
