/*
 * Checks and finds placements for dashboard items on a grid of occupied cells, and deep-clones
 * item trees onto another dashboard. AreDashboardItemCoordinatesValid validates its arguments and
 * then uses CanPlaceRectangle, which both tests a rectangle and marks its cells, so each call
 * changes what later calls on the same grid see. GetValidCoordinatesForDashboardItem returns
 * column 0 and a row computed from the view settings of the existing items.
 * RecursiveCloneWithChildren copies an item and its descendants depth-first and can record each
 * original id against its clone.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Models;
using ZaldeTec.Repositories.RepositoryModel;

namespace ZaldeTec.Helpers
{
    public static class DashboardItemsHelper
    {
        /// <summary>
        /// Failures come back as error results, not exceptions. An empty item list returns true
        /// before any bounds check, so a rectangle wider than maxColumns still passes on an empty
        /// dashboard.
        /// </summary>
        public static OperationResult<bool> AreDashboardItemCoordinatesValid(
            int x,
            int y,
            int width,
            int height,
            Dashboard dashboard,
            int maxColumns)
        {
            if (dashboard == null)
            {
                return OperationResult.Error<bool>(new ArgumentNullException("dashboard is null"));
            }

            if (dashboard.Items == null)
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

            // The grid is indexed [row, column] and has a fixed 1000 rows. A negative maxColumns
            // makes this allocation throw.
            var dashboardGrid = new bool[1000, maxColumns];

            foreach (var item in dashboard.Items)
            {
                CanPlaceRectangle(dashboardGrid, x, y, width, height, maxColumns, 1000);
            }

            return OperationResult.Success(CanPlaceRectangle(dashboardGrid, x, y, width, height, maxColumns, 1000));
        }

        /// <summary>
        /// Returns false if the rectangle goes past the grid or touches any occupied cell;
        /// otherwise it marks every covered cell and returns true. For example, x=2, width=3 and
        /// maxColumns=4 gives 2+3=5&gt;4, so it returns false.
        /// </summary>
        private static bool CanPlaceRectangle(bool[,] grid, int x, int y, int width, int height, int maxColumns, int maxRows)
        {
            if (x < 0 || y < 0 || x + width > maxColumns || y + height > maxRows)
            {
                return false;
            }

            // All cells are checked before any is marked, so a rejected rectangle leaves the grid
            // unchanged.
            for (int i = y; i < y + height; i++)
            {
                for (int j = x; j < x + width; j++)
                {
                    if (grid[i, j])
                    {
                        return false;
                    }
                }
            }

            for (int i = y; i < y + height; i++)
            {
                for (int j = x; j < x + width; j++)
                {
                    grid[i, j] = true;
                }
            }

            return true;
        }

        /// <summary>
        /// Only width and height are checked. An empty item list yields (0, 0). First throws if an
        /// item has no matching view setting, or if viewSettings is null while items exist.
        /// </summary>
        public static OperationResult<(int x, int y)> GetValidCoordinatesForDashboardItem(
            int width,
            int height,
            Dashboard dashboard,
            List<BaseViewSettingsRepositoryModel> viewSettings)
        {
            if (dashboard == null)
            {
                return OperationResult.Error<(int x, int y)>(new ArgumentNullException("dashboard is null"));
            }

            if (dashboard.Items == null)
            {
                return OperationResult.Error<(int x, int y)>(new ArgumentNullException("Items field is null"));
            }

            if (width < 1 || height < 1)
            {
                return OperationResult.Error<(int x, int y)>(new ArgumentException("Height or width are less than 0"));
            }
            
            int maxYFilledCoordinate = 0;

            foreach (var item in dashboard.Items)
            {
                var viewSettingsForDashboardItem = viewSettings.First(f => f.DashboardItemId == item.Id);

                if (viewSettingsForDashboardItem.Y + viewSettingsForDashboardItem.Width > maxYFilledCoordinate)
                {
                    maxYFilledCoordinate = viewSettingsForDashboardItem.Y + viewSettingsForDashboardItem.Width;
                }
            }

            return OperationResult.Success((0, maxYFilledCoordinate));
        }

        /// <summary>
        /// Children are cloned before their parent is recorded, so the mapping fills bottom-up. A
        /// null mapping turns off recording.
        /// </summary>
        public static DashboardItem RecursiveCloneWithChildren(
        DashboardItem originalItem,
        Dashboard dupDashboard,
        IDictionary<int, DashboardItem> originalToNewDashboardItemMapping = null)
        {
            ArgumentNullException.ThrowIfNull(originalItem, nameof(originalItem));
            ArgumentNullException.ThrowIfNull(dupDashboard, nameof(dupDashboard));

            var cloned = originalItem.Clone();
            cloned.Dashboard = dupDashboard; // привязываем к новому Dashboard
            // A new list keeps the clone from sharing, and adding to, the original's child list.
            cloned.ChildItems = new List<DashboardItem>();

            if (originalItem.ChildItems?.Count > 0)
            {
                foreach (var child in originalItem.ChildItems)
                {
                    var clonedChild = RecursiveCloneWithChildren(child, dupDashboard, originalToNewDashboardItemMapping);
                    cloned.ChildItems.Add(clonedChild);
                }
            }

            // With TryAdd, the first clone recorded for a repeated Id is kept.
            originalToNewDashboardItemMapping?.TryAdd(originalItem.Id, cloned);

            return cloned;
        }
    }
}
