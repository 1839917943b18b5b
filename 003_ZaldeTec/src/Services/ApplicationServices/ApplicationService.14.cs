/*
 * Repoints dashboard item actions and shared resources at the new ids of a duplicated
 * application's dashboards, bookmarks and view settings. Both methods find rows that still
 * reference original ids and map them through dictionaries keyed by those original ids. The first
 * passes the actions through SetIdsBeforeSave, adds the results and saves. The second edits shared
 * resources in place and only marks them for update, so the caller's save writes them.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.SerializationTypes.Enums;
using ZaldeTec.Extensions;
using ZaldeTec.Models;
using ZaldeTec.Models.Constants;
using ZaldeTec.Models.DataConfigsAdditional.ViewSettings;
using ZaldeTec.Models.Utils;
using ZaldeTec.Services.Interfaces;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application = ZaldeTec.Models.Application;

namespace ZaldeTec.Services.ApplicationServices;

public sealed partial class ApplicationService : IApplicationService
{
    /// <summary>
    /// Only the map keys are used in the queries; the whole maps go to SetIdsBeforeSave, which sets
    /// the new ids.
    /// </summary>
    private async Task _fillDashboardBookmarkActionFilterBookmarkIds(
        Dictionary<int, FilterBookmark> origIdToNewBookmarkMap,
        Dictionary<int, DashboardItemButtonViewSettings> origIdToNewButtonSettingsMap,
        Dictionary<int, DashboardItemImageViewSettings> origIdToNewImageSettingsMap,
        Dictionary<int, Dashboard> origIdToNewDashboardMap,
        CancellationToken cToken)
    {
        // A row matches if any of its three nullable keys is a key of its map; && binds tighter
        // than ||, so each clause needs HasValue and membership together.
        var bookmarkActions = await _db.DashboardItemBookmarkActions
            .AsNoTracking()
            .Where(a => a.FilterBookmarkId.HasValue && origIdToNewBookmarkMap.Keys.Contains(a.FilterBookmarkId.Value)
                || (a.DashboardItemButtonViewSettingsId.HasValue && origIdToNewButtonSettingsMap.Keys.Contains(a.DashboardItemButtonViewSettingsId.Value))
                || (a.DashboardItemImageViewSettingsId.HasValue && origIdToNewImageSettingsMap.Keys.Contains(a.DashboardItemImageViewSettingsId.Value)))
            .ToListAsync(cToken);
        var actionsToCreate = bookmarkActions.Select(x => x.SetIdsBeforeSave(origIdToNewBookmarkMap, origIdToNewButtonSettingsMap, origIdToNewImageSettingsMap)).ToList();
        // Besides the three mapped keys, any DownloadFile action with no DashboardId also matches,
        // whatever the maps hold.
        var navActions = await _db.DashboardItemNavigationActions
            .AsNoTracking()
            .Where(a => a.DashboardItemActionType == DashboardItemActionType.OpenDashboard && a.DashboardId.HasValue && origIdToNewDashboardMap.Keys.Contains(a.DashboardId.Value)
                || a.DashboardItemActionType == DashboardItemActionType.DownloadFile && !a.DashboardId.HasValue
                || (a.DashboardItemButtonViewSettingsId.HasValue && origIdToNewButtonSettingsMap.Keys.Contains(a.DashboardItemButtonViewSettingsId.Value))
                || (a.DashboardItemImageViewSettingsId.HasValue && origIdToNewImageSettingsMap.Keys.Contains(a.DashboardItemImageViewSettingsId.Value)))
            .ToListAsync(cToken);
        var navActionsToSave = navActions.Select(x => x.SetIdsBeforeSave(origIdToNewDashboardMap, origIdToNewButtonSettingsMap, origIdToNewImageSettingsMap)).ToList();
        // Both sets are added first, then written with a single SaveChangesAsync.
        await _db.DashboardItemBookmarkActions.AddRangeAsync(actionsToCreate, cToken);
        await _db.DashboardItemNavigationActions.AddRangeAsync(navActionsToSave, cToken);
        await _db.SaveChangesAsync(cToken);
    }

    /// <summary>
    /// Remaps SharedResource.DashboardId to new Dashboard Ids in newly added Application's entry
    /// </summary>
    private async Task _fillSharedResourceDashboardIds(Application app)
    {
        // Dashboards with OriginalId 0 are left out; ToDictionary throws if two dashboards share
        // an OriginalId. A dashboard with OriginalId 5 and Id 12 gives the entry 5→12.
        Dictionary<int, int> dashboardIds = app.Dashboards
            .Where(x => x.OriginalId != 0)
            .ToDictionary(x => x.OriginalId, d => d.Id);
        var source = await _db.SharedResources.Where(x => x.DashboardId != null && dashboardIds.Keys.Contains(x.DashboardId.Value)).ToListAsync();
        foreach (var sr in source)
        {
            // With that entry, a shared resource whose DashboardId is 5 now points to 12.
            sr.DashboardId = dashboardIds[sr.DashboardId!.Value];
        }

        // Nothing is saved here.
        _db.SharedResources.UpdateRange(source);
    }
}
