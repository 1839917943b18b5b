/*
 * Axis to sort along: x is the zero default, y is 1.
 */
namespace ZaldeTec.Core.Enums.External
{
    public enum ExternalSortAxis
    {
        x = 0,
        y = 1
    }
}
