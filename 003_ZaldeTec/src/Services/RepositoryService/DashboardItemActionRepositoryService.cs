/*
 * Keeps the stored click actions of one dashboard item in line with a new list of incoming
 * SettingAction values. The three kinds are navigate to a dashboard, navigate externally, and open
 * a filter bookmark. SaveAppliedActionsAsync first finds the item's view settings id and whether
 * it is an image or a button. It then loads the existing actions and splits the incoming ones into
 * updates, deletions and creations, matched by action type. The static mappers convert between the
 * string-based SettingAction form and repository models or typed create commands, and both
 * directions use the same three string constants.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DashboardItem;
using ZaldeTec.Repositories.Implementation.Action;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.Interfaces;

namespace ZaldeTec.Services.RepositoryService;

public sealed class DashboardItemActionRepositoryService
{
    private readonly IDashboardItemActionRepository _actionRepository;
    private readonly IDashboardItemViewSettingsRepository _viewSettingsRepository;


    /// <summary>
    /// Compared against an action's Id, not its Type. A navigation whose Id equals this (ignoring
    /// case) is external, and MapToSettingActions writes it back as the Id when a model has neither
    /// a bookmark nor a dashboard id.
    /// </summary>
    public const string EXTERNAL_NAVIGATE = "other";

    /// <summary>
    /// Compared case-insensitively against SettingAction.Type, as is BOOKMARK below.
    /// </summary>
    public const string NAVIGATE = "navigation";

    public const string BOOKMARK = "bookmark";


    public DashboardItemActionRepositoryService(IDashboardItemActionRepository actionRepository,
        IDashboardItemViewSettingsRepository viewSettingsRepository)
    {
        _actionRepository = actionRepository;
        _viewSettingsRepository = viewSettingsRepository;
    }

    public async Task<OperationResult> SaveAppliedActionsAsync(
        IEnumerable<SettingAction> actions,
        int dashboardItemId,
        CancellationToken cToken = default)
    {
        // Only the first view settings entry decides both the id and the kind: an image entry
        // gives GraphType.image, and anything else gives GraphType.button. An exception status is
        // rethrown rather than returned. Any other status gives id 0 and the enum's default value,
        // which are then passed to every mapper below.
        var (idViewSettings, type) = await _viewSettingsRepository.GetAllWhereAsync(new DashboardItemViewSettingsRepositoryFilter()
        {
            DashboardItemId = new PropertyFilter<int>() { Equal = dashboardItemId }
        }, cToken) switch
        {
            { Status: StatusOperation.Success, Result: var viewSettingsList } =>
                (
                    viewSettingsList[0] switch
                    {
                        ImageViewSettingsRepositoryModel image => image.ImageViewSettingsId,
                        ButtonViewSettingsRepositoryModel button => button.ButtonViewSettingsId
                    },
                    viewSettingsList[0] switch {
                        ImageViewSettingsRepositoryModel => Database.Models.Enums.GraphType.image,
                        _ => Database.Models.Enums.GraphType.button
                    }
                ),
            { Status: StatusOperation.Exception, Exception: var exc } => throw exc,
            _ => (0, default(Database.Models.Enums.GraphType))
        };
        
        // Loads every action already stored for this dashboard item, so that the incoming list can
        // be compared with it by action type.
        var operationGetActions = await _actionRepository.GetAllWhereAsync(new()
        {
            DashboardItemIds = [dashboardItemId]
        }, cToken);
        switch (operationGetActions.Status)
        {
            case StatusOperation.Success:
                // The incoming actions become repository models that carry the view settings id.
                // They are compared with the stored rows and sent to UpdateRangeAsync, while their
                // create commands come from MapToCreateActions further down.
                var newActions = MapToRepositoryActions(actions, idViewSettings, type);

                var updateModels = new List<DashboardItemActionRepositoryModel>();
                var deleteModelIds = new List<int>();
                var createdModels = new List<DashboardItemActionRepositoryModel>();


                // Each stored row is paired with the first incoming model of the same type. A
                // matched row lends its Id, so the update overwrites it in place; unmatched rows
                // are deleted. Example: stored Navigate (Id 7) and Bookmark (Id 9) with incoming
                // navigation "12" gives an update of row 7 with DashboardId 12 and a deletion of
                // row 9. A second incoming action of a type that already has a row is neither
                // updated nor created.
                foreach (var model in operationGetActions.Result)
                {
                    var updateModel = model.DashboardItemActionType switch
                    {
                        Database.Models.Enums.DashboardItemActionType.Navigate =>
                            newActions.FirstOrDefault(f =>
                                f.DashboardItemActionType ==
                                Database.Models.Enums.DashboardItemActionType.Navigate),
                        Database.Models.Enums.DashboardItemActionType.ExternalNavigate =>
                            newActions.FirstOrDefault(f =>
                                f.DashboardItemActionType ==
                                Database.Models.Enums.DashboardItemActionType.ExternalNavigate),
                        Database.Models.Enums.DashboardItemActionType.Bookmark =>
                            newActions.FirstOrDefault(f =>
                                f.DashboardItemActionType == Database.Models.Enums.DashboardItemActionType.Bookmark),
                        _ => null
                    };
                    if (updateModel == null)
                    {
                        deleteModelIds.Add(model.Id);
                        continue;
                    }

                    updateModel.Id = model.Id;
                    updateModels.Add(updateModel);
                }

                // Incoming models whose type has no stored row are created. If no row of that type
                // exists, every incoming action of that type is created, duplicates included.
                foreach (var model in newActions)
                {
                    if (!operationGetActions.Result.Any(dbModel =>
                            dbModel.DashboardItemActionType == model.DashboardItemActionType))
                        createdModels.Add(model);
                }

                await _actionRepository.DeleteRangeWhereAsync(
                    new DashboardItemActionRepositoryFilter()
                    {
                        DashbiardItemActionId = new PropertyFilter<int>()
                        {
                            ContainsIn = deleteModelIds.ToArray()
                        }
                    }, cToken);
                // New rows go through the typed create commands, so the models are turned back
                // into SettingAction first. For example, a Navigate model with DashboardId 12
                // becomes Id "12". Its Type comes from GetDescription and must equal NAVIGATE or
                // BOOKMARK, or MapToCreateActions skips it.
                var createActions = MapToCreateActions(MapToSettingActions(createdModels), idViewSettings, type);
                var operationCreateActions = await _actionRepository.CreateRangeAsync(createActions, cToken);
                // Deletions have already run at this point, so a failed create returns after rows
                // have been removed but before the updates are applied.
                if (operationCreateActions.Status == StatusOperation.Exception)
                    return OperationResult.Error(operationCreateActions.Exception);
                await _actionRepository.UpdateRangeAsync(updateModels, cToken);
                break;
            // No actions are stored yet, so every incoming action is created directly and nothing
            // is updated or deleted.
            case StatusOperation.NotFound:
                var createActions1 = MapToCreateActions(actions, idViewSettings, type);
                var operationCreateActions1 = await _actionRepository.CreateRangeAsync(createActions1, cToken);
                if (operationCreateActions1.Status == StatusOperation.Exception)
                    return OperationResult.Error(operationCreateActions1.Exception);
                break;
            case StatusOperation.Exception:
                return OperationResult.Error(operationGetActions.Exception);
        }

        // Also reached for any status not handled above.
        return OperationResult.Success();
    }

    public Task<OperationResult<List<DashboardItemActionRepositoryModel>>> GetAllWhereAsync(
        DashboardItemActionRepositoryFilter filter, CancellationToken cToken = default)
    {
        return _actionRepository.GetAllWhereAsync(filter, cToken);
    }


    /// <summary>
    /// Picks the Id by priority: the bookmark id first, then the dashboard id, otherwise
    /// EXTERNAL_NAVIGATE. An external navigation, which stores neither id, therefore comes back as
    /// Id "other".
    /// </summary>
    public static List<SettingAction> MapToSettingActions(IEnumerable<DashboardItemActionRepositoryModel> actions)
    {
        var response = new List<SettingAction>();

        foreach (var repositoryModel in actions)
        {
            var id = repositoryModel.FilterBookmarkId == null
                ? repositoryModel.DashboardId == null
                    ? EXTERNAL_NAVIGATE
                    : repositoryModel.DashboardId.ToString()
                : repositoryModel.FilterBookmarkId.ToString();

            response.Add(new SettingAction()
            {
                Id = id,
                Type = repositoryModel.DashboardItemActionType.GetDescription()
            });
        }

        return response;
    }

    /// <summary>
    /// Emits one create command for each navigation or bookmark action, picking the button or image
    /// variant from type. An action with any other Type, or a type that is neither button nor
    /// image, adds nothing. A non-numeric Id on an internal navigation or a bookmark makes
    /// Convert.ToInt32 throw a FormatException.
    /// </summary>
    private static List<CreateSettingAction> MapToCreateActions(IEnumerable<SettingAction> actions,
        int viewSettingsId, Database.Models.Enums.GraphType type)
    {
        var response = new List<CreateSettingAction>();

        foreach (var action in actions)
        {
            var isNavigation = string.Equals(action.Type, NAVIGATE, StringComparison.OrdinalIgnoreCase);
            var isBookmark = string.Equals(action.Type, BOOKMARK, StringComparison.OrdinalIgnoreCase);
            // Checked for every action but used only inside the navigation branch. A bookmark
            // whose Id is "other" still goes to Convert.ToInt32.
            var isExternalNavigation = string.Equals(action.Id, EXTERNAL_NAVIGATE, StringComparison.OrdinalIgnoreCase);
            if (isNavigation)
            {
                if (isExternalNavigation)
                {
                    if (type == Database.Models.Enums.GraphType.button)
                    {
                        response.Add(new CreateNavigateExternalButton(viewSettingsId));
                    }
                    else if (type == Database.Models.Enums.GraphType.image)
                    {
                        response.Add(new CreateNavigateExternalImage(viewSettingsId));
                    }
                }
                else
                {
                    if (type == Database.Models.Enums.GraphType.button)
                    {
                        response.Add(new CreateNavigateButton(viewSettingsId, Convert.ToInt32(action.Id)));
                    }
                    else if (type == Database.Models.Enums.GraphType.image)
                    {
                        response.Add(new CreateNavigateImage(viewSettingsId, Convert.ToInt32(action.Id)));
                    }
                }
            }
            else if (isBookmark)
            {
                if (type == Database.Models.Enums.GraphType.button)
                {
                    response.Add(new CreateBookmarkButton(viewSettingsId, Convert.ToInt32(action.Id)));
                }
                else if (type == Database.Models.Enums.GraphType.image)
                {
                    response.Add(new CreateBookmarkImage(viewSettingsId, Convert.ToInt32(action.Id)));
                }
            }
        }

        return response;
    }


    /// <summary>
    /// Unlike MapToCreateActions, this adds one model for every incoming action. An action whose
    /// Type matches neither constant still yields a model, with its action type and all its ids
    /// left at their defaults.
    /// </summary>
    private static List<DashboardItemActionRepositoryModel> MapToRepositoryActions(IEnumerable<SettingAction> actions,
        int viewSettingsId, Database.Models.Enums.GraphType type)
    {
        var response = new List<DashboardItemActionRepositoryModel>();

        foreach (var settingAction in actions)
        {
            var repoUpdModel = new DashboardItemActionRepositoryModel();
            var isNavigation = string.Equals(settingAction.Type, NAVIGATE, StringComparison.OrdinalIgnoreCase);
            if (isNavigation)
            {
                repoUpdModel.DashboardItemActionType =
                    string.Equals(settingAction.Id, EXTERNAL_NAVIGATE, StringComparison.OrdinalIgnoreCase)
                        ? Database.Models.Enums.DashboardItemActionType.ExternalNavigate
                        : Database.Models.Enums.DashboardItemActionType.Navigate;
                
                bool isValidTypeAction = repoUpdModel.DashboardItemActionType switch
                {
                    Database.Models.Enums.DashboardItemActionType.Navigate or
                        Database.Models.Enums.DashboardItemActionType.ExternalNavigate => true,
                    _ => false
                };
                
                // The view settings id goes into the button or image column according to type.
                // With neither kind, both columns stay unset.
                if (type == Database.Models.Enums.GraphType.button && isValidTypeAction)
                    repoUpdModel.DashboardItemButtonViewSettingsId = viewSettingsId;
                else if (type == Database.Models.Enums.GraphType.image && isValidTypeAction)
                    repoUpdModel.DashboardItemImageViewSettingsId = viewSettingsId;
                
                // Only an internal navigation stores a dashboard id. For example, Id "12" gives
                // DashboardId 12. An external one leaves it null, which MapToSettingActions reads
                // back as EXTERNAL_NAVIGATE.
                if (repoUpdModel.DashboardItemActionType == Database.Models.Enums.DashboardItemActionType.Navigate)
                {
                    repoUpdModel.DashboardId = Convert.ToInt32(settingAction.Id);
                }
            }
            else if (string.Equals(settingAction.Type, BOOKMARK, StringComparison.OrdinalIgnoreCase))
            {
                repoUpdModel.DashboardItemActionType = Database.Models.Enums.DashboardItemActionType.Bookmark;
                if (type == Database.Models.Enums.GraphType.button)
                    repoUpdModel.DashboardItemButtonViewSettingsId = viewSettingsId;
                else if (type == Database.Models.Enums.GraphType.image)
                    repoUpdModel.DashboardItemImageViewSettingsId = viewSettingsId;

                // The bookmark's Id string is parsed as the filter bookmark id. Because it is set,
                // MapToSettingActions gives this id priority over any dashboard id.
                repoUpdModel.FilterBookmarkId = Convert.ToInt32(settingAction.Id);
            }

            response.Add(repoUpdModel);
        }

        return response;
    }
}
