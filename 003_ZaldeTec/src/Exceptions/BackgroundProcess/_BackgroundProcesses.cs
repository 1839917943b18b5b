using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.BackgroundProcess;

/// <summary>
/// Исключение, возникающее при некорректном завершении процесса.
/// </summary>
public class NotCompleteSuccessfullyException : BusinessException
{
    /// <summary>
    /// These types are in the singular BackgroundProcess namespace, and none implements
    /// ILocalizable, so only message text reaches the caller.
    /// </summary>
    public NotCompleteSuccessfullyException()
    {
    }

    public NotCompleteSuccessfullyException(string message)
        : base(message)
    {
    }

    public NotCompleteSuccessfullyException(string message, Exception inner)
        : base(message, inner)
    {
    }
}

/// <summary>
/// Исключение, возникающее если процесс завершился ошибкой.
/// </summary>
public class BackgroundProcessFailedException : BusinessException
{
    public BackgroundProcessFailedException()
    {
    }

    public BackgroundProcessFailedException(string message)
        : base(message)
    {
    }

    public BackgroundProcessFailedException(string message, Exception inner)
        : base(message, inner)
    {
    }
}

/// <summary>
/// Исключение, возникающее при отсутствии детальных результатов процесса.
/// </summary>
public class ProcessResultDetailsNotFoundException : BusinessException
{
    /// <summary>
    /// Signals missing result details, not a failed run. BackgroundProcessFailedException is the
    /// separate type for failures.
    /// </summary>
    public ProcessResultDetailsNotFoundException()
    {
    }

    public ProcessResultDetailsNotFoundException(string message)
        : base(message)
    {
    }

    public ProcessResultDetailsNotFoundException(string message, Exception inner)
        : base(message, inner)
    {
    }
}

/// <summary>
/// Exception indicating that the specified background job does not exist in the Hangfire job storage.
/// </summary>
public class JobIsNotExistException : BusinessException
{
    /// <summary>
    /// No job identifier is stored, so the id of the missing job can only travel in the message.
    /// </summary>
    public JobIsNotExistException()
    {
    }

    public JobIsNotExistException(string message)
        : base(message)
    {
    }

    public JobIsNotExistException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
