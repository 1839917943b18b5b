/*
 * Aggregate kinds with explicit codes 1 to 9; no member takes 6.
 */
namespace ZaldeTec.Core.Enums.GardeBex
{
    public enum AggregateFunctionType
    {
        Min = 1,
        Max = 2,
        Avg = 3,
        Sum = 4,
        Count = 5,
        Median = 7,
        Aggr = 8,
        Concat = 9
    }
}
