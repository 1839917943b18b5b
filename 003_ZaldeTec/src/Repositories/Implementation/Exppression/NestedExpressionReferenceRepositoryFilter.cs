/*
 * Selects parent-child expression links by the id or title of either end, and GetFilters hands the
 * repository the resulting list of expressions.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities.DataConfigs;
using System.Linq.Expressions;

namespace ZaldeTec.Repositories.Implementation.Exppression
{
    /// <summary>
    ///     Фильтр <see cref="NestedExpressionReference"/>
    /// </summary>
    public sealed record NestedExpressionReferenceRepositoryFilter : IQueryFilter<NestedExpressionReference>
    {
        /// <summary>
        ///     Id родительского выражения
        /// </summary>
        public PropertyFilter<int> ParentId { get; set; }

        /// <summary>
        ///     Title родительского выражения
        /// </summary>
        public StringFilter ParentTitle { get; set; }

        /// <summary>
        ///     Id дочернего выражения
        /// </summary>
        public PropertyFilter<int> ChildId { get; set; }

        /// <summary>
        ///     Title дочернего выражения
        /// </summary>
        public StringFilter ChildTitle { get; set; }

        /// <inheritdoc />
        public IEnumerable<Expression<Func<NestedExpressionReference, bool>>> GetFilters()
            => this.Bind(bindings =>
            {
                // Each Add pairs a filter property with the entity member it constrains. The title
                // bindings reach through the Parent and Child navigations, so when they are set
                // the database query joins to the related rows.
                bindings.Add(ParentId, x => x.ParentId);
                bindings.Add(ParentTitle, x => x.Parent.Title);

                bindings.Add(ChildId, x => x.ChildId);
                bindings.Add(ChildTitle, x => x.Child.Title);
            });
    }
}
