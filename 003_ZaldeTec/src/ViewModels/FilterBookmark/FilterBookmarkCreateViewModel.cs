/*
 * Input for creating a filter bookmark: name, description, application, optional dashboard,
 * visibility flags, and filters grouped as a list of lists of data config items.
 */
using ZaldeTec.Core.SerializationTypes.DashboardItem;

namespace ZaldeTec.ViewModels.FilterBookmark
{
    public sealed record FilterBookmarkCreateViewModel
    {
        public string Name { get; set; }
        public string Description { get; set; }

        public Guid ApplicationId { get; set; }

        public int? DashboardId { get; set; }

        public bool IsPublic { get; set; }
        public bool IsHidden { get; set; }

        public List<List<DataConfigItem>> Filters { get; set; }        
    }
}
