using ZaldeTec.Core.Enums;

namespace ZaldeTec.Export;

public sealed class DataForExport
{
    public required List<string> Labels { get; set; }
    public required List<List<object>> DataRows { get; set; }
    /// <summary>
    /// Crosstable export reads the "columns" and "rows" keys, each holding table header names.
    /// </summary>
    public required Dictionary<string, List<string>> FieldsNames { get; set; } // For PivotTable
    /// <summary>
    /// Read by position, one entry per column in Labels order.
    /// </summary>
    public required Dictionary<string, DataSetFieldDataType> FieldsDataTypes { get; set; }
    public required string StartingCell { get; set; }
    /// <summary>
    /// The measures' original names, as the preparers received them (they rename headers with them).
    /// </summary>
    public string[]? OriginalMeasuresNames { get; set; }
}
