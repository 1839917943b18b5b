namespace ZaldeTec.SerializationTypes.GraphResults.Concrete;

/// <summary>
/// Data of a pie chart: the common chart data with the totals row.
/// </summary>
public class PieGraphResult : CommonGraphResult
{
    public PieGraphResult(CommonGraphResult? source) : base(source)
    {
    }

    /// <summary>
    /// Totals of the measures; null when no totals mode is set.
    /// </summary>
    public Dictionary<string, GraphResultValue>? Totals { get; set; }
}

/// <summary>
/// A point of a map chart.
/// </summary>
public class MapLabelElement
{
    public string? Name { get; set; }

    public string? Lat { get; set; }

    public string? Lon { get; set; }

    public string? Size { get; set; }
}

/// <summary>
/// Data of a table.
/// </summary>
public class TableGraphResult : IBaseGraphData
{
    public TableColumn[] Columns { get; set; } = [];

    public TablePager? Pager { get; set; }

    /// <summary>
    /// Totals of the measures; null when none were computed.
    /// </summary>
    public Dictionary<string, GraphResultValue>? Totals { get; set; }

    /// <summary>
    /// The rows: values by column name.
    /// </summary>
    public List<Dictionary<string, GraphResultValue>> Values { get; set; } = new();
}

/// <summary>
/// A column of a table.
/// </summary>
public class TableColumn
{
    public string? Name { get; set; }

    public string? Alias { get; set; }

    public Core.Enums.DataSetFieldDataType DataType { get; set; }

    /// <summary>
    /// Column formats by graph config property key, e.g. the histogram bounds.
    /// </summary>
    public Dictionary<string, MinMax> Format { get; set; } = new();
}

/// <summary>
/// Bounds of the values of a column.
/// </summary>
public class MinMax
{
    public string? Min { get; set; }

    public string? Max { get; set; }
}

/// <summary>
/// Page of a table.
/// </summary>
public class TablePager
{
    /// <summary>
    /// Number of the page.
    /// </summary>
    public int Page { get; set; }

    /// <summary>
    /// Rows per page.
    /// </summary>
    public int Count { get; set; }

    /// <summary>
    /// Rows in all pages, when counted.
    /// </summary>
    public long? TotalCount { get; set; }
}

/// <summary>
/// Data of a text item.
/// </summary>
public class TextGraphResult : IBaseGraphData
{
    /// <summary>
    /// The rows: values by column name; null when there is no data.
    /// </summary>
    public List<Dictionary<string, GraphResultValue>>? Values { get; set; }

    public List<CustomHintElement>? CustomHints { get; set; }
}

/// <summary>
/// Data of an image item.
/// </summary>
public class ImageGraphResult : IBaseGraphData
{
    /// <summary>
    /// Relative address of the image; null when none is uploaded.
    /// </summary>
    public string? Image { get; set; }

    public List<CustomHintElement>? CustomHints { get; set; }
}

/// <summary>
/// Data of a heat map.
/// </summary>
public class HeatmapGraphResult : IBaseGraphData
{
    /// <summary>
    /// The series (y axis) in display order.
    /// </summary>
    public IEnumerable<SeriesElement> Series { get; set; } = [];

    /// <summary>
    /// The categories (x axis) with their cells.
    /// </summary>
    public IEnumerable<HeatMapCategory> Categories { get; set; } = [];
}

/// <summary>
/// A category of a heat map.
/// </summary>
public class HeatMapCategory
{
    public string? Name { get; set; }

    /// <summary>
    /// The cells; Id is the position of the cell's series in <see cref="HeatmapGraphResult.Series"/>.
    /// </summary>
    public IEnumerable<SeriesCount> Series { get; set; } = [];

    public List<CustomHintElement> CustomHints { get; set; } = new();
}

/// <summary>
/// A cell of a heat map.
/// </summary>
public class SeriesCount
{
    public int Id { get; set; }

    public string? Value { get; set; }
}

/// <summary>
/// Data of a filter item: the tree of values.
/// </summary>
public class FilterGraphTypeResult : IBaseGraphData
{
    public List<FilterGraphTypeData> Data { get; set; } = new();
}

/// <summary>
/// A value of a filter tree.
/// </summary>
public class FilterGraphTypeData
{
    public string? Name { get; set; }

    /// <summary>
    /// Values of the next level; null at the last level.
    /// </summary>
    public List<FilterGraphTypeData>? Children { get; set; }

    /// <summary>
    /// Whether the value passes the current filters.
    /// </summary>
    public bool Active { get; set; }
}

/// <summary>
/// Data of a KPI item.
/// </summary>
public class KpiGraphResult : IBaseGraphData
{
    public List<KpiResult> Categories { get; set; } = new();
}

/// <summary>
/// One KPI: the main measure, the optional second measure and chart.
/// </summary>
public class KpiResult
{
    public string? SerieName { get; set; }

    public GraphResultValue? MasterMeasure { get; set; }

    public GraphResultValue? SlaveMeasure { get; set; }

    public GraphItem? GraphData { get; set; }

    public List<CustomHintElement>? CustomHints { get; set; }
}

/// <summary>
/// Points of a small chart with its format.
/// </summary>
public class GraphItem
{
    public GraphItem(string?[] values, Dictionary<string, FormatValue>? format)
    {
        Values = values;
        Format = format;
    }

    public string?[] Values { get; set; }

    public Dictionary<string, FormatValue>? Format { get; set; }
}

/// <summary>
/// Data of a process map.
/// </summary>
public class ProcessGraphResult : IBaseGraphData
{
    public List<Activity> Activities { get; set; } = new();

    public List<Transition> Transitions { get; set; } = new();
}

/// <summary>
/// A node of a process map.
/// </summary>
public class Activity
{
    public string? Name { get; set; }

    /// <summary>
    /// Number of cases that pass the node.
    /// </summary>
    public int Count { get; set; }
}

/// <summary>
/// An edge of a process map.
/// </summary>
public class Transition
{
    public string? From { get; set; }

    public string? To { get; set; }

    public int Count { get; set; }

    public string? AverageTimeSeconds { get; set; }

    public string? MedianTimeSeconds { get; set; }
}

/// <summary>
/// Data of a geo map: the rows of each layer by layer key.
/// </summary>
public class GeoMapGraphResult : IBaseGraphData
{
    public GeoMapGraphResult(Dictionary<string, List<Dictionary<string, string>>> layers)
    {
        Layers = layers;
    }

    public Dictionary<string, List<Dictionary<string, string>>> Layers { get; set; }
}
