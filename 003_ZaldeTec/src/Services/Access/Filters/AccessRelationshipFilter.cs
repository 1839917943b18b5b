/*
 * Holds optional conditions on stored access relationships by user, resource id, operation and
 * resource type, and turns them into predicate expressions through the Bind helper, pairing each
 * property with the entity column it constrains.
 */
using System.Linq.Expressions;

using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Services.Access.Filters;

public sealed record AccessRelationshipFilter : IQueryFilter<AccessRelationship>
{
    public StringFilter? UserId { set; get; }
    public StringFilter? ResourceId { set; get; }
    public PropertyFilter<AllowOperationType>? AllowOperation { set; get; }
    public PropertyFilter<ResourceType>? Resource { set; get; }

    public IEnumerable<Expression<Func<AccessRelationship, bool>>> GetFilters() =>
        this.Bind<AccessRelationship>(bindings =>
        {
            bindings.Add<string>(UserId, x => x.UserId);
            bindings.Add<AllowOperationType>(AllowOperation, x => x.AllowOperation);
            bindings.Add<ResourceType>(Resource, x => x.Resource);
            bindings.Add<string>(ResourceId, x => x.ResourceId);
        });
}
