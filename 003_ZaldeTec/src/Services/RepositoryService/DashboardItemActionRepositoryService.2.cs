/*
 * Saves the set of click actions on a dashboard item (navigate to a dashboard, navigate
 * externally, apply a filter bookmark) and maps those actions between settings objects and
 * repository models. The save first reads the item's view settings to learn whether it is an image
 * or a button and which settings id the actions attach to. It then loads the stored actions and
 * reconciles them with the incoming ones by action type: it deletes, then creates, then updates.
 * The three static mappers convert between the string-typed SettingAction, the repository model
 * and the typed create commands, all keyed on the three string constants.
 */
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DashboardItem;
using ZaldeTec.Models.Enums;
using ZaldeTec.Repositories.Implementation.Action;
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;

namespace ZaldeTec.Services.RepositoryService;

public sealed class DashboardItemActionRepositoryService
{
    /// <summary>
    /// Source of the stored actions; also performs the deletes, creates and updates during a save.
    /// </summary>
    private readonly IDashboardItemActionRepository _actionRepository;
    /// <summary>
    /// Read only to find the image or button settings row that every saved action is linked to.
    /// </summary>
    private readonly IDashboardItemViewSettingsRepository _viewSettingsRepository;

    /// <summary>
    /// Sentinel id. A navigation SettingAction whose Id equals this value, ignoring case, is an
    /// external link rather than a dashboard id.
    /// </summary>
    public const string EXTERNAL_NAVIGATE = "other";
    /// <summary>
    /// NAVIGATE and BOOKMARK are matched case-insensitively against SettingAction.Type.
    /// </summary>
    public const string NAVIGATE = "navigation";
    public const string BOOKMARK = "bookmark";
    
    public DashboardItemActionRepositoryService(IDashboardItemActionRepository actionRepository, IDashboardItemViewSettingsRepository viewSettingsRepository)
    {
        _actionRepository = actionRepository;
        _viewSettingsRepository = viewSettingsRepository;
    }
    
