/*
 * Synchronises the stored totals-mode settings of one dashboard item with a dictionary from the
 * caller, and turns stored settings back into that dictionary. Keys are either the literal
 * "common" for the item-wide mode or prefixed flat-data keys naming a dashboard item field. Saving
 * first reads what is stored. It then maps the incoming dictionary to create models, resolving
 * each key to a field id through the field service. Finally it diffs the two sets by mode type and
 * flat-data key to create, update or delete rows. GetTotalsModes does the reverse mapping to
 * rebuild the dictionary.
 */
using ZaldeTec.Core;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Database.Entities.DataConfigsAdditional.DashboardItemDataSettings;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.RepositoryModel.Interface;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.Repositories.Interfaces;

namespace ZaldeTec.Services.RepositoryService;

public class DashboardItemDataSettingsService
{
    private readonly IDashboardItemDataSettingsRepository _dashboardItemDataSettingsRepository;
    private readonly IDashboardItemFieldService _dashboardItemFieldService;

    /// <summary>
    /// Dictionary key reserved for the TotalsModeType.All entry; it is matched case-insensitively
    /// when saving and emitted exactly as written when reading.
    /// </summary>
    private const string AllMode = "common";

    public DashboardItemDataSettingsService(
        IDashboardItemDataSettingsRepository dashboardItemDataSettingsRepository,
        IDashboardItemFieldService dashboardItemFieldService)
    {
        _dashboardItemDataSettingsRepository = dashboardItemDataSettingsRepository;
        _dashboardItemFieldService = dashboardItemFieldService;
    }

    /// <summary>
    /// Pass-through to the repository, returning its OperationResult unchanged.
    /// </summary>
    public Task<OperationResult<List<TotalModeDataSettingsRepositoryModel>>> GetAllWhereAsync(
        DashboardItemDataSettingsRepositoryQueryFilter filter,
        CancellationToken cToken = default)
    {
        return _dashboardItemDataSettingsRepository.GetAllWhereAsync(filter, cToken);
    }

    public async Task<OperationResult> SaveAppliedActionsAsync(
        Dictionary<string, TotalsMode> totalsModesForSave,
        int dashboardItemId,
        CancellationToken cToken = default
    )
    {
        // Stored rows are read before mapping, but a failed read is only acted on in the switch
        // below, after mapping has run.
        var operationGetTotalMode = await _dashboardItemDataSettingsRepository.GetAllWhereAsync(new()
        {
            DashboardItemId = new() { Equal = dashboardItemId }
        }, cToken);

        // Mapping fails as a whole if any field key cannot be resolved, so nothing is written in
        // that case.
        var mapResult = await MapToCreateRepositoryModelAsync(totalsModesForSave, dashboardItemId, cToken);
        if (mapResult.Status == StatusOperation.Exception)
            return OperationResult.Error(mapResult.Exception);

        // Statuses other than the three handled here fall through to Success without writing
        // anything.
        switch (operationGetTotalMode.Status)
        {
            case StatusOperation.Success:
                var removedIds = new List<int>();
                var removedModels = new List<CreateTotalModeDataSettings>();
                var updateModels = new List<TotalModeDataSettingsRepositoryModel>();

                // Stored rows are matched to incoming ones on the pair (ModeType, FlatDataKey). A
                // match is reused as an update carrying the stored Id, and a stored row with no
                // match is scheduled for deletion.
                foreach (var item in operationGetTotalMode.Result)
                {
                    var updatedModel = mapResult.Result.Find(x =>
                        x.ModeType == item.ModeType && x.FlatDataKey == item.FlatDataKey);
                    if (updatedModel == null)
                    {
                        removedIds.Add(item.Id);
                        continue;
                    }

                    updatedModel.Id = item.Id;
                    updateModels.Add(updatedModel);
                }

                // Incoming models with no stored counterpart are collected in removedModels and
                // then created. Example: with stored (Field, "a") and (All), and incoming "common"
                // plus a prefixed key for "b", the All row is updated, "a" is deleted and "b" is
                // created.
                foreach (var model in mapResult.Result)
                {
                    if (operationGetTotalMode.Result.Exists(dbModel =>
                            dbModel.ModeType == model.ModeType && dbModel.FlatDataKey == model.FlatDataKey)) continue;
                    removedModels.Add(model);
                }

                // Creation runs first and is the only write here whose failure stops the save;
                // update and delete follow in that order.
                var addingResult = await _dashboardItemDataSettingsRepository.CreateRangeAsync(removedModels, cToken);
                if (addingResult.Status == StatusOperation.Exception)
                    return OperationResult.Error(addingResult.Exception);

                await _dashboardItemDataSettingsRepository.UpdateRangeAsync(updateModels, cToken);
                await _dashboardItemDataSettingsRepository.DeleteRangeWhereAsync(new()
                {
                    Id = new() { ContainsIn = removedIds.ToArray() }
                }, cToken);

                break;
            // Nothing is stored yet, so every mapped entry is created; an empty dictionary writes
            // nothing.
            case StatusOperation.NotFound:

                if (totalsModesForSave.Count > 0)
                {
                    var result = await _dashboardItemDataSettingsRepository.CreateRangeAsync(mapResult.Result, cToken);
                    if (result.Status == StatusOperation.Exception)
                        return OperationResult.Error(result.Exception);
                }

                break;
            case StatusOperation.Exception:
            {
                return OperationResult.Error(operationGetTotalMode.Exception);
            }
        }

        return OperationResult.Success();
    }

