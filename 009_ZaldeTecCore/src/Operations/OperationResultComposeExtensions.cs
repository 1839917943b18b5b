namespace ZaldeTec.Core.Operations;

/// <summary>
/// Chains a step onto a result: the step runs on the result only when it succeeded.
/// </summary>
public static class OperationResultComposeExtensions
{
    /// <summary>
    /// A failed source passes its status and exception on without running the step; an exception
    /// thrown by the step comes back as Exception.
    /// </summary>
    public static async Task<OperationResult<TResult>> Compose<T, TResult>(this IOperationResult<T> source,
        Func<T, Task<TResult>> next)
    {
        if (source.Status != StatusOperation.Success)
        {
            return source.Exception is null
                ? new OperationResult<TResult>(source.Status, default(TResult)!)
                : new OperationResult<TResult>(source.Status, source.Exception);
        }

        try
        {
            return OperationResult.Success(await next(source.Result));
        }
        catch (Exception e)
        {
            return OperationResult.Error<TResult>(e);
        }
    }
}
