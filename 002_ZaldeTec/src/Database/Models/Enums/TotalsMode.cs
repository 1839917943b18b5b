namespace ZaldeTec.Database.Models.Enums;

/// <summary>
/// Definition of value mode calculation
/// </summary>
public enum TotalsMode
{
    /// <summary>
    /// OFF – totals mode is Off.
    /// </summary>
    OFF,

    /// <summary>
    /// MIN – total of aggregation type MIN. Calculated aggregator do not support.
    /// </summary>
    MIN,

    /// <summary>
    /// MAX - total of aggregation type MAX. Calculated aggregator do not support.
    /// </summary>
    MAX,

    /// <summary>
    /// AVG – total of aggregation type AVG. Calculated aggregator do not support.
    /// </summary>
    AVG,

    /// <summary>
    /// SUM – total of aggregation type SUM. Calculated aggregator do not support.
    /// </summary>
    SUM,

    /// <summary>
    /// COUNT – total of aggregation type COUNT. Calculated aggregator do not support.
    /// </summary>
    COUNT,

    /// <summary>
    /// AUTO - setting that support usage of totals by calculated aggregators.
    /// </summary>
    AUTO = 300
}
