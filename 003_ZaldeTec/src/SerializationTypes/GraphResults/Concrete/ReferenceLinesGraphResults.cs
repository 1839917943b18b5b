using ZaldeTec.SerializationTypes.DashboardItem;

namespace ZaldeTec.SerializationTypes.GraphResults.Concrete;

/// <summary>
/// Data of a bar or column chart: the common chart data with reference lines.
/// </summary>
public class BarGraphResult : CommonGraphResult, IReferenceLines
{
    public BarGraphResult(CommonGraphResult? source) : base(source)
    {
    }

    public Dictionary<string, ReferenceLineResponse> ReferenceLines { get; set; } = new();
}

/// <summary>
/// Data of a line chart: the common chart data with reference lines.
/// </summary>
public class LineGraphResult : CommonGraphResult, IReferenceLines
{
    public LineGraphResult(CommonGraphResult? source) : base(source)
    {
    }

    public Dictionary<string, ReferenceLineResponse> ReferenceLines { get; set; } = new();
}

/// <summary>
/// Data of a combined bar and line chart.
/// </summary>
public class ComboGraphResult : IBaseGraphData, IReferenceLines
{
    /// <summary>
    /// Categories with their bar series.
    /// </summary>
    public List<CategoryElement> Categories { get; set; } = new();

    /// <summary>
    /// Categories with their line values.
    /// </summary>
    public List<CategoryElement> Lines { get; set; } = new();

    public Dictionary<string, ReferenceLineResponse> ReferenceLines { get; set; } = new();
}

/// <summary>
/// Data of a bubble chart.
/// </summary>
public class BubbleGraphResult : IBaseGraphData, IReferenceLines
{
    public List<CategoryBubbleElement> Categories { get; set; } = new();

    public Dictionary<string, ReferenceLineResponse> ReferenceLines { get; set; } = new();
}

/// <summary>
/// One bubble: its name and the x, y and size (z) values.
/// </summary>
public class CategoryBubbleElement
{
    public GraphResultValue? Name { get; set; }

    public GraphResultValue? X { get; set; }

    public GraphResultValue? Y { get; set; }

    public GraphResultValue? Z { get; set; }

    public List<CustomHintElement> CustomHints { get; set; } = new();
}

/// <summary>
/// Data of a box plot.
/// </summary>
public class BoxPlotGraphResult : IBaseGraphData, IReferenceLines
{
    public List<CategoryBoxPlotElement> Categories { get; set; } = new();

    public Dictionary<string, ReferenceLineResponse> ReferenceLines { get; set; } = new();
}

/// <summary>
/// One box of a box plot.
/// </summary>
public class CategoryBoxPlotElement
{
    public string? Name { get; set; }

    public BoxPlotGraphResultValue<object>? Median { get; set; }

    public BoxPlotGraphResultValue<object>? Q1 { get; set; }

    public BoxPlotGraphResultValue<object>? Q3 { get; set; }

    public BoxPlotGraphResultValue<object>? Min { get; set; }

    public BoxPlotGraphResultValue<object>? Max { get; set; }

    /// <summary>
    /// Outliers of the box.
    /// </summary>
    public EjectionBoxPlotElement[] Ejections { get; set; } = [];

    public List<CustomHintElement> CustomHints { get; set; } = new();
}

/// <summary>
/// One statistic of a box.
/// </summary>
public class BoxPlotGraphResultValue<T>
{
    public T? Value { get; set; }
}

/// <summary>
/// An outlier of a box: its title and value.
/// </summary>
public class EjectionBoxPlotElement
{
    public string? Title { get; set; }

    public object? Value { get; set; }
}
