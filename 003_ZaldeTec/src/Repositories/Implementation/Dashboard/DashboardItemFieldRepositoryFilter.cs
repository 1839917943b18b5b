/*
 * Describes optional criteria for querying dashboard item fields and turns them into predicate
 * expressions over DashboardItemField, pairing each filter property with the entity member it
 * constrains.
 */
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities.DataConfigs;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;

namespace ZaldeTec.Repositories.Implementation.Dashboard;

public sealed record DashboardItemFieldRepositoryFilter : IQueryFilter<DashboardItemField>
{
    public PropertyFilter<int>? DashboardItemId { get; set; }
    public PropertyFilter<bool>? IsSystem { get; set; }
    public PropertyFilter<int>? DashboardItemFieldId { get; set; }
    public StringFilter? FlatDataKey { get; set; }

    /// <summary>
    /// Builds the predicates via the Bind extension; each Add call links one optional filter to a
    /// selector on the entity.
    /// </summary>
    public IEnumerable<Expression<Func<DashboardItemField, bool>>> GetFilters()
        => this.Bind(bindings =>
        {
            bindings.Add(IsSystem, x => x.IsSystem);
            bindings.Add(DashboardItemId, x => x.DashboardItemId);
            // The filter named DashboardItemFieldId is matched against the entity's primary key
            // Id, not a member of the same name.
            bindings.Add(DashboardItemFieldId, x => x.Id);
            bindings.Add(FlatDataKey, x => x.FlatDataKey);
        });
}
