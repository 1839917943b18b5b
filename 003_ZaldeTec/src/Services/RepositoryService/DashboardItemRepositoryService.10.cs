/*
 * Saves a dashboard's items and everything attached to each item inside one ambient transaction.
 * CreateOrUpdateDashboardItemAsync reads the dashboard's stored items back as view models, swaps
 * in or appends the given item, and passes the whole list to SaveNewDashboardItemRelatedAsync.
 * That method first hands the ids of the listed items to DeleteDashboardItemsAsync. It then walks
 * the list in order, writing each item, and after it the item's view settings, fields, top,
 * conditional format and display, drill state, sorts, custom values, filters, actions, data
 * settings, reference lines and extra hints. Container items saved earlier in the walk supply
 * parent ids to later items through their keys. The first step that reports an exception status
 * stops the walk, and the transaction is then left uncompleted.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.ViewModels.Dashboard;
using ZaldeTec.ViewModels.Dashboard.Item;
using System.Collections.Concurrent;
using System.Threading;
using ZaldeTec.Core.Infrastructure;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties;
using ZaldeTec.Repositories.Extension;
using Newtonsoft.Json.Linq;
using NLog;
using System.Text.Json;
using System.Transactions;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Interface;
using ZaldeTec.Database.Models;
using ConditionalDisplayViewModel = ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.ConditionalDisplayViewModel;
using ConditionalFormatViewModel = ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.ConditionalFormatViewModel;
using ReferenceLineViewModel = ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.ReferenceLineViewModel;

namespace ZaldeTec.Services.RepositoryService
{
    public sealed partial class DashboardItemRepositoryService
    {
        /// <summary>
        /// Creates (Id 0) or updates one item of a dashboard under parentItemId (0: no parent). The
        /// dashboard's stored items are read back as view models, the item takes the place of its
        /// stored copy (or is appended), and the list is saved by SaveNewDashboardItemRelatedAsync.
        /// An item stored in another dashboard is changed only when allowUpdateItemsFromOtherDashboards
        /// is set. Returns the saved item with its id.
        /// </summary>
        public async Task<IOperationResult<DashboardItemViewModelTyped>> CreateOrUpdateDashboardItemAsync(
            int dashboardId,
            DashboardItemViewModelTyped dashboardItem,
            int parentItemId,
            bool allowUpdateItemsFromOtherDashboards = false,
            CancellationToken cToken = default)
        {
            // The dashboard is read without tracking; only its existence and its ApplicationId are
            // used, and that ApplicationId is passed to the save.
            var dashboard = await _db.Dashboards.AsNoTracking().FirstOrDefaultAsync(d => d.Id == dashboardId, cToken);
            if (dashboard is null)
            {
                return OperationResult.NotFound<DashboardItemViewModelTyped>();
            }

            // Only an existing item (non-zero Id) is checked. It is refused when some stored item
            // has that Id under a different dashboard, unless the caller allows it. When allowed,
            // the save later writes the item with this dashboardId, because the mapped model's
            // DashboardId is overridden.
            if (dashboardItem.Id != 0 && !allowUpdateItemsFromOtherDashboards &&
                await _db.DashboardItems.AnyAsync(i => i.Id == dashboardItem.Id && i.DashboardId != dashboardId, cToken))
            {
                return OperationResult.AccessDenied<DashboardItemViewModelTyped>();
            }

            // All stored items of this dashboard are loaded so the save can rewrite the whole set,
            // not just the one item.
            var storedItems = await GetAllWhereAsync(new DashboardItemRepositoryFilter
            {
                DashboardId = new Core.Query.Filters.PropertyFilter<int> { Equal = dashboardId }
            }, cToken);
            // Only an Exception status aborts here; any other status goes on, and a null Result is
            // treated as an empty list on the next line.
            if (storedItems.Status == StatusOperation.Exception)
            {
                return OperationResult.Error<DashboardItemViewModelTyped>(storedItems.Exception);
            }

            var storedViews = await GetDashboardItemViewsAsync(storedItems.Result ?? [], null, dashboardId, cToken);
            if (storedViews.Status == StatusOperation.Exception)
            {
                return OperationResult.Error<DashboardItemViewModelTyped>(storedViews.Exception);
            }

            // A parentItemId of 0 means a top-level item, stored as a null ParentId. Any other
            // value is used as the parent's id as given.
            dashboardItem.ParentId = parentItemId == 0 ? null : parentItemId;
            // For a new item (Id 0) every stored view is kept. Otherwise the stored copy with the
            // same Id is dropped, and the incoming item is appended at the end of the list. For
            // example, stored ids [4, 7, 9] and an incoming item with Id 7 give [4, 9, 7].
            var items = (storedViews.Result ?? []).Where(i => dashboardItem.Id == 0 || i.Id != dashboardItem.Id).ToList();
            items.Add(dashboardItem);

            // The save sets Id on the same dashboardItem object when it was 0, so the item
            // returned on success carries the id assigned by the database.
            var saveResult = await SaveNewDashboardItemRelatedAsync(items, dashboardId, dashboard.ApplicationId, cToken);

            return saveResult.Status == StatusOperation.Exception
                ? OperationResult.Error<DashboardItemViewModelTyped>(saveResult.Exception)
                : OperationResult.Success(dashboardItem);
        }

        /// <summary>
        /// The list order matters. A container must come before any item that names it through
        /// ParentKey, because the parent id is looked up in a dictionary filled during the same
        /// walk. Each view model with Id 0 has its Id overwritten with the saved id. The result is
        /// Success only if every step of every item avoided an Exception status.
        /// </summary>
        public async Task<OperationResult> SaveNewDashboardItemRelatedAsync(
            List<DashboardItemViewModelTyped> dashboardItemsViewModel,
            int dashboardId,
            int applicationId,
            CancellationToken cToken)
        {
            // A zero dashboard id is rejected before the transaction is opened, so nothing is
            // deleted or written.
            if (dashboardId == 0)
            {
                return OperationResult.Error(new ArgumentException("Dashboard Id cannot be zero."));
            }

            #region Delete first old dashboard item

            // Async flow is enabled so the scope's ambient transaction follows the awaits below.
            // Every early return or thrown exception disposes the scope without Complete, so the
            // transaction is not committed.
            using var ts = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled);

            // Each view model is mapped to a repository model only to collect its Id, so new items
            // contribute 0 to the list. This runs before any item is written.
            var res = await DeleteDashboardItemsAsync(
                    ((IMapperBase)_localMapper).Map<List<DashboardItemModelRepository>>(dashboardItemsViewModel).Select(x => x.Id).ToList(),
                    dashboardId, cToken)
                .ConfigureAwait(false);

            if (res.Status == StatusOperation.Exception)
            {
                return OperationResult.Error(res.Exception);
            }

            #endregion Delete first old dashboard item

            // This maps a container's Key to its saved repository model, so later items can
            // resolve ParentKey to a database id. Two containers with the same Key make
            // Dictionary.Add throw.
            var parentKeyIds = new Dictionary<string, DashboardItemModelRepository?>();

            foreach (var dashboardItemsViewModelTyped in dashboardItemsViewModel)
            {
                // The ParentKey lookup uses the indexer, so a key that no earlier container in the
                // list registered throws KeyNotFoundException. A resolved ParentKey overrides any
                // ParentId already set, including the one set by CreateOrUpdateDashboardItemAsync.
                if (!String.IsNullOrEmpty(dashboardItemsViewModelTyped.ParentKey))
                {
                    dashboardItemsViewModelTyped.ParentId = parentKeyIds[dashboardItemsViewModelTyped.ParentKey].Id;
                }

                // The with-expression copies the mapped record and forces DashboardId to this
                // dashboard, whatever the view model held.
                var dashboardItemModelRepository = ((IMapperBase)_localMapper).Map<DashboardItemModelRepository>(dashboardItemsViewModelTyped) with
                {
                    DashboardId = dashboardId
                };

                var dashboardItemModelRepositoryResult = await UpdateDashboardItemAsync(dashboardItemModelRepository, cToken)
                    .ConfigureAwait(false);

                // Unlike the later steps, this result must be exactly Success or Exception; any
                // other status throws, which also leaves the transaction uncommitted.
                switch (dashboardItemModelRepositoryResult.Status)
                {
                    case StatusOperation.Exception:
                        return OperationResult.Error(dashboardItemModelRepositoryResult.Exception);

                    case StatusOperation.Success:
                        break;

                    default:
                        {
                            throw new ArgumentOutOfRangeException(nameof(dashboardItemModelRepositoryResult.Status));
                        }
                }

                // The saved model supplies the id, graph type and view-settings id used by every
                // later step for this item.
                var option = dashboardItemModelRepositoryResult.Result;

                // Writing the new id back into the view model lets the caller, and the extra-hint
                // save at the end of the loop, see the database id. An existing Id is left
                // unchanged.
                if (dashboardItemsViewModelTyped.Id == 0)
                {
                    dashboardItemsViewModelTyped.Id = option.Id;
                }

                // Only container items with a non-null Key are registered as parents. For example,
                // a container with Key "a" saved as id 12 lets a later item with ParentKey "a" get
                // ParentId 12.
                if (dashboardItemsViewModelTyped is
                    { GraphTypeId: (int)GraphType.container, Key: not null })
                {
                    parentKeyIds.Add(dashboardItemsViewModelTyped.Key, option);
                }
                
                // The view-settings model type is chosen by the saved item's graph type. In every
                // branch, ViewSettingsId 0 means create and any other value means update that
                // record.
                var graphType = option.GraphType;

                OperationResult<BaseViewSettingsRepositoryModel> itemViewSettingsResult;

                switch (graphType)
                {
                    // Pivot tables map to the pivot settings model and also store the exploration
                    // configs as a parsed JsonDocument. TypedDataConfigAdditional is dereferenced
                    // without a null check here, so it must be set for this graph type.
                    case GraphType.pivot_table:
                        {
                            var itemViewSettingsViewModel =
                                ((IMapperBase)_localMapper).Map<PivotViewSettingsRepositoryModel>(dashboardItemsViewModelTyped) with
                                {
                                    Id = option.ViewSettingsId
                                };

                            itemViewSettingsViewModel.Exploration = JsonDocument.Parse(
                                Serializer.Serialize(dashboardItemsViewModelTyped.TypedDataConfigAdditional.TypedExplorationConfigs, true));

                            if (option.ViewSettingsId == 0)
                            {
                                itemViewSettingsResult = await _dashboardItemViewSettingsRepository
                                    .CreateAsync(itemViewSettingsViewModel, cToken).ConfigureAwait(false);
                            }
                            else
                            {
                                itemViewSettingsResult = await _dashboardItemViewSettingsRepository
                                    .UpdateAsync(option.ViewSettingsId, itemViewSettingsViewModel, cToken)
                                    .ConfigureAwait(false);
                            }

                            break;
                        }
                    // Tables use the base settings model but, like pivot tables, also store the
                    // exploration configs. TypedDataConfigAdditional must be non-null for this
                    // graph type as well.
                    case GraphType.table:
                        {
                            var itemViewSettingsViewModel =
                                ((IMapperBase)_localMapper).Map<BaseViewSettingsRepositoryModel>(dashboardItemsViewModelTyped) with
                                {
                                    Id = option.ViewSettingsId
                                };

                            itemViewSettingsViewModel.Exploration = JsonDocument.Parse(
                                Serializer.Serialize(dashboardItemsViewModelTyped.TypedDataConfigAdditional.TypedExplorationConfigs, true));

                            if (option.ViewSettingsId == 0)
                            {
                                itemViewSettingsResult = await _dashboardItemViewSettingsRepository
                                    .CreateAsync(itemViewSettingsViewModel, cToken).ConfigureAwait(false);
                            }
                            else
                            {
                                itemViewSettingsResult = await _dashboardItemViewSettingsRepository
                                    .UpdateAsync(option.ViewSettingsId, itemViewSettingsViewModel, cToken)
                                    .ConfigureAwait(false);
                            }

                            break;
                        }
                    // Geo maps use their own settings model and store no exploration configs.
                    case GraphType.geomap:
                        {
                            var itemViewSettingsViewModel =
                                ((IMapperBase)_localMapper).Map<GeoViewSettingsRepositoryModel>(dashboardItemsViewModelTyped) with
                                {
                                    Id = option.ViewSettingsId
                                };

                            if (option.ViewSettingsId == 0)
                            {
                                itemViewSettingsResult = await _dashboardItemViewSettingsRepository
                                    .CreateAsync(itemViewSettingsViewModel, cToken).ConfigureAwait(false);
                            }
                            else
                            {
                                itemViewSettingsResult = await _dashboardItemViewSettingsRepository
                                    .UpdateAsync(option.ViewSettingsId, itemViewSettingsViewModel, cToken)
                                    .ConfigureAwait(false);
                            }

                            break;
                        }
                    // Images use their own settings model. Their actions are saved further down.
                    case GraphType.image:
                        {
                            var itemViewSettingsViewModel =
                                ((IMapperBase)_localMapper).Map<ImageViewSettingsRepositoryModel>(dashboardItemsViewModelTyped) with
                                {
                                    Id = option.ViewSettingsId
                                };

                            if (option.ViewSettingsId == 0)
                            {
                                itemViewSettingsResult = await _dashboardItemViewSettingsRepository
                                    .CreateAsync(itemViewSettingsViewModel, cToken).ConfigureAwait(false);
                            }
                            else
                            {
                                itemViewSettingsResult = await _dashboardItemViewSettingsRepository
                                    .UpdateAsync(option.ViewSettingsId, itemViewSettingsViewModel, cToken)
                                    .ConfigureAwait(false);
                            }

                            break;
                        }
                    // Variable controls map to their own view-settings model.
                    case GraphType.variableControl:
                        {
                            var itemViewSettingsViewModel =
                                ((IMapperBase)_localMapper).Map<VariableControlViewSettingsRepositoryModel>(dashboardItemsViewModelTyped) with
                                {
                                    Id = option.ViewSettingsId
                                };

                            if (option.ViewSettingsId == 0)
                            {
                                itemViewSettingsResult = await _dashboardItemViewSettingsRepository
                                    .CreateAsync(itemViewSettingsViewModel, cToken).ConfigureAwait(false);
                            }
                            else
                            {
                                itemViewSettingsResult = await _dashboardItemViewSettingsRepository
                                    .UpdateAsync(option.ViewSettingsId, itemViewSettingsViewModel, cToken)
                                    .ConfigureAwait(false);
                            }

                            break;
                        }
                    // Buttons use their own settings model. Like images, their actions are saved
                    // further down.
                    case GraphType.button:
                        {
                            var itemViewSettingsViewModel =
                                ((IMapperBase)_localMapper).Map<ButtonViewSettingsRepositoryModel>(dashboardItemsViewModelTyped) with
                                {
                                    Id = option.ViewSettingsId
                                };

                            if (option.ViewSettingsId == 0)
                            {
                                itemViewSettingsResult = await _dashboardItemViewSettingsRepository
                                    .CreateAsync(itemViewSettingsViewModel, cToken).ConfigureAwait(false);
                            }
                            else
                            {
                                itemViewSettingsResult = await _dashboardItemViewSettingsRepository
                                    .UpdateAsync(option.ViewSettingsId, itemViewSettingsViewModel, cToken)
                                    .ConfigureAwait(false);
                            }

                            break;
                        }
                    // Containers store their own view settings here. Their role as parents was
                    // already recorded in parentKeyIds above.
                    case GraphType.container:
                        {
                            var itemViewSettingsViewModel =
                                ((IMapperBase)_localMapper).Map<ContainerViewSettingsRepositoryModel>(dashboardItemsViewModelTyped) with
                                {
                                    Id = option.ViewSettingsId
                                };

                            if (option.ViewSettingsId == 0)
                            {
                                itemViewSettingsResult = await _dashboardItemViewSettingsRepository
                                    .CreateAsync(itemViewSettingsViewModel, cToken).ConfigureAwait(false);
                            }
                            else
                            {
                                itemViewSettingsResult = await _dashboardItemViewSettingsRepository
                                    .UpdateAsync(option.ViewSettingsId, itemViewSettingsViewModel, cToken)
                                    .ConfigureAwait(false);
                            }

                            break;
                        }
                    // Every other graph type, including map, falls back to the base settings
                    // model, without exploration configs.
                    default:
                        {
                            var itemViewSettingsViewModel =
                                ((IMapperBase)_localMapper).Map<BaseViewSettingsRepositoryModel>(dashboardItemsViewModelTyped) with
                                {
                                    Id = option.ViewSettingsId
                                };

                            if (option.ViewSettingsId == 0)
                            {
                                itemViewSettingsResult = await _dashboardItemViewSettingsRepository
                                    .CreateAsync(itemViewSettingsViewModel, cToken).ConfigureAwait(false);
                            }
                            else
                            {
                                itemViewSettingsResult = await _dashboardItemViewSettingsRepository
                                    .UpdateAsync(option.ViewSettingsId, itemViewSettingsViewModel, cToken)
                                    .ConfigureAwait(false);
                            }

                            break;
                        }
                }

                // Only an Exception status from the create or update stops the save; other
                // statuses go on to the field steps.
                if (itemViewSettingsResult.Status == StatusOperation.Exception)
                {
                    return OperationResult.Error(itemViewSettingsResult.Exception);
                }

                // PrepareFlatDataConfig combines the flat data configs with the conditional
                // format, conditional display, reference line, extra hint and drill settings. It
                // returns the flat configs and a measure-type lookup by flat-data key, and both
                // are consumed on the next call.
                var extraDataConfig = PrepareFlatDataConfig(
                    dashboardItemsViewModelTyped.FlatDataConfigs,
                    dashboardItemsViewModelTyped.TypedDataConfig,
                    dashboardItemsViewModelTyped.TypedDataConfigAdditional?.ConditionalFormatViewModels,
                    dashboardItemsViewModelTyped.TypedDataConfigAdditional?.ConditionalDisplayViewModel,
                    dashboardItemsViewModelTyped.TypedDataConfigAdditional?.ReferenceLineViewModels,
                    dashboardItemsViewModelTyped.TypedDataConfigAdditional?.TypedExtraHints,
                    dashboardItemsViewModelTyped.TypedDataConfigAdditional?.AppliedDrill
                    );

                // The typed and flat configs are turned into field models bound to the saved item
                // id (option.Id), not to the view model's Id.
                var dashboardItemDataConfig = MapToRepositoryModel.MapFlatDataConfigToFields(
                    dashboardItemsViewModelTyped.TypedDataConfig,
                    option.Id, extraDataConfig.FlatDataConfigs,
                    dashboardItemsViewModelTyped.TypedDataConfigAdditional?.AppliedDrill,
                    dashboardItemsViewModelTyped.TypedDataConfigAdditional?.TypedExtraHints,
                    extraDataConfig.MeasureTypesByFlatDataKey);

                // The field save must run before the drill-state save, because the drilled fields
                // are taken from this call's result.
                var saveFieldsRes = await _dashboardItemFieldService.SaveAppliedDashboardItemFieldAsync(
                    new DashboardItemFieldService.DashboardItemFieldServiceModel
                    {
                        DashboardItemId = option.Id,
                        ApplicationId = applicationId,
                        Fields = dashboardItemDataConfig
                    }, cToken).ConfigureAwait(false);

                if (saveFieldsRes.Status == StatusOperation.Exception)
                {
                    return OperationResult.Error(saveFieldsRes.Exception);
                }

                // Top settings are passed through even when null; the top service receives the
                // null properties as they are.
                var saveTopRes = await _dashboardItemTopService.SaveAppliedDashboardItemTopAsync(
                    dashboardItemsViewModelTyped.TypedDataConfigAdditional?.DataTop?.Properties, option.Id,
                    applicationId, cToken).ConfigureAwait(false);

                if (saveTopRes.Status == StatusOperation.Exception)
                {
                    return OperationResult.Error(saveTopRes.Exception);
                }

                // Conditional formats are written only when the list is present. A null list skips
                // the call, while the conditional display below is always passed on, even when
                // null.
                if (dashboardItemsViewModelTyped.TypedDataConfigAdditional?.ConditionalFormatViewModels != null)
                {
                    var conditionalFormatRes = await _conditionalFormatService.CreateOrUpdateAsync(option.Id,
                            dashboardItemsViewModelTyped.TypedDataConfigAdditional.ConditionalFormatViewModels,
                            cToken)
                        .ConfigureAwait(false);

                    if (conditionalFormatRes.Status == StatusOperation.Exception)
                    {
                        return OperationResult.Error(conditionalFormatRes.Exception);
                    }
                }

                var conditionalDisplayRes = await _conditionalDisplayService
                    .SaveAppliedDashboardItemConditionalDisplayAsync(
                        dashboardItemsViewModelTyped.TypedDataConfigAdditional?.ConditionalDisplayViewModel,
                        option.Id, cToken).ConfigureAwait(false);

                if (conditionalDisplayRes.Status == StatusOperation.Exception)
                {
                    return OperationResult.Error(conditionalDisplayRes.Exception);
                }

                // Only saved fields of the drilled-dimension type feed the drill state. A null
                // Result passes null to the drill-state service.
                var drilledFields = saveFieldsRes.Result?.OfType<DrilledDimensionRepositoryModel>();

                var saveDrilledFieldRes = await _dashboardItemDrillStateService
                    .SaveAppliedDashboardItemDrillStateAsync(drilledFields, applicationId, option.Id, cToken)
                    .ConfigureAwait(false);

                if (saveDrilledFieldRes.Status == StatusOperation.Exception)
                {
                    return OperationResult.Error(saveDrilledFieldRes.Exception);
                }

                // Sort entries with null Properties are dropped, and a missing list becomes an
                // empty one, so one of the sort saves below always runs.
                var sort = dashboardItemsViewModelTyped.TypedDataConfigAdditional?.DataSortList?.Where(x=>x.Properties is not null).Select(x => x.Properties).ToList() ??
                           new List<ISortProperties>();

                // Map items save two sort sets: the general sort with the flag false, then the
                // card sort with the flag true.
                if (option.GraphType == GraphType.map)
                {
                    var saveSortRes = await _dashboardItemSortService.SaveAppliedSortAsync(
                        sort, option.Id, applicationId, false, option.GraphType, cToken).ConfigureAwait(false);

                    if (saveSortRes.Status == StatusOperation.Exception)
                    {
                        return OperationResult.Error(saveSortRes.Exception);
                    }

                    // Only the first CardSort entry is used. When it or its Properties is missing,
                    // an empty array is passed, so the card-sort save still runs.
                    var cardSort = dashboardItemsViewModelTyped.TypedDataConfigAdditional?.CardSort?.FirstOrDefault()?.Properties;

                    var saveCardSortRes = await _dashboardItemSortService.SaveAppliedSortAsync(
                        cardSort is not null ? new[] { cardSort } : Array.Empty<ISortProperties>(),
                        option.Id, applicationId, true, option.GraphType, cToken);

                    if (saveCardSortRes.Status == StatusOperation.Exception)
                    {
                        return OperationResult.Error(saveCardSortRes.Exception);
                    }
                }
                else if (sort.OfType<IPivotSortSettings>().Any())
                {
                    var saveSortRes = await _dashboardItemSortService.SaveAppliedSortAsync(
                        sort.OfType<IPivotSortSettings>(), option.Id, applicationId, true, option.GraphType,
                        cToken);

                    if (saveSortRes.Status == StatusOperation.Exception)
                    {
                        return OperationResult.Error(saveSortRes.Exception);
                    }
                }
                else if (sort.OfType<IHeatMapSortSettings>().Any())
                {
                    var saveSortRes = await _dashboardItemSortService.SaveAppliedSortAsync(
                        sort.OfType<IHeatMapSortSettings>(), option.Id, applicationId, true, option.GraphType,
                        cToken);

                    if (saveSortRes.Status == StatusOperation.Exception)
                    {
                        return OperationResult.Error(saveSortRes.Exception);
                    }
                }
                else
                {
                    // With no pivot or heat-map entries, the whole filtered list is saved with the
                    // flag false, just as for maps but without a card sort.
                    var saveSortRes = await _dashboardItemSortService.SaveAppliedSortAsync(
                        sort, option.Id, applicationId, false, option.GraphType, cToken).ConfigureAwait(false);

                    if (saveSortRes.Status == StatusOperation.Exception)
                    {
                        return OperationResult.Error(saveSortRes.Exception);
                    }
                }

                // The flat-data sort is saved for every graph type, separately from the sort sets
                // above, and may be null.
                var saveFlatSortRes = await _dashboardItemSortService
                    .SaveAppliedFlatSortAsync(dashboardItemsViewModelTyped.TypedDataConfigAdditional?.FlatDataSort,
                        option.Id, applicationId, cToken)
                    .ConfigureAwait(false);

                if (saveFlatSortRes.Status == StatusOperation.Exception)
                {
                    return OperationResult.Error(saveFlatSortRes.Exception);
                }

                // Custom value configs are wrapped in repository models one by one. A missing list
                // is passed as null, not as an empty list.
                var saveCustomTimeKeyResult = await _customValueConfigService.SaveAppliedCustomValueAsync(
                        dashboardItemsViewModelTyped.TypedDataConfigAdditional?.CustomValuesConfig?.Select(x => new CustomValuesConfigsRepositoryModel(x)).ToList(),
                        applicationId,
                        option.Id, cToken)
                    .ConfigureAwait(false);

                if (saveCustomTimeKeyResult.Status == StatusOperation.Exception)
                {
                    return OperationResult.Error(saveCustomTimeKeyResult.Exception);
                }

                // Filters keep their nesting: one inner list per filter group. A missing list
                // becomes empty, so the filter save still runs.
                var dataFilters = (dashboardItemsViewModelTyped.TypedDataConfigAdditional?.DataFilters)?.Select(x => x.ToList())
                    .ToList() ?? new List<List<DataFilterProperties>>();

                // The nested filter lists are converted to filter-group service models and saved
                // under the saved item id.
                var saveFiltersRes = await _dashboardItemFilterService
                    .SaveAppliedDashboardItemFiltersAsync(dataFilters.MapToFilterGroupServiceModels(), option.Id, cToken) 
                    .ConfigureAwait(false);

                if (saveFiltersRes.Status == StatusOperation.Exception)
                {
                    return OperationResult.Error(saveFiltersRes.Exception);
                }

                var graphtype = option.GraphType;
                // Actions are saved only for image and button items. A null Action list is
                // replaced by an empty default so the save still runs for these types.
                if (graphtype == GraphType.image || graphtype == GraphType.button)
                {
                    var actionResult = await _actionRepository
                        .SaveAppliedActionsAsync(dashboardItemsViewModelTyped.SettingActions?.Action ?? new(), option.Id, cToken)
                        .ConfigureAwait(false);

                    if (actionResult.Status == StatusOperation.Exception)
                    {
                        return OperationResult.Error(actionResult.Exception);
                    }
                }

                // Data settings always run. A missing TotalsMode is replaced by a default
                // instance.
                var dataSettingsResult = await _dashboardItemDataSettings
                    .SaveAppliedActionsAsync(dashboardItemsViewModelTyped.TypedDataConfigAdditional?.TotalsMode ?? new(), option.Id, cToken)
                    .ConfigureAwait(false);

                if (dataSettingsResult.Status == StatusOperation.Exception)
                {
                    return OperationResult.Error(dataSettingsResult.Exception);
                }

                // Reference lines, like conditional formats, are written only when the list is
                // present. A null list skips the call.
                if (dashboardItemsViewModelTyped.TypedDataConfigAdditional?.ReferenceLineViewModels != null)
                {
                    var refrenceLineResult =
                        await _referenceLineService.CreateOrUpdateAsync(option.Id,
                            dashboardItemsViewModelTyped.TypedDataConfigAdditional?.ReferenceLineViewModels, cToken);

                    if (refrenceLineResult.Status == StatusOperation.Exception)
                    {
                        return OperationResult.Error(refrenceLineResult.Exception);
                    }
                }

                // The extra hints are keyed by the view model's Id. For a new item that Id was set
                // to option.Id above, so both ids match.
                var extraHintResult =
                    await _dashboardItemExtraHintService.SaveAppliedDashboardItemExtraHintsAsync(dashboardItemsViewModelTyped.Id,
                        dashboardItemsViewModelTyped.TypedDataConfigAdditional?.TypedExtraHints, cToken);
                
                if (extraHintResult.Status == StatusOperation.Exception)
                {
                    return OperationResult.Error(extraHintResult.Exception);
                }
                
            }

            // Complete is reached only after every item in the list has gone through all steps
            // without an Exception status. Disposing the scope after this point commits the
            // transaction.
            ts.Complete();
            return OperationResult.Success();
        }

    }
}
