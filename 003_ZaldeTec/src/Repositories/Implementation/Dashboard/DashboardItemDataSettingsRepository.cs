/*
 * Stores total-mode settings for dashboard items. Each setting is a TotalModeDataSettings row
 * attached to its own DashboardItemDataSettings parent row. Reads and deletes select parent rows
 * with the query filter. Reads then load the child rows of those parents. Creation builds each
 * parent and child together so one SaveChanges inserts both. Updates look rows up by the parent
 * Id. Every returned model passes through MapToRepositoryModel, so the model Id is always the
 * parent's Id.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities.DataConfigsAdditional.DashboardItemDataSettings;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Repositories.Interfaces;

namespace ZaldeTec.Repositories.Implementation.Dashboard;

/// <inheritdoc cref="IDashboardItemDataSettingsRepository" />
public sealed class DashboardItemDataSettingsRepository : IDashboardItemDataSettingsRepository
{
    private readonly ZaldeTecDatabaseContext _db;

    /// <summary>
    /// Initializes a new instance of the <see cref="DashboardItemDataSettingsRepository"/> class.
    /// </summary>
    /// <param name="db"></param>
    public DashboardItemDataSettingsRepository(ZaldeTecDatabaseContext db)
    {
        _db = db;
    }

    /// <inheritdoc />
    public async Task<OperationResult<List<TotalModeDataSettingsRepositoryModel>>> GetAllWhereAsync(DashboardItemDataSettingsRepositoryQueryFilter filter, CancellationToken cToken = default)
    {
        try
        {
            // This query is not run here. It is kept as a query so that the Contains below becomes
            // a subquery, and the ids are fetched in the same round trip.
            var dataSettingsIds = _db.DashboardItemDataSettings.AsNoTracking().ApplyFilter(filter)
                .Select(s => s.Id);
            
            // Both Includes are needed by the mapper: the parent supplies Id and DashboardItemId,
            // and the field supplies FlatDataKey.
            var dataSettings = await _db.TotalModeDataSettings.AsNoTracking().Include(i => i.DashboardItemDataSettings)
                .Include(i => i.DashboardItemField)
                .Where(w => dataSettingsIds.Contains(w.DashboardItemDataSettings.Id))
                .ToListAsync(cToken);

            // An empty match is reported as NotFound, not as a successful empty list.
            if (dataSettings.Count == 0)
                return OperationResult.NotFound();
            
            return OperationResult.Success(dataSettings.Select(MapToRepositoryModel).ToList());
        }
        catch (Exception ex)
        {
            // Failures come back as an error result rather than an exception, so callers must
            // check the result.
            return OperationResult.Error(ex);
        }
    }

    /// <inheritdoc />
    public async Task<OperationResult<List<TotalModeDataSettingsRepositoryModel>>> CreateRangeAsync(
        IEnumerable<CreateTotalModeDataSettings> models, CancellationToken cToken = default)
    {
        try
        {
            var createModels = new List<TotalModeDataSettings>();

            foreach (var model in models)
            {
                // Each setting gets a new parent row of its own, so settings and parents stay one
                // to one.
                createModels.Add(new TotalModeDataSettings
                {
                    DashboardItemDataSettings = new DashboardItemDataSettings
                    {
                        DashboardItemId = model.DashboardItemId
                    },
                    DashboardItemFieldId = model.DashboardItemFieldId,
                    ModeType = model.ModeType,
                    TotalMode = model.TotalMode
                });
            }
            _db.AddRange(createModels);
            // Saving fills in the generated keys, so the models mapped next carry real Ids.
            // DashboardItemField is not loaded here, which is why the mapper tolerates a null
            // field.
            await _db.SaveChangesAsync(cToken);
            return OperationResult.Success(createModels.Select(MapToRepositoryModel).ToList());
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }

    /// <inheritdoc />
    public async Task<List<TotalModeDataSettingsRepositoryModel>> UpdateRangeAsync(IEnumerable<TotalModeDataSettingsRepositoryModel> models, CancellationToken cToken = default)
    {
        // These are parent Ids, because the repository model's Id comes from
        // DashboardItemDataSettings.
        var ids = models.Select(s => s.Id).ToList();
        // The entities are tracked (no AsNoTracking), so the property changes below are picked up
        // by SaveChangesAsync.
        var dbModelsDict = await _db.TotalModeDataSettings.Include(totalModeDataSettings => totalModeDataSettings.DashboardItemDataSettings)
            .Where(w => ids.Contains(w.DashboardItemDataSettings.Id)).ToDictionaryAsync(x => x.DashboardItemDataSettings.Id, cToken);

        foreach (var model in models)
        {
            // Ids with no stored row are skipped silently, and the result then holds fewer items
            // than the input.
            if (!dbModelsDict.TryGetValue(model.Id, out var dbModel))
                continue;

            dbModel.ModeType = model.ModeType;
            dbModel.TotalMode = model.TotalMode;
            dbModel.DashboardItemFieldId = model.DashboardItemFieldId;
        }

        await _db.SaveChangesAsync(cToken);
        // The result is built from the stored rows, not the input. Unlike the read and create
        // methods, exceptions here propagate to the caller.
        return dbModelsDict.Select(s => MapToRepositoryModel(s.Value)).ToList();
    }
    /// <inheritdoc />
    public async Task DeleteRangeWhereAsync(DashboardItemDataSettingsRepositoryQueryFilter filter, CancellationToken cToken = default)
    {
        // The filter selects parent rows. RemoveRange enumerates this tracked query, loading the
        // matches, and the save then deletes them.
        var query = _db.DashboardItemDataSettings.ApplyFilter(filter);

        _db.DashboardItemDataSettings.RemoveRange(query);
        await _db.SaveChangesAsync(cToken);
    }

    /// <summary>
    /// The caller must have loaded or set DashboardItemDataSettings, since it is dereferenced
    /// without a null check.
    /// </summary>
    private TotalModeDataSettingsRepositoryModel MapToRepositoryModel(TotalModeDataSettings total)
    {
        return new TotalModeDataSettingsRepositoryModel()
        {
            Id = total.DashboardItemDataSettings.Id,
            DashboardItemFieldId = total.DashboardItemFieldId,
            DashboardItemId = total.DashboardItemDataSettings.DashboardItemId,
            ModeType = total.ModeType,
            TotalMode = total.TotalMode,
            FlatDataKey = total.DashboardItemField?.FlatDataKey
        };
    }
}
