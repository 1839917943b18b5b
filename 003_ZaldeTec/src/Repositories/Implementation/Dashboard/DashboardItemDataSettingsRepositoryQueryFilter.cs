/*
 * Selects DashboardItemDataSettings rows by Id and by DashboardItemId. GetFilters turns these
 * property filters into expressions on the entity, which the repository's ApplyFilter uses for
 * reads and deletes.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities.DataConfigsAdditional.DashboardItemDataSettings;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace ZaldeTec.Repositories.Implementation.Dashboard;

/// <inheritdoc />
public sealed class DashboardItemDataSettingsRepositoryQueryFilter : IQueryFilter<DashboardItemDataSettings>
{
    //If property value is null, then filter does not apply
    public PropertyFilter<int>? DashboardItemId { get; set; }
    public PropertyFilter<int>? Id { get; set; }

    /// <inheritdoc />
    public IEnumerable<Expression<Func<DashboardItemDataSettings, bool>>> GetFilters()
    {
        // Bind pairs each property filter with the entity member it is compared against.
        return this.Bind(bindings =>
        {
            bindings.Add(Id, x => x.Id);
            bindings.Add(DashboardItemId, x => x.DashboardItemId); 
        });
    }
}
