/*
 * Converts, stores and copies dashboard items through a set of repositories, and most methods
 * report failure as an OperationResult instead of throwing, logging caught exceptions through
 * NLog. Deserialized item containers are turned into typed view models, and AddRange then persists
 * one item's children in a fixed order: each field-assignment list through the field repository,
 * then classification conditions, then field expressions, and last the view-settings record chosen
 * by AddOrUpdateConfigsViewSettingsAsync. Items of type Dynamics are handled specially during
 * conversion. In the node-based path their data configs are copied into related items, and in the
 * container-based path they are split into extra stored records. Other methods move items onto a
 * tab page, delete clones, build conditional formats and reference lines, and produce cloned
 * repository models with new ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Infrastructure.Extensions.Common;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Enums;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Interface;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfig;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties;
using ZaldeTec.EntityLayer.EntityModel.Common.Enums;
using ZaldeTec.EntityLayer.EntityModel.EntityQuery;
using ZaldeTec.Models;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.RepositoryModel.Interface;
using ZaldeTec.Repositories.Repositories;
using ZaldeTec.Repositories.Repositories.Interfaces;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.Dashboard.Conditions;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.SerializationTypes.DashboardItem.AxisForCategory;
using ZaldeTec.Database.Models.DashboardItem.Geo;
using ZaldeTec.SerializationTypes.DashboardItem.Kpi;
using ZaldeTec.SerializationTypes.DashboardItem.Pivot;
using ZaldeTec.ViewModels.Dashboard;
using ZaldeTec.ViewModels.Dashboard.Item;
using ZaldeTec.ViewModels.Dashboard.ViewSettings;
using NLog;
using ZaldeTec.Configuration.AutoMapper;
using ZaldeTec.ViewModels.Dashboard.Conditions;
using Swashbuckle.AspNetCore.SwaggerGen;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfig.SimpleScore;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfig.SimpleScore.Series;



namespace ZaldeTec.Services.RepositoryService
{
    public sealed partial class DashboardItemRepositoryService
    {
        #region [-Variables-]

        private readonly IDashboardItemRepository _dashboardItemRepository;

        private readonly IClassificationConditionRepository _classificationConditionRepository;

        private readonly IConfigDesignValueRepository _configDesignValueRepository;

        private readonly IDashboardItemSortRepository _dashboardItemSortRepository;

        private readonly IExtraHintRepository _extraHintRepository;

        private readonly IFieldRepository _fieldRepository;

        private readonly IFieldExpressionRepository _fieldExpressionRepository;

        private readonly IGridColumnDesignFieldRepository _gridColumnDesignFieldRepository;

        private readonly IGridConditionalColorsRepository _gridConditionalColorsRepository;

        private readonly IGridConditionalColorsFieldRepository _gridConditionalColorsFieldRepository;

        private readonly IGridConditionalColorsRuleRepository _gridConditionalColorsRuleRepository;

        private readonly IGridConditionalColorsSeparateValueRepository _gridConditionalColorsSeparateValueRepository;

        private readonly IGridSubtotalFieldsRepository _gridSubtotalFieldsRepository;

        private readonly IKpiDataSettingsRepository _kpiDataSettingsRepository;

        private readonly IKpiSeparateValueRepository _kpiSeparateValueRepository;

        private readonly IEvvivioModelFilterValueRepository _evvivioModelFilterValueRepository;

        private readonly IEvvivioTabItemRelationRepository _evvivioTabItemRelationRepository;

        private readonly IReferenceLineEvvivioModelFilterValueRepository _referenceLineEvvivioModelFilterValueRepository;

        private readonly IUserActiveTabsRepository _userActiveTabsRepository;


        /// <summary>
        /// One repository per view-settings model type. AddOrUpdateConfigsViewSettingsAsync picks
        /// among them by the runtime type of TypedViewSettings, and the base repository is the
        /// fallback.
        /// </summary>
        private readonly IBaseViewSettingsRepository _baseViewSettingsRepository;
        private readonly IBaseAggregationViewSettingsRepository _baseAggregationViewSettingsRepository;
        private readonly IContainerViewSettingsRepository _containerViewSettingsRepository;
        private readonly IDrillStateRepository _drillStateRepository;
        private readonly IDynamicsViewSettingsRepository _dynamicsViewSettingsRepository;
        private readonly IGridViewSettingsRepository _gridViewSettingsRepository;
        private readonly IImageViewSettingsRepository _imageViewSettingsRepository;
        private readonly IKpiViewSettingsRepository _kpiViewSettingsRepository;
        private readonly IPieViewSettingsRepository _pieViewSettingsRepository;
        private readonly IPivotViewSettingsRepository _pivotViewSettingsRepository;
        private readonly IVariableControlViewSettingsRepository _variableControlViewSettingsRepository;
        private readonly IGeoViewSettingsRepository _geoViewSettingsRepository;
        private readonly ISankeyViewSettingsRepository _sankeyViewSettingsRepository;
        private readonly IForceDirectedGraphViewSettingsRepository _forceDirectedGraphViewSettingsRepository;
        private readonly ICalendarViewSettingsRepository _calendarViewSettingsRepository;
        private readonly ISimpleScoreViewSettingsRepository _simpleScoreViewSettingsRepository;


        /// <summary>
        /// Used by DeleteRangeWhereDashboardIdAsync to remove an item's filters before the item row
        /// itself is deleted.
        /// </summary>
        private readonly DashboardItemFilterService _dashboardItemFilterService;

        /// <summary>
        /// Concrete AutoMapper instance used for every view-model to repository-model map in these
        /// methods, including the per-type view-settings conversions and the conditional-format
        /// joins.
        /// </summary>
        private readonly Mapper _mapper;

        private readonly IMapper _dashboardItemRepositoryMapper;

        #endregion [-Variables-]


        #region [-Methods-]

        #region [-Checking-]

        /// <summary>
        /// Passes the name and the optional tab item id straight to the repository, which decides
        /// how a null tabItemId narrows the search. There is no try/catch here, so repository
        /// exceptions reach the caller.
        /// </summary>
        public async Task<OperationResult<bool>> IsNameExists(string name, int? tabItemId)
        {
            return await _dashboardItemRepository.IsNameExists(name, tabItemId);
        }

        #endregion [-Checking-]


        #region [-Copy-]

        /// <summary>
        /// Deletes the stored shells behind a dashboard's items. Failure of the lookup or of the
        /// delete is returned as an error result, and exceptions are logged and wrapped.
        /// </summary>
        public async Task<OperationResult> DeleteCloneWhereDashboardIdAsync(int dashboardId, CancellationToken cToken)
        {
            try
            {
                // Loads items belonging to the dashboard, or items cloned from one of them, as the
                // repository method name says. A failed lookup result is handed back unchanged.
                var dashboardItemModelRepository = await _dashboardItemRepository.GetWhereDashboardIdOrClonedDashboardItemIdAsync(dashboardId, cToken);
                if (dashboardItemModelRepository.Status == StatusOperation.Error)
                {
                    return dashboardItemModelRepository;
                }

                // An empty dashboard is a success with nothing to delete, so the range delete is
                // never called with an empty list.
                if (dashboardItemModelRepository.Value.Count == 0)
                {
                    return OperationResult.Success();
                }

                // Each item's source id is taken when it is a clone, otherwise its own id. For
                // example, {Id 10, ClonedDashboardItemId 4} gives 4, and {Id 11,
                // ClonedDashboardItemId null} gives 11.
                var dashboardItemsIds = dashboardItemModelRepository.Value.ConvertAll(x => x.ClonedDashboardItemId.GetValueOrDefault(x.Id));

                // ConfigureAwait(false) lets the continuation run without returning to the
                // captured synchronization context.
                return await DeleteRangeOnlyShellWhereIdAsync(dashboardItemsIds).ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger().Error(ex);
                return OperationResult.Error(ex);
            }
        }

        #endregion [-Copy-]


        #region [-Create-]

        /// <summary>
        /// Merges three id lists into one map whose key is each id's decimal text. For example,
        /// charts [5] and grids [7] give {"5":5, "7":7}. Dictionary.Add throws on a repeated id,
        /// within one list or across lists, and a null list throws too. Neither case is caught
        /// here, so the exception reaches the caller.
        /// </summary>
        public OperationResult<Dictionary<string, int>> ConvertIds(
            List<int> idsCharts,
            List<int> idsGrids,
            List<int> idsImages)
        {
            var dicKeysWithIds = new Dictionary<string, int>();

            foreach (var widthIdValue in idsCharts)
            {
                dicKeysWithIds.Add(widthIdValue.ToString(), widthIdValue);
            }

            foreach (var widthIdValue in idsGrids)
            {
                dicKeysWithIds.Add(widthIdValue.ToString(), widthIdValue);
            }

            foreach (var widthIdValue in idsImages)
            {
                dicKeysWithIds.Add(widthIdValue.ToString(), widthIdValue);
            }

            return OperationResult<Dictionary<string, int>>.Success(dicKeysWithIds);
        }

        /// <summary>
        /// Moves every item in newValues onto the tab page tabItemId. Only the dictionary values
        /// are used, as item ids. The tab relation is first created or updated with the item count.
        /// Then each item is loaded, re-paged, re-marked and saved, and its ControlAdditionalInfo
        /// is run through EvvivioModelFilter.ReplaceFieldsForPages. The first error is returned at
        /// once, and items already saved stay saved.
        /// </summary>
        public async Task<OperationResult> UpdatePageId(
            Dictionary<string, int> newValues,
            int tabItemId,
            CancellationToken cToken)
        {
            try
            {
                // Becomes true as soon as any moved item was marked Place. It is read after the
                // loop to decide whether the page's Full item is switched as well.
                bool? isManyChanged = false;

                // The relation is written before any item is touched, so if it fails no item
                // changes page.
                var tabItemRelationResult = await _evvivioTabItemRelationRepository.CreateOrUpdateAsync(tabItemId,
                    newValues.Count,
                    cToken);
                if (tabItemRelationResult.Status == StatusOperation.Error)
                {
                    return tabItemRelationResult;
                }

                foreach (var pair in newValues)
                {
                    var dashboardItemOperation = await _dashboardItemRepository.GetAloneAsync(pair.Value, cToken);
                    if (dashboardItemOperation.Status == StatusOperation.Error)
                    {
                        return dashboardItemOperation;
                    }

                    // The page id and both markers are changed on the loaded model in memory, and
                    // UpdateAsync below persists them together.
                    dashboardItemOperation.Value.PageId = tabItemId;

                    // An item that was marked Place becomes Group, and every other item becomes
                    // Full. For example, items marked Place and Clear end up as Group and Full,
                    // and isManyChanged turns true.
                    var pageMarker = PageMarkerResult.Full;
                    if (dashboardItemOperation.Value.PageMarker == PageMarkerResult.Place)
                    {
                        pageMarker = PageMarkerResult.Group;
                        isManyChanged = true;
                    }

                    dashboardItemOperation.Value.PageMarker = pageMarker;

                    // Resets the temporary placement state, with the item number set to 0 and the
                    // temporary marker set to Clear, so the move leaves nothing pending.
                    dashboardItemOperation.Value.PageItemTemp = 0;
                    dashboardItemOperation.Value.PageMarkerTemp = PageMarkerResult.Clear;

                    var updateOperation = await _dashboardItemRepository.UpdateAsync(dashboardItemOperation.Value,
                        cToken);
                    if (updateOperation.Status == StatusOperation.Error)
                    {
                        return updateOperation;
                    }

                    // Only the status of the replacement is checked. Its value is not written back
                    // to the item or saved here.
                    var replaceFieldsOperation = EvvivioModelFilter
                        .ReplaceFieldsForPages(dashboardItemOperation.Value.ControlAdditionalInfo);
                    if (replaceFieldsOperation.Status == StatusOperation.Error)
                    {
                        return OperationResult.Error(replaceFieldsOperation.Exception);
                    }
                }

                // Runs only when at least one item came from a Place marker.
                if (isManyChanged.GetValueOrDefault())
                {
                    // Loads the item that is still marked Full on this page and switches it to
                    // Group. After this pass the item that the loop left as Full no longer keeps
                    // that marker.
                    var dashboardItemOperation = await _dashboardItemRepository.GetByPageIdAndPageMarkerAsync(
                        tabItemId,
                        PageMarkerResult.Full,
                        cToken);
                    if (dashboardItemOperation.Status == StatusOperation.Error)
                    {
                        return dashboardItemOperation;
                    }

                    dashboardItemOperation.Value.PageMarker = PageMarkerResult.Group;

                    var updateOperation = await _dashboardItemRepository.UpdateAsync(dashboardItemOperation.Value,
                        cToken);
                    if (updateOperation.Status == StatusOperation.Error)
                    {
                        return updateOperation;
                    }
                }

                return OperationResult.Success();
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger().Error(ex);
                return OperationResult.Error(ex);
            }
        }

        #endregion [-Create-]


        #region [-Delete-]

        public Task DeleteRangeExceptIds(IEnumerable<int> idsCharts, IEnumerable<int> idsGrids, IEnumerable<int> idsImages, CancellationToken cToken)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// The parameter is a dashboard item id. Filters are removed through the filter service
        /// first and the item row after. If filter deletion fails, the item itself is left in
        /// place.
        /// </summary>
        public async Task<IOperationResult> DeleteRangeWhereDashboardIdAsync(int dashboardItemId, CancellationToken cToken)
        {
            try
            {
                var deleteOperation = await _dashboardItemFilterService.DeleteRangeWhereAsync(dashboardItemId, cToken);
                if (deleteOperation.Status == StatusOperation.Error)
                {
                    return OperationResult.Error(deleteOperation.Exception);
                }

                deleteOperation = await _dashboardItemRepository.DeleteByIdAsync(dashboardItemId, cToken);
                if (deleteOperation.Status == StatusOperation.Error)
                {
                    return OperationResult.Error(deleteOperation.Exception);
                }

                return OperationResult.Success();
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger().Error(ex);
                return OperationResult.Error(ex);
            }
        }

        #endregion [-Delete-]


        #region [-Get-]

        /// <summary>
        /// Thin wrapper that returns the repository's list of clones of the given original item.
        /// Exceptions are logged and turned into an error result.
        /// </summary>
        public async Task<OperationResult<List<DashboardItemModelRepository>>> GetAllCloneAsync(int dashboardItemId, CancellationToken cToken)
        {
            try
            {
                var getResult = await _dashboardItemRepository.GetAllCloneWhereOriginalDashboardItemIdAsync(dashboardItemId, cToken);
                
                return getResult;
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger().Error(ex);
                return OperationResult<List<DashboardItemModelRepository>>.Error(ex);
            }
        }

        /// <summary>
        /// Thin wrapper that returns the repository's first-level clones of the given item as-is,
        /// with exceptions logged and wrapped.
        /// </summary>
        public async Task<OperationResult<List<DashboardItemModelRepository>>> GetFirstLevelWhichClonedAsync(int dashboardItemId, CancellationToken cToken)
        {
            try
            {
                var getResult = await _dashboardItemRepository.GetFirtLevelWhiceClonedWhereIdAsync(dashboardItemId, cToken);

                return getResult;
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger().Error(ex);
                return OperationResult<List<DashboardItemModelRepository>>.Error(ex);
            }
        }

        /// <summary>
        /// Returns whatever GetByPageIdAsync yields for the page, which is full repository models
        /// and not only ids. Exceptions are logged and wrapped.
        /// </summary>
        public async Task<OperationResult<List<DashboardItemModelRepository>>> GetIdsWherePageIdAsync(int pageId, CancellationToken cToken)
        {
            try
            {
                var getOperation = await GetByPageIdAsync(pageId, cToken);
                return getOperation;
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger().Error(ex);
                return OperationResult<List<DashboardItemModelRepository>>.Error(ex);
            }
        }

        /// <summary>
        /// Converts node-shaped deserialized items into typed view models in three passes. First,
        /// each node is converted and its item type is recorded by id. Second, every item whose
        /// first assignment relation points at a Dynamics item gets a sort order, and its data
        /// configs are copied into another item. Third, every item not tied to a Dynamics item is
        /// persisted through AddRange, all running at once. The typed models are returned whether
        /// or not they were persisted here.
        /// </summary>
        public async Task<OperationResult<List<DashboardItemViewModelTyped>>> ConvertDeserializeDashboardItemOldAsync(int dashboardId, int applicationId, Dictionary<string, DashboardItemNode> dashboardItemsKeyWithDashboardItemNodeValue, CancellationToken cToken)
        {
            try
            {
                // Item type keyed by item id. Passes two and three use it to learn the type of the
                // item that another item is assigned to.
                var dashboardItemIdsWithTypeForOrder = new Dictionary<int, DashboardItemTypeResult>();
                // Typed view model keyed by the node key. Pass two also looks items up in it by id
                // text.
                var dashboardItemsKeyWithDashboardItemTypedValue = new Dictionary<string, DashboardItemViewModelTyped>();

                foreach (var dashboardItemValue in dashboardItemsKeyWithDashboardItemNodeValue.Values)
                {
                    // One node without a value aborts the whole conversion with an error result,
                    // and nothing is persisted.
                    if (dashboardItemValue.DashboardItemValue is null)
                    {
                        return OperationResult<List<DashboardItemViewModelTyped>>.Error("Обьект 'dashboardItemValue' не должен быть 'null'");
                    }

                    // Nodes with no result, and below them nodes with no control type, are skipped
                    // silently and produce no typed model.
                    if (dashboardItemValue.DashboardItemValue.Result == null)
                    {
                        continue;
                    }

                    var dashboardItemValueResult = dashboardItemValue.DashboardItemValue.Result;
                    

                    if (dashboardItemValueResult.ControlType.Result == null)
                    {
                        continue;
                    }
                    var controlTypeResult = dashboardItemValueResult.ControlType.Result;

                    // The item type comes from the control type's key and value view-settings
                    // pair, converted by name into DashboardItemTypeResult.
                    var dashboardItemType = controlTypeResult.GetKeyWithDashboardItemTypeKeyValueViewSettings().Value.GetByName<DashboardItemTypeResult>();
                    // TryAdd keeps the first entry for a repeated id or key, and later duplicates
                    // are dropped without error.
                    dashboardItemIdsWithTypeForOrder.TryAdd(dashboardItemValueResult.Id, dashboardItemType);
                    dashboardItemsKeyWithDashboardItemTypedValue.TryAdd(dashboardItemValue.Key, ConvertFactory.CreateTypedAndAdditional(dashboardItemValue, dashboardId, applicationId));
                }

                
                foreach (var dashboardItemKeyWithDashboardItemTypedValue in dashboardItemsKeyWithDashboardItemTypedValue)
                {
                    // The first id found in this item's assignment relations names the item it
                    // belongs to. GetOrDefault yields the enum's default value when that id was
                    // never recorded.
                    var dashboardItemIdForAssignment = dashboardItemKeyWithDashboardItemTypedValue.Value.ChartAssignmentFieldRelations.GetFirstIdFromDictionaryWithChartAssignmentTypeItemPropertiesTypedValue();
                    var dashboardItemTypeForOrderValue = dashboardItemIdsWithTypeForOrder.GetOrDefault(dashboardItemIdForAssignment);

                    if (dashboardItemTypeForOrderValue == DashboardItemTypeResult.Dynamics)
                    {
                        // Set to 1 when this item's view settings put values on Y. In that mode
                        // YAxis, Interval and ApproximationAxis configs are held back. In the
                        // other mode XAxis and ApproximationAxis are held back.
                        int duplicateType = 0;
                        if (dashboardItemTypeForOrderValue == DashboardItemTypeResult.Dynamics)
                        {
                            // Reads ValuePosition from this item's own typed view settings, cast
                            // to the Dynamics settings model. A position of Y gives sort order 0.4
                            // and any other position gives 0.3.
                            if ((dashboardItemKeyWithDashboardItemTypedValue.Value.TypedViewSettings as DynamicsViewSettingsViewModel).ValuePosition == ViewModelTypes.Dashboard.DynamicChartValuePosition.Y)
                            {
                                dashboardItemKeyWithDashboardItemTypedValue.Value.SortOrder = 0.4f;
                                duplicateType = 1;
                            }
                            else
                            {
                                dashboardItemKeyWithDashboardItemTypedValue.Value.SortOrder = 0.3f;
                            }
                        }

                        // When the approximation axis names a field dictionary id, that id
                        // replaces the relation id as the target to copy configs into.
                        var dynamicsApproximationIdForAssignment = dashboardItemKeyWithDashboardItemTypedValue.Value.DataConfigs.ApproximationAxis.GetFirstAxisXYDataConfigItemFieldDictionaryIdFromDictionaryWithChartAssignmentTypeItemPropertiesTypedValue();
                        if (dynamicsApproximationIdForAssignment is not null)
                        {
                            dashboardItemIdForAssignment = dynamicsApproximationIdForAssignment.Value;
                        }

                        // The target is found by using the id's text as a node key, so this only
                        // works when node keys are the item ids in text. A target that is not
                        // found skips this item.
                        var newDashboardItemValue = dashboardItemsKeyWithDashboardItemTypedValue.GetByName(dashboardItemIdForAssignment.ToString());
                        if (newDashboardItemValue is null)
                        {
                            continue;
                        }

                        // Flattens every data config item of this item, each tagged with its field
                        // assignment type, into one list that is filtered below.
                        var typedDataConfigs = dashboardItemKeyWithDashboardItemTypedValue.Value.GetAllConfigItemsAsTypedByChartAssignmentFieldsKeyWithType().ToList();

                        foreach (var typedDataConfig in typedDataConfigs)
                        {
                            if (duplicateType == 1)
                            {
                                if (typedDataConfig.FieldAssignmentType == DashboardItemFieldAssignmentTypeResult.YAxis ||
                                    typedDataConfig.FieldAssignmentType == DashboardItemFieldAssignmentTypeResult.Interval ||
                                    typedDataConfig.FieldAssignmentType == DashboardItemFieldAssignmentTypeResult.ApproximationAxis)
                                {
                                    continue;
                                }
                            }
                            else
                            {
                                if (typedDataConfig.FieldAssignmentType == DashboardItemFieldAssignmentTypeResult.XAxis ||
                                    typedDataConfig.FieldAssignmentType == DashboardItemFieldAssignmentTypeResult.ApproximationAxis)
                                {
                                    continue;
                                }
                            }

                            // Copies one config into the target's matching data-config list and
                            // records a reverse relation from this item on the target.
                            AddToNewDashboardItem(
                                newDashboardItemValue,
                                dashboardItemKeyWithDashboardItemTypedValue.Value,
                                typedDataConfig
                            );
                        }
                    }
                }

                // Collects one AddRange task per item that is not assigned to a Dynamics item.
                // These calls receive a default token, so cToken does not reach them.
                var listTasks = new List<Task<OperationResult>>();

                foreach (var dashboardItemKeyWithDashboardItemTypedValue in dashboardItemsKeyWithDashboardItemTypedValue)
                {
                    var dashboardItemIdForAssignment = dashboardItemKeyWithDashboardItemTypedValue.Value.ChartAssignmentFieldRelations.GetFirstIdFromDictionaryWithChartAssignmentTypeItemPropertiesTypedValue();
                    var dashboardItemTypeForOrderValue = dashboardItemIdsWithTypeForOrder.GetOrDefault(dashboardItemIdForAssignment);

                    if (dashboardItemTypeForOrderValue != DashboardItemTypeResult.Dynamics)
                    {
                        listTasks.Add(AddRange(dashboardItemKeyWithDashboardItemTypedValue.Value, default));
                    }
                }

                // AddRange catches its own exceptions and returns them as results, so WhenAll
                // completes and each task's Result can be read without it throwing.
                await Task.WhenAll(listTasks);

                // Results are checked in list order, and the first error found is returned even
                // though every write has already run.
                foreach (var task in listTasks)
                {
                    if (task.Result.Status == StatusOperation.Error)
                    {
                        return OperationResult<List<DashboardItemViewModelTyped>>.Error(task.Result.Exception);
                    }
                }

                // Returns every typed model built in pass one, including those that were only used
                // as sources in pass two.
                return OperationResult<List<DashboardItemViewModelTyped>>.Success([.. dashboardItemsKeyWithDashboardItemTypedValue.Values]);
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger().Error(ex);
                return OperationResult<List<DashboardItemViewModelTyped>>.Error(ex);
            }
        }

        /// <summary>
        /// Header-based entry point. It supplies ConvertFactory.CreateTypedAndAdditional as the
        /// converter for DashboardItemHeader containers and shares all remaining logic with the
        /// generic base.
        /// </summary>
        public async Task<OperationResult<List<DashboardItemViewModelTyped>>> ConvertDeserializeDashboardItem2ByHeaderAsync(
            int dashboardId, int applicationId, Dictionary<string, DashboardItemHeader> dashboardItemsKeyWithDashboardItemHeaderValue, CancellationToken cToken)
        {
            return await ConvertDeserializeDashboardItem2AsyncBase(dashboardId, applicationId, dashboardItemsKeyWithDashboardItemHeaderValue, ConvertFactory.CreateTypedAndAdditional, cToken);
        }

        /// <summary>
        /// Converts containers into typed view models and stores Dynamics items as extra records,
        /// then links each item to the item it is assigned to. An old load, with no metadata, uses
        /// raw ids. A new load translates ids through a map from source id text to the current id
        /// on this dashboard. Items are mutated in place: ids and AssignmentChartId are
        /// overwritten. The first hard failure returns an error result, and a Timeline creation
        /// failure only skips that item.
        /// </summary>
        public async Task<OperationResult<List<DashboardItemViewModelTyped>>> ConvertDeserializeDashboardItem2AsyncBase<DashboardItemContainerValueType>(
            int dashboardId, int applicationId, Dictionary<string, DashboardItemContainerValueType> dashboardItemsKeyWithDashboardItemContainerValue, Func<DashboardItemContainerValueType, int, int, DashboardItemViewModelTyped> dashboardItemConvertFunction, CancellationToken cToken) 
            where DashboardItemContainerValueType : DashboardItemContainerBase
        {
            try
            {
                var dashboardItemsKeyWithDashboardItemTypedValue = new Dictionary<string, DashboardItemViewModelTyped>();

                Dictionary<string, int>? dashboardItemGeneralKeyWithIdValue = default;

                // Decided from the first container only, and it is assumed to hold for all of
                // them.
                bool isOldLoad = false;
                // An empty dictionary also counts as an old load, because FirstOrDefault gives
                // null and null?.Metadata is null.
                if (dashboardItemsKeyWithDashboardItemContainerValue.Values.FirstOrDefault()?.Metadata is null)
                {
                    isOldLoad = true;
                }

                if (isOldLoad == false)
                {
                    // A null map means the id lookup failed and was already logged, so the
                    // conversion stops with an error result.
                    dashboardItemGeneralKeyWithIdValue = await MapToDashboardItemGeneralKeyWithIdAsync(dashboardId, cToken);
                    if (dashboardItemGeneralKeyWithIdValue is null)
                    {
                        return OperationResult<List<DashboardItemViewModelTyped>>.Error("Возникла ошибка при получении словаря с ключами-Id графиков");
                    }
                }


                // Pass one converts every container. A null container aborts everything. TryAdd
                // keeps the first model when keys repeat.
                foreach (var dashboardItemValue in dashboardItemsKeyWithDashboardItemContainerValue.Values)
                {
                    if (dashboardItemValue is null)
                    {
                        return OperationResult<List<DashboardItemViewModelTyped>>.Error("Обьект 'dashboardItemValue' не должен быть 'null'");
                    }

                    var viewModel = dashboardItemConvertFunction(dashboardItemValue, dashboardId, applicationId);

                    dashboardItemsKeyWithDashboardItemTypedValue.TryAdd(dashboardItemValue.Key, viewModel);
                }

                // Tracks item ids already stored in the final pass, so each Dynamics item is
                // created there at most once.
                var savedDashboardItemIdsWithTypeForOrder = new Dictionary<int, DashboardItemTypeResult>();

                foreach (var dashboardItemKeyWithDashboardItemTypedValue in dashboardItemsKeyWithDashboardItemTypedValue)
                {
                    var dynamicTypedValue = dashboardItemKeyWithDashboardItemTypedValue.Value;
                    {
                        // Only Dynamics items are split, and every other type passes through this
                        // loop untouched.
                        if (dynamicTypedValue.Type != DashboardItemTypeResult.Dynamics)
                        {
                            continue;
                        }

                        // Creates a full record for the Dynamics item, children included. Its id
                        // is then reused for the interval-based record further down.
                        var dynamicRepositoryOperation = await CreateRepositoryModelDictionaryAsync(dynamicTypedValue, dashboardItemGeneralKeyWithIdValue, isOldLoad, cToken);
                        if (dynamicRepositoryOperation.Status == StatusOperation.Error)
                        {
                            return OperationResult<List<DashboardItemViewModelTyped>>.Error($"Возникла ошибка при создании моделей ClickHouse графика 'Динамика' с Id: {dynamicTypedValue.Id}");
                        }

                        var typedDataConfigs = dynamicTypedValue.GetAllConfigItemsAsTypedByChartAssignmentFieldsKeyWithType().ToList();

                        // The single Interval config, if any, is kept aside. It later becomes the
                        // ValuesY of the rebuilt Dynamics record.
                        var timeIntervalItem = typedDataConfigs.Where(x => x.FieldAssignmentType == DashboardItemFieldAssignmentTypeResult.Interval).FirstOrDefault();

                        // Removes the row that was just created. Its id is still used below for
                        // the interval record's children.
                        var datRemovalOperation = await _dashboardItemRepository.DeleteByIdAsync(dynamicRepositoryOperation.Value.Id, cToken);
                        if (datRemovalOperation.Status == StatusOperation.Error)
                        {
                            return OperationResult<List<DashboardItemViewModelTyped>>.Error($"Возникла ошибка при удалении модели 'ShellOnly' ClickHouse графика 'Динамика' с Id: {dynamicTypedValue.Id}, после создании 'Timeline' графика");
                        }

                        // The Timeline copy keeps every config except Interval and XAxis.
                        var timelineTypedDataConfigs = typedDataConfigs.Where(x => x.FieldAssignmentType != DashboardItemFieldAssignmentTypeResult.Interval && x.FieldAssignmentType != DashboardItemFieldAssignmentTypeResult.XAxis);

                        {
                            var timelineDynamicTypedValue = dynamicTypedValue.CloneWithConfigItems(timelineTypedDataConfigs);
                            // The copy is stored as a plain Timeline, with both extra modes turned
                            // off.
                            timelineDynamicTypedValue.Type = DashboardItemTypeResult.Timeline;
                            timelineDynamicTypedValue.IsSecondMode = false;
                            timelineDynamicTypedValue.IsThirdMode = false;

                            // A failed Timeline creation skips the rest of the work for this item
                            // instead of failing the whole conversion.
                            var timelineRepositoryOperation = await CreateRepositoryModelDictionaryAsync(timelineDynamicTypedValue, dashboardItemGeneralKeyWithIdValue, isOldLoad, cToken);
                            if (timelineRepositoryOperation.Status == StatusOperation.Error)
                            {
                                continue;
                            }
                        }

                        // The Dynamics model takes the id of the row created and then deleted
                        // above, so its later writes attach to that id.
                        dynamicTypedValue.Id = dynamicRepositoryOperation.Value.Id;

                        if (timeIntervalItem is not null)
                        {
                            // Formats and reference lines are cleared on the interval item before
                            // it moves into ValuesY. The lists are replaced, not shared.
                            timeIntervalItem.Value.ConditionalFormats = new List<ConditionalFormatViewModel>();
                            timeIntervalItem.Value.ReferenceLines = new List<ReferenceLineViewModel>();

                            var timeIntervalItems = new List<TypedDataConfigItem> { timeIntervalItem };
                            var dynamicValue = dynamicTypedValue.CloneWithConfigItems(typedDataConfigs.Where(x => x.FieldAssignmentType != DashboardItemFieldAssignmentTypeResult.Interval));
                            // Turns the interval item into dimension items for ValuesY, reading
                            // each one's drill state from its additional data config.
                            dynamicValue.DataConfigs.ValuesY = timeIntervalItems.GetAbstractFieldDataConfigItemPropertiesByAbstractPropertiesWithKeyValue<DimensionDataConfigItemProperties, DrillStateProperties>(x => x.DataConfigAdditional.DrillState, x => new DimensionDataConfigItemProperties(x));

                            // Writes the children for the rebuilt Dynamics model under the reused
                            // id. Any failure here aborts the whole conversion.
                            var dynamicOperationResult = await AddRange(dynamicValue, cToken);
                            if (dynamicOperationResult.Status == StatusOperation.Error)
                            {
                                return OperationResult<List<DashboardItemViewModelTyped>>.Error(dynamicOperationResult.Exception);
                            }
                        }
                    }
                }

                // Final pass. It sets each item's AssignmentChartId, then stores the Dynamics
                // items that put values on Y.
                foreach (var dashboardItemKeyWithDashboardItemTypedValue in dashboardItemsKeyWithDashboardItemTypedValue)
                {
                    var typedValue = dashboardItemKeyWithDashboardItemTypedValue.Value;
                    // Only the first assignment relation is looked at.
                    var chartAssignmentFieldRelation = typedValue.ChartAssignmentFieldRelations.Values.FirstOrDefault();
                    var assignedFieldIntId = 0;
                    if (isOldLoad)
                    {
                        if (chartAssignmentFieldRelation.FieldAssignmentType is not null)
                        {
                            // An old load parses the assigned id text directly. Text that is not a
                            // number throws FormatException, and the outer catch turns that into
                            // an error result for the whole conversion.
                            assignedFieldIntId = int.Parse(chartAssignmentFieldRelation.AssignedFieldId.ToString());
                        }
                    }
                    else
                    {
                        try
                        {
                            // A new load translates the source id through the map. A missing key
                            // throws KeyNotFoundException, which is logged here, and the id stays
                            // 0.
                            assignedFieldIntId = dashboardItemGeneralKeyWithIdValue?[chartAssignmentFieldRelation.AssignedFieldId.ToString() ?? ""] ?? 0;
                        }
                        catch (Exception ex)
                        {
                            LogManager.GetCurrentClassLogger().Error(ex);
                        }
                    }

                    // Matches the translated id against each item's own Id or its
                    // ClonedDashboardItemId. For example, an id of 10 matches an item with {Id 55,
                    // ClonedDashboardItemId 10}, and the result is 55. With no match the result is
                    // null.
                    dashboardItemsKeyWithDashboardItemTypedValue[dashboardItemKeyWithDashboardItemTypedValue.Key].AssignmentChartId =
                        dashboardItemsKeyWithDashboardItemTypedValue.Values.FirstOrDefault(x => x.Id == assignedFieldIntId || x.ClonedDashboardItemId == assignedFieldIntId)?.Id;

                    if (typedValue.Type != DashboardItemTypeResult.Dynamics)
                    {
                        continue;
                    }
                    // A Dynamics item whose values sit on X is not stored again in this pass.
                    if ((typedValue.TypedViewSettings as DynamicsViewSettingsViewModel).ValuePosition == ViewModelTypes.Dashboard.DynamicChartValuePosition.X)
                    {
                        continue;
                    }

                    // TryAdd returns false for an id already handled, so two models sharing an id
                    // are stored once. Only the key matters, and the Timeline value is never read.
                    if (savedDashboardItemIdsWithTypeForOrder.TryAdd(dashboardItemKeyWithDashboardItemTypedValue.Value.Id, DashboardItemTypeResult.Timeline) == false)
                    {
                        continue;
                    }

                    var repositoryOperation = await CreateRepositoryModelDictionaryAsync(dashboardItemKeyWithDashboardItemTypedValue.Value, dashboardItemGeneralKeyWithIdValue, isOldLoad, cToken);
                    if (repositoryOperation.Status == StatusOperation.Error)
                    {
                        return OperationResult<List<DashboardItemViewModelTyped>>.Error($"Возникла ошибка при создании моделей ClickHouse графика 'Timeline' с Id: {typedValue.Id}");
                    }

                    // The new record's id replaces the model id, so callers see the stored id in
                    // the returned list.
                    typedValue.Id = repositoryOperation.Value.Id;
                }

                return OperationResult<List<DashboardItemViewModelTyped>>.Success(dashboardItemsKeyWithDashboardItemTypedValue.Values.ToList());
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger().Error(ex);
                return OperationResult<List<DashboardItemViewModelTyped>>.Error(ex);
            }

            // Maps one typed model to a repository model and rewrites container keys inside
            // ControlAdditionalInfo into new ids, on new loads only. It then creates the record
            // and writes the id back into typedValue, mutating the caller's model. Last, it runs
            // AddRange for the children. The created record is returned, and a failure in either
            // step gives an error result.
            async Task<OperationResult<DashboardItemModelRepository>> CreateRepositoryModelDictionaryAsync(DashboardItemViewModelTyped typedValue, Dictionary<string, int>? dashboardItemGeneralKeyWithIdValue, bool isOldLoad, CancellationToken cToken)
            {
                var repositoryModel = _mapper.Map<DashboardItemViewModelTyped, DashboardItemModelRepository>(typedValue);

                var controlAdditionalInfo = repositoryModel.ControlAdditionalInfo;

                // Blank info, or an old load, leaves the info text as mapped.
                if (string.IsNullOrWhiteSpace(controlAdditionalInfo) == false && isOldLoad == false)
                {
                    Dictionary<string, int>? idsForControlAdditionalInfo = null;

                    // A plain substring test. The rewrite happens only when the info text contains
                    // at least one container key.
                    bool anyContainsWithKey = dashboardItemsKeyWithDashboardItemContainerValue.Any(x => controlAdditionalInfo.Contains(x.Key));
                    if (anyContainsWithKey)
                    {
                        // Maps every container key to its new id, found through the container's
                        // internal id text, with 0 when the lookup misses. For example, key "a"
                        // with internal id 10 and a map entry "10"->55 gives "a"->55.
                        idsForControlAdditionalInfo = dashboardItemsKeyWithDashboardItemContainerValue.ToDictionary(x => x.Key, x => dashboardItemGeneralKeyWithIdValue?.GetOrDefault(x.Value.InternalStructureValue.Id.ToString()) ?? 0);
                    }

                    if (idsForControlAdditionalInfo is not null)
                    {
                        var newControlAdditionalInfoOperation = ConvertFactory.CreateControlAdditionalInfoWithIds(idsForControlAdditionalInfo, controlAdditionalInfo);
                        // If the rewrite fails, the original info text is kept and creation
                        // continues.
                        if (newControlAdditionalInfoOperation.Status != StatusOperation.Error)
                        {
                            repositoryModel.ControlAdditionalInfo = newControlAdditionalInfoOperation.Value;
                        }
                    }
                }

                var repositoryOperation = await _dashboardItemRepository.CreateAsync(repositoryModel, cToken);
                if (repositoryOperation.Status == StatusOperation.Error)
                {
                    return OperationResult<DashboardItemModelRepository>.Error($"Возникла ошибка при создании модели ClickHouse графика 'Timeline' с Id: {typedValue.Id}");
                }

                // The caller's model receives the new id before AddRange, so the children are
                // written against the stored row.
                typedValue.Id = repositoryOperation.Value.Id;
                var result = await AddRange(typedValue, cToken);
                if (result.Status == StatusOperation.Error)
                {
                    return OperationResult<DashboardItemModelRepository>.Error("");
                }

                return repositoryOperation;
            }
        }

        /// <summary>
        /// Builds a map from each source item's id text to the current item id for a dashboard. For
        /// example, a row {Id 55, ClonedDashboardItemId 10} gives "10"-&gt;55. A repository error
        /// is logged and returns null. A row with a null ClonedDashboardItemId, or two rows with
        /// the same source id, makes the conversion throw, and nothing here catches it.
        /// </summary>
        public async Task<Dictionary<string, int>?> MapToDashboardItemGeneralKeyWithIdAsync(
            int dashboardId, CancellationToken cToken)
        {
            var idsForAssignmentOperation = await _dashboardItemRepository.GetOnlyColumnIdAndClonedDashboardItemIdWhereDashboardId(dashboardId, cToken);
            if (idsForAssignmentOperation.Status == StatusOperation.Error)
            {
                LogManager.GetCurrentClassLogger().Error(idsForAssignmentOperation.Exception);
                return default;
            }

            return idsForAssignmentOperation.Value.ToDictionary(x => x.ClonedDashboardItemId.Value.ToString(), x => x.Id);
        }

        /// <summary>
        /// Copies one typed config from an old item into the matching data-config list of a new
        /// item. For a Grid target every config goes to Measures. Otherwise the list is chosen by
        /// assignment type, and a type with no branch chooses nothing. Either way a reverse
        /// relation built from the old item with the new item's id is added to the new item.
        /// </summary>
        [Obsolete]
        private void AddToNewDashboardItem(
            DashboardItemViewModelTyped newParamValue,
            DashboardItemViewModelTyped oldParamValue,
            TypedDataConfigItem typedDataConfig)
        {
            DataConfigAbstractionViewModel? dataConfigAbstractViewModel = null;
            // A Grid target ignores the assignment type and always collects into Measures.
            if (newParamValue.Type == DashboardItemTypeResult.Grid)
            {
                dataConfigAbstractViewModel = newParamValue.DataConfigs.Measures;
            }
            else
            {
                if (typedDataConfig.FieldAssignmentType == DashboardItemFieldAssignmentTypeResult.CategoriesLegendString1 ||
                    typedDataConfig.FieldAssignmentType == DashboardItemFieldAssignmentTypeResult.CategoriesLegendString2 ||
                    typedDataConfig.FieldAssignmentType == DashboardItemFieldAssignmentTypeResult.Interval)
                {
                    dataConfigAbstractViewModel = newParamValue.DataConfigs.Measures;
                }
                else if (typedDataConfig.FieldAssignmentType == DashboardItemFieldAssignmentTypeResult.DetailingString ||
                    typedDataConfig.FieldAssignmentType == DashboardItemFieldAssignmentTypeResult.CategoriesLegendString2)
                {
                    dataConfigAbstractViewModel = newParamValue.DataConfigs.Dimensions;
                }
                else if (typedDataConfig.FieldAssignmentType == DashboardItemFieldAssignmentTypeResult.Sort)
                {
                    dataConfigAbstractViewModel = newParamValue.DataConfigs.Sorting;
                }
                else if (typedDataConfig.FieldAssignmentType == DashboardItemFieldAssignmentTypeResult.Filter)
                {
                    dataConfigAbstractViewModel = newParamValue.DataConfigs.Filters;
                }
                else if (typedDataConfig.FieldAssignmentType == DashboardItemFieldAssignmentTypeResult.SubtotalColumns ||
                    typedDataConfig.FieldAssignmentType == DashboardItemFieldAssignmentTypeResult.SubtotalRows)
                {
                    dataConfigAbstractViewModel = newParamValue.DataConfigs.Subtotals;
                }
                else if (typedDataConfig.FieldAssignmentType == DashboardItemFieldAssignmentTypeResult.YAxis ||
                    typedDataConfig.FieldAssignmentType == DashboardItemFieldAssignmentTypeResult.XAxis)
                {
                    dataConfigAbstractViewModel = newParamValue.DataConfigs.ValuesY;
                }
                else if (typedDataConfig.FieldAssignmentType == DashboardItemFieldAssignmentTypeResult.Pairing)
                {
                    dataConfigAbstractViewModel = newParamValue.DataConfigs.ArbitraryPairs;
                }
            }

            UpdateDataConfigAbstractFromTypedConfig(dataConfigAbstractViewModel, typedDataConfig);

            // The reverse relation is mapped from the old item, and the record's with-expression
            // then swaps in the new item's id.
            var reverseRelation = (_mapper.Map<DashboardItemViewModelTyped, DashboardItemRelationViewModel>(oldParamValue)) with { Id = newParamValue.Id };

            // TryAdd keys the relation by its own hash, so adding the same relation twice keeps
            // only the first.
            newParamValue.AssignmentRelations.TryAdd(
                reverseRelation.GetHashForDictionary(),
                reverseRelation);


            // Adds the config's value to the target list only when the list's runtime element type
            // and the typed config's value type agree. Five list types are handled: width, sort,
            // dimension, filter and pairing. A null target, a type mismatch, a null value or any
            // other list type adds nothing.
            void UpdateDataConfigAbstractFromTypedConfig(DataConfigAbstractionViewModel? dataConfigAbstractViewModel, TypedDataConfigItem? typedDataConfigItem)
            {
                if (dataConfigAbstractViewModel is null)
                {
                    return;
                }

                if (dataConfigAbstractViewModel is List<WidthDataConfigItemViewModel> widthDataConfigItemViewModelsValue)
                {
                    var value = (typedDataConfigItem as TypedDataConfigItem<WidthDataConfigItemViewModel>)?.Value;
                    if (value is not null)
                    {
                        widthDataConfigItemViewModelsValue.Add(value);
                    }

                    return;
                }

                if (dataConfigAbstractViewModel is List<SortDataConfigItemViewModel> sortDataConfigItemViewModelsValue)
                {
                    var value = (typedDataConfigItem as TypedDataConfigItem<SortDataConfigItemViewModel>)?.Value;
                    if (value is not null)
                    {
                        sortDataConfigItemViewModelsValue.Add(value);
                    }

                    return;
                }

                if (dataConfigAbstractViewModel is List<DimensionDataConfigItemViewModel> dimensionDataConfigItemViewModelsValue)
                {
                    var value = (typedDataConfigItem as TypedDataConfigItem<DimensionDataConfigItemViewModel>)?.Value;
                    if (value is not null)
                    {
                        dimensionDataConfigItemViewModelsValue.Add(value);
                    }

                    return;
                }

                if (dataConfigAbstractViewModel is List<FilterDataConfigItemViewModel> filterDataConfigItemViewModelsValue)
                {
                    var value = (typedDataConfigItem as TypedDataConfigItem<FilterDataConfigItemViewModel>)?.Value;
                    if (value is not null)
                    {
                        filterDataConfigItemViewModelsValue.Add(value);
                    }

                    return;
                }

                if (dataConfigAbstractViewModel is List<PairingDataConfigItemViewModel> pairingDataConfigItemViewModelsValue)
                {
                    var value = (typedDataConfigItem as TypedDataConfigItem<PairingDataConfigItemViewModel>)?.Value;
                    if (value is not null)
                    {
                        pairingDataConfigItemViewModelsValue.Add(value);
                    }

                    return;
                }
            }
        }
        #endregion [-Get-]


        #region [-Other-]

        /// <summary>
        /// Replaces model.SortingConfigs with the Properties of every sorting item, dropping null
        /// ones. The work is synchronous, and the returned task is already complete.
        /// </summary>
        public Task AddOrUpdateConfigsWhereSortingAsync(
            ISortingConfigsRepositoryModel model,
            DashboardItemViewModelTyped viewModelTyped)
        {
            var sortingConfigs = viewModelTyped
                .DataConfigs
                .Sorting
                .Select(x => x.Properties);

            model.SortingConfigs =
                sortingConfigs
                    .Where(x => x is not null)
                    .ToList();

            return Task.CompletedTask;
        }

        /// <summary>
        /// Same pattern as sorting. PairingOneC is replaced with the non-null Properties of the
        /// arbitrary pairs, and a completed task is returned.
        /// </summary>
        public Task AddOrUpdateConfigsWherePairingAsync(
            IPairingConfigsRepositoryModel model,
            DashboardItemViewModelTyped viewModelTyped)
        {
            var pairingConfigs = viewModelTyped
                .DataConfigs
                .ArbitraryPairs
                .Select(x => x.Properties);

            model.PairingOneC =
                pairingConfigs
                    .Where(x => x is not null)
                    .ToList();

            return Task.CompletedTask;
        }

        /// <summary>
        /// Persists every child of one item under viewModelTyped.Id, which must already be the
        /// stored id. Field lists are inserted one assignment type at a time, then classification
        /// conditions, field expressions and view settings. The first error stops the sequence, and
        /// rows already written stay. Exceptions are logged and returned as an error result.
        /// </summary>
        public async Task<OperationResult> AddRange(DashboardItemViewModelTyped viewModelTyped, CancellationToken cToken)
        {
            try
            {
                var operation = await _fieldRepository.InsertRangeAsync(viewModelTyped.DataConfigs.Measures,
                    DashboardItemFieldAssignmentTypeResult.Measures, viewModelTyped.Id, cToken);
                if (operation.Status == StatusOperation.Error)
                {
                    return operation;
                }

                // The categories legends result is held in its own variable, but it is checked and
                // returned in the same way as the others.
                var axisForCategoriesLegendsOperation = await _fieldRepository.InsertRangeAsync(
                    viewModelTyped.DataConfigs.CategoriesLegends,
                    DashboardItemFieldAssignmentTypeResult.CategoriesLegendString1,
                    viewModelTyped.Id,
                    cToken);
                if (axisForCategoriesLegendsOperation.Status == StatusOperation.Error)
                {
                    return axisForCategoriesLegendsOperation;
                }

                operation = await _fieldRepository.InsertRangeAsync(viewModelTyped.DataConfigs.MeasuresInterval,
                    DashboardItemFieldAssignmentTypeResult.Interval, viewModelTyped.Id, cToken);
                if (operation.Status == StatusOperation.Error)
                {
                    return operation;
                }

                operation = await _fieldRepository.InsertRangeAsync(
                    viewModelTyped.DataConfigs.CategoriesLegendsAdditional,
                    DashboardItemFieldAssignmentTypeResult.CategoriesLegendString2, viewModelTyped.Id, cToken);
                if (operation.Status == StatusOperation.Error)
                {
                    return operation;
                }

                operation = await _fieldRepository.InsertRangeAsync(viewModelTyped.DataConfigs.Dimensions,
                    DashboardItemFieldAssignmentTypeResult.DetailingString, viewModelTyped.Id, cToken);
                if (operation.Status == StatusOperation.Error)
                {
                    return operation;
                }

                operation = await _fieldRepository.InsertRangeAsync(viewModelTyped.DataConfigs.Pivot,
                    DashboardItemFieldAssignmentTypeResult.Pivot, viewModelTyped.Id, cToken);
                if (operation.Status == StatusOperation.Error)
                {
                    return operation;
                }

                operation = await _fieldRepository.InsertRangeAsync(viewModelTyped.DataConfigs.Columns,
                    DashboardItemFieldAssignmentTypeResult.Columns, viewModelTyped.Id, cToken);
                if (operation.Status == StatusOperation.Error)
                {
                    return operation;
                }

                operation = await _fieldRepository.InsertRangeAsync(viewModelTyped.DataConfigs.Legend,
                    DashboardItemFieldAssignmentTypeResult.Legend, viewModelTyped.Id, cToken);
                if (operation.Status == StatusOperation.Error)
                {
                    return operation;
                }

                operation = await _fieldRepository.InsertRangeAsync(viewModelTyped.DataConfigs.Rows,
                    DashboardItemFieldAssignmentTypeResult.Rows, viewModelTyped.Id, cToken);
                if (operation.Status == StatusOperation.Error)
                {
                    return operation;
                }

                operation = await _fieldRepository.InsertRangeAsync(viewModelTyped.DataConfigs.Filters,
                    DashboardItemFieldAssignmentTypeResult.Filter, viewModelTyped.Id, cToken);
                if (operation.Status == StatusOperation.Error)
                {
                    return operation;
                }

                operation = await _fieldRepository.InsertRangeAsync(viewModelTyped.DataConfigs.XAxis,
                    DashboardItemFieldAssignmentTypeResult.XAxis, viewModelTyped.Id, cToken);
                if (operation.Status == StatusOperation.Error)
                {
                    return operation;
                }

                operation = await _fieldRepository.InsertRangeAsync(viewModelTyped.DataConfigs.YAxis,
                    DashboardItemFieldAssignmentTypeResult.YAxis, viewModelTyped.Id, cToken);
                if (operation.Status == StatusOperation.Error)
                {
                    return operation;
                }

                operation = await _fieldRepository.InsertRangeAsync(
                    viewModelTyped.DataConfigs.ApproximationAxis,
                    DashboardItemFieldAssignmentTypeResult.ApproximationAxis, viewModelTyped.Id, cToken);
                if (operation.Status == StatusOperation.Error)
                {
                    return operation;
                }

                operation = await _fieldRepository.InsertRangeAsync(viewModelTyped.DataConfigs.Latitude,
                    DashboardItemFieldAssignmentTypeResult.Latitude, viewModelTyped.Id, cToken);
                if (operation.Status == StatusOperation.Error)
                {
                    return operation;
                }

                operation = await _fieldRepository.InsertRangeAsync(viewModelTyped.DataConfigs.Longitude,
                    DashboardItemFieldAssignmentTypeResult.Longitude, viewModelTyped.Id, cToken);
                if (operation.Status == StatusOperation.Error)
                {
                    return operation;
                }

                operation = await _fieldRepository.InsertRangeAsync(viewModelTyped.DataConfigs.Semantics,
                    DashboardItemFieldAssignmentTypeResult.Semantics, viewModelTyped.Id, cToken);
                if (operation.Status == StatusOperation.Error)
                {
                    return operation;
                }

                operation = await _fieldRepository.InsertRangeAsync(viewModelTyped.DataConfigs.BubbleSize,
                    DashboardItemFieldAssignmentTypeResult.BubbleSize, viewModelTyped.Id, cToken);
                if (operation.Status == StatusOperation.Error)
                {
                    return operation;
                }

                operation = await _fieldRepository.InsertRangeAsync(viewModelTyped.DataConfigs.Thematic,
                    DashboardItemFieldAssignmentTypeResult.Semantics, viewModelTyped.Id, cToken);
                if (operation.Status == StatusOperation.Error)
                {
                    return operation;
                }

                operation = await _fieldRepository.InsertRangeAsync(viewModelTyped.DataConfigs.SubtotalsColumns,
                    DashboardItemFieldAssignmentTypeResult.SubtotalColumns, viewModelTyped.Id, cToken);
                if (operation.Status == StatusOperation.Error)
                {
                    return operation;
                }

                operation = await _fieldRepository.InsertRangeAsync(viewModelTyped.DataConfigs.SubtotalsRows,
                    DashboardItemFieldAssignmentTypeResult.SubtotalRows, viewModelTyped.Id, cToken);
                if (operation.Status == StatusOperation.Error)
                {
                    return operation;
                }

                operation = await _fieldRepository.InsertRangeAsync(viewModelTyped.DataConfigs.ClusterIndicator,
                    DashboardItemFieldAssignmentTypeResult.ClusterIndicator, viewModelTyped.Id, cToken);
                if (operation.Status == StatusOperation.Error)
                {
                    return operation;
                }

                operation = await _fieldRepository.InsertRangeAsync(viewModelTyped.DataConfigs.Axis,
                    DashboardItemFieldAssignmentTypeResult.Axis, viewModelTyped.Id, cToken);
                if (operation.Status == StatusOperation.Error)
                {
                    return operation;
                }

                operation = await _fieldRepository.InsertRangeAsync(viewModelTyped.DataConfigs.Sorting,
                    DashboardItemFieldAssignmentTypeResult.Sort, viewModelTyped.Id, cToken);
                if (operation.Status == StatusOperation.Error)
                {
                    return operation;
                }

                operation = await _fieldRepository.InsertRangeAsync(viewModelTyped.DataConfigs.ImagePath,
                    DashboardItemFieldAssignmentTypeResult.ImagePath, viewModelTyped.Id, cToken);
                if (operation.Status == StatusOperation.Error)
                {
                    return operation;
                }


                // Upserts the item's classification condition type, which is taken from the Color
                // data config.
                var addOperation =
                    await _classificationConditionRepository.AddOrUpdateWhereDashboardItemIdAsync(
                        viewModelTyped.Id,
                        viewModelTyped.DataConfigs.Color.ClassificationConditionType,
                        cToken);
                if (addOperation.Status == StatusOperation.Error)
                {
                    return OperationResult.Error(addOperation.Exception);
                }

                // Field expressions are mapped from the whole view model, and each one is stamped
                // with the item id before the range upsert.
                var fieldExpressionRepository = _mapper
                    .Map<DashboardItemViewModelTyped, List<FieldExpressionRepositoryModel>>(viewModelTyped);

                foreach (var fieldExpressionModel in fieldExpressionRepository)
                {
                    fieldExpressionModel.DashboardItemId = viewModelTyped.Id;
                }

                addOperation =
                    await _fieldExpressionRepository.AddOrUpdateRangeWhereDashboardItemIdAsync(fieldExpressionRepository,
                        viewModelTyped.Id, cToken);
                if (addOperation.Status == StatusOperation.Error)
                {
                    return OperationResult.Error(addOperation.Exception);
                }

                // View settings are written last, so they are only stored when all earlier steps
                // succeeded.
                return await AddOrUpdateConfigsViewSettingsAsync(viewModelTyped, cToken);
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger().Error(ex);
                return OperationResult.Error(ex);
            }
        }

        /// <summary>
        /// Sends the item's typed view settings to the repository for its runtime type. Cases are
        /// tested top to bottom, so the first matching pattern wins. Null settings match no type
        /// pattern and fall through to default. The returned task comes straight from the
        /// repository, with no try/catch here.
        /// </summary>
        public Task<OperationResult> AddOrUpdateConfigsViewSettingsAsync(
            DashboardItemViewModelTyped viewModelTyped, 
            CancellationToken cToken)
        {
            switch (viewModelTyped.TypedViewSettings)
            {
                case BaseAggregationViewSettingsViewModel model:
                    return _baseAggregationViewSettingsRepository.AddOrUpdateWhereDashboardItemIdAsync(model, viewModelTyped.Id, cToken);

                case ContainerViewSettingsViewModel model:
                    return _containerViewSettingsRepository.AddOrUpdateWhereDashboardItemIdAsync(model, viewModelTyped.Id, cToken);

                case DrillStateViewSettingsViewModel model:
                    // Drill-state settings are mapped first. When present, the drill states list
                    // is then replaced by the Properties of each entry.
                    var tempDrillStateModel = _mapper.Map<DrillStateRepositoryModel>(model);

                    if (model.DrillStates is not null)
                    {
                        tempDrillStateModel.DrillStates = model.DrillStates.Select(x => x.Properties).ToList()!;
                    }

                    return _drillStateRepository.AddOrUpdateWhereDashboardItemIdAsync(tempDrillStateModel, viewModelTyped.Id, cToken);

                case DynamicsViewSettingsViewModel model:
                    return _dynamicsViewSettingsRepository.AddOrUpdateWhereDashboardItemIdAsync(model, viewModelTyped.Id, cToken);

                case GridViewSettingsViewModel model:
                    return _gridViewSettingsRepository.AddOrUpdateWhereDashboardItemIdAsync(model, viewModelTyped.Id, cToken);

                case ImageViewSettingsViewModel model:
                    return _imageViewSettingsRepository.AddOrUpdateWhereDashboardItemIdAsync(model, viewModelTyped.Id, cToken);

                case KpiViewSettingsViewModel model:
                    return _kpiViewSettingsRepository.AddOrUpdateWhereDashboardItemIdAsync(model, viewModelTyped.Id, cToken);

                case PieViewSettingsViewModel model:
                    return _pieViewSettingsRepository.AddOrUpdateWhereDashboardItemIdAsync(model, viewModelTyped.Id, cToken);

                case PivotViewSettingsViewModel model:
                    // Pivot settings are mapped, then the margins, drill states and measures
                    // position are replaced by their raw values. A null source value keeps
                    // whatever the mapper produced.
                    var tempPivotModel = _mapper.Map<PivotViewSettingsRepositoryModel>(model);

                    if (model.HierarchyMarginLeft is not null)
                    {
                        tempPivotModel.HierarchyMarginLeft = model.HierarchyMarginLeft.IntValue;
                    }

                    if (model.HierarchyMarginTop is not null)
                    {
                        tempPivotModel.HierarchyMarginTop = model.HierarchyMarginTop.IntValue;
                    }

                    if (model.DrillStates is not null)
                    {
                        tempPivotModel.DrillStates = model.DrillStates.Select(x => x.Properties).ToList();
                    }

                    if (model.MeasuresPosition is not null)
                    {
                        tempPivotModel.MeasuresPosition = model.MeasuresPosition.Properties;
                    }


                    return _pivotViewSettingsRepository.AddOrUpdateWhereDashboardItemIdAsync(tempPivotModel, viewModelTyped.Id, cToken);

                case VariableViewSettingsViewModel model:
                    return _variableControlViewSettingsRepository.AddOrUpdateWhereDashboardItemIdAsync(model, viewModelTyped.Id, cToken);

                case GeoViewSettingsViewModel model:
                    // Geo settings are mapped, and when present the additional map items are
                    // replaced by their Properties.
                    GeoViewSettingsRepositoryModel geoRepository = _mapper.Map<GeoViewSettingsRepositoryModel>(model);

                    if (model.AdditionalMapVisualizationItems is not null)
                    {
                        geoRepository.AdditionalMapVisualizationItems = model.AdditionalMapVisualizationItems.Select(x => x.Properties).ToList();
                    }

                    return _geoViewSettingsRepository.AddOrUpdateWhereDashboardItemIdAsync(geoRepository, viewModelTyped.Id, cToken);

                case SankeyViewSettingsViewModel model:
                    return _sankeyViewSettingsRepository.AddOrUpdateWhereDashboardItemIdAsync(model, viewModelTyped.Id, cToken);

                case ForceDirectedGraphViewSettingsViewModel model:
                    return _forceDirectedGraphViewSettingsRepository.AddOrUpdateWhereDashboardItemIdAsync(model, viewModelTyped.Id, cToken);

                case CalendarViewSettingsViewModel model:
                    return _calendarViewSettingsRepository.AddOrUpdateWhereDashboardItemIdAsync(model, viewModelTyped.Id, cToken);

                case SimpleScoreViewSettingsViewModel model:
                    return _simpleScoreViewSettingsRepository.AddOrUpdateWhereDashboardItemIdAsync(model, viewModelTyped.Id, cToken);

                // Any other settings type, null included, goes to the base view-settings
                // repository unchanged.
                default:
                    return _baseViewSettingsRepository.AddOrUpdateWhereDashboardItemIdAsync(viewModelTyped.TypedViewSettings, viewModelTyped.Id, cToken);
            }
        }

        /// <summary>
        /// Builds the conditional formats for one item. Classification conditions are joined with
        /// grid color rows, and the result is sorted by rule index and mapped. A repository error
        /// is logged and returned. A null RuleIndex makes the sort throw, and the catch turns that
        /// into an error result.
        /// </summary>
        public async Task<OperationResult<List<ConditionalFormatViewModel>>> GetAllConditionalFormatViewModelAsync(int dashboardItemId, CancellationToken cToken)
        {
            try
            {
                var getClassifyResult = await _classificationConditionRepository.GetWhereDashboardItemIdAsync(dashboardItemId, cToken);
                if (getClassifyResult.Status == StatusOperation.Error)
                {
                    LogManager.GetCurrentClassLogger().Error(getClassifyResult.Exception);
                    return OperationResult<List<ConditionalFormatViewModel>>.Error(getClassifyResult.Exception);
                }

                var getColorResult = await _gridConditionalColorsRepository.GetWhereDashboardItemIdAsync(dashboardItemId, cToken);
                if (getColorResult.Status == StatusOperation.Error)
                {
                    LogManager.GetCurrentClassLogger().Error(getColorResult.Exception);
                    return OperationResult<List<ConditionalFormatViewModel>>.Error(getColorResult.Exception);
                }

                // Both lists belong to the same item, so the join pairs every classification with
                // every color row. For example, 2 classifications and 3 colors give 6 results,
                // each a copy of its classification carrying the mapped cell options.
                var colorModels = from classify in getClassifyResult.Value
                             join color in getColorResult.Value
                                 on classify.DashboardItemId equals color.DashboardItemId
                             select classify with { CellOptions = _mapper.Map<CellOptionsRepositoryModel>(color) };

                // Color rows are appended only when no classification shares their item id, which
                // in practice means only when the classification list is empty.
                var containerResult = colorModels.Concat(getColorResult.Value.Where(x => getClassifyResult.Value.Exists(y => x.DashboardItemId == y.DashboardItemId) == false)).ToList();
                containerResult.Sort((x, y) => x.RuleIndex.Value.CompareTo(y.RuleIndex.Value));

                var mapResult = _mapper.Map<List<ConditionalFormatViewModel>>(containerResult);

                return OperationResult<List<ConditionalFormatViewModel>>.Success(mapResult);
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger().Error(ex);
                return OperationResult<List<ConditionalFormatViewModel>>.Error(ex);
            }
        }

        /// <summary>
        /// Builds reference lines from the item's classification conditions that are expressions.
        /// Each one gets its field expression loaded before mapping. No such condition gives an
        /// empty success, and a repository error is logged and returned.
        /// </summary>
        public async Task<OperationResult<IEnumerable<ReferenceLineViewModel>>> GetAllReferenceLineViewModelAsync(int dashboardItemId, CancellationToken cToken)
        {
            try
            {
                var getClassifyResult = await _classificationConditionRepository.GetWhereDashboardItemIdAsync(dashboardItemId, cToken);
                if (getClassifyResult.Status == StatusOperation.Error)
                {
                    LogManager.GetCurrentClassLogger().Error(getClassifyResult.Exception);
                    return OperationResult<IEnumerable<ReferenceLineViewModel>>.Error(getClassifyResult.Exception);
                }

                // A deferred query over the loaded list. It is enumerated again by Any, by the
                // loop and by the mapper, and each time it yields the same condition objects, so
                // the Expression values set in the loop reach the mapper.
                var gettingModels = getClassifyResult.Value.Where(x => x.IsExpression == true);
                if (gettingModels.Any() == false)
                {
                    return OperationResult<IEnumerable<ReferenceLineViewModel>>.Success(Enumerable.Empty<ReferenceLineViewModel>());
                }

                foreach (var classifyResult in gettingModels)
                {
                    // RuleFieldId is read with .Value, so an expression condition is expected to
                    // carry a rule field id.
                    var getExpressionResult = await _fieldExpressionRepository.GetWhereClassifyCandidateIdAsync(classifyResult.RuleFieldId.Value, cToken);
                    if (getExpressionResult.Status == StatusOperation.Error)
                    {
                        LogManager.GetCurrentClassLogger().Error(getExpressionResult.Exception);
                        return OperationResult<IEnumerable<ReferenceLineViewModel>>.Error(getExpressionResult.Exception);
                    }
                    // A condition with no stored expression keeps its current Expression and is
                    // still mapped.
                    if (getExpressionResult.Value is null)
                    {
                        continue;
                    }

                    classifyResult.Expression = getExpressionResult.Value;
                }

                var mapResult = _mapper.Map<IEnumerable<ReferenceLineViewModel>>(gettingModels);

                return OperationResult<IEnumerable<ReferenceLineViewModel>>.Success(mapResult);
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger().Error(ex);
                return OperationResult<IEnumerable<ReferenceLineViewModel>>.Error(ex);
            }
        }

        /// <summary>
        /// Cleans up relations that point at items not yet saved. Geo-map relations are first
        /// pointed at dashboardItemId. Then every relation key containing "&amp;Id" is removed, and
        /// every assignment relation key containing "&amp;Item" is removed.
        /// </summary>
        public void UnsetNotSavedRelation(DashboardItemViewModelTyped viewModelTyped, int dashboardItemId)
        {
            bool containsIdKeys = viewModelTyped.ChartAssignmentFieldRelations.Where(x => x.Key.Contains("&IdGeoMap")).Any();
            if (containsIdKeys)
            {
                // Sets AssignedFieldId on the relation objects themselves. Any other holder of
                // those objects sees the change.
                viewModelTyped.ChartAssignmentFieldRelations.Where(x => x.Key.Contains("&IdGeoMap")).Select(x => x.Value).ForEach(x => x.AssignedFieldId = dashboardItemId);
            }

            // Any key containing "&IdGeoMap" also contains "&Id", so the relations updated above
            // are removed from the dictionary by this step.
            containsIdKeys = viewModelTyped.ChartAssignmentFieldRelations.Where(x => x.Key.Contains("&Id")).Any();
            if (containsIdKeys)
            {
                viewModelTyped.ChartAssignmentFieldRelations.Where(x => x.Key.Contains("&Id")).ForEach(x => viewModelTyped.ChartAssignmentFieldRelations.Remove(x.Key));
            }

            bool containsItemKeys = viewModelTyped.AssignmentRelations.Where(x => x.Key.Contains("&Item")).Any();
            if (containsItemKeys)
            {
                viewModelTyped.AssignmentRelations.Where(x => x.Key.Contains("&Item")).ForEach(x => viewModelTyped.AssignmentRelations.Remove(x.Key));
            }
        }




        #region [-Clone-]

        /// <summary>
        /// Loads the stored item and returns an unsaved copy: Id reset to default,
        /// ClonedDashboardItemId set to the source id, and GroupActionId set. DashboardId becomes
        /// newDashboardId when one is given and otherwise stays the source's. A load failure is
        /// returned as an error result.
        /// </summary>
        public async Task<OperationResult<DashboardItemModelRepository>> GetSerializationItemClearCloneAsync(
            DashboardItemViewModelTyped typedValue,
            int groupActionId,
            int? newDashboardId,
            CancellationToken cToken)
        {
            try
            {
                var repositoryModel = await _dashboardItemRepository.GetAloneAsync(typedValue.Id, cToken);
                if (repositoryModel.Status == StatusOperation.Error)
                {
                    return OperationResult<DashboardItemModelRepository>.Error(repositoryModel.Exception);
                }
                // A record with-expression makes a shallow copy, so lists and other reference
                // members are still shared with the loaded model.
                repositoryModel.Value = repositoryModel.Value with { Id = default, ClonedDashboardItemId = repositoryModel.Value.Id, DashboardId = newDashboardId ?? repositoryModel.Value.DashboardId, GroupActionId = groupActionId };

                return repositoryModel;
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger().Error(ex);
                return OperationResult<DashboardItemModelRepository>.Error(ex);
            }
        }

        /// <summary>
        /// Builds a copy of itemValue under new ids without touching storage, and returns it as a
        /// success. The copy records the original Id as ClonedDashboardItemId and takes the new
        /// dashboard, page and group action. Each non-null child collection is rebuilt element by
        /// element with with-expressions, so its elements are separate objects with DashboardItemId
        /// overwritten. Null children stay null.
        /// </summary>
        public async Task<OperationResult<DashboardItemModelRepository>> DeleepCloneModelAsync(
            DashboardItemModelRepository itemValue,
            int newDashboardItemId,
            int newDashboardId,
            int groupActionId,
            int pageId,
            CancellationToken cToken)
        {
            // A shallow record copy. Every child that is re-assigned below stops sharing its list
            // with itemValue, and every other member is still shared.
            var repositoryModel = itemValue with { Id = newDashboardItemId, ClonedDashboardItemId = itemValue.Id, DashboardId = newDashboardId, PageId = pageId, GroupActionId = groupActionId };

            if (itemValue.DrillStates is not null)
            {
                repositoryModel.DrillStates = itemValue.DrillStates.Select(x => x with { DashboardItemId = newDashboardId }).ToList();
            }

            if (itemValue.ClassificationConditions is not null)
            {
                repositoryModel.ClassificationConditions = itemValue.ClassificationConditions.Select(x => x with { DashboardItemId = newDashboardId }).ToList();
            }

            if (itemValue.EvvivioModelFilterValue is not null)
            {
                repositoryModel.EvvivioModelFilterValue = itemValue.EvvivioModelFilterValue.Select(x => x with { DashboardItemId = newDashboardId }).ToList();
            }

            if (itemValue.ConfigDesignValue is not null)
            {
                repositoryModel.ConfigDesignValue = itemValue.ConfigDesignValue.Select(x => x with { DashboardItemId = newDashboardId }).ToList();
            }

            if (itemValue.CustomValuesConfigs is not null)
            {
                repositoryModel.CustomValuesConfigs = itemValue.CustomValuesConfigs.Select(x => x with { DashboardItemId = newDashboardId }).ToList();
            }

            if (itemValue.ExtraHints is not null)
            {
                repositoryModel.ExtraHints = itemValue.ExtraHints.Select(x => x with { DashboardItemId = newDashboardId }).ToList();
            }

            if (itemValue.GridColumnDesignFields is not null)
            {
                repositoryModel.GridColumnDesignFields = itemValue.GridColumnDesignFields.Select(x => x with { DashboardItemId = newDashboardId }).ToList();
            }

            if (itemValue.GridConditionalColorsFields is not null)
            {
                repositoryModel.GridConditionalColorsFields = itemValue.GridConditionalColorsFields.Select(x => x with { DashboardItemId = newDashboardId }).ToList();
            }

            if (itemValue.GridConditionalColorsRules is not null)
            {
                repositoryModel.GridConditionalColorsRules = itemValue.GridConditionalColorsRules.Select(x => x with { DashboardItemId = newDashboardId }).ToList();
            }

            if (itemValue.GridConditionalColorsSeparateValues is not null)
            {
                repositoryModel.GridConditionalColorsSeparateValues = itemValue.GridConditionalColorsSeparateValues.Select(x => x with { DashboardItemId = newDashboardId }).ToList();
            }

            if (itemValue.GridSubtotalFields is not null)
            {
                repositoryModel.GridSubtotalFields = itemValue.GridSubtotalFields.Select(x => x with { DashboardItemId = newDashboardId }).ToList();
            }

            // The cache container, KPI data settings and simple-score norm measure are single
            // objects, so each one is copied once instead of per element.
            if (itemValue.FusionCacheContainer is not null)
            {
                repositoryModel.FusionCacheContainer = itemValue.FusionCacheContainer with { DashboardItemId = newDashboardId };
            }

            if (itemValue.KpiDataSettings is not null)
            {
                repositoryModel.KpiDataSettings = itemValue.KpiDataSettings with { DashboardItemId = newDashboardId };
            }

            if (itemValue.KpiSeparateValues is not null)
            {
                repositoryModel.KpiSeparateValues = itemValue.KpiSeparateValues.Select(x => x with { DashboardItemId = newDashboardId }).ToList();
            }

            if (itemValue.DashboardItemSorts is not null)
            {
                repositoryModel.DashboardItemSorts = itemValue.DashboardItemSorts.Select(x => x with { DashboardItemId = newDashboardId }).ToList();
            }

            if (itemValue.SimpleScoreNormDynamicMeasure is not null)
            {
                repositoryModel.SimpleScoreNormDynamicMeasure = itemValue.SimpleScoreNormDynamicMeasure with { DashboardItemId = newDashboardId };
            }

            if (itemValue.SimpleScoreFieldDictionaryItems is not null)
            {
                repositoryModel.SimpleScoreFieldDictionaryItems = itemValue.SimpleScoreFieldDictionaryItems.Select(x => x with { DashboardItemId = newDashboardId }).ToList();
            }

            if (itemValue.SimpleScoreFieldDictionaryItemScaleSegments is not null)
            {
                repositoryModel.SimpleScoreFieldDictionaryItemScaleSegments = itemValue.SimpleScoreFieldDictionaryItemScaleSegments.Select(x => x with { DashboardItemId = newDashboardId }).ToList();
            }

            if (itemValue.SimpleScoreFieldDictionaryResultItems is not null)
            {
                repositoryModel.SimpleScoreFieldDictionaryResultItems = itemValue.SimpleScoreFieldDictionaryResultItems.Select(x => x with { DashboardItemId = newDashboardId }).ToList();
            }

            if (itemValue.SimpleScoreFieldDictionaryResultItemScaleSegments is not null)
            {
                repositoryModel.SimpleScoreFieldDictionaryResultItemScaleSegments = itemValue.SimpleScoreFieldDictionaryResultItemScaleSegments.Select(x => x with { DashboardItemId = newDashboardId }).ToList();
            }


            return OperationResult<DashboardItemModelRepository>.Success(repositoryModel);
        }

        #endregion [-Clone-]

        #endregion [-Other-]

        #endregion [-Methods-]
    }
}
