using System.Text;
using OfficeOpenXml.Table;

namespace OfficeOpenXml;

// The exporters were written against EPPlus 5 (ExcelRangeBase.LoadFromDictionaries, ToText and
// ExcelOutputTextFormat); the build uses EPPlus 4.5.3.3 (5 and newer are non-commercial), which
// lacks them. These are the members the exporters call, written on the EPPlus 4 API, in the
// namespace EPPlus 5 declares them in.

/// <summary>The options of <see cref="ExcelRangeTextExtensions.ToText"/>.</summary>
public class ExcelOutputTextFormat
{
    public char Delimiter { get; set; } = ',';

    /// <summary>Text written as the first line, before the range's rows; nothing when empty.</summary>
    public string Header { get; set; }

    public string EOL { get; set; } = "\r\n";

    /// <summary>The encoding the caller writes the text with; ToText itself returns a string.</summary>
    public Encoding Encoding { get; set; } = Encoding.UTF8;
}

public static class ExcelRangeTextExtensions
{
    /// <summary>
    /// Writes the dictionaries as rows from the range's top-left cell: one column per key, in the
    /// order the keys first appear, with a header row of the keys when printHeaders is set. A
    /// missing key leaves its cell empty. Unless the style is None, the written range becomes a
    /// table of that style. Returns the written range, or null when there are no keys to write.
    /// </summary>
    public static ExcelRangeBase LoadFromDictionaries<TValue>(this ExcelRangeBase range, IEnumerable<IDictionary<string, TValue>> items,
        bool printHeaders, TableStyles tableStyle)
    {
        var rows = items.ToList();
        var keys = rows.SelectMany(r => r.Keys).Distinct().ToList();
        if (keys.Count == 0)
            return null;

        var worksheet = range.Worksheet;
        int firstRow = range.Start.Row;
        int firstColumn = range.Start.Column;
        int row = firstRow;
        if (printHeaders)
        {
            for (int i = 0; i < keys.Count; i++)
                worksheet.Cells[row, firstColumn + i].Value = keys[i];
            row++;
        }

        foreach (var item in rows)
        {
            for (int i = 0; i < keys.Count; i++)
                worksheet.Cells[row, firstColumn + i].Value = item.TryGetValue(keys[i], out var value) ? value : null;
            row++;
        }

        // With neither a header nor rows nothing was written; the range is then the first row.
        var written = worksheet.Cells[firstRow, firstColumn, Math.Max(row - 1, firstRow), firstColumn + keys.Count - 1];
        if (tableStyle != TableStyles.None)
        {
            var table = worksheet.Tables.Add(written, "Table" + Guid.NewGuid().ToString("N"));
            table.ShowHeader = printHeaders;
            table.TableStyle = tableStyle;
        }

        return written;
    }

    /// <summary>
    /// The range as text: the header line (if any), then one line per row with the cells' displayed
    /// text joined by the delimiter. Values are written as they are, without quoting.
    /// </summary>
    public static string ToText(this ExcelRangeBase range, ExcelOutputTextFormat format)
    {
        var worksheet = range.Worksheet;
        var text = new StringBuilder();
        if (!string.IsNullOrEmpty(format.Header))
            text.Append(format.Header).Append(format.EOL);

        for (int row = range.Start.Row; row <= range.End.Row; row++)
        {
            for (int column = range.Start.Column; column <= range.End.Column; column++)
            {
                if (column > range.Start.Column)
                    text.Append(format.Delimiter);
                text.Append(worksheet.Cells[row, column].Text);
            }
            text.Append(format.EOL);
        }

        return text.ToString();
    }
}
