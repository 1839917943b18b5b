/*
 * Saves a dashboard's items and each item's settings inside one ambient transaction.
 * SaveToDatabaseDashboardItemAsync first calls DeleteDashboardItemsAsync with the ids of the
 * incoming items. It then walks the list in order and upserts each item, its view settings record
 * (chosen by graph type), and then fields, top, conditional formats and display, drill state,
 * sorts, custom values, filters, actions, totals mode, reference lines and extra hints through
 * separate services. The first step that returns StatusOperation.Exception ends the method with
 * that exception before Complete runs, so the scope is disposed without committing. Items with
 * GraphTypeId 18 and a Key are remembered, so a later item whose ParentKey names that key gets the
 * parent's stored id; parents must therefore come before their children in the list.
 */
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Operations;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Interface;
using ZaldeTec.Models.Enums;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.RepositoryModel.Interface;
using ZaldeTec.ViewModels.Dashboard.Item;
using System.Runtime.CompilerServices;
using System.Transactions;
using ZaldeTec.Repositories.Extension;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties;
using Newtonsoft.Json;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DashboardItem;
using static ZaldeTec.Repositories.RepositoryModel.DashboardItemModelRepository;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Core.Infrastructure.Extensions;

namespace ZaldeTec.Services.RepositoryService;

public sealed partial class DashboardItemRepositoryService
{
    /// <summary>
    /// Returns Success only after every item in the list has passed every save step. It changes the
    /// passed view models as it goes: ParentId is filled from earlier parents, and Id is set for
    /// new items. With an empty list, only the delete call runs before the commit.
    /// </summary>
    private async Task<OperationResult> SaveToDatabaseDashboardItemAsync(int dashboardId, List<DashboardItemViewModelTyped> dashboardItemsViewModel,
        int applicationId, CancellationToken cToken)
    {
        // A zero dashboard id is rejected before any transaction is opened or any repository is
        // touched.
        if (dashboardId == 0)
            return OperationResult.Error(new ArgumentException("Dashboard Id cannot be zero."));

        // The Enabled flow option lets the ambient transaction follow the awaits below onto other
        // threads. Because the scope is disposed by using, each early return leaves it
        // uncompleted, and the transaction is aborted.
        using var transactionScope = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled);

        // Each incoming view model is mapped to the repository model and its Id collected. These
        // ids go with the dashboard id to DeleteDashboardItemsAsync before any upsert, so the
        // delete sees the list exactly as submitted. Only an Exception status stops the method;
        // any other status lets it continue.
        var deleteOperationResult = await DeleteDashboardItemsAsync([.. _localMapper.Map<List<DashboardItemModelRepository>>(dashboardItemsViewModel).Select(x => x.Id)], dashboardId, cToken);

        if (deleteOperationResult.Status == StatusOperation.Exception)
            return OperationResult.Error(deleteOperationResult.Exception);

        // Maps a parent item's Key to its saved repository model, so children later in the same
        // list can resolve their ParentKey to a database id.
        Dictionary<string, DashboardItemModelRepository> parentKeyPairs = [];

