/*
 * Wraps another IAccessCheckerFacade so that its asynchronous access-check calls run inside a
 * trace events log scope labelled with a reason string. Each Task-returning member builds a lambda
 * that forwards its arguments unchanged to the wrapped facade and hands it to ExecuteAsync.
 * ExecuteAsync opens the scope, awaits the call, and closes the scope once the result is ready.
 * The synchronous directory check forwards directly with no scope. WithUser and WithTrace return
 * new decorators, so the logger and reason carry over to derived facades; the decorator holds no
 * mutable state.
 */
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.Entities;
using Directory = ZaldeTec.Database.Entities.Directory;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;

namespace ZaldeTec.Services.Access.Checkers.Base
{
    /// <summary>
    /// Adds no access logic of its own: every result, and every exception thrown by the wrapped
    /// facade, comes back exactly as _inner produced it.
    /// </summary>
    public sealed class AccessCheckerFacadeTraceDecorator : IAccessCheckerFacade
    {
        /// <summary>
        /// Facade that does the real checks; in WithUser it is replaced by the inner facade's own
        /// user-bound copy before rewrapping.
        /// </summary>
        private readonly IAccessCheckerFacade _inner;
        /// <summary>
        /// Optional; when it is null, ExecuteAsync opens no scope and only awaits the operation, so
        /// the decorator acts as a plain pass-through.
        /// </summary>
        private readonly ITraceEventsLogger<TraceEventsLog>? _traceEventsLogger;
        /// <summary>
        /// Label for the derived scope; WithTrace replaces it and WithUser passes it unchanged into
        /// the new decorator.
        /// </summary>
        private readonly string? _traceReason;

        public AccessCheckerFacadeTraceDecorator(
            IAccessCheckerFacade inner,
            ITraceEventsLogger<TraceEventsLog>? traceEventsLogger,
            string? traceReason)
        {
            _inner = inner;
            _traceEventsLogger = traceEventsLogger;
            _traceReason = traceReason;
        }

        /// <summary>
        /// Shared by all async members; the operation is a deferred lambda, so the inner call
        /// starts only after the scope has been opened.
        /// </summary>
        private async Task<TResult> ExecuteAsync<TResult>(Func<Task<TResult>> operation)
        {
            // When no logger is set, the null-conditional call yields null, and a using
            // declaration over null does nothing on exit, so no scope exists in that case.
            using var _ = _traceEventsLogger?.DeriveTraceEventsLogScope(_traceReason!);

            // Awaiting here keeps the scope open until the inner call has fully completed;
            // returning the task without awaiting would dispose the scope as soon as ExecuteAsync
            // returned, while the inner work could still be running.
            return await operation();
        }

        /// <summary>
        /// Each overload below passes its own arguments, including the cancellation token,
        /// unchanged to the same overload of _inner.
        /// </summary>
        public Task<bool> CheckAsync(int resourceId, ResourceType resourceType, AllowOperationType accessOperation, CancellationToken cToken = default) =>
            ExecuteAsync(() => _inner.CheckAsync(resourceId, resourceType, accessOperation, cToken));

        public Task<bool> CheckAsync<T, TId>(T resource, AllowOperationType accessOperation, CancellationToken cToken = default) where T : class, IEntity<TId> =>
            ExecuteAsync(() => _inner.CheckAsync<T, TId>(resource, accessOperation, cToken));

        public Task<bool> CheckAsync<T, TId>(AllowOperationType accessOperation, T? resource = null, CancellationToken cToken = default) where T : class, IEntity<TId> =>
            ExecuteAsync(() => _inner.CheckAsync<T, TId>(accessOperation, resource, cToken));

        public Task<bool> CheckAsync<T, TId>(TId resourceId, AllowOperationType accessOperation, CancellationToken cToken = default) where T : class, IEntity<TId> =>
            ExecuteAsync(() => _inner.CheckAsync<T, TId>(resourceId, accessOperation, cToken));

        public Task<bool> CheckCreateAsync<T, TId>(T resource, CancellationToken cToken = default) where T : class, IEntity<TId> =>
            ExecuteAsync(() => _inner.CheckCreateAsync<T, TId>(resource, cToken));

        public Task<bool> CheckAllAccessResourcesAsync<T, TId>(IEnumerable<T> resources, AllowOperationType accessOperation, CancellationToken cToken = default) where T : class, IEntity<TId> =>
            ExecuteAsync(() => _inner.CheckAllAccessResourcesAsync<T, TId>(resources, accessOperation, cToken));

        public Task<bool> CheckAllAccessResourcesAsync<T, TId>(IEnumerable<TId> resourcesIds, AllowOperationType accessOperation, CancellationToken cToken = default) where T : class, IEntity<TId> =>
            ExecuteAsync(() => _inner.CheckAllAccessResourcesAsync<T, TId>(resourcesIds, accessOperation, cToken));

        /// <summary>
        /// The query is built inside the scope, but it is enumerated later by the caller, after the
        /// scope is disposed, so only query construction is traced.
        /// </summary>
        public Task<IQueryable<T>> AddAccessFilterAsync<T, TId>(IQueryable<T> resourcesQuery, AllowOperationType accessOperation, CancellationToken cToken = default) where T : class, IEntity<TId> =>
            ExecuteAsync(() => _inner.AddAccessFilterAsync<T, TId>(resourcesQuery, accessOperation, cToken));

        public Task<IQueryable<Modifiers<T>>> WithModifiers<T, TId>(IQueryable<T> resourcesQuery, CancellationToken cToken = default) where T : class, IEntity<TId> =>
            ExecuteAsync(() => _inner.WithModifiers<T, TId>(resourcesQuery, cToken));

