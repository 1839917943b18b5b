/*
 * Adds EF Core eager loading to a query by its entity type, so owner and related navigation data
 * come back with the rows. The single method compares typeof(T) with a fixed list of entity types
 * and chains Include/ThenInclude calls for the matching one. ModelApplication and unlisted types
 * get the query back unchanged.
 */
using Microsoft.EntityFrameworkCore;
using System.Linq;
using Entities = ZaldeTec.Database.Entities;

namespace ZaldeTec.Services.Access.Checkers.Base
{
    public class IncludeService : IIncludeService
    {
        public IQueryable<T> AddNecessaryIncludes<T>(IQueryable<T> query) where T : class
        {
            IQueryable<T> result = query;
            var entityType = typeof(T);

            // Only the exact type matches; a subclass of an entity falls through to the unchanged
            // query.
            if (entityType == typeof(Entities.Directory))
            {
                // The as cast lets the lambda name a concrete-type member while T is still
                // generic; the branch check ensures T is that type.
                result = result.Include(d => (d as Entities.Directory).Owner);
            }
            else if (entityType == typeof(Entities.Dashboard))
            {
                // Loads three levels: the dashboard's application, that application's directory,
                // and the directory's owner.
                result = result.Include(d => (d as Entities.Dashboard).Owner)
                               .Include(d => (d as Entities.Dashboard).Application)
                                   .ThenInclude(app => app.Directory)
                                   .ThenInclude(dir => dir.Owner);
            }
            else if (entityType == typeof(Entities.Application))
            {
                result = result.Include(app => (app as Entities.Application).Owner)
                               .Include(app => (app as Entities.Application).Directory)
                                   .ThenInclude(dir => dir.Owner);
            }
            else if (entityType == typeof(Entities.ModelApplication))
                return result;
            else if (entityType == typeof(Entities.DataSet))
            {
                // Application directories are loaded through ApplicationDataSets, but those
                // directories' owners are not.
                result = result.Include(ds => (ds as Entities.DataSet).Owner)
                               .Include(ds => (ds as Entities.DataSet).DataSource)
                               .Include(ds => (ds as Entities.DataSet).ApplicationDataSets)
                                   .ThenInclude(ads => ads.Application)
                                   .ThenInclude(app => app.Directory)
                               .Include(ds => (ds as Entities.DataSet).Fields);
            }
            else if (entityType == typeof(Entities.Theme))
            {
                result = result.Include(t => (t as Entities.Theme).Owner);
            }
            else if (entityType == typeof(Entities.DataSource))
            {
                result = result.Include(ds => (ds as Entities.DataSource).Owner);
            }
            else if (entityType == typeof(Entities.Visualization))
            {
                result = result.Include(v => (v as Entities.Visualization).Owner);
            }

            return result;
        }
    }
}