        foreach (var dashboardItem in dashboardItemsViewModel)
        {
            // The indexer throws KeyNotFoundException if the ParentKey was not registered by an
            // earlier item. That is an exception, not an OperationResult error, so list order
            // matters.
            if (!string.IsNullOrEmpty(dashboardItem.ParentKey))
                dashboardItem.ParentId = parentKeyPairs[dashboardItem.ParentKey].Id;

            // The with expression forces DashboardId onto the mapped model, so every item is
            // stored under this dashboard whatever the mapping produced.
            var operationResult = await UpdateDashboardItemAsync(_localMapper.Map<DashboardItemModelRepository>(dashboardItem) with
            {
                DashboardId = dashboardId
            }, cToken);

            if (operationResult.Status == StatusOperation.Exception)
                return OperationResult.Error(operationResult.Exception);

            // New items take the id the repository generated. Later steps that read
            // dashboardItem.Id, such as the extra hints save at the end of the loop, then see the
            // stored id instead of 0.
            if (dashboardItem.Id == 0)
                dashboardItem.Id = operationResult.Result.Id;

            // Only items matching both conditions become parents. Dictionary.Add throws
            // ArgumentException if two such items share a Key.
            if (dashboardItem is { GraphTypeId: 18, Key: not null })
            {
                parentKeyPairs.Add(dashboardItem.Key, operationResult.Result);
            }

            // Left unassigned here; every branch of the switch below, including default, assigns
            // it, so it is definitely assigned at the status check.
            OperationResult<BaseViewSettingsRepositoryModel> viewSettingsOperationResult;

            // The branch is chosen by the GraphType on the repository result, not on the view
            // model. Each branch maps the item to its settings subtype, sets Id to the item's
            // ViewSettingsId, then creates or updates that record.
            switch (operationResult.Result.GraphType)
            {
                case GraphType.table:
                {
                    var viewSettings = _localMapper.Map<BaseViewSettingsRepositoryModel>(dashboardItem)
                    with
                    {
                        // Table settings also store Exploration: the typed exploration configs are
                        // serialized with camel-case names and parsed into a JsonDocument.
                        // TypedDataConfigAdditional is dereferenced directly here, so table items
                        // need it set.
                        Id = operationResult.Result.ViewSettingsId,
                        Exploration = System.Text.Json.JsonDocument.Parse(Serializer.Serialize(dashboardItem.TypedDataConfigAdditional
                            .TypedExplorationConfigs, camelCase: true), default)
                    };

                    // A ViewSettingsId of 0 means no settings record exists yet, so CreateAsync is
                    // used; any other value updates that record in place.
                    viewSettingsOperationResult = operationResult.Result.ViewSettingsId == 0
                        ? await _dashboardItemViewSettingsRepository.CreateAsync(viewSettings, cToken)
                        : await _dashboardItemViewSettingsRepository.UpdateAsync(operationResult.Result.ViewSettingsId, viewSettings, cToken);

                    break;
                }
                case GraphType.pivot_table:
                {
                    var viewSettings = _localMapper.Map<PivotViewSettingsRepositoryModel>(dashboardItem)
                    with
                    {
                        // Pivot tables store Exploration in the same way as tables, but on the
                        // pivot settings model.
                        Id = operationResult.Result.ViewSettingsId,
                        Exploration = System.Text.Json.JsonDocument.Parse(Serializer.Serialize(dashboardItem.TypedDataConfigAdditional
                            .TypedExplorationConfigs, camelCase: true), default)
                    };

                    viewSettingsOperationResult = operationResult.Result.ViewSettingsId == 0
                        ? await _dashboardItemViewSettingsRepository.CreateAsync(viewSettings, cToken)
                        : await _dashboardItemViewSettingsRepository.UpdateAsync(operationResult.Result.ViewSettingsId, viewSettings, cToken);

                    break;
                }
                // Geomap, image, variable control, button and container items each use their own
                // settings model and carry no Exploration.
                case GraphType.geomap:
                {
                    var viewSettings = _localMapper.Map<GeoViewSettingsRepositoryModel>(dashboardItem)
                    with
                    {
                        Id = operationResult.Result.ViewSettingsId
                    };

                    viewSettingsOperationResult = operationResult.Result.ViewSettingsId == 0
                        ? await _dashboardItemViewSettingsRepository.CreateAsync(viewSettings, cToken)
                        : await _dashboardItemViewSettingsRepository.UpdateAsync(operationResult.Result.ViewSettingsId, viewSettings, cToken);

                    break;
                }
                case GraphType.image:
                {
                    var viewSettings = _localMapper.Map<ImageViewSettingsRepositoryModel>(dashboardItem)
                    with
                    {
                        Id = operationResult.Result.ViewSettingsId
                    };

                    viewSettingsOperationResult = operationResult.Result.ViewSettingsId == 0
                        ? await _dashboardItemViewSettingsRepository.CreateAsync(viewSettings, cToken)
                        : await _dashboardItemViewSettingsRepository.UpdateAsync(operationResult.Result.ViewSettingsId, viewSettings, cToken);

                    break;
                }
                case GraphType.variableControl:
                {
                    var viewSettings = _localMapper.Map<VariableControlViewSettingsRepositoryModel>(dashboardItem)
                    with
                    {
                        Id = operationResult.Result.ViewSettingsId
                    };

                    viewSettingsOperationResult = operationResult.Result.ViewSettingsId == 0
                        ? await _dashboardItemViewSettingsRepository.CreateAsync(viewSettings, cToken)
                        : await _dashboardItemViewSettingsRepository.UpdateAsync(operationResult.Result.ViewSettingsId, viewSettings, cToken);

                    break;
                }
                case GraphType.button:
                {
                    var viewSettings = _localMapper.Map<ButtonViewSettingsRepositoryModel>(dashboardItem)
                    with
                    {
                        Id = operationResult.Result.ViewSettingsId
                    };

                    viewSettingsOperationResult = operationResult.Result.ViewSettingsId == 0
                        ? await _dashboardItemViewSettingsRepository.CreateAsync(viewSettings, cToken)
                        : await _dashboardItemViewSettingsRepository.UpdateAsync(operationResult.Result.ViewSettingsId, viewSettings, cToken);

                    break;
                }
                case GraphType.container:
                {
                    var viewSettings = _localMapper.Map<ContainerViewSettingsRepositoryModel>(dashboardItem)
                    with
                    {
                        Id = operationResult.Result.ViewSettingsId
                    };

                    viewSettingsOperationResult = operationResult.Result.ViewSettingsId == 0
                        ? await _dashboardItemViewSettingsRepository.CreateAsync(viewSettings, cToken)
                        : await _dashboardItemViewSettingsRepository.UpdateAsync(operationResult.Result.ViewSettingsId, viewSettings, cToken);

                    break;
                }
                // Any graph type not listed above falls back to the base settings model, without
                // Exploration.
                default:
                {
                    var viewSettings = _localMapper.Map<BaseViewSettingsRepositoryModel>(dashboardItem)
                    with
                    {
                        Id = operationResult.Result.ViewSettingsId
                    };

                    viewSettingsOperationResult = operationResult.Result.ViewSettingsId == 0
                        ? await _dashboardItemViewSettingsRepository.CreateAsync(viewSettings, cToken)
                        : await _dashboardItemViewSettingsRepository.UpdateAsync(operationResult.Result.ViewSettingsId, viewSettings, cToken);
                    break;
                }
            }

            // Any failure while saving view settings aborts the whole save before the item's data
            // configuration is written.
            if (viewSettingsOperationResult.Status == StatusOperation.Exception)
                return OperationResult.Error(viewSettingsOperationResult.Exception);


            // The additional config members are read with null-conditional access, so an item
            // without TypedDataConfigAdditional passes nulls for all five. The result feeds the
            // field mapping below.
            var flatDataConfig = ClearFlatDataConfig(dashboardItem.FlatDataConfigs, dashboardItem.TypedDataConfig,
                dashboardItem.TypedDataConfigAdditional?.ConditionalFormatViewModels,
                dashboardItem.TypedDataConfigAdditional?.ConditionalDisplayViewModel,
                dashboardItem.TypedDataConfigAdditional?.ReferenceLineViewModels,
                dashboardItem.TypedDataConfigAdditional?.TypedExtraHints,
                dashboardItem.TypedDataConfigAdditional?.AppliedDrill);


            // The mapped list is keyed to the stored item id. It also supplies the drilled
            // dimensions picked out for the drill state save further down.
            var mapping = MapToRepositoryModel.MapFlatDataConfigToFields(dashboardItem.TypedDataConfig,
                    operationResult.Result.Id, flatDataConfig,
                    dashboardItem.TypedDataConfigAdditional?.AppliedDrill, dashboardItem.TypedDataConfigAdditional?.TypedExtraHints);

            // Fields are saved against the stored item id and the caller's application id.
            var fieldResult = await _dashboardItemFieldService.SaveAppliedDashboardItemFieldAsync(
                new DashboardItemFieldService.DashboardItemFieldServiceModel()
                {
                    DashboardItemId = operationResult.Result.Id, ApplicationId = applicationId, Fields = mapping
                }, cToken);

            if (fieldResult.Status == StatusOperation.Exception)
                return OperationResult.Error(fieldResult.Exception);

            // DataTop or its Properties may be null here; the value is passed through as is.
            var dashboardItemTopResult = await _dashboardItemTopService.SaveAppliedDashboardItemTopAsync(dashboardItem.TypedDataConfigAdditional?.DataTop?.Properties,
                operationResult.Result.Id, applicationId, cToken);

            if (dashboardItemTopResult.Status == StatusOperation.Exception)
                return OperationResult.Error(dashboardItemTopResult.Exception);

            // Conditional formats are saved only when the list exists, whereas conditional display
            // below is called even when its model is null.
            if (dashboardItem.TypedDataConfigAdditional?.ConditionalFormatViewModels is not null)
            {
                var conditionalFormats = await _conditionalFormatService.CreateOrUpdateAsync(operationResult.Result.Id,
                    dashboardItem.TypedDataConfigAdditional.ConditionalFormatViewModels, cToken);

                if (conditionalFormats.Status == StatusOperation.Exception)
                    return OperationResult.Error(conditionalFormats.Exception);
            }

            var displayResult = await _conditionalDisplayService.SaveAppliedDashboardItemConditionalDisplayAsync(dashboardItem
                    .TypedDataConfigAdditional?.ConditionalDisplayViewModel, operationResult.Result.Id,
                cToken);

            if (displayResult.Status == StatusOperation.Exception)
                return OperationResult.Error(displayResult.Exception);

            // OfType filters lazily, so only the DrilledDimensionRepositoryModel entries of the
            // field mapping reach the drill state service.
            var drills = mapping.OfType<DrilledDimensionRepositoryModel>();

            var drillStateResult = await _dashboardItemDrillStateService.SaveAppliedDashboardItemDrillStateAsync(drills, applicationId,
                operationResult.Result.Id, cToken);

            if (drillStateResult.Status == StatusOperation.Exception)
                return OperationResult.Error(drillStateResult.Exception);

            // Only SortProperties entries are kept, as their sort properties. A missing sort list
            // becomes an empty list.
            var dataSortList = dashboardItem.TypedDataConfigAdditional?.DataSortList?.Where(x => x is SortProperties)
                                   ?.Select(x => x.Properties)
                                   .ToList()
                               ?? [];

            // KPI items save two sort sets: the card sort flagged true, then the data sort list
            // flagged false. For example, a CardSort with three entries saves only the first
            // entry's Properties, and a missing CardSort saves an empty list.
            if (operationResult.Result.GraphType == GraphType.kpi)
            {
                var cardSort = dashboardItem.TypedDataConfigAdditional?.CardSort?.FirstOrDefault()?.Properties;

                var operationResultCardSort = await _dashboardItemSortService.SaveAppliedSortAsync(cardSort is null ? [] : [cardSort],
                    operationResult.Result.Id, applicationId, true, operationResult.Result.GraphType, cToken);

                if (operationResultCardSort.Status == StatusOperation.Exception)
                    return OperationResult.Error(operationResultCardSort.Exception);

                var operationResultDataSortList = await _dashboardItemSortService.SaveAppliedSortAsync(dataSortList, operationResult.Result.Id,
                    applicationId, false, operationResult.Result.GraphType, cToken);

                if (operationResultDataSortList.Status == StatusOperation.Exception)
                    return OperationResult.Error(operationResultDataSortList.Exception);
            }
            else if (dataSortList.OfType<IPivotSortSettings>().Any())
            {
                // When any data sort entry implements IPivotSortSettings, only those entries are
                // saved, flagged true, and the rest of dataSortList is not passed on.
                var operationResultCardSort = await _dashboardItemSortService.SaveAppliedSortAsync(dataSortList.OfType<IPivotSortSettings>(),
                    operationResult.Result.Id, applicationId, true, operationResult.Result.GraphType, cToken);

                if (operationResultCardSort.Status == StatusOperation.Exception)
                    return OperationResult.Error(operationResultCardSort.Exception);
            }
            else
            {
                // All other items save the whole data sort list, flagged false; it may be empty.
                var operationResultDataSortList = await _dashboardItemSortService.SaveAppliedSortAsync(dataSortList, operationResult.Result.Id,
                    applicationId, false, operationResult.Result.GraphType, cToken);

                if (operationResultDataSortList.Status == StatusOperation.Exception)
                    return OperationResult.Error(operationResultDataSortList.Exception);
            }

            // Flat sorts are saved for every graph type, after the branch-specific sorts; a null
            // FlatDataSort is passed through unchanged.
            var flatOperationResultDataSortDictionary = await _dashboardItemSortService.SaveAppliedFlatSortAsync(dashboardItem.TypedDataConfigAdditional?.FlatDataSort, operationResult.Result.Id, applicationId, cToken);

            if (flatOperationResultDataSortDictionary.Status == StatusOperation.Exception)
                return OperationResult.Error(flatOperationResultDataSortDictionary.Exception);

            // When CustomValuesConfig is missing, null reaches SaveAppliedCustomValueAsync; the
            // null-forgiving operator only silences the nullable warning.
            var customValueOperationResult = await _customValueConfigService.SaveAppliedCustomValueAsync(
                dashboardItem.TypedDataConfigAdditional?.CustomValuesConfig?.Select(c => new CustomValuesConfigsRepositoryModel(c)).ToList()!,
                applicationId, operationResult.Result.Id, cToken);

            if (customValueOperationResult.Status == StatusOperation.Exception)
                return OperationResult.Error(customValueOperationResult.Exception);

            // Each filter group is copied into a list, and a missing DataFilters becomes an empty
            // list, before being converted to filter group service models.
            var filterServiceModels = dashboardItem.TypedDataConfigAdditional
                ?.DataFilters?.Select(df => df.ToList()).ToList()
                                  ?? [];

            var dashboardItemFilterResult = await _dashboardItemFilterService.SaveAppliedDashboardItemFiltersAsync(filterServiceModels.MapToFilterGroupServiceModels(), operationResult.Result.Id, cToken);

            if (dashboardItemFilterResult.Status == StatusOperation.Exception)
                return OperationResult.Error(dashboardItemFilterResult.Exception);

            // Save Action to table
            if (operationResult.Result.GraphType == GraphType.image || operationResult.Result.GraphType == GraphType.button)
            {
                // Actions are stored only for image and button items, and a missing SettingActions
                // or Action saves an empty collection.
                var actionResult = await _actionRepository.SaveAppliedActionsAsync(dashboardItem.SettingActions?.Action ?? [], operationResult.Result.Id, cToken);

                if (actionResult.Status == StatusOperation.Exception)
                    return OperationResult.Error(actionResult.Exception);
            }

            // Save totalsmode to table
            var resultTotalsModeSetting = await _dashboardItemDataSettings.SaveAppliedActionsAsync(dashboardItem.TypedDataConfigAdditional?.TotalsMode ?? [], operationResult.Result.Id, cToken);
            // Totals mode is saved for every item; when it is missing, an empty collection is
            // passed.
            if (resultTotalsModeSetting.Status == StatusOperation.Exception)
                return OperationResult.Error(resultTotalsModeSetting.Exception);

            // Reference lines are written only when the list exists, as with conditional formats.
            if (dashboardItem.TypedDataConfigAdditional?.ReferenceLineViewModels is not null)
            {
                var referenceLineResult = await _referenceLineService.CreateOrUpdateAsync(
                    operationResult.Result.Id,
                    dashboardItem.TypedDataConfigAdditional?.ReferenceLineViewModels, cToken);

                if (referenceLineResult.Status == StatusOperation.Exception)
                    return OperationResult.Error(referenceLineResult.Exception);
            }

            // Extra hints are keyed by dashboardItem.Id, which the earlier assignment has already
            // set for new items, rather than by the repository result's Id.
            var dashboardItemExtraHintServiceResult = await _dashboardItemExtraHintService.SaveAppliedDashboardItemExtraHintsAsync(dashboardItem.Id, dashboardItem.TypedDataConfigAdditional?.TypedExtraHints, cToken);

            if (dashboardItemExtraHintServiceResult.Status == StatusOperation.Exception)
                return OperationResult.Error(dashboardItemExtraHintServiceResult.Exception);
        }

        // Complete is reached only after every item has passed every step, so the deletes and all
        // upserts commit together when the scope is disposed.
        transactionScope.Complete();

        return OperationResult.Success();
    }
}
