/*
 * Describes a stored filter bookmark as returned to callers, adding its id, dashboard name,
 * creation and modification times, modifier and owner to the creation fields; it has no IsHidden
 * or ApplicationId.
 */
using ZaldeTec.Core.SerializationTypes.DashboardItem;

namespace ZaldeTec.ViewModels.FilterBookmark
{
    public sealed record FilterBookmarksViewModel
    {
        public int Id { get; set; }

        public string Name { get; set; }
        public string Description { get; set; }

        public int? DashboardId { get; set; }
        public string DashboardName { get; set; }

        public bool IsPublic { get; set; }

        public List<List<DataConfigItem>> Filters { get; set; }

        public DateTime DateCreated { get; set; }
        public DateTime DateModified { get; set; }
        public string ModifiedBy { get; set; }

        public string Owner { get; set; }
       
    }
}
