/*
 * Builds the predicate that narrows dashboards by application id, binding the single property
 * filter to the dashboard's ApplicationId. DashboardRepository.GetAllWhereAsync applies it through
 * ApplyFilter.
 */
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Models;

namespace ZaldeTec.Repositories.Implementation.Dashboard;

public sealed record DashboardRepositoryFilter : IQueryFilter<Models.Dashboard>
{
    public PropertyFilter<int> ApplicationId { get; set; }
    
    public IEnumerable<Expression<Func<Models.Dashboard, bool>>> GetFilters()
    {
        return this.Bind(bindings =>
        {
            bindings.Add(ApplicationId, x => x.ApplicationId);
        });
    }
}
