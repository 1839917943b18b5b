/*
 * Filters DashboardItemDataSettings queries by Id and DashboardItemId. The repository uses it for
 * both reads and deletes, through ApplyFilter.
 */
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Models.DataConfigsAdditional.DashboardItemDataSetting;

namespace ZaldeTec.Repositories.Implementation.Dashboard;

public sealed class DashboardItemDataSettingsRepositoryQueryFilter
    : IQueryFilter<DashboardItemDataSettings>
{
    public PropertyFilter<int> DashboardItemId { get; set; }

    public PropertyFilter<int> Id { get; set; }

    /// <summary>
    /// Binds each PropertyFilter to the entity property it tests, so ApplyFilter can turn them into
    /// where-expressions.
    /// </summary>
    public IEnumerable<Expression<Func<DashboardItemDataSettings, bool>>> GetFilters()
     => this.Bind<DashboardItemDataSettings>(bindings =>
     {
         bindings.Add(Id, x => x.Id);
         bindings.Add(DashboardItemId, x => x.DashboardItemId);
     });
}
