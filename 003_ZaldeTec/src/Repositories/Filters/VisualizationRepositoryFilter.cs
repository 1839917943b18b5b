/*
 * Holds an optional identifier criterion for querying Visualization records and turns it into
 * predicate expressions through Bind.
 */
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Repositories.Filters;

public sealed record VisualizationRepositoryFilter : IQueryFilter<Visualization>
{
    public PropertyFilter<int>? Id { get; set; }

    public IEnumerable<Expression<Func<Visualization, bool>>> GetFilters()
    {
        return this.Bind(
            bindings =>
            {
                // The selector ties the Id filter to the entity's Id column.
                bindings.Add(Id, x => x.Id);
            });
    }
}
