/*
 * Checks and computes grid positions for dashboard items and deep-clones item trees. Coordinate
 * validation rejects a null dashboard or item list, negative origins and sizes below one, then
 * tests the rectangle against a boolean occupancy grid through CanPlaceRectangle, which both tests
 * and marks cells. Placement lookup scans each item's view settings for the largest Y plus Width.
 * Cloning walks child items depth-first and can record each original id against its copy.
 */
using ZaldeTec.CloneExtensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.Entities;
using ZaldeTec.Repositories.RepositoryModel;

namespace ZaldeTec.Helpers
{
    public static class DashboardItemsHelper
    {
        /// <summary>
        /// Failures come back as error results rather than thrown exceptions, and a dashboard with
        /// no items yields success(true) before any grid is built.
        /// </summary>
        public static OperationResult<bool> AreDashboardItemCoordinatesValid(
            int x,
            int y,
            int width,
            int height,
            Dashboard dashboard,
            int maxColumns)
        {
            if (dashboard is null)
            {
                return OperationResult.Error<bool>(new ArgumentNullException("dashboard is null"));
            }
            if (dashboard.Items is null)
            {
                return OperationResult.Error<bool>(new ArgumentNullException("Items field is null"));
            }

            if (x < 0 || y < 0)
            {
                return OperationResult.Error<bool>(new ArgumentException("Coordinates are less than 0"));
            }
            if (width < 1 || height < 1)
            {
                return OperationResult.Error<bool>(new ArgumentException("Height or width are less than 0"));
            }

            if (dashboard.Items.Count == 0)
            {
                return OperationResult.Success(true);
            }

            // Rows are fixed at 1000 and the grid is indexed [row, col], so y selects the row and
            // x the column.
            bool[,] grid = new bool[1000, maxColumns];

            foreach (DashboardItem item in dashboard.Items)
            {
                CanPlaceRectangle(grid, x, y, width, height, maxColumns, 1000);
            }

            return OperationResult.Success(CanPlaceRectangle(grid, x, y, width, height, maxColumns, 1000));
        }

        /// <summary>
        /// The far edge is exclusive: with maxColumns 12, x 10 and width 2 fit (10 + 2 = 12) but
        /// width 3 does not.
        /// </summary>
        private static bool CanPlaceRectangle(bool[,] grid, int x, int y, int width, int height, int maxColumns, int maxRows)
        {
            if (x < 0 || y < 0 || (x + width) > maxColumns || (y + height) > maxRows)
            {
                return false;
            }

            // This first pass only reads, so a rejected rectangle leaves the grid unchanged.
            for (int row = y; row < y + height; row++)
            {
                for (int col = x; col < x + width; col++)
                {
                    if (grid[row, col] == true)
                    {
                        return false;
                    }
                }
            }

            // Marking every covered cell means a later call over any of these cells returns false.
            for (int row = y; row < y + height; row++)
            {
                for (int col = x; col < x + width; col++)
                {
                    grid[row, col] = true;
                }
            }

            return true;
        }

        /// <summary>
        /// The x coordinate is always 0. The returned y is the largest Y + Width over the items'
        /// settings, or 0 with no items. For example, settings with Y 2, Width 3 and Y 4, Width 1
        /// give (0, 5).
        /// </summary>
        public static OperationResult<(int, int)> GetValidCoordinatesForDashboardItem(int width, int height, Dashboard dashboard, List<BaseViewSettingsRepositoryModel> viewSettings)
        {
            if (dashboard is null)
            {
                return OperationResult.Error<(int, int)>(new ArgumentNullException("dashboard is null"));
            }
            if (dashboard.Items is null)
            {
                return OperationResult.Error<(int, int)>(new ArgumentNullException("Items field is null"));
            }

            if (width < 1 || height < 1)
            {
                return OperationResult.Error<(int, int)>(new ArgumentException("Height or width are less than 0"));

            }

            int maxHeight = 0;

            foreach (var item in dashboard.Items)
            {
                // Every item needs a matching view setting, since First throws
                // InvalidOperationException when none matches.
                var itemsViewSettings = viewSettings.First(f => f.DashboardItemId == item.Id);

                if (itemsViewSettings.Y + itemsViewSettings.Width > maxHeight)
                {
                    maxHeight = itemsViewSettings.Y + itemsViewSettings.Width;
                }
            }

            return OperationResult.Success((0, maxHeight));
        }

        /// <summary>
        /// Returns a copy whose Dashboard is dupDashboard and whose children are fresh clones tied
        /// to the same dashboard.
        /// </summary>
        public static DashboardItem RecursiveCloneWithChildren(
            DashboardItem originalItem,
            Dashboard dupDashboard,
            IDictionary<int, DashboardItem>? originalToNewDashboardItemMapping = null)
        {
            ArgumentNullException.ThrowIfNull(originalItem, nameof(originalItem));
            ArgumentNullException.ThrowIfNull(dupDashboard, nameof(dupDashboard));

            var clone = originalItem.Clone();
            clone.Dashboard = dupDashboard;
            // The list is replaced so that the copy's children are only the new clones added
            // below.
            clone.ChildItems = new List<DashboardItem>();

            if (originalItem.ChildItems?.Count > 0)
            {
                foreach (var originalChild in originalItem.ChildItems)
                {
                    var clonedChild = RecursiveCloneWithChildren(originalChild, dupDashboard, originalToNewDashboardItemMapping);
                    clone.ChildItems.Add(clonedChild);
                }
            }

            if (originalToNewDashboardItemMapping != null)
            {
                // Children are recorded before their parent because the recursion returns first.
                // TryAdd keeps the first clone recorded for an id and ignores repeats.
                originalToNewDashboardItemMapping.TryAdd(originalItem.Id, clone);
            }

            return clone;
        }
    }
}
