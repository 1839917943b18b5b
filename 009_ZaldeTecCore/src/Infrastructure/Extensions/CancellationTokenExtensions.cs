namespace ZaldeTec.Core.Infrastructure.Extensions;

public static class CancellationTokenExtensions
{
    /// <summary>
    /// Throws an OperationCanceledException if cancellation has been requested.
    /// </summary>
    /// <param name="cToken">Cancellation token</param>
    public static void CheckCancellationRequest(this CancellationToken cToken)
    {
        // Behaves the same as calling ThrowIfCancellationRequested directly. The check only skips
        // that call.
        if (cToken.IsCancellationRequested)
        {
            cToken.ThrowIfCancellationRequested();
        }
    }
}
