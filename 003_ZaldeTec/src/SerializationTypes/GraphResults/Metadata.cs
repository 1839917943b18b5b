namespace ZaldeTec.SerializationTypes.GraphResults;

/// <summary>
/// Facts about the data of a graph result.
/// </summary>
public class Metadata
{
    /// <summary>
    /// Set when the series were cut to the configured limit.
    /// </summary>
    public Series? Series { get; set; }
}

/// <summary>
/// Series of a graph result.
/// </summary>
public class Series
{
    /// <summary>
    /// A category has more series than the limit, so only the first ones are shown.
    /// </summary>
    public bool MoreSeriesThanInConfig { get; set; }

    /// <summary>
    /// The series limit that applied (VisualizationSettings.MaxSeriesLimit).
    /// </summary>
    public int SeriesLimit { get; set; }
}
