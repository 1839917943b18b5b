/*
 * Business exception with only empty and message constructors, so it takes no inner exception.
 */
using ZaldeTec.Core.Exceptions;

namespace  ZaldeTec.Exceptions.Licenses;

public sealed class LicenseNotAllocateToUser : BusinessException
{
    public LicenseNotAllocateToUser() : base() { }

    public LicenseNotAllocateToUser(string message) : base(message) { }
}
