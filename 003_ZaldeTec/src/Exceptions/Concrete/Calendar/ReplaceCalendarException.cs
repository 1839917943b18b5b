/*
 * Business error for a failed calendar replacement; each constructor passes its message and inner
 * exception straight to BusinessException.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete.Calendar;

/// <summary>
/// Исключение, выбрасываемое при ошибке замены календаря.
/// </summary>
public class ReplaceCalendarException : BusinessException
{
    public ReplaceCalendarException() { }

    public ReplaceCalendarException(string message) : base(message) { }

    public ReplaceCalendarException(string message, Exception inner) : base(message, inner) { }
}
