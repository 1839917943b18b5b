/*
 * Holds optional criteria for querying DashboardItem rows. The constructor turns each supplied
 * argument into an equality PropertyFilter and leaves the others unset. GetFilters binds each
 * filter property to the entity member it is compared with.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using System.Linq.Expressions;

namespace ZaldeTec.Repositories.Implementation.Dashboard;

public class DashboardItemRepositoryFilter : IQueryFilter<DashboardItem>
{
    public PropertyFilter<int> DashboardId { get; set; }

    public PropertyFilter<int> ApplicationId { get; set; }

    public PropertyFilter<GraphType> GraphType { get; set; }

    public IEnumerable<Expression<Func<DashboardItem, bool>>> GetFilters()
    {
        return this.Bind(bindings =>
        {
            bindings.Add(DashboardId, x => x.DashboardId);
            // The application is reached through the item's Dashboard navigation, since the item
            // itself is not compared on an ApplicationId member.
            bindings.Add(ApplicationId, x => x.Dashboard.ApplicationId);
            // The entity's GraphType member is cast to the GraphType enum so that it can be
            // compared with a PropertyFilter<GraphType>.
            bindings.Add(GraphType, x => (GraphType)x.GraphType);
        });
    }

    /// <summary>
    /// For example, new DashboardItemRepositoryFilter(dashboardId: 5) sets only DashboardId.Equal =
    /// 5 and leaves ApplicationId and GraphType null. The public setters also allow criteria to be
    /// set after construction.
    /// </summary>
    public DashboardItemRepositoryFilter(
        int? dashboardId = null,
        int? applicationId = null,
        GraphType? graphType = null
    )
    {
        if (dashboardId.HasValue)
        {
            DashboardId = new PropertyFilter<int>
            {
                Equal = dashboardId.Value
            };
        }

        if (applicationId.HasValue)
        {
            ApplicationId = new PropertyFilter<int>
            {
                Equal = applicationId.Value
            };
        }

        if (graphType.HasValue)
        {
            GraphType = new PropertyFilter<GraphType>
            {
                Equal = graphType.Value
            };
        }
    }

}
