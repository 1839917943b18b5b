using ZaldeTec.SerializationTypes.GraphResults.Concrete;

namespace ZaldeTec.SerializationTypes.GraphResults;

/// <summary>
/// One value of a graph result with its conditional formats and hints.
/// </summary>
public class GraphResultValue
{
    /// <summary>
    /// The value in its text form.
    /// </summary>
    public string? Value { get; set; }

    /// <summary>
    /// Conditional formats met by the value, by graph config property key; null when none.
    /// </summary>
    public Dictionary<string, FormatValue>? Format { get; set; }

    /// <summary>
    /// Extra hints shown with the value.
    /// </summary>
    public List<CustomHintElement>? CustomHints { get; set; }

    /// <summary>
    /// Name of the value's <see cref="Core.Enums.DataSetFieldDataType"/>.
    /// </summary>
    public string? DataType { get; set; }
}
