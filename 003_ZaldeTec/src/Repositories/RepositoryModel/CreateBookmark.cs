using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Repositories.RepositoryModel
{
    public abstract record CreateBookmark : CreateSettingAction
    {
        /// <summary>
        /// Every bookmark action gets type Bookmark here; derived records only add their
        /// target id.
        /// </summary>
        protected CreateBookmark(int filterBookmarkId)
        {
            FilterBookmarkId = filterBookmarkId;
            DashboardItemActionType = DashboardItemActionType.Bookmark;
        }
        public int FilterBookmarkId { get; set; }
    }
}
