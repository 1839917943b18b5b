/*
 * Applies a filter written for one type to another type by mapping through a selector expression.
 * GetExpression passes the source node's predicate and the selector to
 * ExpressionsCombinerHelper.TransformTo. GetTree compiles the selector, evaluates the source tree
 * on the selected value, and wraps that result as the proxy's single child, so the proxy's result
 * equals its child's.
 */
using System.Linq.Expressions;

using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Infrastructure.Helpers;

namespace ZaldeTec.Services.Access.Checkers.Base.FilterNodes
{
    public record ProxyFilterNode<TTarget, TSource> : FilterNode<TTarget>
    {
        private readonly FilterNode<TSource> _sourceNode;

        private readonly Expression<Func<TTarget, TSource>> _selector;

        private readonly string _text;

        public ProxyFilterNode(
            string text,
            FilterNode<TSource> sourceNode,
            Expression<Func<TTarget, TSource>> selector)
        {
            _text = text;
            _sourceNode = sourceNode;
            _selector = selector;
        }

        public override Expression<Func<TTarget, bool>> GetExpression() =>
            ExpressionsCombinerHelper.TransformTo(_sourceNode.GetExpression(), _selector);

        public override ComputedFilterNode GetTree(TTarget target)
        {
            var source = _selector.Compile()(target);
            var child = _sourceNode.GetTree(source);

            return new ComputedFilterNode
            {
                Text = Text,
                SecurityRule = SecurityRule,
                OperationType = OperationType,
                Type = FilterNodeType.Proxy,
                Result = child.Result,
                Children = [child]
            };
        }

        public override string Text => _text;

        /// <summary>
        /// The constructor never sets this or OperationType. They stay null unless given in an
        /// object initializer or a with expression.
        /// </summary>
        public override SecurityRule SecurityRule { get; init; }

        public override AllowOperationType? OperationType { get; init; }
    }
}
