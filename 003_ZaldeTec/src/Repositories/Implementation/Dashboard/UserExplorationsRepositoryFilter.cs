/*
 * Holds optional filters on user explorations by dashboard item and owner id; GetFilters turns
 * them into predicate expressions over UserExploration for a query to apply.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Repositories.Implementation.Dashboard;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Text.Json;

namespace ZaldeTec.Repositories.Implementation.Dashboard;

public sealed record UserExplorationsRepositoryFilter : IQueryFilter<UserExploration>
{
    public PropertyFilter<int> DashboardItemId { get; init; }

    public PropertyFilter<string> OwnerId { get; init; }

    public IEnumerable<Expression<Func<UserExploration, bool>>> GetFilters()
    {
        return this.Bind<UserExploration>(bindings =>
        {
            // Each binding pairs a filter with the entity property it is tested against.
            bindings.Add(DashboardItemId, x => x.DashboardItemId);
            bindings.Add(OwnerId, x => x.OwnerId);
        });
    }
}
