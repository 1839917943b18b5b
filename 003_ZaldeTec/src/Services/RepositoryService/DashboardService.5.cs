/*
 * Adds two dashboard operations to the partial DashboardService: placing one new item on an
 * existing dashboard, and duplicating a dashboard under a new label for a user. Item creation
 * first checks the item's size. It then loads the dashboard with its items and their view settings
 * and reads the grid column count from the application's config. If the requested position is
 * rejected, it asks a helper for valid coordinates. Finally it prepares the item and passes both a
 * dashboard clone and the full list of item views to UpdateAsync. Copying loads the source
 * dashboard's items and their related settings rows, builds per-item view-settings copies with
 * identifiers reset to zero, then inserts a clone of the dashboard entity. Both methods use the
 * shared _db context, _mapper and repository services held by the class.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using NLog;
using ZaldeTec.Audit;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.CloneExtensions;
using ZaldeTec.Core.Query.SortModels;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.Interactivity;
using ZaldeTec.Database;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Database.Entities.DataConfigs.DataProcessors;
using ZaldeTec.Database.Entities.DataConfigs.Sort;
using ZaldeTec.Database.Entities.DataConfigsAdditional;
using ZaldeTec.Database.Entities.DataConfigsAdditional.FieldDataSettings;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ViewSettings;
using ZaldeTec.Database.Models;
using ZaldeTec.Database.Models.DataConfig.DataProcessors;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Database.Models.Validators;
using ZaldeTec.Dto.Filters;
using ZaldeTec.Dto.ModelsDto.DashboardDtos;
using ZaldeTec.Dto.RepositoryServices.Interfaces;
using ZaldeTec.ExternalUserImport.Decorators.DataContainer;
using ZaldeTec.Helpers;
using ZaldeTec.Helpers.DashboardItems;
using ZaldeTec.Infrastructure.Attributes;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.RepositoryModel.Dashboard;
using ZaldeTec.Services.RepositoryService.Base;
using ZaldeTec.Services.RepositoryService.Interfaces;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.Dashboard.Item;
using ZaldeTec.ViewModels.Dashboard.Item.DataConfig;
using ZaldeTec.ViewModels.Dashboard.Item.DataProcessors;
using ZaldeTec.ViewModels.Dashboard.Item.ViewSettings;
using ZaldeTec.ViewModels.Dashboard.UI.Configs;
using ZaldeTec.ViewModels.DictionaryFormula;
using LogLevel = ZaldeTec.Audit.LogLevel;

namespace ZaldeTec.Services.RepositoryService;

public sealed partial class DashboardService :
    BaseService<WhereFilterRepository<DashboardRepositoryFilter, int, Dashboard>>, IDashboardService
{
    /// <summary>
    /// Returns the prepared view of the new item, or an Error or NotFound result carrying the
    /// exception. Failures inside the repository and helper calls it checks are reported this way
    /// rather than thrown.
    /// </summary>
    public async Task<IOperationResult<DashboardItemViewModelTyped>> CreateDashboardItemAsync(DashboardItemViewModelTyped dashboardItemViewModel,
        int inputDashboardId, bool hasAdminAccess)
    {
        // A zero width or height ends the call with an error result before any database access
        // takes place.
        if (dashboardItemViewModel.LayoutViewModel.Width == 0 || dashboardItemViewModel.LayoutViewModel.Height == 0)
        {
            return OperationResult
                .Error<DashboardItemViewModelTyped>(
                    new ArgumentException("Height and width cannot be null"));
        }

        // Items are included because later steps need the existing items twice: once for the
        // coordinate check and once for merging back into the output dashboard.
        var currentDashboardFromDb = await _db.Dashboards.Include(x => x.Items)
            .FirstOrDefaultAsync(x => x.Id == inputDashboardId);

        // NotFound is returned here instead of Error, so callers can tell a missing dashboard
        // apart from a failed operation.
        if (currentDashboardFromDb == null)
            return OperationResult
                .NotFound<DashboardItemViewModelTyped>(new ArgumentNullException(
                    $"{nameof(currentDashboardFromDb)} not found"));

        // Loads view settings for every item already on the dashboard through a ContainsIn filter.
        // With no items the id array is empty. These settings are only used when new coordinates
        // have to be found.
        var dashboardItemViewSettingsFromDb = await _dashboardItemViewSettingsRepository.GetAllWhereAsync(
            new DashboardItemViewSettingsRepositoryFilter
            {
                DashboardItemId = new PropertyFilter<int>()
                {
                    ContainsIn = currentDashboardFromDb.Items.Select(s => s.Id).ToArray()
                }
            });

        if (dashboardItemViewSettingsFromDb.Status == StatusOperation.Error)
            return OperationResult.Error<DashboardItemViewModelTyped>(dashboardItemViewSettingsFromDb.Exception);


        // 48 is the fallback column count. Note that int.TryParse writes its out value even on
        // failure, so a present but non-numeric value such as "abc" sets countColumns to 0, while
        // "12" sets it to 12.
        int countColumns = 48;
        // Walks page_grid, then common, then count_columns in the application's FlatGraphConfigs.
        // A missing application, config or key at any step yields null through the ?. chain and
        // keeps the default.
        var pageGrid = _db.Applications
            .FirstOrDefault(x => x.Id == currentDashboardFromDb.ApplicationId)?.FlatGraphConfigs?.RootElement
            .Get("page_grid")?.Get("common")?.Get("count_columns");

        if (pageGrid != null)
            int.TryParse(pageGrid.ToString(), out countColumns);

        // Asks the helper whether the requested position and size are acceptable on this dashboard
        // for the resolved column count.
        var dashboardItemCoordinatesValid = DashboardItemsHelper.AreDashboardItemCoordinatesValid(
            dashboardItemViewModel.LayoutViewModel.Position.X, dashboardItemViewModel.LayoutViewModel.Position.Y,
            dashboardItemViewModel.LayoutViewModel.Width, dashboardItemViewModel.LayoutViewModel.Height,
            currentDashboardFromDb, countColumns);

        // Starts from the requested coordinates as a successful result, so when they are valid no
        // search for a new position happens.
        IOperationResult<(int, int)> dashboardItemFixingResult = OperationResult.Success((dashboardItemViewModel.LayoutViewModel.Position.X,
            dashboardItemViewModel.LayoutViewModel.Position.Y));

        if (!dashboardItemCoordinatesValid.Result)
        {
            // Only reached when the requested position is rejected. The helper works from the
            // item's size, the dashboard and the settings loaded above.
            dashboardItemFixingResult = DashboardItemsHelper.GetValidCoordinatesForDashboardItem(
                dashboardItemViewModel.LayoutViewModel.Width, dashboardItemViewModel.LayoutViewModel.Height,
                currentDashboardFromDb, dashboardItemViewSettingsFromDb.Result);
        }

        // If no valid position could be produced, the helper's exception is returned and nothing
        // is written.
        if (dashboardItemFixingResult.Status != StatusOperation.Success)
        {
            return OperationResult.Error<DashboardItemViewModelTyped>(dashboardItemFixingResult.Exception);
        }

        // The output dashboard is a clone of the loaded entity. ApplicationId is then copied
        // explicitly onto that clone.
        var dashboardOutput = currentDashboardFromDb.Clone();
        dashboardOutput.ApplicationId = currentDashboardFromDb.ApplicationId;

        // The application record supplies ExternalId for item preparation and Id for initialising
        // the data container.
        var application = await _appRepo.GetAppAsync(dashboardOutput.ApplicationId);

        // The incoming view model is mapped into a new instance before preparation, so
        // PrepareDashboardItemsSafeAsync works on that instance rather than the caller's object.
        var dashboardItemCreationResult = await PrepareDashboardItemsSafeAsync(new List<DashboardItemViewModelTyped>()
        {
            _mapper.Map<DashboardItemViewModelTyped>(dashboardItemViewModel)
        }, application.ExternalId, inputDashboardId);

        // The data container is initialised for the application before the preparation result is
        // checked, so this runs even when preparation failed.
        await _applicationDataContainer.InitializeAsync(application.Id, CancellationToken.None);

        if (dashboardItemCreationResult.Status != StatusOperation.Success)
        {
            return OperationResult.Error<DashboardItemViewModelTyped>(dashboardItemCreationResult.Exception);
        }

        // The prepared item takes its X and Y from the incoming view model, so the position
        // written here is the one the caller sent.
        dashboardItemCreationResult.Result[0].LayoutViewModel.Position.X = dashboardItemViewModel.LayoutViewModel.Position.X;
        dashboardItemCreationResult.Result[0].LayoutViewModel.Position.Y = dashboardItemViewModel.LayoutViewModel.Position.Y;
        // The output item list starts with the newly prepared item and is followed by the
        // dashboard's existing items, in that order.
        dashboardOutput.Items = _mapper.Map<List<DashboardItem>>(dashboardItemCreationResult.Result.ToList());
        dashboardOutput.Items.AddRange(currentDashboardFromDb.Items);

        // dashboardItemViews refers to the same list as dashboardItemCreationResult.Result.
        // Appending to it therefore also extends Result, while the new item stays at index 0.
        var dashboardItemViews = dashboardItemCreationResult.Result;

        // Reloads the dashboard's items as repository models so their views can be built and
        // passed to UpdateAsync alongside the new item's view.
        var dashboardItemRepository = await _dashboardItemRepository.GetAllWhereAsync(
            new DashboardItemRepositoryFilter()
            {
                DashboardId = new PropertyFilter<int>()
                {
                    Equal = inputDashboardId
                }
            });

        dashboardItemViews.AddRange((await _dashboardItemRepositoryService.GetDashboardItemViewsAsync(
            dashboardItemRepository.Result, null, inputDashboardId)).Result);

        // UpdateAsync receives both the entity with the merged item list and the complete view
        // array. The caller's admin flag is forwarded unchanged.
        var updateResult =
            await this.UpdateAsync(inputDashboardId, dashboardOutput, dashboardItemViews.ToArray(), hasAdminAccess: hasAdminAccess);
        
        if (updateResult.Status != StatusOperation.Success)
        {
            return OperationResult.Error<DashboardItemViewModelTyped>(updateResult.Exception);
        }

        // Because exactly one view model was prepared and the existing views were appended after
        // it, the first element is the new item.
        return OperationResult.Success(dashboardItemCreationResult.Result.FirstOrDefault());
    }

    /// <summary>
    /// Copies a dashboard for the given user and returns the inserted entity. Unlike
    /// CreateDashboardItemAsync, it does not wrap failures in an operation result, so exceptions
    /// from the queries or the save reach the caller.
    /// </summary>
    public async Task<Dashboard> CopyAsync(Dashboard dashboardToCopy, string userId, string[] namesDashboards,
        CancellationToken cToken)
    {
        // For the matching user, projects the Id and Label of every dashboard the user owns or
        // that belongs to the user's role. GenerateNameAttempt then derives the new label from
        // these and the source label.
        var dashboardsFromDb = await _db.Users.Where(x => x.Id == userId)
            .Select(x => _db.Dashboards.Where(d => d.UserId == userId || d.RoleId == x.RoleId)
                .Select(d => new { d.Id, d.Label }))
            .ToListAsync();

        var dashboardName = dashboardsFromDb.GenerateNameAttempt(dashboardToCopy.Label);

        // The source dashboard's item rows. Their ids drive every Contains filter below, which
        // Entity Framework translates into IN conditions.
        var dashboardItems = await _db.DashboardItems.Where(x => x.DashboardId == dashboardToCopy.Id).ToListAsync();

        // Settings loaded with ToDictionaryAsync are keyed by their own row Id, not by
        // DashboardItemId.
        var dashboardItemViewSettingsFromDb = await _db.DashboardItemViewSettings.Where(
            x => dashboardItems.Select(d => d.Id).Contains(x.DashboardItemId)).ToDictionaryAsync(x => x.Id, x => x);

        var dashboardItemViewSettingsContainers = _db.Set<DashboardItemContainerViewSettings>().Where(x => dashboardItems.Select(d => d.Id).Contains(x.DashboardItemId)).ToList();

        var dashboardItemViewSettingsPivots = _db.Set<DashboardItemPivotViewSettings>().Where(
            x => dashboardItems.Select(d => d.Id).Contains(x.DashboardItemId)).ToList();

        var dashboardItemViewSettingsGeoAnals = _db.Set<DashboardItemGeoAnalViewSettings>().Where(
            x => dashboardItems.Select(d => d.Id).Contains(x.DashboardItemId)).ToList();

        var dashboardItemViewSettingsImageFromSb = await _db.Set<DashboardItemImageViewSettings>().Where(
            x => dashboardItems.Select(d => d.Id).Contains(x.DashboardItemId)).ToDictionaryAsync(x => x.Id, x => x);

        var dashboardItemVariableControlViewSettings = _db.Set<DashboardItemVariableControlViewSettings>().Where(
            x => dashboardItems.Select(d => d.Id).Contains(x.DashboardItemId)).ToList();

        var dashboardItemViewSettingsButtonFromSb = await _db.Set<DashboardItemButtonViewSettings>().Where(
            x => dashboardItems.Select(d => d.Id).Contains(x.DashboardItemId)).ToDictionaryAsync(x => x.Id, x => x);

        var dataConfigFieldFromDb = await _db.Set<DashboardItemField>()
            .Where(x => dashboardItems.Select(d => d.Id).Contains(x.DashboardItemId)).ToDictionaryAsync(x => x.Id, x => x);

        var dataConfigExpressionFromDb = await _db.Set<Expression>()
            .Where(x => dashboardItems.Select(d => d.Id).Contains(x.DashboardItemId)).ToDictionaryAsync(x => x.Id, x => x);

        // Field references are matched by the ids of the expressions loaded just above. Nested
        // references match when either their own expression or the nested one belongs to that set.
        var expressionFieldReferences = await _db.Set<ExpressionFieldReference>()
            .Where(x => dataConfigExpressionFromDb.Keys.Contains(x.ExpressionId)).ToListAsync();

        var nestedExpressionReferences = await _db.Set<NestedExpressionReference>()
            .Where(x => dataConfigExpressionFromDb.Keys.Contains(x.ExpressionId) ||
                        dataConfigExpressionFromDb.Keys.Contains(x.NestedExpressionId)).ToListAsync();

        var fieldKpiDataSettings = _db.Set<DashboardItemFieldKpiDataSettings>().Where(x => dashboardItems.Select(d => d.Id).Contains(x.DashboardItemId));

        var fieldHeatMapDataSettings = _db.Set<DashboardItemFieldHeatMapDataSettings>().Where(x => dashboardItems.Select(d => d.Id).Contains(x.DashboardItemId));

        var fieldPivotDataSettings = await _db.Set<DashboardItemFieldPivotDataSettings>().Where(x => dashboardItems.Select(d => d.Id).Contains(x.DashboardItemId)).ToListAsync();

        var topNData = _db.Set<DashboardItemTopN>().Where(x => dashboardItems.Select(d => d.Id).Contains(x.DashboardItemId));

        var drillStates = _db.Set<DashboardItemDrillState>().Where(x => dashboardItems.Select(d => d.Id).Contains(x.DashboardItemId));

        var extraHintData = _db.Set<DashboardItemExtraHint>().Where(x => dashboardItems.Select(d => d.Id).Contains(x.DashboardItemId));

        // For each source item, builds one TransferableViewSettings per base view-settings row,
        // holding copies with zeroed identifiers.
        foreach (var dashboardItemRepositoryModel in dashboardItems)
        {
            // Base settings are queried per item and keyed by settings Id. That key is later used
            // to look up the pivot field settings and to index the image or button dictionary.
            IDictionary<int, DashboardItemBaseViewSettings> dashboardItemViewSettingsBase = (await _db.DashboardItemViewSettings.Where(
                x => x.DashboardItemId == dashboardItemRepositoryModel.Id).ToDictionaryAsync(x => x.Id, x => x));

            IDictionary<int, DashboardItemImageViewSettings> dashboardItemViewSettingsImage = null;
            IDictionary<int, DashboardItemButtonViewSettings> dashboardItemViewSettingsButton = null;

            // KPI and Image items both get image settings and Button items get button settings.
            // Any other graph type leaves both dictionaries null, which skips those branches
            // below.
            switch (dashboardItemRepositoryModel.GraphType)
            {
                case GraphType.KPI:
                    {
                        dashboardItemViewSettingsImage = elementsImage(dashboardItemViewSettingsImageFromSb, dashboardItemRepositoryModel.Id);

                        break;
                    }
                case GraphType.Image:
                    {
                        dashboardItemViewSettingsImage = elementsImage(dashboardItemViewSettingsImageFromSb, dashboardItemRepositoryModel.Id);

                        break;
                    }
                case GraphType.Button:
                    {
                        dashboardItemViewSettingsButton = elementsButton(dashboardItemViewSettingsButtonFromSb, dashboardItemRepositoryModel.Id);

                        break;
                    }
            }

            // The related formats, displays, reference lines and sorts are fetched with
            // kvp.Value.Id, the original row's Id. They must be read from the source row because
            // the copy's Id has been reset to zero.
            foreach (var kvp in dashboardItemViewSettingsBase)
            {
                var baseViewSettings = elementsBase(kvp.Value);
                baseViewSettings.DashboardItemId = 0;

                baseViewSettings.ConditionalFormats = await _conditionalFormatsService.GetConditionalFormatsAsync(kvp.Value.Id);
                baseViewSettings.ConditionalDisplays = await _conditionalDisplaysService.GetConditionalDisplaysAsync(kvp.Value.Id);
                baseViewSettings.ReferenceLines = await _referenceLinesService.GetConditionalDisplaysAsync(kvp.Value.Id);
                baseViewSettings.DashboardItemSorts = await _dashboardItemSortService.GetDashboardItemSortsAsync(kvp.Value.Id);

                // Pivot field settings are matched to this base row by
                // DashboardItemViewSettingBaseId. fieldSettingsToList resets identifiers on the
                // loaded objects themselves before adding them to the new list.
                baseViewSettings.FieldPivotDataSettings = fieldSettingsToList(new List<DashboardItemFieldPivotDataSettings>(),
                    fieldPivotDataSettings.Where(x => x.DashboardItemViewSettingBaseId == kvp.Key).ToList());

                await _customValuesConfigService.GetCustomValuesConfigByDashboardItemViewSettingsIdAsync(kvp.Value.Id);

                var transferableBase = new TransferableViewSettings()
                {
                    ViewSettingsBase = baseViewSettings
                };

                var viewSettingsContainer = dashboardItemViewSettingsContainers.FirstOrDefault(x => x.DashboardItemId == dashboardItemRepositoryModel.Id);

                var viewSettingsPivot = dashboardItemViewSettingsPivots.FirstOrDefault(x => x.DashboardItemId == dashboardItemRepositoryModel.Id);

                // Container settings take precedence: pivot settings are only considered when the
                // item has no container row.
                if (viewSettingsContainer != null)
                {
                    var containerViewSettings = new DashboardItemContainerViewSettings();
                    viewSettingsContainer.Clone(containerViewSettings);

                    containerViewSettings.DashboardItemId = 0;
                    containerViewSettings.Id = 0;

                    transferableBase.ViewSettingsContainer = containerViewSettings;
                }
                else if (viewSettingsPivot != null)
                {
                    // For pivot items, a new DashboardItemPivotViewSettings instance with Id and
                    // DashboardItemId of zero is attached.
                    var pivotViewSettings = new DashboardItemPivotViewSettings();

                    pivotViewSettings.DashboardItemId = 0;
                    pivotViewSettings.Id = 0;

                    transferableBase.ViewSettingsPivot = pivotViewSettings;
                }

                if (dashboardItemViewSettingsImage != null)
                {
                    // The image dictionary is indexed with the base settings key. If that key is
                    // absent, the Dictionary indexer throws KeyNotFoundException.
                    var imageViewSettings = dashboardItemViewSettingsImage[kvp.Key].Clone();

                    imageViewSettings.DashboardItemId = 0;
                    imageViewSettings.Id = 0;

                    transferableBase.ViewSettingsImage = imageViewSettings;
                }
                else if (dashboardItemViewSettingsButton != null)
                {
                    // Button settings are indexed with the same base settings key and are only
                    // used when no image settings were found for the item.
                    var buttonViewSettings = dashboardItemViewSettingsButton[kvp.Key].Clone();

                    buttonViewSettings.DashboardItemId = 0;
                    buttonViewSettings.Id = 0;

                    transferableBase.ViewSettingsButton = buttonViewSettings;
                }

                // This is a lazy Where over the loaded list. The loop resets identifiers on those
                // loaded objects, and the same sequence is then stored on transferableBase.
                var variableControlViewSettings =
                    dashboardItemVariableControlViewSettings.Where(x => x.DashboardItemId == dashboardItemRepositoryModel.Id);

                foreach (var variableControl in variableControlViewSettings)
                {
                    variableControl.DashboardItemId = 0;
                    variableControl.Id = 0;
                }

                transferableBase.ViewSettingsVariableControl = variableControlViewSettings;

                // Map settings are reached through the container row's navigation property. They
                // are cloned into a repository model with zeroed identifiers.
                var viewSettingsMapContainer = dashboardItemViewSettingsContainers
                    .Where(x => x.DashboardItemId == dashboardItemRepositoryModel.Id).FirstOrDefault()?.DashborardItemViewSettingsMapViewSettings;

                if (viewSettingsMapContainer != null)
                {
                    var viewSettingsMapRepositoryModel = new DashborardItemViewSettingsMapViewSettingsRepositoryModel();
                    viewSettingsMapContainer.Clone(viewSettingsMapRepositoryModel);

                    viewSettingsMapRepositoryModel.DashboardItemId = 0;
                    viewSettingsMapRepositoryModel.Id = 0;

                    transferableBase.ViewSettingsMapContainer = viewSettingsMapRepositoryModel;
                }

            }

            // Picks the settings subtype from the change flags. ChangedTabColumnIndex wins over
            // ChangedTabRowIndex and ChangedTabSort, so with both column and row flags set the
            // result is WithColumnIndex. It then clones the source row into that subtype and
            // clears its identifiers.
            BaseViewSettingsRepositoryModel elementsBase(DashboardItemBaseViewSettings baseViewSettingsFromDb)
            {
                DashboardItemBaseViewSettings viewSetting;

                if (baseViewSettingsFromDb.ChangedTabColumnIndex)
                {
                    viewSetting = new DashboardItemBaseViewSettingsWithColumnIndex();
                    baseViewSettingsFromDb.Clone(viewSetting);
                }
                else if (baseViewSettingsFromDb.ChangedTabRowIndex || baseViewSettingsFromDb.ChangedTabSort)
                {
                    viewSetting = new DashboardItemBaseViewSettingsWithRowIndex();
                    baseViewSettingsFromDb.Clone(viewSetting);
                }
                else
                {
                    viewSetting = new DashboardItemBaseViewSettings();
                    baseViewSettingsFromDb.Clone(viewSetting);
                }

                viewSetting.DashboardItemId = 0;
                viewSetting.Id = 0;

                return new DashboardItemViewSettingsBaseRepositoryModel()
                {
                    ViewSettingsBase = viewSetting
                };
            }

            // Scans the image settings for the first row belonging to the item and returns null
            // when none matches. Otherwise it returns a one-entry dictionary keyed by that row's
            // key, holding a cloned subtype where ChangedLinkColumnId wins over ChangedLink.
            IDictionary<int, DashboardItemImageViewSettings> elementsImage(IDictionary<int, DashboardItemImageViewSettings> dashboardItemViewSettings, int dashboardItemId)
            {
                DashboardItemImageViewSettingsModelWithLayout viewSetting;

                IDictionary<int, DashboardItemImageViewSettings> ViewSetting = new Dictionary<int, DashboardItemImageViewSettings>();

                var dashboardItemViewSettingsItem = new KeyValuePair<int, DashboardItemImageViewSettings>(0, null);

                foreach (var item in dashboardItemViewSettings)
                {
                    if (item.Value.DashboardItemId == dashboardItemId)
                    {
                        dashboardItemViewSettingsItem = item;
                        break;
                    }
                }

                if (dashboardItemViewSettingsItem.Value is null)
                    return null;

                var foreignKey = dashboardItemViewSettingsItem.Key;

                if (dashboardItemViewSettingsItem.Value.ChangedLinkColumnId)
                {
                    viewSetting = new DashboardItemImageViewSettingsModelWithColumnId();
                }
                else if (dashboardItemViewSettingsItem.Value.ChangedLink)
                {
                    viewSetting = new DashboardItemImageViewSettingsModelWithLink();
                }
                else
                {
                    viewSetting = new DashboardItemImageViewSettingsModelWithLayout();
                }

                dashboardItemViewSettingsItem.Value.Clone(viewSetting);

                viewSetting.Id = 0;
                viewSetting.DashboardItemId = 0;
                ViewSetting.Add(foreignKey, viewSetting);

                return ViewSetting;
            }

            // Same selection as elementsImage, applied to button settings: the first matching row
            // is cloned into the ColumnId, Link or Layout model, or null is returned when the item
            // has no row.
            IDictionary<int, DashboardItemButtonViewSettings> elementsButton(IDictionary<int, DashboardItemButtonViewSettings> dashboardItemViewSettings, int dashboardItemId)
            {
                DashboardItemButtonViewSettingsModelWithLayout viewSetting;

                IDictionary<int, DashboardItemButtonViewSettings> ViewSetting = new Dictionary<int, DashboardItemButtonViewSettings>();

                var dashboardItemViewSettingsItem = new KeyValuePair<int, DashboardItemButtonViewSettings>(0, null);

                foreach (var item in dashboardItemViewSettings)
                {
                    if (item.Value.DashboardItemId == dashboardItemId)
                    {
                        dashboardItemViewSettingsItem = item;
                        break;
                    }
                }

                if (dashboardItemViewSettingsItem.Value is null)
                    return null;

                var foreignKey = dashboardItemViewSettingsItem.Key;

                if (dashboardItemViewSettingsItem.Value.ChangedLinkColumnId)
                {
                    viewSetting = new DashboardItemButtonViewSettingsModelWithColumnId();
                }
                else if (dashboardItemViewSettingsItem.Value.ChangedLink)
                {
                    viewSetting = new DashboardItemButtonViewSettingsModelWithLink();
                }
                else
                {
                    viewSetting = new DashboardItemButtonViewSettingsModelWithLayout();
                }

                dashboardItemViewSettingsItem.Value.Clone(viewSetting);

                viewSetting.Id = 0;
                viewSetting.DashboardItemId = 0;
                ViewSetting.Add(foreignKey, viewSetting);

                return ViewSetting;
            }

            // Resets the row Id, the nested field's Id and DashboardItemId, and the base-settings
            // link on each given object. It then appends them all to listNewFields and returns
            // that list.
            List<DashboardItemFieldPivotDataSettings> fieldSettingsToList(List<DashboardItemFieldPivotDataSettings> listNewFields, List<DashboardItemFieldPivotDataSettings> fieldSettings)
            {
                foreach (var field in fieldSettings)
                {
                    field.Id = 0;
                    field.DashboardItemField.Id = 0;
                    field.DashboardItemField.DashboardItemId = 0;
                    field.DashboardItemViewSettingBaseId = 0;
                }

                listNewFields.AddRange(fieldSettings);

                return listNewFields;
            }
        }

        // The inserted dashboard is a clone of the source. Its Id is reset to zero so it is added
        // as a new row, and it receives the generated label and the requesting user's id.
        var dashboardOutput = dashboardToCopy.Clone();
        dashboardOutput.Id = 0;
        dashboardOutput.Label = dashboardName;
        dashboardOutput.UserId = userId;


        // The clone is added to the context and saved, and the same instance is returned to the
        // caller.
        await this._db.Dashboards.AddAsync(dashboardOutput);
        await this._db.SaveChangesAsync();
        return dashboardOutput;
    }
}
