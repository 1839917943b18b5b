using ZaldeTec.Services.Access.Checkers.Base.FilterNodes;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Services.Access.Checkers.Base
{
    /// <summary>
    /// Decorator that starts an activity from Traces.ZaldeTec around building the filter and
    /// returns the inner checker's result unchanged.
    /// </summary>
    public class TraceAccessCheckerDecorator<T, TId> : IAccessChecker<T, TId>
        where T : IEntity<TId>
    {
        private readonly IAccessChecker<T, TId> _inner;

        public TraceAccessCheckerDecorator(IAccessChecker<T, TId> inner)
        {
            _inner = inner;
        }

        public Task<FilterNode<T>?> GetFilterAsync(AllowOperationType accessOperation)
        {
            using var _ = Traces.ZaldeTec.StartActivity();
            return _inner.GetFilterAsync(accessOperation);
        }
    }
}
