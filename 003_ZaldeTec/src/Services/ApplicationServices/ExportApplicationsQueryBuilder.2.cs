/*
 * Extension methods that add eager loading to application queries used for export. Each follows
 * two paths, through the application's data sets to their data source and through its direct data
 * sources, so that related data is loaded whichever way a source is linked.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Models;
using System.Linq.Expressions;
using System.Linq;

namespace ZaldeTec.Services.ApplicationServices;

public static class ExportApplicationsQueryBuilder
{
    /// <summary>
    /// Both paths end at each data source's DataSets, and map chooses which navigation of DataSet
    /// is loaded as the final level.
    /// </summary>
    public static IQueryable<Application> IncludeDataSourcesSetsRelatedEntities<T>(this IQueryable<Application> query, Expression<System.Func<DataSet, T>> map)
        => query
            .Include(a => a.ApplicationDataSets)
            .ThenInclude(ads => ads.DataSet)
            .ThenInclude(ds => ds.DataSource)
            .ThenInclude(d => d.DataSets)
            .ThenInclude(map)
            .Include(a => a.ApplicationDataSources)
            .ThenInclude(ads => ads.DataSource)
            .ThenInclude(d => d.DataSets)
            .ThenInclude(map);
    /// <summary>
    /// Follows the same two paths but loads each data source's Parameters.
    /// </summary>
    public static IQueryable<Application> IncludeDataSourcesParameters(this IQueryable<Application> query)
        => query
            .Include(a => a.ApplicationDataSets)
            .ThenInclude(ads => ads.DataSet)
            .ThenInclude(ds => ds.DataSource)
            .ThenInclude(d => d.Parameters)
            .Include(a => a.ApplicationDataSources)
            .ThenInclude(ads => ads.DataSource)
            .ThenInclude(d => d.Parameters);
}
