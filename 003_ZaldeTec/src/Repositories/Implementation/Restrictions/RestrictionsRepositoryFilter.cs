/*
 * Holds the filter criteria for querying Restriction entities; GetFilters pairs each property
 * filter with the Restriction property it constrains and returns the resulting predicate
 * expressions.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Entities;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace ZaldeTec.Repositories.Implementation.Restrictions;

public sealed record RestrictionsRepositoryFilter : IQueryFilter<Restriction>
{
    /// <summary>
    /// Each filter starts null despite its non-nullable type, because default! only silences the
    /// compiler warning.
    /// </summary>
    public PropertyFilter<int> ApplicationId { get; set; } = default!;
    public PropertyFilter<bool> IsEnabled { get; set; } = default!;
    public PropertyFilter<IEnumerable<DataConfigItem>> OmitFilter { get; set; } = default!;

    public IEnumerable<Expression<Func<Restriction, bool>>> GetFilters()
        => this.Bind(bindings =>
        {
            // Each binding links a filter to the entity property selector it is applied to.
            bindings.Add(ApplicationId, x => x.ApplicationId);
            bindings.Add(IsEnabled, x => x.IsEnabled);
            bindings.Add(OmitFilter, x => x.OmitFilter);
        });
}
