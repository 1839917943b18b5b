/*
 * Groups filter bookmarks into two lists, shared and personal.
 */
namespace ZaldeTec.ViewModels.FilterBookmark
{
    public sealed record ListFilterBookmarkViewModel
    {
        public List<FilterBookmarksViewModel> Shared { get; set; }
        public List<FilterBookmarksViewModel> Personal { get; set; }
    }
}
