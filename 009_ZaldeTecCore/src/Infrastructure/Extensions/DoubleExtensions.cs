/*
 * Formats a double as an invariant-culture string with no trailing zeros, and returns null for
 * infinity or NaN.
 */
using System.Globalization;

namespace ZaldeTec.Core.Infrastructure.Extensions;

public static class DoubleExtensions
{
    public static string? GetDoubleValueStringRepresentation(this double doubleValue)
    {
        // Digit count of the integer part: for 1234.5, Log10 is about 3.09, so this gives 4 and
        // leaves 9 decimals.
        var integerValue = (int)(Math.Log10(Math.Abs(doubleValue)) + 1);
        var afterDotValue = 13 - integerValue;

        // At least 3 decimals are kept: 1e15 gives 16 digits and 13 - 16 = -3, so F3 is used.
        afterDotValue = afterDotValue < 3 ? 3 : afterDotValue;

        // Trimming the zeros and then the dot turns "1234.500000000" into "1234.5" and "12.000"
        // into "12".
        return double.IsInfinity(doubleValue) || double.IsNaN(doubleValue) ? null : doubleValue.ToString($"F{afterDotValue}", CultureInfo.InvariantCulture).TrimEnd('0').TrimEnd('.');
    }
}
