/*
 * Business exception for filter text the lexer cannot split into tokens.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.UrlFilters.Exceptions;

public class TokenizerException : BusinessException
{
    public TokenizerException(string message) : base(message)
    {
    }
}
