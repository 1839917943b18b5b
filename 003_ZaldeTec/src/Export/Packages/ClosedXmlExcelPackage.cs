/*
 * Wraps a ClosedXML workbook behind the package interface. The workbook is either loaded from
 * bytes or taken as it is given, and it can be written back to bytes. The row and column counts
 * and the cell reads all use only the first worksheet. Cell positions are 1-based and are passed
 * straight to ClosedXML. The counts return 0 when the workbook has no sheet, but the cell reads
 * throw.
 */
using ClosedXML.Excel;
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace ZaldeTec.Export.Packages
{
    public sealed class ClosedXmlExcelPackage : IExcelPackage
    {
        private readonly XLWorkbook _book;

        public ClosedXmlExcelPackage(byte[] data)
        {
            _book = new XLWorkbook(new MemoryStream(data));
        }

        public ClosedXmlExcelPackage(XLWorkbook book)
        {
            _book = book;
        }

        public byte[] ToByteArray()
        {
            MemoryStream memoryStream = new MemoryStream();
            // SaveAs writes the whole workbook into the stream, and ToArray then copies every
            // written byte whatever the stream position is.
            _book.SaveAs(memoryStream);
            return memoryStream.ToArray();
        }

        public int RowsCount
        {
            get
            {
                var worksheet = _book.Worksheets.FirstOrDefault();
                if (worksheet == null) return 0;
                return worksheet.Rows().Count();
            }
        }

        public int ColumnsCount
        {
            get
            {
                var worksheet = _book.Worksheets.FirstOrDefault();
                if (worksheet == null) return 0;
                return worksheet.Columns().Count();
            }
        }

        private IXLCell GetCell(int row, int column)
        {
            var worksheet = _book.Worksheets.FirstOrDefault();
            // Throwing here means both GetValue and GetFormattedValue fail the same way when there
            // is no sheet, while the counts return 0 instead.
            if (worksheet == null) throw new InvalidOperationException("Workbook contains no sheets.");
            return worksheet.Cell(row, column);
        }

        public string GetValue(int row, int column)
        {
            return GetCell(row, column).GetString();
        }

        public string GetFormattedValue(int row, int column)
        {
            // Unlike GetValue, this applies the cell's number format, so a date cell comes back in
            // its displayed form rather than as its raw value.
            return GetCell(row, column).GetFormattedString();
        }
    }
}
