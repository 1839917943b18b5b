/*
 * Disposes an optional async resource, or returns an already completed ValueTask when it is null.
 */
namespace ZaldeTec.Core.Infrastructure.Extensions;

public static class IAsyncDisposableExtensions
{
    public static ValueTask DisposeIfNotNullAsync(this IAsyncDisposable? disposable)
    {
        return disposable == null
            ? ValueTask.CompletedTask
            : disposable.DisposeAsync();
    }
}
