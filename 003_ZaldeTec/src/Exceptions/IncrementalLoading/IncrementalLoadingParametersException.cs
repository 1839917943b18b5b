/*
 * Names the offending incremental-loading parameter through ParameterName, which both constructors
 * set. Neither constructor sets ErrorContext, so it stays null unless the thrower fills it in an
 * object initializer.
 */
using ZaldeTec.Core.Exceptions;

namespace  ZaldeTec.Exceptions.IncrementalLoading;

public sealed class IncrementalLoadingParametersException : BusinessException
{
    public string ParameterName { get; init; }

    public object ErrorContext { get; init; }

    public IncrementalLoadingParametersException(string parameterName, string message, Exception inner) : base(message, inner)
    {
        ParameterName = parameterName;
    }

    public IncrementalLoadingParametersException(string parameterName, string message) : base(message) 
    {
        ParameterName = parameterName;
    }
}
