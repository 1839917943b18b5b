/*
 * Builds predicates over dashboard item view settings from two property filters, binding one to
 * the item id and the other to the dashboard id of the owning item.
 */
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Models.DataConfigsAdditional.ViewSettings;

namespace ZaldeTec.Repositories.Implementation.Dashboard;

public sealed class DashboardItemViewSettingsRepositoryFilter : IQueryFilter<DashboardItemBaseViewSettings>
{
    public PropertyFilter<int> DashboardItemId { get; set; }
    
    public PropertyFilter<int> DashboardId { get; set; }
    
    public IEnumerable<Expression<Func<DashboardItemBaseViewSettings, bool>>> GetFilters()
    {
        return this.Bind(bindings =>
        {
            bindings.Add(DashboardItemId, x => x.DashboardItemId);
            // Reaches through the navigation, so this tests the parent item's dashboard rather
            // than a column on the settings row.
            bindings.Add(DashboardId, x => x.DashboardItem.DashboardId);
        });
    }
}
