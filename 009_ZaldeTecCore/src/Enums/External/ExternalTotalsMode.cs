/*
 * Totals aggregation mode: OFF is zero, five aggregates follow, AUTO sits at 300.
 */
namespace ZaldeTec.Core.Enums.External
{
    public enum ExternalTotalsMode
    {
        OFF = 0,
        MIN = 1,
        MAX = 2,
        AVG = 3,
        SUM = 4,
        COUNT = 5,
        AUTO = 300
    }
}
