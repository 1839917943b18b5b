/*
 * Keeps a dashboard item's stored totals-mode settings in step with a dictionary from the caller.
 * In that dictionary, the key "common" means one mode for the whole item, and any other key names
 * a dimension by its prefixed flat-data key. SaveAppliedActionsAsync reads the stored rows and
 * then builds create models through MapToCreateRepositoryModelAsync, which resolves each dimension
 * key to a dashboard item field. It matches stored rows and incoming models on the pair of mode
 * type and flat-data key to split them into creates, updates and deletes. GetTotalsModes goes the
 * other way and turns stored rows back into the dictionary shape.
 */
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;
using ZaldeTec.Models.DataConfigsAdditional.DashboardItemDataSetting;
using ZaldeTec.Models.Enums;
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.RepositoryModel.Interface;
using ZaldeTec.Services.Interfaces.RepositoryService;

namespace ZaldeTec.Services.RepositoryService;

public class DashboardItemDataSettingsService
{
    private readonly IDashboardItemDataSettingsRepository _dashboardItemDataSettingsRepository;
    private readonly IDashboardItemFieldService _dashboardItemFieldService;
    /// <summary>
    /// This dictionary key selects TotalsModeType.All. Saving compares it without regard to letter
    /// case, but GetTotalsModes always writes it back as "common".
    /// </summary>
    private const string AllMode = "common";

    public DashboardItemDataSettingsService(IDashboardItemDataSettingsRepository dashboardItemDataSettingsRepository, IDashboardItemFieldService dashboardItemFieldService)
    {
        _dashboardItemDataSettingsRepository = dashboardItemDataSettingsRepository;
        _dashboardItemFieldService = dashboardItemFieldService;
    }

    public Task<OperationResult<List<TotalModeDataSettingsRepositoryModel>>> GetAllWhereAsync(DashboardItemDataSettingsRepositoryQueryFilter filter, CancellationToken cToken = default)
    {
        return _dashboardItemDataSettingsRepository.GetAllWhereAsync(filter, cToken);
    }

    /// <summary>
    /// Replaces the item's stored settings with the given dictionary, so an empty dictionary
    /// removes every stored row because none of them match. It returns the first error it meets,
    /// and this method does not undo steps it has already written.
    /// </summary>
    public async Task<OperationResult> SaveAppliedActionsAsync(Dictionary<string, TotalsMode> totalsModesForSave, int dashboardItemId, CancellationToken cToken = default)
    {
        var operationGetTotalMode = await _dashboardItemDataSettingsRepository.GetAllWhereAsync(new DashboardItemDataSettingsRepositoryQueryFilter()
        {
            DashboardItemId = new PropertyFilter<int>()
            {
                Equal = dashboardItemId
            }
        }, cToken);

        // A dimension key with no matching field fails the whole save here, before any write is
        // made.
        var operationModel = await MapToCreateRepositoryModelAsync(totalsModesForSave, dashboardItemId, cToken);
        if (operationModel.Status == StatusOperation.Error)
        {
            return OperationResult.Error(operationModel.Exception);
        }

        switch (operationGetTotalMode.Status)
        {
            case StatusOperation.Success:
                var removedIds = new List<int>();
                var models = new List<CreateTotalModeDataSettings>();
                var updateModels = new List<TotalModeDataSettingsRepositoryModel>();

                foreach (var item in operationGetTotalMode.Result)
                {
                    // A stored row with a matching incoming model is kept: the model takes the
                    // row's Id and goes to the update list. A stored row with no match is queued
                    // for deletion.
                    var model = operationModel.Result.Find(x => x.ModeType == item.ModeType && x.FlatDataKey == item.FlatDataKey);
                    if (model == null)
                    {
                        removedIds.Add(item.Id);
                    }
                    else
                    {
                        model.Id = item.Id;
                        updateModels.Add(model);
                    }
                }

                foreach (var model in operationModel.Result)
                {
                    // Incoming models with no stored row of the same mode type and flat-data key
                    // are new. Example: stored {common, Region} and incoming {common, Country}
                    // updates common, deletes Region and creates Country.
                    if(operationGetTotalMode.Result.Exists(dbModel => dbModel.ModeType == model.ModeType && dbModel.FlatDataKey == model.FlatDataKey) == false)
                    {
                        models.Add(model);
                    }
                }

                // Writes run as create, then update, then delete, and stop at the first failure.
                var operationCreate = await _dashboardItemDataSettingsRepository.CreateRangeAsync(models, cToken);
                if (operationCreate.Status == StatusOperation.Error)
                {
                    return OperationResult.Error(operationCreate.Exception);
                }
                
                var operationUpdate = await _dashboardItemDataSettingsRepository.UpdateRangeAsync(updateModels, cToken);
                if (operationUpdate.Status == StatusOperation.Error)
                {
                    return OperationResult.Error(operationUpdate.Exception);
                }

                var operationDelete = await _dashboardItemDataSettingsRepository.DeleteRangeWhereAsync(new DashboardItemDataSettingsRepositoryQueryFilter()
                {
                    Id = new PropertyFilter<int>()
                    {
                        ContainsIn = removedIds.ToArray()
                    }
                }, cToken);

                if (operationDelete.Status == StatusOperation.Error)
                {
                    return OperationResult.Error(operationDelete.Exception);
                }

                break;

            case StatusOperation.Missing:
                // Nothing is stored yet, so every mapped model is inserted, and an empty
                // dictionary writes nothing.
                if (totalsModesForSave.Count > 0)
                {
                    var operationInsertTotalModes = await _dashboardItemDataSettingsRepository.CreateRangeAsync(operationModel.Result, cToken);
                    if (operationInsertTotalModes.Status == StatusOperation.Error)
                    {
                        return OperationResult.Error(operationInsertTotalModes.Exception);
                    }
                }
                break;
            case StatusOperation.Error:
                return OperationResult.Error(operationGetTotalMode.Exception);
        }

        return OperationResult.Success();
    }

