/*
 * Business exception for a filter that joins conditions with an unsupported combinator, carrying
 * that combinator's text.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.UrlFilters.Exceptions;

public class CombFilterOperationException : BusinessException
{
    public CombFilterOperationException(string combinator)
        : base($"{combinator} does not support")
    {
    }
}
