/*
 * Selects parent-child expression links. A link can be matched by parent or child id through
 * PropertyFilter, or by the linked expressions' titles through StringFilter. Bind turns each
 * filter into an expression over NestedExpressionReference, and the repository applies these
 * through ApplyFilter for both reads and range deletes.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities.DataConfigs;
using System.Linq.Expressions;

namespace ZaldeTec.Repositories.Implementation.Exppression;

public sealed record NestedExpressionReferenceRepositoryFilter : IQueryFilter<NestedExpressionReference>
{
    public PropertyFilter<int> ParentId { get; set; } = default;

    public StringFilter ParentTitle { get; set; } = default;

    public PropertyFilter<int> ChildId { get; set; } = default;

    public StringFilter ChildTitle { get; set; } = default;

    public IEnumerable<Expression<Func<NestedExpressionReference, bool>>> GetFilters()
    {
        return (this).Bind(bindings =>
        {
            bindings.Add(ParentId, x => x.ParentId);
            // The title filters reach through the Parent and Child navigations, so they test the
            // linked expressions' Title rather than a column on the link row itself.
            bindings.Add(ParentTitle, x => x.Parent.Title);
            bindings.Add(ChildId, x => x.ChildId);
            bindings.Add(ChildTitle, x => x.Child.Title);
        });
    }
}
