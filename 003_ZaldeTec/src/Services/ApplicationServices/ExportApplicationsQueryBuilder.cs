/*
 * Extension methods that add eager-loading chains to an Application query. They reach data sources
 * along two paths: through the application's data sources, and through the parent data source of
 * each of its data sets.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using ZaldeTec.Database.Entities;
using System.Linq.Expressions;

namespace ZaldeTec.Services.ApplicationServices;

public static class ExportApplicationsQueryBuilder
{
    /// <summary>
    /// The caller's map chooses what to load under each DataSet. It is applied at the end of both
    /// paths, so data sets reached either way carry the same related data.
    /// </summary>
    public static IQueryable<Application> IncludeDataSourcesSetsRelatedEntities<T>(this IQueryable<Application> query, Expression<Func<DataSet, T>> map)
    {
        return query
            .Include((i) => ((List<ApplicationDataSource>)i.ApplicationDataSources))
            .ThenInclude(ti => ti.DataSource)
            .ThenInclude(ti => (List<DataSet>)ti.DataSets)
            .ThenInclude(map)
            .Include((i) => ((List<ApplicationDataSet>)i.ApplicationDataSets))
            .ThenInclude((i) => i.DataSet)
            .ThenInclude(ti => ti.DataSource)
            .ThenInclude(ti => ti.DataSets).ThenInclude(map);
    }

    public static IQueryable<Application> IncludeDataSourcesParameters(this IQueryable<Application> query)
    {
        return query
            .Include((i) => ((List<ApplicationDataSource>)i.ApplicationDataSources))
            .ThenInclude(ti => ti.DataSource)
            .ThenInclude(ti => (List<DataSourceParameter>)ti.Parameters)
            .Include((i) => ((List<ApplicationDataSet>)i.ApplicationDataSets))
            .ThenInclude((i) => i.DataSet)
            .ThenInclude(ti => ti.DataSource)
            .ThenInclude(ti => ti.Parameters);
    }
}
