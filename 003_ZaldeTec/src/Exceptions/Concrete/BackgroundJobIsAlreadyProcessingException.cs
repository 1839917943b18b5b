using ZaldeTec.Core.Exceptions;

namespace  ZaldeTec.Exceptions.Concrete;

/// <inheritdoc />
public sealed class BackgroundJobIsAlreadyProcessingException : BusinessException
{
    /// <inheritdoc />
    public BackgroundJobIsAlreadyProcessingException() : base() { }
}
