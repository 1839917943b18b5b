using System.Linq.Expressions;

using LinqKit;

using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Services.Access.Checkers.Base.FilterNodes
{
    public abstract record FilterNode<T>
    {
        /// <summary>
        /// Human-readable text.
        /// </summary>
        public abstract string Text { get; }

        /// <summary>
        /// The rule at this node, if it belongs to the rule set.
        /// </summary>
        public abstract SecurityRule SecurityRule { get; init; }

        /// <summary>
        /// The type of operation for this rule, if it belongs to the rule set.
        /// </summary>
        public abstract AllowOperationType? OperationType { get; init; }

        /// <summary>
        /// Main method for constructing an expression to transfer to Linq.
        /// </summary>
        public abstract Expression<Func<T, bool>> GetExpression();

        /// <summary>
        /// Evaluates one in-memory object, while GetExpression gives a predicate for queries.
        /// </summary>
        public abstract ComputedFilterNode GetTree(T o);

        /// <summary>
        /// Each operator makes a new two-child node, so a &amp; b &amp; c nests as ((a &amp; b)
        /// &amp; c) rather than one flat node.
        /// </summary>
        public static FilterNode<T> operator &(FilterNode<T> left, FilterNode<T> right)
        {
            return new AndFilterNode<T>("И", [left, right]);
        }

        public static FilterNode<T> operator |(FilterNode<T> left, FilterNode<T> right)
        {
            return new OrFilterNode<T>("ИЛИ", [left, right]);
        }

        /// <summary>
        /// Builds the expression on every conversion unless the node is a CachedFilterNode.
        /// </summary>
        public static implicit operator Expression<Func<T, bool>>(FilterNode<T> node) => node.GetExpression();
    }
}
