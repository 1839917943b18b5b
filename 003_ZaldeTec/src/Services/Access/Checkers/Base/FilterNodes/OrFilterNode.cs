using System.Linq.Expressions;

using LinqKit;

using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Services.Access.Checkers.Base.FilterNodes
{
    /// <summary>
    /// Matches when any child matches; it may itself carry a rule so that the whole group counts as
    /// one rule.
    /// </summary>
    public sealed record OrFilterNode<T> : FilterNode<T>
    {
        /// <summary>
        /// Filter rule tree.
        /// </summary>
        public FilterNode<T>[] Children { get; init; }

        private readonly string _text;

        /// <summary>
        /// Or filter node constructor.
        /// </summary>
        /// <param name="text">Human-readable text.</param>
        /// <param name="children">Child filter nodes.</param>
        public OrFilterNode(string text, FilterNode<T>[] children)
        {
            _text = text;
            Children = children;
            // A null rule keeps this group out of EnumerateTrueRules, though its matching children
            // can still appear.
            SecurityRule = null;
            OperationType = null;
        }

        /// <summary>
        /// Or filter node constructor.
        /// </summary>
        /// <param name="rule">The rule at this node.</param>
        /// <param name="operationType">The action performed at this rule node.</param>
        /// <param name="children">Child filter nodes.</param>
        public OrFilterNode(SecurityRule rule, AllowOperationType operationType, FilterNode<T>[] children)
        {
            SecurityRule = rule;
            OperationType = operationType;
            // The rule must be non-null, since its Name is read here.
            _text = rule.Name;
            Children = children;
        }

        public override ComputedFilterNode GetTree(T o)
        {
            // Every child is evaluated, with no short-circuit, so the tree records each child's
            // outcome. With no children Any gives false.
            var items = Children.Select(c => c.GetTree(o)).ToArray();

            return new ComputedFilterNode
            {
                Text = Text,
                SecurityRule = SecurityRule,
                OperationType = OperationType,
                Type = FilterNodeType.Or,
                Result = items.Any(c => c.Result),
                Children = items,
            };
        }

        /// <summary>
        /// It outputs a filter expression generated from the rules tree.
        /// Starts with a false predicate and adds the expression of each element of <see cref="Children"/> to it with Or.
        /// </summary>
        public override Expression<Func<T, bool>> GetExpression()
        {
            // Starts as a false predicate that the first Or replaces; with no children the result
            // matches nothing, in line with GetTree's false.
            var expression = PredicateBuilder.New<T>();

            // Children must not be null; both this method and GetTree enumerate it.
            foreach (var child in Children)
            {
                expression = expression.Or(child.GetExpression());
            }

            return expression;
        }

        /// <summary>
        /// Alias for the text (or the rule name) passed in the constructor.
        /// </summary>
        public override string Text => _text;

        /// <summary>
        /// Alias for the value of <see cref="FilterNode{T}.SecurityRule"/> passed in the constructor.
        /// </summary>
        public override SecurityRule SecurityRule { get; init; }

        /// <summary>
        /// Alias for the value of <see cref="FilterNode{T}.OperationType"/> passed in the constructor.
        /// </summary>
        public override AllowOperationType? OperationType { get; init; }
    }
}