        public Task<IEnumerable<T>> AddAccessFilterAsync<T, TId>(IEnumerable<T> resources, AllowOperationType accessOperation, CancellationToken cToken = default) where T : class, IEntity<TId> =>
            ExecuteAsync(() => _inner.AddAccessFilterAsync<T, TId>(resources, accessOperation, cToken));

        public Task<IQueryable<T>> GetAccessibleResourcesAsync<T, TId>(AllowOperationType accessOperation, CancellationToken cToken = default) where T : class, IEntity<TId> =>
            ExecuteAsync(() => _inner.GetAccessibleResourcesAsync<T, TId>(accessOperation, cToken));

        public Task<IQueryable<T>> GetAccessibleResourcesAsync<T, TId>(IEnumerable<TId> resourcesIds, AllowOperationType accessOperation, CancellationToken cToken = default) where T : class, IEntity<TId> =>
            ExecuteAsync(() => _inner.GetAccessibleResourcesAsync<T, TId>(resourcesIds, accessOperation, cToken));

        public Task<IDictionary<T, IEnumerable<AllowOperationType>>> GetAccessOperationsAsync<T, TId>(IQueryable<T> resources, CancellationToken cToken = default) where T : class, IEntity<TId> =>
            ExecuteAsync(() => _inner.GetAccessOperationsAsync<T, TId>(resources, cToken));

        public Task<IDictionary<T, IEnumerable<AllowOperationType>>> GetAccessOperationsAsync<T, TId>(IEnumerable<TId> resourcesIds, CancellationToken cToken = default) where T : class, IEntity<TId> =>
            ExecuteAsync(() => _inner.GetAccessOperationsAsync<T, TId>(resourcesIds, cToken));

        public Task<string> GetAccessOperationsStringAsync<T, TId>(T resource, CancellationToken cToken = default) where T : class, IEntity<TId> =>
            ExecuteAsync(() => _inner.GetAccessOperationsStringAsync<T, TId>(resource, cToken));

        public Task<string> GetAccessOperationsStringAsync<T, TId>(TId resourceId, CancellationToken cToken = default) where T : class, IEntity<TId> =>
            ExecuteAsync(() => _inner.GetAccessOperationsStringAsync<T, TId>(resourceId, cToken));

        public Task<IDictionary<T, string>> GetAccessOperationsStringAsync<T, TId>(IQueryable<T> resources, CancellationToken cToken = default) where T : class, IEntity<TId> =>
            ExecuteAsync(() => _inner.GetAccessOperationsStringAsync<T, TId>(resources, cToken));

        public Task<IDictionary<T, string>> GetAccessOperationsStringAsync<T, TId>(IEnumerable<T> resources, CancellationToken cToken = default) where T : class, IEntity<TId> =>
            ExecuteAsync(() => _inner.GetAccessOperationsStringAsync<T, TId>(resources, cToken));

        public Task<IDictionary<TId, string>> GetAccessOperationsStringWithIdAsync<T, TId>(IEnumerable<T> resources, CancellationToken cToken = default) where T : class, IEntity<TId> =>
            ExecuteAsync(() => _inner.GetAccessOperationsStringWithIdAsync<T, TId>(resources, cToken));

        public Task<IEnumerable<string>> FilterUsersIdsByResourceAcessAsync<T, TId>(
            IEnumerable<string> usersIds, TId resourceId, AllowOperationType accessOperation, CancellationToken cToken = default) where T : class, IEntity<TId> =>
            ExecuteAsync(() => _inner.FilterUsersIdsByResourceAcessAsync<T, TId>(usersIds, resourceId, accessOperation, cToken));

        public Task<bool> IsDirectoryAccessibleAsPersonal(Directory directory) =>
            ExecuteAsync(() => _inner.IsDirectoryAccessibleAsPersonal(directory));

        /// <summary>
        /// Returns bool synchronously, so it does not go through ExecuteAsync and no trace scope is
        /// opened for it.
        /// </summary>
        public bool IsDirectoryAccessibleAsPersonal(IDirectoryInfoForCheckPersonal directoryInfo, string userId) =>
            _inner.IsDirectoryAccessibleAsPersonal(directoryInfo, userId);

        public Task<bool> IsDirectoryAccessibleAsPersonalAsync(IDirectoryInfoForCheckPersonal directoryInfo, CancellationToken cToken = default) =>
            ExecuteAsync(() => _inner.IsDirectoryAccessibleAsPersonalAsync(directoryInfo, cToken));

        public Task<List<TId>> GetInaccessibleResourceIdsAsync<T, TId>(IEnumerable<TId> resourceIds, AllowOperationType accessOperation, string? userId = null, CancellationToken cToken = default) where T : class, IEntity<TId> =>
            ExecuteAsync(() => _inner.GetInaccessibleResourceIdsAsync<T, TId>(resourceIds, accessOperation, userId, cToken));

        /// <summary>
        /// Binds the inner facade to the given user and wraps the result again, so a user-specific
        /// facade keeps the same logger and reason.
        /// </summary>
        public IAccessCheckerFacade WithUser(string? userId) =>
            new AccessCheckerFacadeTraceDecorator(_inner.WithUser(userId), _traceEventsLogger, _traceReason);

        /// <summary>
        /// Keeps the same inner facade and logger and swaps only the reason; the inner facade's own
        /// WithTrace is not called, and the default text is used when no argument is given.
        /// </summary>
        public IAccessCheckerFacade WithTrace(string reason = "Check access permissions") =>
            new AccessCheckerFacadeTraceDecorator(_inner, _traceEventsLogger, reason);
    }
}
