/*
 * Time units in ascending size, from Second (0) to Year (7).
 */
namespace ZaldeTec.Core.Enums.GardeBex
{
    public enum IntervalType
    {
        Second,
        Minute,
        Hour,
        Day,
        Week,
        Month,
        Quarter,
        Year
    }
}