    /// <summary>
    /// Builds the caller-facing dictionary: All rows map to the "common" key, and Field rows map to
    /// their flat-data key with the prefix added back. If two rows produce the same key, TryAdd
    /// keeps the first one seen and drops the rest.
    /// </summary>
    public Dictionary<string, TotalsMode> GetTotalsModes(IEnumerable<TotalModeDataSettingsRepositoryModel> totalModes)
    {
        var dict = new Dictionary<string, TotalsMode>();
        foreach (var tm in totalModes)
        {
            var key = tm.ModeType == TotalsModeType.All
                ? AllMode
                : ConditionalService.GetFlatDataKeyWithPrefix(tm.FlatDataKey);
            dict.TryAdd(key, tm.TotalMode);
        }

        return dict;
    }

    private async Task<OperationResult<List<CreateTotalModeDataSettings>>> MapToCreateRepositoryModelAsync(
        Dictionary<string, TotalsMode> totalsModes,
        int dashboardItemId,
        CancellationToken cToken = default
    )
    {
        var models = new List<CreateTotalModeDataSettings>();
        // Every key, including "common", has its prefix stripped and goes into a single field
        // query.
        var allKeys = totalsModes
            .Select(tm => ConditionalService.GetFlatDataKeyWithoutPrefix(tm.Key))
            .ToArray();

        var @operationGetFields = await _dashboardItemFieldService.GetAllWhereAsync(new()
        {
            FlatDataKey = new()
            {
                ContainsIn = allKeys
            }
        }, cToken);

        var fields = operationGetFields.ToList();

        foreach (var tm in totalsModes)
        {
            // Any key other than "common", in any casing, is treated as a field key.
            var modeType = tm.Key.Equals(AllMode, StringComparison.OrdinalIgnoreCase)
                ? TotalsModeType.All
                : TotalsModeType.Field;

            var model = new CreateTotalModeDataSettings(dashboardItemId, modeType, tm.Value);
            if (modeType == TotalsModeType.Field)
            {
                var itemKey = ConditionalService.GetFlatDataKeyWithoutPrefix(tm.Key);
                var itemField = fields.Find(x => x.FlatDataKey == itemKey);
                // The first key without a matching field aborts the whole mapping with
                // DashboardItemFieldIsNotFoundException, so a partly mapped list is never
                // returned.
                if (itemField == null)
                    return OperationResult.Error(
                        new Exceptions.Concrete.ObjectNotFoundExceptions.DashboardItemFieldIsNotFoundException(
                            $"DashboardItemField with key \"{itemKey}\" is not found"));
                {
                    // Only field-mode models get a field id and flat-data key here; these are the
                    // values the save diff compares against stored rows.
                    model.DashboardItemFieldId = itemField.Id;
                    model.FlatDataKey = itemKey;
                }
            }

            models.Add(model);
        }

        return OperationResult.Success<List<CreateTotalModeDataSettings>>(models);
    }
}