    /// <summary>
    /// Stored actions are matched to incoming ones by action type alone, not by id. Example: the
    /// store holds Navigate (id 5) and Bookmark (id 9), and the incoming actions are navigation
    /// "42" and navigation "other". Navigate takes id 5 and is updated, Bookmark 9 is deleted, and
    /// ExternalNavigate is created. The steps are not rolled back, so an error in create or update
    /// leaves the earlier delete in place.
    /// </summary>
    public async Task<OperationResult> SaveAppliedActionsAsync(IEnumerable<SettingAction> actions, int dashboardItemId, CancellationToken cToken = new())
    {
        var viewSettingsResult =
            await _viewSettingsRepository.GetAllWhereAsync(new DashboardItemViewSettingsRepositoryFilter
            {
                DashboardItemId = new PropertyFilter<int>{Equal = dashboardItemId}
,            }, cToken);
        
        // These defaults stay in place when the lookup returns neither Success nor Error. With
        // GraphType.Unspecified, MapToCreateActions builds nothing, and repository models get no
        // view settings id.
        var idViewSettings = 0;
        var type = GraphType.Unspecified;
        
        switch (viewSettingsResult.Status)
        {
            case StatusOperation.Success:
                // Only the first settings row is used. A model that is neither image nor button
                // makes the switch expression throw.
                var viewSettings = viewSettingsResult.Result[0];
                idViewSettings = viewSettings switch
                {
                    ImageViewSettingsRepositoryModel imageModel => imageModel.ImageViewSettingsId,
                    ButtonViewSettingsRepositoryModel buttonModel => buttonModel.ButtonViewSettingsId
                };
                type = viewSettings is ImageViewSettingsRepositoryModel ? GraphType.image : GraphType.button;
                break;
            case StatusOperation.Error:
                // Lookup failures are thrown here, while the later repository failures are
                // returned as OperationResult errors.
                throw viewSettingsResult.Exception!;
        }
        
        var operationGetActions = await _actionRepository.GetAllWhereAsync(new()
        {
            DashboardItemIds = new[] { dashboardItemId }
        }, cToken);
        
        switch (operationGetActions.Status)
        {
            case StatusOperation.Success:
                var mappedActions = MapToRepositoryActions(actions, idViewSettings, type);
                var updateModels = new List<DashboardItemActionRepositoryModel>();
                
                var deletedModelIds = new List<int>();
                var createdModels = new List<DashboardItemActionRepositoryModel>();
                
                foreach (var dbModel in operationGetActions.Result)
                {
                    DashboardItemActionRepositoryModel? mapped = null;
                    // Only the first incoming action of each stored type is taken.
                    switch (dbModel.DashboardItemActionType)
                    {
                        case DashboardItemActionType.Navigate:
                            mapped = mappedActions.FirstOrDefault(f => f.DashboardItemActionType == DashboardItemActionType.Navigate);
                            break;
                        case DashboardItemActionType.ExternalNavigate:
                            mapped = mappedActions.FirstOrDefault(f => f.DashboardItemActionType == DashboardItemActionType.ExternalNavigate);
                            break;
                        case DashboardItemActionType.Bookmark:
                            mapped = mappedActions.FirstOrDefault(f => f.DashboardItemActionType ==
                                                                       DashboardItemActionType.Bookmark);
                            break;
                    }

                    // A stored action whose type was not sent again is deleted.
                    if (mapped is null)
                    {
                        deletedModelIds.Add(dbModel.Id);
                    }
                    else
                    {
                        mapped.Id = dbModel.Id;
                        updateModels.Add(mapped);
                    }
                }

                // An incoming action is created only when no stored action shares its type.
                foreach (var model in mappedActions)
                {
                    bool exist = operationGetActions.Result.Any(dbModel => dbModel.DashboardItemActionType == model.DashboardItemActionType);
                    if (!exist)
                    {
                        createdModels.Add(model);
                    }
                }

                // The delete runs even when the list is empty. The filter matches by action id
                // against the collected ids.
                var operationDelete =
                    await _actionRepository.DeleteRangeWhereAsync(new DashboardItemActionRepositoryFilter()
                    {
                        DashbiardItemActionId = new PropertyFilter<int>() { ContainsIn = deletedModelIds.ToArray() }
                    }, cToken);

                if (operationDelete.Status is StatusOperation.Error)
                {
                    return OperationResult.Error(operationDelete.Exception);
                }

                // The new models are turned back into SettingAction and then into create commands.
                // MapToCreateActions recognises only types equal to "navigation" or "bookmark", so
                // this round trip depends on what GetDescription returns for each action type.
                var repositorySettings = MapToCreateActions(MapToSettingActions(createdModels), idViewSettings, type);

                var operation = await _actionRepository.CreateRangeAsync(repositorySettings, cToken);

                if (operation.Status is StatusOperation.Error)
                {
                    return OperationResult.Error(operation.Exception);
                }

                // Updates carry the stored ids copied in the first loop.
                var operationUpdate = await _actionRepository.UpdateRangeAsync(updateModels, cToken);
                return operationUpdate.Status == StatusOperation.Error ? OperationResult.Error(operationUpdate.Exception) : OperationResult.Success();
            // With no stored actions, the incoming actions go straight to creation and no
            // reconciliation takes place.
            case StatusOperation.NotFound:
                var actionCreateModels = MapToCreateActions(actions, idViewSettings, type);
                var operationCreate = await _actionRepository.CreateRangeAsync(actionCreateModels, cToken);
                return operationCreate.Status == StatusOperation.Error ? OperationResult.Error(operationCreate.Exception) : OperationResult.Success();
            case StatusOperation.Error:
                return OperationResult.Error(operationGetActions.Exception);
            // Any other status ends the save with nothing changed.
            default:
                return OperationResult.Success();
        }
    }

    /// <summary>
    /// Forwards the filter to the action repository unchanged.
    /// </summary>
    public Task<OperationResult<List<DashboardItemActionRepositoryModel>>> GetAllWhereAsync(DashboardItemActionRepositoryFilter filter, CancellationToken cToken = new ())
    {
        return _actionRepository.GetAllWhereAsync(filter, cToken);
    }
    
    public static List<SettingAction> MapToSettingActions(IEnumerable<DashboardItemActionRepositoryModel> actions)
    {
        var settings = new List<SettingAction>();
        foreach (var action in actions)
        {
            // A bookmark id takes priority over a dashboard id. When both are null, the action is
            // treated as external, so its Id becomes EXTERNAL_NAVIGATE.
            var id = action.FilterBookmarkId ?? action.DashboardId;
            var settingId = id.HasValue ? id.ToString() : EXTERNAL_NAVIGATE;
            settings.Add(new SettingAction
            {
                Id = settingId,
                Type = action.DashboardItemActionType.GetDescription()
            });
        }
        return settings;
    }
    
