using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.ViewModels.FilterBookmark
{
    /// <summary>
    /// A bookmark as just created: its filters in the nested-list shape of FilterBookmarksViewModel
    /// and the application under its external id.
    /// </summary>
    public sealed record FilterBookmarkCreateResponse
    {
        public int Id { get; set; }

        public string Name { get; set; }
        public string? Description { get; set; }

        public Guid ApplicationId { get; set; }

        public int? DashboardId { get; set; }
        public string? DashboardName { get; set; }

        public DirectoryType Type { get; set; }
        public bool IsHidden { get; set; }

        public List<List<DataConfigItem>> Filters { get; set; }
    }
}
