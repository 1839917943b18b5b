namespace ZaldeTec.Core.Operations;

/// <summary>
/// Outcome of an operation carrying a value: a status, the value (Result), and on failure a
/// message and/or the exception. A class, unlike the non-generic struct, so that ResultMessage can
/// be changed after the result is built.
/// </summary>
public sealed class OperationResult<T> : IOperationResult<T>
{
    public StatusOperation Status { get; }
    public string Message { get; }
    public Exception Exception { get; }
    public T Result { get; }

    /// <summary>
    /// Starts as the message the result was built with; callers may replace it.
    /// </summary>
    public string ResultMessage { get; set; }

    public bool IsSuccess => Status == StatusOperation.Success;

    public T Value => Result;

    /// <summary>
    /// An empty success without a value.
    /// </summary>
    public OperationResult() : this(StatusOperation.Success, null, default, null)
    {
    }

    public OperationResult(T result) : this(StatusOperation.Success, null, result, null)
    {
    }

    public OperationResult(T result, string resultMessage) : this(StatusOperation.Success, null, result, resultMessage)
    {
    }

    public OperationResult(StatusOperation status, string message) : this(status, null, default, message)
    {
    }

    public OperationResult(StatusOperation status, T result) : this(status, null, result, null)
    {
    }

    public OperationResult(StatusOperation status, Exception exception, T result = default)
        : this(status, exception, result, null)
    {
    }

    public OperationResult(StatusOperation status, Exception exception, string message)
        : this(status, exception, default, message)
    {
    }

    /// <summary>
    /// An exception always means Exception status, as in the non-generic result.
    /// </summary>
    public OperationResult(Exception exception) : this(StatusOperation.Exception, exception, default, null)
    {
    }

    public OperationResult(string message, Exception exception) : this(StatusOperation.Exception, exception, default, message)
    {
    }

    public static OperationResult<T> Success(T result) => new(result);

    public static OperationResult<T> Error(string message) => new(StatusOperation.Exception, message);

    public static OperationResult<T> Error(Exception exception) => new(exception);

    public static OperationResult<T> Error(string message, Exception exception) => new(message, exception);

    /// <summary>
    /// A result without a value (typically a failure) becomes a typed result with the same status,
    /// message and exception and no value.
    /// </summary>
    public static implicit operator OperationResult<T>(OperationResult result) =>
        new(result.Status, result.Exception, default, result.Message);

    /// <summary>
    /// A plain value returned where a result is expected is a success carrying it.
    /// </summary>
    public static implicit operator OperationResult<T>(T result) => new(result);

    /// <summary>
    /// The same status, exception and message without the value (to hand a failure on).
    /// </summary>
    public OperationResult ToResult() => new(Status, Exception, Message);

    private OperationResult(StatusOperation status, Exception exception, T result, string message)
    {
        Status = status;
        Exception = exception;
        Result = result;
        Message = message;
        ResultMessage = message;
    }
}
