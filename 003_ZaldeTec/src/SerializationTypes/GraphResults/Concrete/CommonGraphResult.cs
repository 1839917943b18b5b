namespace ZaldeTec.SerializationTypes.GraphResults.Concrete;

/// <summary>
/// Data of category charts (bar, column, line, pie, map, radar, waterfall, ...).
/// </summary>
public class CommonGraphResult : IBaseGraphData
{
    public CommonGraphResult()
    {
    }

    /// <summary>
    /// Takes over the categories and formats of <paramref name="source"/>; a null source gives an
    /// empty result.
    /// </summary>
    public CommonGraphResult(CommonGraphResult? source)
    {
        if (source is null)
        {
            return;
        }

        Categories = source.Categories;
        Formats = source.Formats;
    }

    /// <summary>
    /// The categories: <see cref="CategoryElement"/> items, or other elements such as
    /// <see cref="MapLabelElement"/>.
    /// </summary>
    public List<object> Categories { get; set; } = new();

    /// <summary>
    /// Conditional formats by series name; null when there are none.
    /// </summary>
    public Dictionary<string, Dictionary<string, FormatValue>>? Formats { get; set; }
}
