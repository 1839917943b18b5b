using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete.Calendar;

/// <summary>
/// Исключение, выбрасываемое при ошибке создания календаря.
/// </summary>
public class CreateCalendarException : BusinessException
{
    public CreateCalendarException() { }

    /// <summary>
    /// Here the message is non-nullable, unlike the string? overloads of the DataSet exceptions.
    /// </summary>
    public CreateCalendarException(string message) : base(message) { }

    public CreateCalendarException(string message, Exception inner) : base(message, inner) { }
}
