/*
 * Builds a new Application from an existing one by copying its descriptive fields and datasource
 * link, and resetting the Id, dates and child collections. The source Id and ExternalId are kept
 * in OriginalId and OriginalExternalId, and ModelState is rebuilt from the UsedNewQueryBuilder
 * flag rather than copied.
 */
using ZaldeTec.Database.Entities;
using ZaldeTec.Infrastructure.Helpers;

namespace ZaldeTec.CloneExtensions
{
    public static class ApplicationCloneExtensions
    {
        public static Application Clone(this Application application)
        {
            // Child collections start empty and ViewSettings starts as null, so no groups,
            // dashboards, data sources, data sets or bookmarks come along with this copy.
            return new Application
            {
                Id = default,
                Name = application.Name,
                Description = application.Description,
                Icon = application.Icon,
                DirectoryId = application.DirectoryId,
                ApplicationGroups = new(),
                Dashboards = new(),
                ApplicationDataSources = new(),
                ApplicationDataSets = new(),
                FilterBookmarks = new(),
                DatasourceId = application.DatasourceId,
                OriginalId = application.Id,
                OriginalExternalId = application.ExternalId,
                DateCreated = DateTime.UtcNow,
                DateModified = default,
                DatePublished = default,
                ViewSettings = null,
                FlatGraphConfigs = application.FlatGraphConfigs,
                UsedNewQueryBuilder = application.UsedNewQueryBuilder,
                ModelState = ApplicationHelper.GetDefaultModelState(application.UsedNewQueryBuilder)
            };
        }
    }
}
