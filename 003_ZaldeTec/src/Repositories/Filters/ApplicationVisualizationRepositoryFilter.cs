/*
 * Holds optional criteria for querying ApplicationVisualization records by user, application and
 * visualization identifiers, and turns them into predicate expressions through the Bind extension.
 */
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Repositories.Filters;

public sealed record ApplicationVisualizationRepositoryFilter : IQueryFilter<ApplicationVisualization>
{
    public PropertyFilter<string>? UserId { get; set; }
    public PropertyFilter<int>? ApplicationsId { get; set; }
    public PropertyFilter<int>? VisualizationsId { get; set; }

    public IEnumerable<Expression<Func<ApplicationVisualization, bool>>> GetFilters()
    {
        // Each filter is paired with a selector naming the entity property it constrains.
        return this.Bind(
            bindings =>
            {
                bindings.Add(UserId, x => x.UserId);
                bindings.Add(ApplicationsId, x => x.ApplicationsId);
                bindings.Add(VisualizationsId, x => x.VisualizationsId);
            });
    }
}
