/*
 * Reads, creates, updates and deletes total-mode settings for dashboard items through the EF Core
 * context. Each row is tied to a parent DashboardItemDataSettings record, and callers identify a
 * row by that parent's Id, not by the row's own key. Every method catches exceptions and returns
 * them as an OperationResult error instead of throwing. Results pass through MapToRepositoryModel,
 * which flattens the parent and field data into a single model.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models.DataConfigsAdditional.DashboardItemDataSetting;
using ZaldeTec.Models.Enums;
using ZaldeTec.Repositories.Interfaces;

namespace ZaldeTec.Repositories.Implementation.Dashboard;

public sealed class DashboardItemDataSettingsRepository
    : IDashboardItemDataSettingsRepository
{
    private readonly ZaldeTecDatabaseContext _db;

    public DashboardItemDataSettingsRepository(ZaldeTecDatabaseContext db)
    {
        _db = db;
    }

    public async Task<OperationResult<List<TotalModeDataSettingsRepositoryModel>>> GetAllWhereAsync(
        DashboardItemDataSettingsRepositoryQueryFilter filter,
        CancellationToken cToken = default)
    {
        try
        {
            // This query is not run here. It is composed into the next query as a subquery, so the
            // filter and the fetch go to the database in one round trip.
            var dataSettingsIds = _db.DashboardItemDataSettings
                .AsNoTracking()
                .ApplyFilter(filter)
                .Select(s => s.Id);

            var settings = await _db.TotalModeDataSettings
                .AsNoTracking()
                .Include(i => i.DashboardItemDataSettings)
                .Include(i => i.DashboardItemField)
                .Where(w => dataSettingsIds.Contains(w.DashboardItemDataSettings.Id))
                .ToListAsync(cToken);

            // An empty match gives NotFound rather than a success with an empty list.
            return settings.Count == 0
                ? OperationResult.NotFound()
                : OperationResult.Success(settings.Select(MapToRepositoryModel).ToList());
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }

    public async Task<OperationResult<List<TotalModeDataSettingsRepositoryModel>>> CreateRangeAsync(
        IEnumerable<CreateTotalModeDataSettings> models,
        CancellationToken cToken = default)
    {
        try
        {
            var createModels = new List<TotalModeDataSettings>();
            
            foreach (var m in models)
            {
                // A new parent DashboardItemDataSettings is built for each model, so every created
                // setting gets its own parent row, added through the navigation property.
                createModels.Add(new TotalModeDataSettings()
                {
                    DashboardItemDataSettings = new DashboardItemDataSettings()
                    {
                        DashboardItemId = m.DashboardItemId
                    },
                    DashboardItemFieldId = m.DashboardItemFieldId,
                    ModeType = m.ModeType,
                    TotalMode = m.TotalMode
                });
            }

            _db.AddRange(createModels);
            await _db.SaveChangesAsync(cToken);
            // Mapping happens after saving, so any keys the database generates are already set on
            // the tracked entities and appear as Id in the result.
            return OperationResult.Success(createModels.Select(MapToRepositoryModel).ToList());
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }

    public async Task<OperationResult<List<TotalModeDataSettingsRepositoryModel>>> UpdateRangeAsync(
        IEnumerable<TotalModeDataSettingsRepositoryModel> models,
        CancellationToken cToken = default)
    {
        try
        {
            // These ids are parent DashboardItemDataSettings ids, the same ones
            // MapToRepositoryModel puts in Id.
            var ids = models.Select(s => s.Id).ToList();

            // The query is tracked, unlike the reads, so the edits in the loop are saved by
            // SaveChangesAsync. If two rows share a parent id, ToDictionaryAsync throws, and the
            // catch turns that into an error result.
            var dbModelsDict = await _db.TotalModeDataSettings
                .Include(totalModeDataSettings => totalModeDataSettings.DashboardItemDataSettings)
                .Where(w => ids.Contains(w.DashboardItemDataSettings.Id))
                .ToDictionaryAsync(x => x.DashboardItemDataSettings.Id, cToken);

            foreach (var m in models)
            {
                // Ids with no matching row are skipped without error. For example, input ids 3 and
                // 7 with only 3 stored updates one row and returns one item.
                if (dbModelsDict.TryGetValue(m.Id, out var v))
                {
                    v.ModeType = m.ModeType;
                    v.TotalMode = m.TotalMode;
                    v.DashboardItemFieldId = m.DashboardItemFieldId;
                }
            }

            await _db.SaveChangesAsync(cToken);

            // The result holds only the rows that were found, not the full input list.
            return OperationResult.Success(dbModelsDict.Select(s => MapToRepositoryModel(s.Value)).ToList());
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }

    public async Task<OperationResult> DeleteRangeWhereAsync(
        DashboardItemDataSettingsRepositoryQueryFilter filter,
        CancellationToken cToken = default)
    {
        try
        {
            // This removes the parent DashboardItemDataSettings rows that match the filter, not
            // the total-mode rows directly.
            var deleteModels = _db.DashboardItemDataSettings.ApplyFilter(filter);
            
            _db.DashboardItemDataSettings.RemoveRange(deleteModels);
            await _db.SaveChangesAsync(cToken);
            return OperationResult.Success();
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }
    
    /// <summary>
    /// FlatDataKey is filled only when DashboardItemField is loaded. Only GetAllWhereAsync includes
    /// it, so elsewhere it is null unless the context already tracks that field.
    /// </summary>
    private TotalModeDataSettingsRepositoryModel MapToRepositoryModel(TotalModeDataSettings total)
    => new TotalModeDataSettingsRepositoryModel()
            {
                Id = total.DashboardItemDataSettings.Id,
                DashboardItemFieldId = total.DashboardItemFieldId,
                DashboardItemId = total.DashboardItemDataSettings.DashboardItemId,
                ModeType = total.ModeType,
                TotalMode = total.TotalMode,
                FlatDataKey = total.DashboardItemField?.FlatDataKey
            };
}
