/*
 * Sealed BusinessException holding a measure name, an integer value and the header list as one
 * string.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete.Etl;

public sealed class HeadingNamesAreTooLongException : BusinessException
{
    public string MeasurName { get; }
    public int MeasurValue { get; }
    public string Headeres { get; }

    public HeadingNamesAreTooLongException(string measurName, int measurValue, IEnumerable<string> headeres)
    {
        MeasurName = measurName;
        MeasurValue = measurValue;
        // Joins with comma and space, so ["a", "b"] becomes "a, b"; the message-only constructors
        // leave all three properties null or 0.
        Headeres = string.Join(", ", headeres);
    }

    public HeadingNamesAreTooLongException(string message) : base(message)
    {
    }

    public HeadingNamesAreTooLongException(string message, Exception inner) : base(message, inner)
    {
    }
}
