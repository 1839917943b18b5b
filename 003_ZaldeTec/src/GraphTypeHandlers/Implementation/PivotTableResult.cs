using ZaldeTec.Core.Enums;
using ZaldeTec.SerializationTypes.Enums;

namespace ZaldeTec.SerializationTypes.GraphResults.Concrete;

// These two graph-result types of the pivot table handler live beside it (they come into the
// build together with GraphTypeHandlers).

/// <summary>
/// A column or row header of a pivot table.
/// </summary>
public class PivotTableElement
{
    /// <summary>
    /// Key of the element; computed from the chain of category values and the measure.
    /// </summary>
    public string? Key { get; set; }

    /// <summary>
    /// Shown name of the element.
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// Key of the field the element stands for.
    /// </summary>
    public string? FieldKey { get; set; }

    /// <summary>
    /// The measure of the element; null for a plain category element.
    /// </summary>
    public string? Measure { get; set; }

    /// <summary>
    /// Whether the element is a column or a row.
    /// </summary>
    public ElementType Type { get; set; }

    /// <summary>
    /// Whether the element holds a subtotal.
    /// </summary>
    public bool IsSubtotal { get; set; }

    /// <summary>
    /// Depth of the element in the header tree.
    /// </summary>
    public int Level { get; set; }

    /// <summary>
    /// Category values from the root down to this element, by category name.
    /// </summary>
    public Dictionary<string, string> ElementsChain { get; set; } = new();

    /// <summary>
    /// The category after which the measures are placed; null means the handler's default.
    /// </summary>
    public string? CategoryWithMeasure { get; set; }
}

/// <summary>
/// Data of a pivot table.
/// </summary>
public class PivotTableResult : IBaseGraphData
{
    public Dictionary<string, PivotTableElement> Columns { get; set; } = new();

    /// <summary>
    /// Column keys in display order.
    /// </summary>
    public List<string> ColumnsKeys { get; set; } = new();

    /// <summary>
    /// Parent keys of each column by level.
    /// </summary>
    public Dictionary<string, Dictionary<int, string>> ColumnsKeysHierarchies { get; set; } = new();

    public Dictionary<string, PivotTableElement> Rows { get; set; } = new();

    /// <summary>
    /// Row keys in display order.
    /// </summary>
    public List<string> RowsKeys { get; set; } = new();

    /// <summary>
    /// Summary rows of a paged table; null without paging.
    /// </summary>
    public Dictionary<string, PivotTableElement>? SummaryRows { get; set; }

    public List<string>? SummaryRowsKeys { get; set; }

    /// <summary>
    /// Cells by row key and column key.
    /// </summary>
    public Dictionary<string, Dictionary<string, GraphResultValue>> Data { get; set; } = new();

    /// <summary>
    /// Cells of the summary rows of a paged table.
    /// </summary>
    public Dictionary<string, Dictionary<string, GraphResultValue>>? SummaryData { get; set; }

    /// <summary>
    /// Data types of the fields by name.
    /// </summary>
    public Dictionary<string, DataSetFieldDataType> DataTypes { get; set; } = new();

    /// <summary>
    /// The flat rows for export; only set in export mode.
    /// </summary>
    public List<Dictionary<string, GraphResultValue>>? DataForExport { get; set; }

    public int? RowLimit { get; set; }

    public int? RowOffset { get; set; }

    /// <summary>
    /// Rows in all pages of a paged table.
    /// </summary>
    public int? TotalRows { get; set; }

    public bool? IsRowsLimitReached { get; set; }
}
