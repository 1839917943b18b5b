/*
 * Copies the filter records of an exported application model into the database and rewrites each
 * exported ID to the ID created by this import. CreateFiltersAsync runs five passes in a fixed
 * order: application filters, user filters, bookmark links, dashboard item filters, and then
 * filter relationships. All passes share the OldFilterIdToNew map. The first time an exported
 * filter ID appears, its dimension filter is inserted and the new ID is stored, so later passes
 * reuse it instead of inserting it again. Every entity is saved on its own, so its generated key
 * can be read at once.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.Application.AppExportModels;
using ZaldeTec.Database.DbContext;

namespace ZaldeTec.Services.ApplicationServices.ApplicationImporting;

public sealed class AppFiltersImporter
{
    private readonly IMapper _mapper;
    private readonly ZaldeTecDatabaseContext _db;
    private readonly IApplicationRepository _appRepo;

    public AppFiltersImporter(ZaldeTecDatabaseContext db, IMapper mapper, IApplicationRepository appRepo)
    {
        _db = db;
        _mapper = mapper;
        _appRepo = appRepo;
    }

    /// <summary>
    /// The other maps must be filled before this is called. OldFieldIdToNew, OldAppIdToNew,
    /// OldBookmarkIdToNew and OldDashboardItemIdToNew are read through indexers, so a missing
    /// exported ID throws KeyNotFoundException. Relationships come last because they only look up
    /// filter IDs that the four earlier passes have stored.
    /// </summary>
    public async Task CreateFiltersAsync(ApplicationsExportViewModel appsModel, ImportDataCollections dataCollection, CancellationToken cToken)
    {
        await ImportApplicationFiltersAsync(appsModel, dataCollection, cToken);
        await ImportUserFiltersDataAsync(appsModel, dataCollection, cToken);
        await ImportFilterBookmarkLinksAsync(appsModel, dataCollection, cToken);
        await ImportDashboardItemFiltersAsync(appsModel, dataCollection, cToken);
        await ImportDimensionFilterRelationshipsAsync(appsModel, dataCollection, cToken);
    }

    private async Task ImportApplicationFiltersAsync(
        ApplicationsExportViewModel appsModel,
        ImportDataCollections dataCollection,
        CancellationToken cToken
    )
    {
        var filtersView = appsModel.ApplicationViews.SelectMany(x => x.ApplicationFilters);
        foreach (var filterView in filtersView)
        {
            var oldFilter = filterView.Import(_mapper);
            // When the exported filter ID is not mapped yet, its dimension filter is saved first.
            // The save makes EF generate oldDimFilter.Id, and that ID is then recorded in the map.
            if (dataCollection.OldFilterIdToNew.TryGetValue(oldFilter.FilterId, out var internalDimensionFilterId) == false)
            {
                var oldDimFilter = oldFilter.Filter;
                // In this pass a dimension filter whose field was not imported throws
                // KeyNotFoundException. The user filter pass skips such filters instead.
                oldDimFilter.DataSetFieldId = dataCollection.OldFieldIdToNew[oldFilter.Filter.DataSetFieldId];
                _db.DimensionFilters.Add(oldDimFilter);
                await _db.SaveChangesAsync(cToken);
                dataCollection.OldFilterIdToNew.TryAdd(oldFilter.FilterId, oldDimFilter.Id);
            }

            // The exported Guid is first mapped to the new application Guid, and the repository
            // then turns that Guid into the internal key stored on the row.
            oldFilter.ApplicationId = await _appRepo.GetAppInternalIdAsync(dataCollection.OldAppIdToNew[filterView.ApplicationId], cToken);
            oldFilter.FilterId = dataCollection.OldFilterIdToNew[oldFilter.FilterId];
            // Clearing the navigation leaves FilterId as the only link. Otherwise Add would also
            // walk the attached filter object. When the ID was already mapped, that object was
            // never saved, so it would be inserted as a duplicate.
            oldFilter.Filter = null;
            _db.ApplicationFilters.Add(oldFilter);
            await _db.SaveChangesAsync(cToken);
        }
    }

    private async Task ImportUserFiltersDataAsync(
        ApplicationsExportViewModel appsModel,
        ImportDataCollections dataCollection,
        CancellationToken cToken
    )
    {
        // When none of the exported application IDs resolve to an internal ID, no user filters are
        // imported at all.
        var externalToInternalIdMap = await _appRepo.GetExternalToInternalAppIdMapAsync(appsModel.ApplicationViews.Select(v => v.Id));
        if (externalToInternalIdMap.IsNullOrEmpty())
        {
            return;
        }

        var userFilters = GetUserFilters(appsModel, externalToInternalIdMap);
        foreach (var userFilter in userFilters)
        {
            // User filters on a field that was not imported are skipped silently.
            if (dataCollection.OldFieldIdToNew.TryGetValue(userFilter.Filter.DataSetFieldId, out var internalFieldId) == false)
            {
                continue;
            }

            if (dataCollection.OldFilterIdToNew.TryGetValue(userFilter.FilterId, out _) == false)
            {
                var oldDimFilter = userFilter.Filter;
                oldDimFilter.DataSetFieldId = internalFieldId;
                _db.DimensionFilters.Add(oldDimFilter);
                await _db.SaveChangesAsync(cToken);
                dataCollection.OldFilterIdToNew.TryAdd(userFilter.FilterId, oldDimFilter.Id);
            }

            var externalAppId = await _appRepo.GetAppExternalIdAsync(userFilter.ApplicationId, cToken);
            userFilter.ApplicationId = await _appRepo.GetAppInternalIdAsync(dataCollection.OldAppIdToNew[externalAppId], cToken);
            userFilter.FilterId = dataCollection.OldFilterIdToNew[userFilter.FilterId];
            userFilter.Filter = null;
            _db.UserFilters.Add(userFilter);
            await _db.SaveChangesAsync(cToken);
        }
    }

    /// <summary>
    /// Maps every user filter view to an entity and materialises them up front. If an application's
    /// exported ID is missing from the map, the indexer throws before any user filter is saved.
    /// </summary>
    private Database.Entities.DataConfigsAdditional.Filters.UserFilter[] GetUserFilters(
        ApplicationsExportViewModel appsModel,
        Dictionary<Guid, int> externalToInternalAppIdMap
    ) =>
        appsModel.ApplicationViews.SelectMany(app => app.UserFilters.Select(filterView =>
        {
            var userFilter = filterView.Import(_mapper);
            userFilter.ApplicationId = externalToInternalAppIdMap[app.Id];
            return userFilter;
        })).ToArray();

    private async Task ImportFilterBookmarkLinksAsync(
        ApplicationsExportViewModel appsModel,
        ImportDataCollections dataCollection,
        CancellationToken cToken
    )
    {
        // Each link needs its bookmark in OldBookmarkIdToNew. Otherwise the indexer throws after
        // the filter may already have been inserted.
        foreach (var filterBookmarkLink in appsModel.ApplicationViews.SelectMany(s => s.BookmarkLinks).Select(s => s.Import(_mapper)))
        {
            if (dataCollection.OldFilterIdToNew.TryGetValue(filterBookmarkLink.FilterId, out _) == false)
            {
                var oldDimFilter = filterBookmarkLink.Filter;
                oldDimFilter.DataSetFieldId = dataCollection.OldFieldIdToNew[filterBookmarkLink.Filter.DataSetFieldId];
                _db.DimensionFilters.Add(oldDimFilter);
                await _db.SaveChangesAsync(cToken);
                dataCollection.OldFilterIdToNew.TryAdd(filterBookmarkLink.FilterId, oldDimFilter.Id);
            }

            filterBookmarkLink.FilterId = dataCollection.OldFilterIdToNew[filterBookmarkLink.FilterId];
            filterBookmarkLink.FilterBookmarkId = dataCollection.OldBookmarkIdToNew[filterBookmarkLink.FilterBookmarkId];
            filterBookmarkLink.Filter = null;
            _db.FilterBookmarkLinks.Add(filterBookmarkLink);
            await _db.SaveChangesAsync(cToken);
        }
    }

    private async Task ImportDashboardItemFiltersAsync(
        ApplicationsExportViewModel appsModel,
        ImportDataCollections dataCollection,
        CancellationToken cToken
    )
    {
        var itemsView = appsModel.ApplicationViews
            .SelectMany(x => x.DashboardViews)
            .SelectMany(x => x.ItemViews);
        foreach (var item in itemsView)
        {
            foreach (var itemFilter in item.Filters.Select(x => x.Import(_mapper)))
            {
                if (dataCollection.OldFilterIdToNew.TryGetValue(itemFilter.FilterId, out var internalFilterId) == false)
                {
                    var oldDimFilter = itemFilter.Filter;
                    // A missing field mapping skips only this item filter. The other filters of
                    // the same dashboard item are still imported.
                    if (dataCollection.OldFieldIdToNew.TryGetValue(itemFilter.Filter.DataSetFieldId, out var internalFieldId) == false)
                    {
                        continue;
                    }
                    oldDimFilter.DataSetFieldId = internalFieldId;
                    _db.DimensionFilters.Add(oldDimFilter);
                    await _db.SaveChangesAsync(cToken);
                    dataCollection.OldFilterIdToNew.TryAdd(itemFilter.FilterId, oldDimFilter.Id);
                }

                itemFilter.FilterId = dataCollection.OldFilterIdToNew[itemFilter.FilterId];
                // Throws KeyNotFoundException if the item was not mapped, and
                // InvalidOperationException if it was mapped to null.
                itemFilter.DashboardItemId = dataCollection.OldDashboardItemIdToNew[item.Id]!.Value;
                itemFilter.Filter = null;
                _db.DashboardItemFilters.Add(itemFilter);
                await _db.SaveChangesAsync(cToken);
            }
        }
    }

    private async Task ImportDimensionFilterRelationshipsAsync(
        ApplicationsExportViewModel appsModel,
        ImportDataCollections dataCollection,
        CancellationToken cToken
    )
    {
        // Both ends must be in OldFilterIdToNew. A relationship that points to a filter skipped
        // for an unmapped field throws KeyNotFoundException here.
        foreach (var relationship in appsModel.DimensionFilterRelationships.Select(x => x.Import(_mapper)))
        {
            relationship.LeftFilterId = dataCollection.OldFilterIdToNew[relationship.LeftFilterId];
            relationship.RightFilterId = dataCollection.OldFilterIdToNew[relationship.RightFilterId];
            _db.DimensionFilterRelationships.Add(relationship);
            await _db.SaveChangesAsync(cToken);
        }
    }
}
