/*
 * Business exception with only a default constructor and a message constructor, and no inner
 * exception.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete;

public class LicenseNotAllocateToUser : BusinessException
{
    public LicenseNotAllocateToUser() { }

    public LicenseNotAllocateToUser(string message)
        : base(message) { }
}