    /// <summary>
    /// Rebuilds the dictionary from stored rows. An All row gets the key "common", and a dimension
    /// row gets its flat-data key with the prefix added back.
    /// </summary>
    public Dictionary<string, TotalsMode> GetTotalsModes(IEnumerable<TotalModeDataSettingsRepositoryModel> totalModes)
    {
        var result = new Dictionary<string, TotalsMode>();
        foreach (var tm in totalModes)
        {
            var key = tm.ModeType == TotalsModeType.All ? AllMode : ConditionalService.GetFlatDataKeyWithPrefix(tm.FlatDataKey);
            // TryAdd keeps the first mode for a repeated key, so two All rows give a single
            // "common" entry holding the first row's mode.
            result.TryAdd(key, tm.TotalMode);
        }
        return result;
    }

    /// <summary>
    /// Turns each dictionary entry into a create model for the item. It fails with
    /// DashboardItemFieldIsNotFoundException when a dimension key has no field.
    /// </summary>
    private async Task<OperationResult<List<CreateTotalModeDataSettings>>> MapToCreateRepositoryModelAsync(Dictionary<string, TotalsMode> totalsModes, int dashboardItemId, CancellationToken cToken = default)
    {
        var models = new List<CreateTotalModeDataSettings>();

        // All keys, "common" included, have their prefix stripped and are fetched in one query;
        // fields are matched on flat-data key alone.
        var flatDataWithoutPrefix = totalsModes.Select(tm => ConditionalService.GetFlatDataKeyWithoutPrefix(tm.Key)).ToArray();
        var operationGetDrillDimensions = await _dashboardItemFieldService.GetAllWhereAsync(new DashboardItemFieldRepositoryFilter()
        {
            FlatDataKey = new StringFilter()
            {
                ContainsIn = flatDataWithoutPrefix
            }
        }, cToken);
        if (operationGetDrillDimensions.Status == StatusOperation.Error)
        {
            return OperationResult.Error(operationGetDrillDimensions.Exception);
        }

        foreach (var tm in totalsModes)
        {
            // Any key other than "common", in any letter case, is treated as a dimension.
            var modeType = tm.Key.Equals(AllMode, StringComparison.OrdinalIgnoreCase) ? TotalsModeType.All : TotalsModeType.ByDimension;

            var model = new CreateTotalModeDataSettings(dashboardItemId, modeType, tm.Value);
            if (modeType == TotalsModeType.ByDimension)
            {
                var itemKey = ConditionalService.GetFlatDataKeyWithoutPrefix(tm.Key);
                // Find takes the first field with the unprefixed key. The model then stores that
                // field's Id and the unprefixed key, which is the key the save compares against
                // stored rows.
                var selectedField = operationGetDrillDimensions.Result.Find(x => x.FlatDataKey == itemKey);
                if (selectedField == null)
                {
                    return OperationResult.Error(new DashboardItemFieldIsNotFoundException($"DashboardItemField with key \"{itemKey}\" is not found"));
                }

                model.DashboardItemFieldId = selectedField.Id;
                model.FlatDataKey = itemKey;
            }
            models.Add(model);
        }

        return OperationResult.Success(models);
    }
}
