/*
 * Selects dashboard field data settings: GetFilters uses the Bind helper to turn the optional
 * DashboardIFieldId property into a predicate on each row's DashboardItemFieldId.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using ZaldeTec.Models.DataConfigsAdditional.FieldDataSettings;

namespace ZaldeTec.Repositories.Implementation.Dashboard;

public sealed class FieldSettingsRepositoryFilter : IQueryFilter<DashboardItemFieldBaseDataSettings>
{
    public PropertyFilter<int>? DashboardIFieldId { get; set; }
    public IEnumerable<Expression<Func<DashboardItemFieldBaseDataSettings, bool>>> GetFilters() => this.Bind(bindings =>
    {
        bindings.Add(DashboardIFieldId, x => x.DashboardItemFieldId);

    });
}
