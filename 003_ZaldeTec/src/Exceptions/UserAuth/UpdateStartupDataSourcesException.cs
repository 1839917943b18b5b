/*
 * Not sealed, so it can be subclassed. It offers empty and message constructors but no
 * inner-exception form.
 */
using ZaldeTec.Core.Exceptions;

namespace  ZaldeTec.Exceptions.UserAuth;

public class UpdateStartupDataSourcesException : BusinessException
{
    public UpdateStartupDataSourcesException() : base() { }

    public UpdateStartupDataSourcesException(string message) : base(message) { }
}
