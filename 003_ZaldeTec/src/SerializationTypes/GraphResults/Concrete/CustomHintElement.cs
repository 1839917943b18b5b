namespace ZaldeTec.SerializationTypes.GraphResults.Concrete;

/// <summary>
/// An extra hint shown with a graph element: its name, value and data type.
/// </summary>
public class CustomHintElement
{
    public string? Name { get; set; }

    public string? Value { get; set; }

    /// <summary>
    /// Name of the hint's <see cref="Core.Enums.DataSetFieldDataType"/>.
    /// </summary>
    public string? DataType { get; set; }
}
