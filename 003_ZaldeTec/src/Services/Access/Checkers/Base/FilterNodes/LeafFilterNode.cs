using System.Linq.Expressions;

using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Services.Access.Checkers.Base.FilterNodes
{
    public sealed record LeafFilterNode<T> : FilterNode<T>
    {
        private readonly Expression<Func<T, bool>> _expression;

        private readonly string _text;

        public LeafFilterNode(string text, Expression<Func<T, bool>> expression)
        {
            _text = text;
            _expression = expression;
            // A null rule marks this leaf as a plain condition, so EnumerateTrueRules never yields
            // it.
            SecurityRule = null;
            OperationType = null;
        }

        public LeafFilterNode(SecurityRule rule, AllowOperationType operationType, Expression<Func<T, bool>> expression)
        {
            SecurityRule = rule;
            OperationType = operationType;
            // The rule must be non-null, since its Name is read here.
            _text = rule.Name;
            _expression = expression;
        }

        public override ComputedFilterNode GetTree(T o)
        {
            // The expression is compiled on every call, so checking many objects pays the compile
            // cost each time.
            return new ComputedFilterNode
            {
                Text = Text,
                SecurityRule = SecurityRule,
                OperationType = OperationType,
                Type = FilterNodeType.Leaf,
                Result = GetExpression().Compile()(o),
                Children = null,
            };
        }

        /// <summary>
        /// Alias for the expression passed in the constructor.
        /// </summary>
        public override Expression<Func<T, bool>> GetExpression() => _expression;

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
