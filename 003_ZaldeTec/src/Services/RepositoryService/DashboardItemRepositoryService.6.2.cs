/*
 * Assembles the typed view models a dashboard needs to render its items for one user. Related data
 * is first loaded in bulk, keyed either by the item ids or by the ids of the items' fields. Each
 * item is then built by matching those in-memory lists against it. Filters, conditional formats,
 * conditional display and reference lines are still fetched once per item inside the loop. Any
 * lookup that reports an error status ends the whole call with that error, and no partial list is
 * returned. The field query must run first because several later queries are keyed by the field
 * ids it yields.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Localization;
using ZaldeTec.API.Services.RepositoriesServices;
using ZaldeTec.Core.Caching;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.CustomAttribute;
using ZaldeTec.Models.Enums;
using ZaldeTec.Repositories.DbSet.Data;
using ZaldeTec.Repositories.Extension;
using ZaldeTec.Repositories.Extension.DashboardItem;
using ZaldeTec.Repositories.Implementation.Action;
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.Implementation.VisualizationsSettings;
using ZaldeTec.Repositories.Implementation.Widget;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.RepositoryModel.Interface;
using ZaldeTec.Services.DbSet;
using ZaldeTec.Services.Extension;
using ZaldeTec.Services.ServiceModel;
using ZaldeTec.ViewModels.Dashboard.Item;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DashboardItem;

namespace ZaldeTec.Services.RepositoryService
{
    public sealed partial class DashboardItemRepositoryService
    {
        /// <summary>
        /// Loads everything for the given items, then maps each item in input order into one output
        /// entry. The result list therefore has the same count and order as dashboardItems. userId
        /// and dashboardId only scope the user's saved explorations and active container tabs.
        /// Returns an empty successful list for null or empty input without touching any
        /// repository.
        /// </summary>
        [SlowMethod]
        public async Task<OperationResult<List<DashboardItemViewModelTyped>>> GetDashboardItemViewsAsync(List<DashboardItemModelRepository> dashboardItems, string userId, int dashboardId, CancellationToken cToken = default)
        {
            if (dashboardItems == null || dashboardItems.Count == 0)
            {
                return OperationResult.Success(new List<DashboardItemViewModelTyped>()); 
            }

            // Every item-keyed query below filters with ContainsIn over this array, so each of
            // them is a single batched read.
            var dashboardItemIdArray = dashboardItems.Select(s => s.Id).ToArray();

            // Starts empty so that a status other than Success or Error leaves no fields rather
            // than a null list; the same pattern repeats for every lookup below.
            var fields = new List<IFieldRepositoryModel>();
            var resultFields = await _dashboardItemFieldService.GetAllWhereAsync(new DashboardItemFieldRepositoryFilter
            {
                DashboardItemId = new PropertyFilter<int> { ContainsIn = dashboardItemIdArray },
            }, cToken);

            switch (resultFields.Status)
            {
                case StatusOperation.Success:
                    fields = resultFields.Result.ToList();
                    break;
                case StatusOperation.Error:
                    return OperationResult.Error<List<DashboardItemViewModelTyped>>(resultFields.Exception);
            }

            // Field ids drive the field settings, sort and top-N queries and the extra-hint
            // lookup, which is why fields must be loaded before them.
            var dashboardItemFieldIdArray = fields.Select(m => m.Id).ToArray();


            var userExplorations = new List<UserExplorationsRepositoryModel>();
            // Only explorations owned by this user are loaded, so another user's saved exploration
            // never overrides the item's stored one.
            var resultExplorations = await _userExplorationsRepository.GetAllWhereAsync(new UserExplorationsRepositoryFilter
            {
                DashboardItemId = new PropertyFilter<int> { ContainsIn = dashboardItemIdArray },
                OwnerId = new PropertyFilter<string> { Equal = userId }
            }, cToken);

            switch (resultExplorations.Status)
            {
                case StatusOperation.Success:
                    userExplorations = resultExplorations.Result;
                    break;
                case StatusOperation.Error:
                    return OperationResult.Error<List<DashboardItemViewModelTyped>>(resultExplorations.Exception);
            }

            var visualizations = new List<VisualizationRepositoryModel>();
            // Visualizations are requested only for js items that reference one; other graph types
            // never read this list.
            var resultVisualizations = await _visualizationRepository.GetAllWhereAsync(new VisualizationRepositoryFilter
            {
                Id = new PropertyFilter<int> { ContainsIn = dashboardItems.Where(w => w.VisualizationId.HasValue && w.GraphType == GraphType.js).Select(s => s.VisualizationId!.Value).ToArray() },
            }, cToken);

            switch (resultVisualizations.Status)
            {
                case StatusOperation.Success:
                    visualizations = resultVisualizations.Result;
                    break;
                case StatusOperation.Error:
                    return OperationResult.Error<List<DashboardItemViewModelTyped>>(resultVisualizations.Exception);
            }

            var dItemViewSettings = new List<IDataSettingsRepositoryModel>();
            // The field settings query is skipped entirely when the items have no fields, leaving
            // an empty list for the card and pivot sort branches.
            if (dashboardItemFieldIdArray.Length != 0)
            {
                var resultFieldSettings = await _dashboardItemBaseDataSettingsRepository.GetAllWhereAsync(new FieldSettingsRepositoryFilter
                {
                    DashboardIFieldId = new PropertyFilter<int> { ContainsIn = dashboardItemFieldIdArray },
                }, cToken);
                switch (resultFieldSettings.Status)
                {
                    case StatusOperation.Success:
                        dItemViewSettings = resultFieldSettings.Result;
                        break;
                    case StatusOperation.Error:
                        return OperationResult.Error<List<DashboardItemViewModelTyped>>(resultFieldSettings.Exception);
                }
            }



            var drillStates = new List<DrillStateRepositoryModel>();
            var resultDrillStates = await _dashboardItemDrillStateService.GetAllWhereAsync(new DrillStateRepositoryFilter
            {
                DashboardItemId = new PropertyFilter<int> { ContainsIn = dashboardItemIdArray },
            }, cToken);

            switch (resultDrillStates.Status)
            {
                case StatusOperation.Success:
                    drillStates = resultDrillStates.Result;
                    break;
                case StatusOperation.Error:
                    return OperationResult.Error<List<DashboardItemViewModelTyped>>(resultDrillStates.Exception);
            }


            var sorts = new List<DashboardItemSortRepositoryModel>();
            var resultsorts = await _dashboardItemSortService.GetAllWhereAsync(new DashboardItemSortRepositoryFilter
            {
                DashboardFieldId = new PropertyFilter<int> { ContainsIn = dashboardItemFieldIdArray },
            }, cToken);

            switch (resultsorts.Status)
            {
                case StatusOperation.Success:
                    sorts = resultsorts.Result;
                    break;
                case StatusOperation.Error:
                    return OperationResult.Error<List<DashboardItemViewModelTyped>>(resultsorts.Exception);
            }


            var viewSettings = new List<BaseViewSettingsRepositoryModel>();
            var resultView = await _dashboardItemViewSettingsRepository.GetAllWhereAsync(new DashboardItemViewSettingsRepositoryFilter
            {
                DashboardItemId = new PropertyFilter<int> { ContainsIn = dashboardItemIdArray },
            }, cToken);

            switch (resultView.Status)
            {
                case StatusOperation.Success:
                    viewSettings = resultView.Result;
                    break;
                case StatusOperation.Error:
                    return OperationResult.Error<List<DashboardItemViewModelTyped>>(resultView.Exception);
            }


            var topNItems = new List<TopNRepositoryModel>();
            var resultTopN = await _dashboardItemTopService.GetAllWhereAsync(new TopNRepositoryFilter
            {
                DashboardItemFieldId = new PropertyFilter<int> { ContainsIn = dashboardItemFieldIdArray }
            }, cToken);

            switch (resultTopN.Status)
            {
                case StatusOperation.Success:
                    topNItems = resultTopN.Result;
                    break;
                case StatusOperation.Error:
                    return OperationResult.Error<List<DashboardItemViewModelTyped>>(resultTopN.Exception);
            }

            // Unlike the other lookups, this result's status is not inspected here; it is handed
            // as-is to GetExtraHints for each item.
            var extraHints = await _dashboardItemExtraHintService.GetAllWhereAsync(new ExtraHintRepositoryFilter(dashboardItemFieldIdArray), cToken);


            var customValuesConfigsRepositoryModels = new List<CustomValuesConfigsRepositoryModel>();
            var resultCustomValuesConfigs = await _customValueConfigService.GetAllWhereAsync(new CustomValuesConfigsRepositoryFilter
            {
                DashboardItemId = new PropertyFilter<int>(){ContainsIn = dashboardItemIdArray}
            }, cToken);

            switch (resultCustomValuesConfigs.Status)
            {
                case StatusOperation.Success:
                    customValuesConfigsRepositoryModels = resultCustomValuesConfigs.Result;
                    // Configs with no ExpressionId are rewritten in place before mapping:
                    // ExpressionId becomes -1 and IsExpressionReference becomes true.
                    // GetCustomValueConfig later receives these modified models.
                    foreach (var fqr in customValuesConfigsRepositoryModels.Where(c => c.ExpressionId == null))
                    {
                        fqr.ExpressionId = -1;
                        fqr.IsExpressionReference = true;
                    }
                    break;
                case StatusOperation.Error:
                    return OperationResult.Error<List<DashboardItemViewModelTyped>>(resultCustomValuesConfigs.Exception);
            }


            var resultAction =  await _actionRepository.GetAllWhereAsync(new DashboardItemActionRepositoryFilter { DashboardItemIds = dashboardItemIdArray}, cToken);

            var actions = new List<DashboardItemActionRepositoryModel>();
            switch (resultAction.Status)
            {
                case StatusOperation.Success:
                    actions = resultAction.Result;
                    break;
                case StatusOperation.Error:
                    return OperationResult.Error<List<DashboardItemViewModelTyped>>(resultAction.Exception);
            }

            var totalsMode = new List<TotalModeDataSettingsRepositoryModel>();

            var resultTotalsMode = await _dashboardItemDataSettings.GetAllWhereAsync(new DashboardItemDataSettingsRepositoryQueryFilter { DashboardItemId = new PropertyFilter<int>() { ContainsIn = dashboardItemIdArray } }, cToken);

            switch (resultTotalsMode.Status)
            {
                case StatusOperation.Success:
                    totalsMode = resultTotalsMode.Result;
                    break;
                case StatusOperation.Error:
                    return OperationResult.Error<List<DashboardItemViewModelTyped>>(resultTotalsMode.Exception);
            }

            var result = new List<DashboardItemViewModelTyped>();


            // Read with AsNoTracking because the tab rows are only used to override
            // SelectedTabIndex and are never saved back.
            var userActiveTabs = await _db.UserActiveTabs
                .Where(x => x.UserId == userId && x.DashboardId == dashboardId)
                .AsNoTracking()
                .ToListAsync(cToken);

            // ToDictionary throws ArgumentException if the same ItemId appears twice for this user
            // and dashboard, so the code expects at most one row per item.
            var userActiveTabsDict = userActiveTabs.ToDictionary(x => x.ItemId, x => x.ActiveTabIndex);

            foreach (var item in dashboardItems)
            {
                // An item without stored view settings gets a default settings object. Its layout
                // then falls back to that object's default position and size, and the upload,
                // variable, container, pivot and exploration lookups below receive it instead of
                // null.
                var currentSettings = viewSettings.Find(w => w.DashboardItemId == item.Id) ?? new BaseViewSettingsRepositoryModel();
                var currentFields = fields.Where(w => w.DashboardItemId == item.Id).ToList();
                // The mapper produces the base view model from the repository item; every
                // assignment after this overrides or fills in pieces the mapping does not cover.
                var itemOutput = _localMapper.Map<DashboardItemViewModelTyped>(item);
                var layout = new DashboardItemLayoutViewModel()
                {
                    Position = new DashboardItemLayoutPositionViewModel() { X = currentSettings.X, Y = currentSettings.Y },
                    Width = currentSettings.Width,
                    Height = currentSettings.Height,
                    ZIndex = currentSettings.ZIndex,
                };

                itemOutput.LayoutViewModel = layout;
                itemOutput.GraphTypeId = (int)item.GraphType;
                itemOutput.FlatGraphConfigs = itemOutput.FlatGraphConfigs;
                // Actions are matched by ActionDashboardItemId, so only actions configured on this
                // item become its setting actions.
                itemOutput.SettingActions = new SettingActions() { Action = DashboardItemActionRepositoryService.MapToSettingActions(actions.Where(w => w.ActionDashboardItemId == item.Id)) };

                // Ячейка кода визуализации должна быть берется из базы
                if (item.GraphType == GraphType.js)
                {
                    if (item.VisualizationId is not null)
                    {
                        var visual = visualizations.FirstOrDefault(x => x.Id == item.VisualizationId.Value);
                        if (visual is not null)
                        {
                            // For js items the visualization's code is written into a parsed copy
                            // of the mapped flat graph config under a fixed key, and the result is
                            // serialized back onto the repository item. A missing visualization
                            // record instead sets a localized error message on the output.
                            var obj = JsonNode.Parse(itemOutput.FlatGraphConfigs.RootElement.ToString());
                            if (obj is not null)
                            {

                                obj["9e27427d045ff73c591527fb"] = visual.Code;
                                item.FlatGraphConfigs = JsonSerializer.SerializeToDocument(obj);
                            }

                        }
                        else
                        {
                            itemOutput.Error = _sharedLocalizer["VisualizationDeleted"];
                        }
                    }
                }

                // Drill states are matched to the item, and their field ids mark which fields are
                // drilled in the typed data config.
                var drillStateFieldIds = drillStates.Where(w => w.DashboardItemId == item.Id).Select(s => s.DashboardItemFieldId).ToList();
                itemOutput.TypedDataConfig = GetTypedDataConfig(fields, item.Id, drillStateFieldIds);
                itemOutput.FlatDataConfigs = GetFlatDataConfig(fields, item.Id);

                // Top-N settings are matched using only this item's fields, even though topNItems
                // holds entries for all items.
                itemOutput.TypedDataConfigAdditional.DataTop = GetTopN(currentFields, topNItems);
                // Uploads and variable controls are only derived for image and variableControl
                // items; other types get null so the client sees no such section.
                itemOutput.TypedDataConfigAdditional.Uploads = item.GraphType == GraphType.image ? GetUploads(currentSettings) : null;
                itemOutput.TypedDataConfigAdditional.VariableControls = item.GraphType == GraphType.variableControl ? GetVariableControl(currentSettings) : null;
                // Container settings supply the tab index and sort order. For container items a
                // tab saved by this user in UserActiveTabs replaces the stored SelectedTabIndex;
                // when no row exists the stored value stays.
                var cset = GetContainerSettings(currentSettings);
                if (cset is not null)
                {
                    itemOutput.SelectedTabIndex = cset.SelectedTabIndex;
                    itemOutput.SortOrder = cset.SortOrder;

                    if (item.GraphType == GraphType.container)
                    {
                        if (userActiveTabsDict.TryGetValue(item.Id, out var activeTabFromDb))
                        {
                            itemOutput.SelectedTabIndex = activeTabFromDb;
                        }
                    }
                }

                itemOutput.TypedDataConfigAdditional.PivotTable = GetPivotSettings(currentSettings);
                // Geo layers are taken only when the stored settings are the geo subtype; any
                // other settings type yields null.
                itemOutput.TypedDataConfigAdditional.GeoLayers = currentSettings is GeoViewSettingsRepositoryModel geoSettings ? geoSettings.GeoLayers : null;

                //загрузка фильтров
                var filters = await GetDashboardFiltersAsync(item.Id, cToken);
                switch (filters.Status)
                {
                    case StatusOperation.Success:
                        itemOutput.TypedDataConfigAdditional.DataFilters = filters.Result.MapToDashboardItemDataFilterProperties();
                        break;
                    case StatusOperation.Error:
                        return OperationResult.Error<List<DashboardItemViewModelTyped>>(filters.Exception);
                }

                itemOutput.TypedDataConfigAdditional.AppliedDrill = GetAppliedDrill(drillStates.Where(w => w.DashboardItemId == item.Id).ToList());

                // Загружаем сортировку для кард
                var cardSort = dItemViewSettings.OfType<KpiDataSettingsRepositoryModel>().ToList();
                var pivotSettingsList = dItemViewSettings.OfType<PivotDataSettingsRepositoryModel>().ToList();
                if (cardSort.Count > 0 && item.GraphType == GraphType.kpi)
                {
                    // KPI items split the sorts by id: those whose id equals some CardSortId
                    // become the card sort, all others become the data sort list. For example,
                    // with CardSortId 5 and sorts 5 and 6, sort 5 goes to CardSort and sort 6 to
                    // DataSortList.
                    itemOutput.TypedDataConfigAdditional.CardSort = GetSortProperties(currentFields, sorts.Where(w => cardSort.Select(s => s.CardSortId).Contains(w.Id)).ToList());
                    itemOutput.TypedDataConfigAdditional.DataSortList = GetSortProperties(currentFields, sorts.Where(w => !cardSort.Select(s => s.CardSortId).Contains(w.Id)).ToList());
                }
                else if(pivotSettingsList.Count > 0 && item.GraphType == GraphType.pivot_table)
                {
                    // Pivot tables pass their pivot data settings along so the sort list can be
                    // built with them; any other item, or a KPI or pivot item when no matching
                    // settings were loaded, uses the plain overload.
                    itemOutput.TypedDataConfigAdditional.DataSortList = GetSortProperties(currentFields, sorts, pivotSettingsList);
                }
                else
                {
                    itemOutput.TypedDataConfigAdditional.DataSortList = GetSortProperties(currentFields, sorts);
                }

                // The flat sort form is produced for every item, independently of which branch
                // above built the typed sort list.
                itemOutput.TypedDataConfigAdditional.FlatDataSort = await GetFlatSortPropertiesAsync(currentFields, sorts, cToken);

                if (item.GraphType is GraphType.exploration or GraphType.ExplorationChart)
                {
                    // A saved exploration for this user takes precedence over the exploration JSON
                    // stored in the item's view settings. If neither exists,
                    // TypedExplorationConfigs keeps whatever the mapper set.
                    var exploration = userExplorations.Find(f => f.DashboardItemId == item.Id);
                    if (exploration is not null)
                    {
                        itemOutput.TypedDataConfigAdditional.TypedExplorationConfigs = _mapper.Map<TypedExploration>(exploration.ExplorationConfigs);
                    }
                    else if (currentSettings.Exploration is not null)
                    {
                        var document = currentSettings.Exploration;
                        itemOutput.TypedDataConfigAdditional.TypedExplorationConfigs = JsonSerializer.Deserialize<TypedExploration>(document);
                    }

                    // Sorting is normalized after either source has been chosen, so both paths end
                    // up with the same sort shape.
                    NormalizePlainExplorationSorting(itemOutput.TypedDataConfigAdditional.TypedExplorationConfigs);
                }

                itemOutput.TypedDataConfigAdditional.TypedExtraHints = GetExtraHints(currentFields, extraHints);
                

                // Custom value config is assigned only when this item has at least one entry;
                // otherwise the mapped value is left untouched.
                var currentCustomValuesConfigs = customValuesConfigsRepositoryModels?.Where(f => f.DashboardItemId == item.Id).ToList();
                if (currentCustomValuesConfigs is { Count: > 0 })
                {
                    itemOutput.TypedDataConfigAdditional.CustomValuesConfig = GetCustomValueConfig(currentCustomValuesConfigs);
                }


                var conditionsResult = await _conditionalFormatService.GetAsync(item.Id, cToken);
                switch (conditionsResult.Status)
                {
                    case StatusOperation.Success:
                        // An empty conditional-format list is turned into null, so items without
                        // formats carry no such entry.
                        itemOutput.TypedDataConfigAdditional.ConditionalFormatViewModels = conditionsResult.Result.Count > 0
                            ? conditionsResult.Result
                            : null;
                        break;
                    case StatusOperation.Error:
                        return OperationResult.Error<List<DashboardItemViewModelTyped>>(conditionsResult.Exception);
                }

                var conditionalDisplayResult = await _conditionalDisplayService.GetByDashboardItemIdAsync(item.Id, cToken);
                switch (conditionalDisplayResult.Status)
                {
                    case StatusOperation.Success:
                        itemOutput.TypedDataConfigAdditional.ConditionalDisplayViewModel =
                            conditionalDisplayResult.Result;
                        break;
                    case StatusOperation.Error:
                        return OperationResult.Error<List<DashboardItemViewModelTyped>>(conditionalDisplayResult.Exception);
                }


                var referenceLines = await _referenceLineService.GetAsync(item.Id, cToken);
                switch (referenceLines.Status)
                {
                    case StatusOperation.Success:
                        // The reference lines are copied into a list so the view model does not
                        // hold the service's returned sequence directly.
                        itemOutput.TypedDataConfigAdditional.ReferenceLineViewModels = referenceLines.Result.ToList();
                        break;
                    case StatusOperation.Error:
                        return OperationResult.Error<List<DashboardItemViewModelTyped>>(referenceLines.Exception);
                }

                // Totals modes come from the data settings matched to this item. An empty set is
                // stored as null, in line with the conditional formats above.
                var modes = _dashboardItemDataSettings.GetTotalsModes(totalsMode.Where(w => w.DashboardItemId == item.Id).ToList());
                itemOutput.TypedDataConfigAdditional.TotalsMode = modes.Count > 0 ? modes : null;

                result.Add(itemOutput);
            }
            // Reached only when every lookup, including all the per-item calls, reported no error
            // status.
            return OperationResult.Success(result);
        }
    }
}
