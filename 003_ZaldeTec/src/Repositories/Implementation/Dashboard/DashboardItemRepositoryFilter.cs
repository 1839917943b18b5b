/*
 * Builds the query predicates for dashboard items from up to three optional criteria: dashboard
 * id, application id and graph type. Each criterion is a PropertyFilter held in a property.
 * GetFilters binds each one to the entity value it tests. The constructor fills a property with an
 * Equal filter only when its argument has a value.
 */
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;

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
            // Items are matched by the application of their parent dashboard, reached through the
            // Dashboard navigation.
            bindings.Add(ApplicationId, x => x.Dashboard.ApplicationId);
            // The cast gives the selector the result type GraphType, so it agrees with the type
            // parameter of PropertyFilter<GraphType>.
            bindings.Add(GraphType, x => (GraphType)x.GraphType);
        });
    }

    public DashboardItemRepositoryFilter(int? dashboardId = null, int? applicationId = null, GraphType? graphType = null)
    {
        // An argument left null leaves its property unset, so the caller can choose to constrain
        // on any subset of the three values.
        if (dashboardId.HasValue)
        {
            DashboardId = new PropertyFilter<int> { Equal = dashboardId.Value };
        }

        if (applicationId.HasValue)
        {
            ApplicationId = new PropertyFilter<int> { Equal = applicationId.Value };
        }

        if (graphType.HasValue)
        {
            GraphType = new PropertyFilter<GraphType> { Equal = graphType.Value };
        }



    }
}
