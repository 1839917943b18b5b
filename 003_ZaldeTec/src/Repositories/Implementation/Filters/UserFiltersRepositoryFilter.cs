/*
 * Describes optional per-property conditions for querying UserFilter rows and turns them into
 * predicate expressions through Bind, pairing each condition with the entity member it tests.
 */
using System.Linq.Expressions;

using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities.DataConfigsAdditional.Filters;

namespace ZaldeTec.Repositories.Implementation.Filters;

public sealed record UserFiltersRepositoryFilter : IQueryFilter<UserFilter>
{
    public PropertyFilter<string> UserId { get; set; }

    public PropertyFilter<int> ApplicationId { get; set; }

    public PropertyFilter<int> DataSetFieldId { get; set; }

    public IEnumerable<Expression<Func<UserFilter, bool>>> GetFilters() => this
        .Bind(bindings =>
        {
            bindings.Add(this.UserId, filter => filter.UserId);
            bindings.Add(this.ApplicationId, filter => filter.ApplicationId);
            // This binding reaches through the Filter navigation, so its predicate compares a
            // column of the related filter row.
            bindings.Add(this.DataSetFieldId, filter => filter.Filter.DataSetFieldId);
        });
}
