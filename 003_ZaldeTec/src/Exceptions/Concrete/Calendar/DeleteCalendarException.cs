using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete.Calendar;

/// <summary>
/// Исключение, выбрасываемое при ошибке удаления календаря.
/// </summary>
public class DeleteCalendarException : BusinessException
{
    public DeleteCalendarException() { }

    /// <summary>
    /// Here the message is non-nullable, unlike the string? overloads of the DataSet exceptions.
    /// </summary>
    public DeleteCalendarException(string message) : base(message) { }

    public DeleteCalendarException(string message, Exception inner) : base(message, inner) { }
}
