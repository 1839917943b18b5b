/*
 * Business exception without extra data or localization key; its three constructors pass nothing,
 * a message, or message and inner exception on.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete.Calendar;

public class ReplaceCalendarException : BusinessException
{
    public ReplaceCalendarException()
        : base()
    {
    }

    public ReplaceCalendarException(string message)
        : base(message)
    {
    }

    public ReplaceCalendarException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
