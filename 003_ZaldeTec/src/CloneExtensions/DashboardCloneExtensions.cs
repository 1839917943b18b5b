/*
 * Copies a dashboard's own settings into a new Dashboard with a default Id, empty Items and
 * FilterBookmarks, and the source Id kept in OriginalId.
 */
using ZaldeTec.Database.Entities;

namespace ZaldeTec.CloneExtensions
{
    public static class DashboardCloneExtensions
    {
        public static Dashboard Clone(this Dashboard dashboard)
        {
            // ApplicationId is left at its default, so the copy belongs to no application until
            // one is assigned.
            return new Dashboard
            {
                Id = default,
                Name = dashboard.Name,
                Description = dashboard.Description,
                Icon = dashboard.Icon,
                Type = dashboard.Type,
                IsPublic = dashboard.IsPublic,
                ApplicationId = default,
                OwnerId = dashboard.OwnerId,
                SortOrder = dashboard.SortOrder,
                Items = new(),
                FilterBookmarks = new(),
                OriginalId = dashboard.Id,
            };
        }
    }
}
