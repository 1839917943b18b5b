/*
 * Reads, creates, updates and deletes dimension filter rows through the injected database context,
 * converting between DimensionFilter entities and DimensionFilterRepositoryModel with three
 * private mapping helpers. Reads run untracked and can be limited to one application by matching
 * filter ids gathered from application, user, bookmark and dashboard-item links. Writes load or
 * add tracked entities and commit each operation with one SaveChangesAsync call.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities.DataConfigsAdditional.Filters;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Repositories.Implementation.Filters;

public sealed class DimensionFiltersRepository :
    IDimensionFiltersRepository,
    IUpdateRepositoryModel<DimensionFilterRepositoryModel, int, DimensionFilterRepositoryModel>,
    ICreateRepositoryModel<DimensionFilterRepositoryModel, int, DimensionFilterRepositoryModel>,
    IDeleteRepositoryByIdWithoutOutput<int>,
    IDeleteRangeWhereRepository<DimensionFiltersRepositoryModelFilter>,
    IWhereFilterRepositoryCollection<DimensionFiltersRepositoryModelFilter, int, List<DimensionFilterRepositoryModel>>
{
    private readonly ZaldeTecDatabaseContext _db;

    public DimensionFiltersRepository(ZaldeTecDatabaseContext db)
    {
        _db = db;
    }

    public async Task<List<DimensionFilterRepositoryModel>> GetAllWhereAsync(
        DimensionFiltersRepositoryModelFilter dimensionFiltersRepositoryModelFilter,
        CancellationToken cToken = default)
    {
        // Untracked because the entities are only mapped and dropped; DataSetField is included so
        // MapToModel can fill FilterTitle.
        var query = _db.DimensionFilters
            .AsNoTracking()
            .Include(i => i.DataSetField)
            .ApplyFilter(dimensionFiltersRepositoryModelFilter);
        // The null-conditional means a null filter object skips application scoping instead of
        // throwing here.
        if (dimensionFiltersRepositoryModelFilter?.ApplicationId is not null)
        {
            // The id query is not run yet; Contains turns it into a subquery, so ToListAsync sends
            // a single SQL statement.
            var filterIds = GetFilterIdsByApplicationIds(dimensionFiltersRepositoryModelFilter.ApplicationId.Value);
            query = query.Where(filter => filterIds.Contains(filter.Id));
        }

        var filters = await query.ToListAsync(cToken);
        return filters.Select(MapToModel).ToList();
    }

    public async Task DeleteByIdAsync(int id, CancellationToken cToken = default)
    {
        // Loaded with tracking, unlike the reads, so Remove can mark it for deletion; an unknown
        // id throws instead of doing nothing.
        var existingFilter = await _db.DimensionFilters.FirstOrDefaultAsync(f => f.Id == id, cToken);
        if (existingFilter is null)
        {
            throw new InvalidOperationException($"Dimension filter with id '{id}' was not found.");
        }

        _db.DimensionFilters.Remove(existingFilter);
        await _db.SaveChangesAsync(cToken);
    }

    public async Task<DimensionFilterRepositoryModel> UpdateAsync(int id, DimensionFilterRepositoryModel entity, CancellationToken cToken = default)
    {
        var updateEntity = await _db.DimensionFilters.FirstOrDefaultAsync(f => f.Id == id, cToken);
        if (updateEntity is null)
        {
            throw new InvalidOperationException($"Dimension filter with id '{id}' was not found.");
        }

        // Changes the tracked entity in place; SaveChangesAsync then writes the detected changes.
        // The id argument picks the row, and model.Id is ignored.
        ApplyModel(updateEntity, entity);
        await _db.SaveChangesAsync(cToken);

        // DataSetField is not included here, so FilterTitle is null unless the context already
        // tracks that field.
        return MapToModel(updateEntity);
    }

    public async Task<DimensionFilterRepositoryModel> CreateAsync(DimensionFilterRepositoryModel entity, CancellationToken cToken = default)
    {
        // After SaveChangesAsync, a key generated by the database is written back to createEntity,
        // so the returned model carries it.
        var createEntity = MapToEntity(entity);
        _db.DimensionFilters.Add(createEntity);
        await _db.SaveChangesAsync(cToken);

        return MapToModel(createEntity);
    }

    public async Task DeleteRangeWhereAsync(DimensionFiltersRepositoryModelFilter filter, CancellationToken cToken = default)
    {
        var filters = await _db.DimensionFilters
            .ApplyFilter(filter).ToListAsync(cToken);
        // An empty match throws rather than silently deleting nothing.
        if (filters is not null && filters.Count == 0)
        {
            throw new InvalidOperationException("No dimension filters matched the delete filter.");
        }

        _db.DimensionFilters.RemoveRange(filters);
        await _db.SaveChangesAsync(cToken);
    }

    /// <summary>
    /// Builds four id queries without running them; Union removes duplicates, so a filter 7 linked
    /// both to the application and through a bookmark appears once.
    /// </summary>
    private IQueryable<int> GetFilterIdsByApplicationIds(int applicationId)
    {
        var applicationScopedFilterIds = _db.ApplicationFilters
            .Where(filter => filter.ApplicationId == applicationId)
            .Select(filter => filter.FilterId);

        var userScopedFilterIds = _db.UserFilters
            .Where(filter => filter.ApplicationId == applicationId)
            .Select(filter => filter.FilterId);

        // Bookmark links hold no application id, so the join reaches FilterBookmarks to compare
        // the bookmark's ApplicationId.
        var bookmarkScopedFilterIds = _db.FilterBookmarkLinks
            .Join(
                _db.FilterBookmarks,
                link => link.FilterBookmarkId,
                bookmark => bookmark.Id,
                (link, bookmark) => new { link, bookmark })
            .Where(x => x.bookmark.ApplicationId == applicationId)
            .Select(x => x.link.FilterId);

        // Two joins go from item filter to item to dashboard, because only the dashboard holds the
        // ApplicationId.
        var dashboardItemScopedFilterIds = _db.DashboardItemFilters
            .Join(
                _db.DashboardItems,
                itemFilter => itemFilter.DashboardItemId,
                item => item.Id,
                (itemFilter, item) => new { itemFilter, item })
            .Join(
                _db.Dashboards,
                x => x.item.DashboardId,
                dashboard => dashboard.Id,
                (x, dashboard) => new { x.itemFilter, dashboard })
            .Where(x => x.dashboard.ApplicationId == applicationId)
            .Select(x => x.itemFilter.FilterId);

        return applicationScopedFilterIds
            .Union(userScopedFilterIds)
            .Union(bookmarkScopedFilterIds)
            .Union(dashboardItemScopedFilterIds);
    }


    private static DimensionFilterRepositoryModel MapToModel(DimensionFilter entity)
    {
        // The enum casts go by numeric value, so FilterType and DimensionFilterType must keep
        // matching underlying numbers; FilterTitle is null when DataSetField is not loaded.
        return new DimensionFilterRepositoryModel
        {
            Id = entity.Id,
            DataSetFieldId = entity.DataSetFieldId,
            FilterType = (ZaldeTec.Core.Enums.FilterType)entity.Type,
            FilterTitle = entity.DataSetField?.ColumnAlias,
            Values = entity.Values,
            IsDeleted = entity.IsDeleted,
        };
    }

    /// <summary>
    /// IsDeleted is not copied, so a new entity keeps the entity's default for it.
    /// </summary>
    private static DimensionFilter MapToEntity(DimensionFilterRepositoryModel model)
    {
        return new()
        {
            Id = model.Id,
            DataSetFieldId = model.DataSetFieldId,
            Type = (ZaldeTec.Database.Models.Enums.DimensionFilterType)model.FilterType,
            Values = model.Values,
        };
    }

    /// <summary>
    /// Id and IsDeleted are left unchanged; only these three columns follow the model.
    /// </summary>
    private static void ApplyModel(DimensionFilter entity, DimensionFilterRepositoryModel model)
    {
        entity.Values = model.Values;
        entity.Type = (ZaldeTec.Database.Models.Enums.DimensionFilterType)model.FilterType;
        entity.DataSetFieldId = model.DataSetFieldId;
    }
}
