/*
 * Business exception for an operation that cannot be built from the filter: one form names the
 * rejected operator, the other gives a general message.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.UrlFilters.Exceptions;

public class InvalidFilterOperationException : BusinessException
{
    public InvalidFilterOperationException(string operation)
        : base($"Operation '{operation}' is not supported")
    {
    }

    public InvalidFilterOperationException()
        : base("Invalid filter operation")
    {
    }
}
