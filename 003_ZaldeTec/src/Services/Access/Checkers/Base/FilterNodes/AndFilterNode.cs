/*
 * Represents a conjunction in an access filter tree: the node holds child filter nodes and
 * combines them in two ways. GetTree evaluates every child against one object and records their
 * results for inspection, while GetExpression joins the children's predicates into one expression
 * that a query can apply.
 */
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using System.Linq.Expressions;
using System.Text;

namespace ZaldeTec.Services.Access.Checkers.Base.FilterNodes
{
    public sealed record AndFilterNode<T> : FilterNode<T>
    {
        public FilterNode<T>[] Children { get; init; }

        public override string Text { get; }

        public override SecurityRule? SecurityRule { get; init; }

        public override AllowOperationType? OperationType { get; init; }

        public AndFilterNode(string text, FilterNode<T>[] children)
        {
            Text = text;
            Children = children;
            SecurityRule = null;
            OperationType = null;
        }

        /// <summary>
        /// Labels the node with the rule's name, so the computed tree shows which rule each And
        /// group came from.
        /// </summary>
        public AndFilterNode(SecurityRule rule, AllowOperationType operationType, FilterNode<T>[] children)
        {
            SecurityRule = rule;
            OperationType = operationType;
            Text = rule.Name;
            Children = children;
        }

        /// <summary>
        /// Builds the full computed subtree before combining, so every child is evaluated even
        /// after one fails; with no children All returns true.
        /// </summary>
        public override ComputedFilterNode GetTree(T o)
        {
            var children = Children
                .Select(c => c.GetTree(o))
                .ToArray();

            var computed = new ComputedFilterNode()
            {
                Text = Text,
                SecurityRule = SecurityRule,
                OperationType = OperationType,
                Type = FilterNodeType.And,
                Result = children.All(c => c.Result),
                Children = children
            };

            return computed;
        }

        public override Expression<Func<T, bool>> GetExpression()
        {
            // LinqKit's starter holds false only as a default: the first And replaces it with that
            // child's predicate, and each later And joins one more child.
            var expression = LinqKit.PredicateBuilder.New<T>(false);

            foreach (var child in Children)
            {
                expression = expression.And(child.GetExpression());
            }

            return expression;
        }

        public override string ToString()
        {
            var builder = new StringBuilder();

            builder.Append("AndFilterNode");

            builder.Append(" { ");

            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }

            builder.Append('}');

            return builder.ToString();
        }

        /// <summary>
        /// Extends the record's generated member printing: a comma follows the base members only
        /// when the base wrote any, and then Children is appended as a single object.
        /// </summary>
        protected override bool PrintMembers(StringBuilder builder)
        {
            if (base.PrintMembers(builder))
            {
                builder.Append(", ");
            }

            builder.Append("Children = ");
            builder.Append(Children);

            return true;
        }
    }
}
