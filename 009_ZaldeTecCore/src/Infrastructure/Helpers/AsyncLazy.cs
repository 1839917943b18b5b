using System.Runtime.CompilerServices;

namespace ZaldeTec.Core.Infrastructure.Helpers;

/// <summary>
/// A value produced once by an async factory, started on first use and awaitable directly.
/// </summary>
public sealed class AsyncLazy<T> : Lazy<Task<T>>
{
    public AsyncLazy(Func<Task<T>> taskFactory) : base(() => Task.Run(taskFactory))
    {
    }

    public TaskAwaiter<T> GetAwaiter() => Value.GetAwaiter();
}
