/*
 * Flag set in which ValuesAndTotal is 3, the bitwise union of Values and Total.
 */
namespace ZaldeTec.Core.Enums.DataConfigsAdditional
{
    [Flags]
    public enum ConditionalFormatTargets
    {
        Values = 1,
        Total = 2,
        ValuesAndTotal = Values | Total
    }
}
