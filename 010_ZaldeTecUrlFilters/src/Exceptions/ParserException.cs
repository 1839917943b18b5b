/*
 * Business exception for filter text the parser cannot turn into tree nodes or values.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.UrlFilters.Exceptions;

public class ParserException : BusinessException
{
    public ParserException(string message) : base(message)
    {
    }
}
