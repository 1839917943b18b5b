/*
 * Business exception for a missing license, with default, message and message-with-inner-exception
 * constructors and no extra data.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete;

public class LicenseNotFoundException : BusinessException
{
    public LicenseNotFoundException() { }

    public LicenseNotFoundException(string message)
        : base(message) { }

    public LicenseNotFoundException(string message, Exception inner)
        : base(message, inner)
    { }
}
