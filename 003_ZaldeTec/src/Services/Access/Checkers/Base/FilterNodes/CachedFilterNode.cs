using System.Linq.Expressions;

using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Services.Access.Checkers.Base.FilterNodes
{
    /// <summary>
    /// Wraps another node so that its query expression is built at most once and then reused; tree
    /// evaluation is never cached.
    /// </summary>
    public sealed record CachedFilterNode<T> : FilterNode<T>
    {
        private readonly FilterNode<T> _innerNode;

        private Expression<Func<T, bool>> _cachedExpression;

        /// <summary>
        /// Alias to <see cref="FilterNode{T}.Text"/> of the inner node.
        /// </summary>
        public override string Text => _innerNode.Text;

        /// <summary>
        /// Alias to <see cref="FilterNode{T}.SecurityRule"/>'s result.
        /// </summary>
        public override SecurityRule SecurityRule
        {
            get => _innerNode.SecurityRule;
            // The rule always comes from the inner node, so assigning it in an object initializer
            // or a with expression throws NotSupportedException.
            init => throw new NotSupportedException();
        }

        /// <summary>
        /// Alias to <see cref="FilterNode{T}.OperationType"/>'s result.
        /// </summary>
        public override AllowOperationType? OperationType
        {
            get => _innerNode.OperationType;
            init => throw new NotSupportedException();
        }

        private readonly object _lock = new();

        /// <summary>
        /// Constructor for <see cref="CachedFilterNode{T}"/>.
        /// </summary>
        /// <param name="innerNode">The inner filter node.</param>
        public CachedFilterNode(FilterNode<T> innerNode)
        {
            ArgumentNullException.ThrowIfNull(innerNode);
            _innerNode = innerNode;
        }

        /// <summary>
        /// Retrieves the cached expression.
        /// </summary>
        /// <remarks>
        /// If it did not exist before, it calls the <see cref="FilterNode{T}.GetExpression"/> method of the inner filter node.
        /// </remarks>
        public override Expression<Func<T, bool>> GetExpression()
        {
            // The unlocked check skips the lock once the expression exists; the ??= inside the
            // lock makes concurrent first callers build it only once.
            if (_cachedExpression is null)
            {
                lock (_lock)
                {
                    _cachedExpression ??= _innerNode.GetExpression();
                }
            }

            return _cachedExpression;
        }

        /// <summary>
        /// Not cached, so each call evaluates the inner tree again.
        /// </summary>
        public override ComputedFilterNode GetTree(T o) => _innerNode.GetTree(o);
    }
}