    /// <summary>
    /// Actions whose type is neither navigation nor bookmark produce no command. Neither does any
    /// graph type other than button or image, so the result can be shorter than the input.
    /// </summary>
    private static List<CreateSettingAction> MapToCreateActions(IEnumerable<SettingAction> actions, int viewSettingsId, GraphType type)
    {
        var createServiceActions = new List<CreateSettingAction>();
        foreach (var action in actions)
        {
            var isNavigateAction = string.Equals(action.Type, NAVIGATE, StringComparison.OrdinalIgnoreCase);
            var isBookmarkAction = string.Equals(action.Type, BOOKMARK, StringComparison.OrdinalIgnoreCase);
            // This check matters only in the navigation branch. A bookmark whose Id happens to be
            // "other" still reaches Convert.ToInt32.
            var isExternalNavigate = string.Equals(action.Id, EXTERNAL_NAVIGATE, StringComparison.OrdinalIgnoreCase);
            if (isNavigateAction)
            {
                if (isExternalNavigate)
                {
                    if (type == GraphType.button)
                    {
                        createServiceActions.Add(new CreateNavigateExternalButton(viewSettingsId));
                    }
                    else if (type == GraphType.image)
                    {
                        createServiceActions.Add(new CreateNavigateExternalImage(viewSettingsId));
                    }
                }
                else
                {
                    if (type == GraphType.button)
                    {
                        // Convert.ToInt32 throws FormatException when the Id is not a whole
                        // number, and this aborts the whole mapping.
                        createServiceActions.Add(new CreateNavigateButton(viewSettingsId, Convert.ToInt32(action.Id)));
                    } else if (type == GraphType.image)
                    {
                        createServiceActions.Add(new CreateNavigateImage(viewSettingsId, Convert.ToInt32(action.Id)));
                    }
                }
            } else if (isBookmarkAction)
            {
                if (type == GraphType.button)
                {
                    createServiceActions.Add(new CreateBookmarkButton(viewSettingsId, Convert.ToInt32(action.Id)));
                } else if (type == GraphType.image)
                {
                    createServiceActions.Add(new CreateBookmarkImage(viewSettingsId, Convert.ToInt32(action.Id)));
                }
            }
        }
        return createServiceActions;
    }
    
    /// <summary>
    /// Unlike MapToCreateActions, this mapper adds one model for every input action. An
    /// unrecognised type leaves DashboardItemActionType at its default value.
    /// </summary>
    private static List<DashboardItemActionRepositoryModel> MapToRepositoryActions(IEnumerable<SettingAction> actions, int viewSettingsId, GraphType type)
    {
        var repositoryActions = new List<DashboardItemActionRepositoryModel>();
        foreach (var action in actions)
        {
            var model = new DashboardItemActionRepositoryModel();
            if (string.Equals(action.Type, NAVIGATE, StringComparison.OrdinalIgnoreCase))
            {
                // Example: Type "Navigation" with Id "OTHER" gives ExternalNavigate, while Id "42"
                // gives Navigate with DashboardId 42.
                model.DashboardItemActionType =
                    string.Equals(action.Id, EXTERNAL_NAVIGATE, StringComparison.OrdinalIgnoreCase)
                        ? DashboardItemActionType.ExternalNavigate
                        : DashboardItemActionType.Navigate;

                var isNavigateAction = model.DashboardItemActionType is DashboardItemActionType.Navigate or DashboardItemActionType.ExternalNavigate;
                // Only one of the two settings ids is set, chosen by the graph type found during
                // the save. With Unspecified, neither is set.
                if (type == GraphType.button && isNavigateAction)
                {
                    model.DashboardItemButtonViewSettingsId = viewSettingsId;
                } else if (type == GraphType.image && isNavigateAction)
                {
                    model.DashboardItemImageViewSettingsId = viewSettingsId;
                }
                
                if (model.DashboardItemActionType == DashboardItemActionType.Navigate)
                {
                    model.DashboardId = Convert.ToInt32(action.Id);
                }
            } else if (string.Equals(action.Type, BOOKMARK, StringComparison.OrdinalIgnoreCase))
            {
                model.DashboardItemActionType = DashboardItemActionType.Bookmark;
                if (type == GraphType.button) 
                {
                    model.DashboardItemButtonViewSettingsId = viewSettingsId;
                } else if (type == GraphType.image)
                {
                    model.DashboardItemImageViewSettingsId = viewSettingsId;
                }
                // The bookmark id must parse as an integer, or Convert.ToInt32 throws.
                model.FilterBookmarkId = Convert.ToInt32(action.Id);
            }
            repositoryActions.Add(model);
        }
        return repositoryActions;
    }
}
