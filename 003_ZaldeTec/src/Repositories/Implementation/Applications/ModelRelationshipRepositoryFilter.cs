/*
 * Builds query predicates for model relationships by binding the Id and ApplicationId property
 * filters to the matching properties of ModelRelationshipBase through the Bind extension.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities.ModelRelationships;

namespace ZaldeTec.Repositories.Implementation.Applications
{
    public sealed record ModelRelationshipRepositoryFilter : IQueryFilter<ModelRelationshipBase>
    {
        public PropertyFilter<int> Id { get; init; }

        public PropertyFilter<int> ApplicationId { get; init; }

        public IEnumerable<System.Linq.Expressions.Expression<Func<ModelRelationshipBase, bool>>> GetFilters() => this.Bind(bindings =>
        {
            bindings.Add(Id, x => x.Id);
            bindings.Add(ApplicationId, x => x.ApplicationId);
        });
    }
}
