/*
 * Builds the display view models for a batch of dashboard items on one dashboard, as seen by one
 * user. The method first loads each related table in bulk, keyed either by the item ids or by the
 * ids of the items' fields. It then maps every item and fills in its layout, graph and data
 * configs, sorts, explorations, formatting and totals from those preloaded lists. Filters,
 * conditional formats, conditional displays and reference lines are fetched separately for each
 * item inside the loop. An Exception status from any repository ends the whole call with an error
 * and discards the items built so far.
 */
using AutoMapper;
using Cronos;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DashboardItem;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfig;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Database;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Repositories.Extension;
using ZaldeTec.Repositories.Implementation.Action;
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.RepositoryModel.Interface;
using ZaldeTec.Resources;
using ZaldeTec.ViewModels.Dashboard.Item;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using MapperTypedExplorationModelRepository = ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.TypedExploration;

namespace ZaldeTec.Services.RepositoryService
{
    public sealed partial class DashboardItemRepositoryService
    {
        /// <summary>
        /// Returns one view model for each input item, in the same order as dashboardItems, unless
        /// an error result ends the call early. The userId limits user explorations and active tabs
        /// to that user, and dashboardId limits active tabs to that dashboard.
        /// </summary>
        public async Task<OperationResult<List<DashboardItemViewModelTyped>>> GetDashboardItemViewsAsync(List<DashboardItemModelRepository> dashboardItems, string userId, int dashboardId, CancellationToken cToken = default)
        {
            // The using declaration keeps this trace scope open until the method returns,
            // whichever return path is taken.
            using var tScope = _traceLogger.DeriveTraceEventsLogScope(nameof(GetDashboardItemViewsAsync));

            // A null or empty batch returns an empty success at once, so none of the bulk queries
            // below run.
            if (dashboardItems == null || dashboardItems.Count == 0)
            {
                return OperationResult.Success(new List<DashboardItemViewModelTyped>());
            }

            // These item ids are the ContainsIn key for every query that is filtered by item.
            var dashboardItemIdArray = dashboardItems.Select(s => s.Id).ToArray();

            // Loads the fields of every item in the batch with one synchronous call. The loop
            // later splits them by DashboardItemId.
            var fields = _dashboardItemFieldService.GetAllWhereApplicationDataContainer(new DashboardItemFieldService.DashboardItemSingleFieldServiceModelFilter()
            {
                DashboardItemId = new Core.Query.Filters.PropertyFilter<int>
                {
                    ContainsIn = dashboardItemIdArray
                },
            });

            // Field ids key the per-field tables: data settings, sorts, top-N rows and extra
            // hints.
            var dashboardItemFieldIdArray = fields.Select(m => m.Id).ToArray();

            // Only this query is wrapped in try/catch, and its exception becomes an error result.
            // The other repositories report failure through their Status instead.
            List<UserExplorationsRepositoryModel> userExplorations;
            try
            {
                userExplorations = await _userExplorationsRepository.GetAllWhereAsync(new UserExplorationsRepositoryFilter()
                {
                    DashboardItemId = new Core.Query.Filters.PropertyFilter<int>
                    {
                        ContainsIn = dashboardItemIdArray
                    },
                    OwnerId = new Core.Query.Filters.PropertyFilter<string>
                    {
                        Equal = userId
                    },
                }, cToken);
            }
            catch (Exception st)
            {
                return OperationResult.Error(st);
            }

            // Only js items that have a VisualizationId are looked up. When there are none, the
            // filter gets an empty array.
            var visualizations = await _visualizationRepository.GetAllWhereAsync(new Repositories.Filters.VisualizationRepositoryFilter()
            {
                Id = new Core.Query.Filters.PropertyFilter<int>
                {
                    ContainsIn = dashboardItems.Where(w => w.VisualizationId != null && w.GraphType == GraphType.js).Select(s => s.VisualizationId!.Value).ToArray()
                },
            }, cToken);

            var dItemViewSettings = new List<IDataSettingsRepositoryModel>();
            // The data settings query is skipped when the batch has no fields, and
            // dItemViewSettings then stays empty.
            if (dashboardItemFieldIdArray.Length > 0)
            {
                var totalDItemView = await _dashboardItemBaseDataSettingsRepository.GetAllWhereAsync(new FieldSettingsRepositoryFilter()
                {
                    DashboardIFieldId = new Core.Query.Filters.PropertyFilter<int>
                    {
                        ContainsIn = dashboardItemFieldIdArray
                    },
                }, cToken);

                // This status pattern repeats for each query below. Success takes the result, and
                // Exception returns an error for the whole batch. AccessDenied has no body and
                // falls into default, so the list keeps its empty initial value.
                switch (totalDItemView.Status)
                {
                    case StatusOperation.Success:
                        dItemViewSettings = totalDItemView.Result;
                        break;
                    case StatusOperation.Exception:
                        return OperationResult.Error(totalDItemView.Exception);
                    case StatusOperation.AccessDenied:

                    default:
                        break;
                }
            }

            var drillStates = new List<DrillStateRepositoryModel>();
            // Drill states are loaded per item. Their DashboardItemFieldId values later mark the
            // drilled fields.
            var dItemDrillState = await _dashboardItemDrillStateService.GetAllWhereAsync(new DrillStateRepositoryFilter()
            {
                DashboardItemId = new Core.Query.Filters.PropertyFilter<int>
                {
                    ContainsIn = dashboardItemIdArray
                },
            }, cToken);

            switch (dItemDrillState.Status)
            {
                case StatusOperation.Success:
                    drillStates = dItemDrillState.Result;
                    break;
                case StatusOperation.Exception:
                    return OperationResult.Error(dItemDrillState.Exception);
                case StatusOperation.AccessDenied:

                default:
                    break;
            }

            var sorts = new List<DashboardItemSortRepositoryModel>();
            // Unlike the data settings query, this one runs even when the field id array is empty.
            var dItemSort = await _dashboardItemSortService.GetAllWhereAsync(new DashboardItemSortRepositoryFilter()
            {
                DashboardFieldId = new Core.Query.Filters.PropertyFilter<int>
                {
                    ContainsIn = dashboardItemFieldIdArray
                },
            }, cToken);

            switch (dItemSort.Status)
            {
                case StatusOperation.Success:
                    sorts = dItemSort.Result;
                    break;
                case StatusOperation.Exception:
                    return OperationResult.Error(dItemSort.Exception);
                case StatusOperation.AccessDenied:

                default:
                    break;
            }

            var viewSettings = new List<BaseViewSettingsRepositoryModel>();
            // Each item later uses only the first view settings row whose DashboardItemId matches
            // it.
            var viewSettingsOutput = await _dashboardItemViewSettingsRepository.GetAllWhereAsync(new DashboardItemViewSettingsRepositoryFilter
            {
                DashboardItemId = new Core.Query.Filters.PropertyFilter<int>
                {
                    ContainsIn = dashboardItemIdArray
                }
            }, cToken);
            switch (viewSettingsOutput.Status)
            {
                case StatusOperation.Success:
                    viewSettings = viewSettingsOutput.Result;
                    break;
                case StatusOperation.Exception:
                    return OperationResult.Error(viewSettingsOutput.Exception);
                case StatusOperation.AccessDenied:

                default:
                    break;
            }

            var topNItems = new List<TopNRepositoryModel>();
            // Top-N rows are keyed by field id and later matched against each item's own fields.
            var topNOutput = await _dashboardItemTopService.GetAllWhereAsync(new TopNRepositoryFilter()
            {
                DashboardItemFieldId = new Core.Query.Filters.PropertyFilter<int>
                {
                    ContainsIn = dashboardItemFieldIdArray
                },
            }, cToken);

            switch (topNOutput.Status)
            {
                case StatusOperation.Success:
                    topNItems = topNOutput.Result;
                    break;
                case StatusOperation.Exception:
                    return OperationResult.Error(topNOutput.Exception);
                case StatusOperation.AccessDenied:

                default:
                    break;
            }

            // This result has no status check. It goes straight into GetExtraHints for each item.
            var extraHints = await _dashboardItemExtraHintService.GetAllWhereAsync(new ExtraHintRepositoryFilter(dashboardItemFieldIdArray), cToken);

            var customValuesConfigsRepositoryModels = new List<CustomValuesConfigsRepositoryModel>();
            var customValuesConfigOutput = await _customValueConfigService.GetAllWhereAsync(new CustomValuesConfigsRepositoryFilter()
            {
                DashboardItemId = new Core.Query.Filters.PropertyFilter<int>
                {
                    ContainsIn = dashboardItemIdArray
                },
            }, cToken);

            switch (customValuesConfigOutput.Status)
            {
                case StatusOperation.Success:
                    customValuesConfigsRepositoryModels = customValuesConfigOutput.Result;
                    // Configs are normalized here, once for the whole batch, before they are split
                    // per item. Every item therefore sees ExpressionId set, and null ones carry
                    // the -1 and reference flag.
                    foreach (var dataConfig in customValuesConfigsRepositoryModels.Where(c => !c.ExpressionId.HasValue))
                    {
                        dataConfig.ExpressionId = -1; // Set a default value if ExpressionId is null
                        dataConfig.IsExpressionReference = true; // Mark as reference if it was null
                    }
                    break;
                case StatusOperation.Exception:
                    return OperationResult.Error(customValuesConfigOutput.Exception);
                case StatusOperation.AccessDenied:

                default:
                    break;
            }

            // Actions are queried by the batch item ids. Each item later takes the actions whose
            // ActionDashboardItemId equals its own Id.
            var deInOut = await _actionRepository.GetAllWhereAsync(new DashboardItemActionRepositoryFilter()
            {
                DashboardItemIds = dashboardItemIdArray
            }, cToken);
            var actions = new List<DashboardItemActionRepositoryModel>();
            switch (deInOut.Status)
            {
                case StatusOperation.Success:
                    actions = deInOut.Result;
                    break;
                case StatusOperation.Exception:
                    return OperationResult.Error(deInOut.Exception);
                case StatusOperation.AccessDenied:

                default:
                    break;
            }

            //Aggregation Totals Modes
            var totalsMode = new List<TotalModeDataSettingsRepositoryModel>();
            // Totals-mode data settings are loaded per item and converted for each item near the
            // end of the loop.
            var totalsModeOutput = await _dashboardItemDataSettings.GetAllWhereAsync(new DashboardItemDataSettingsRepositoryQueryFilter()
            {
                DashboardItemId = new Core.Query.Filters.PropertyFilter<int>
                {
                    ContainsIn = dashboardItemIdArray
                },
            }, cToken);

            switch (totalsModeOutput.Status)
            {
                case StatusOperation.Success:
                    totalsMode = totalsModeOutput.Result;
                    break;
                case StatusOperation.Exception:
                    return OperationResult.Error(totalsModeOutput.Exception);
                case StatusOperation.AccessDenied:

                default:
                    break;
            }

            var result = new List<DashboardItemViewModelTyped>();
            // Reads the user's active tab rows for this dashboard without change tracking, because
            // they are only read.
            var userActiveTabs = await _db.UserActiveTabs.AsNoTracking().Where(x => x.UserId == userId && x.DashboardId == dashboardId).ToListAsync(cToken);
            // ToDictionary throws if two rows share an ItemId. That exception is not caught here
            // and leaves the method.
            var userActiveTabsDict = userActiveTabs.ToDictionary(x => x.ItemId, x => x.ActiveTabIndex);

            foreach (var item in dashboardItems)
            {
                // An item without view settings gets a default model, so the layout and the
                // settings getters below work from its default values.
                var currentSettings = viewSettings.Find(w => w.DashboardItemId == item.Id) ?? new BaseViewSettingsRepositoryModel();
                var currentFields = fields.Where(w => w.DashboardItemId == item.Id).ToList();

                // The mapper copies the base properties. The lines below then set or replace
                // layout, graph type and the typed configs.
                var itemOutput = _localMapper.Map<DashboardItemViewModelTyped>(item);
                //Layouts
                var layout = new DashboardItemLayoutViewModel()
                {
                    Position = new DashboardItemLayoutPositionViewModel()
                    {
                        X = currentSettings.X,
                        Y = currentSettings.Y,
                    },
                    Width = currentSettings.Width,
                    Height = currentSettings.Height,
                    ZIndex = currentSettings.ZIndex
                };
                itemOutput.LayoutViewModel = layout;
                // GraphTypeId holds the numeric value of the GraphType enum.
                itemOutput.GraphTypeId = (int)item.GraphType;
                itemOutput.FlatGraphConfigs = itemOutput.FlatGraphConfigs;

                // The actions are picked by ActionDashboardItemId and converted by the action
                // service's static mapper.
                itemOutput.SettingActions = new SettingActions()
                {
                    Action = DashboardItemActionRepositoryService.MapToSettingActions(actions.Where(w => w.ActionDashboardItemId == item.Id)),
                };
                if (item.GraphType == GraphType.js)
                {
                    if (item.VisualizationId.HasValue)
                    {
                        var vis = visualizations.FirstOrDefault(x => x.Id == item.VisualizationId.Value);
                        if (vis != null)
                        {
                            // The flat graph config is reparsed into a mutable JsonNode. The
                            // visualization's code is written under the fixed key, and the node is
                            // serialized back into a new JsonDocument. If the JSON is the literal
                            // null, Parse returns null and the config stays unchanged.
                            var json = JsonNode.Parse(itemOutput.FlatGraphConfigs.RootElement.ToString());
                            if (json != null)
                            {
                                json["9e27427d045ff73c591527fb"] = vis.Code;
                                itemOutput.FlatGraphConfigs = JsonSerializer.SerializeToDocument(json);
                            }
                        }
                        else
                        {
                            // The item names a visualization that was not found in the bulk
                            // result. It keeps its config and gets the localized error text
                            // instead.
                            itemOutput.Error = _sharedLocalizer["VisualizationDeleted"];
                        }
                    }
                }

                // These field ids are passed to the typed data config so that it can tell which
                // fields have a drill state.
                var currentDrillStateFields = drillStates.Where(w => w.DashboardItemId == item.Id).Select(s => s.DashboardItemFieldId).ToList();
                // Both config builders take all fields of the batch plus the item id, rather than
                // the already filtered currentFields.
                itemOutput.TypedDataConfig = GetTypedDataConfig(fields, item.Id, currentDrillStateFields);
                itemOutput.FlatDataConfigs = GetFlatDataConfig(fields, item.Id);

                //Data Config Additional
                itemOutput.TypedDataConfigAdditional.DataTop = GetTopN(currentFields, topNItems);

                // Upload settings are produced only for image items. Every other type gets
                // null.
                itemOutput.TypedDataConfigAdditional.Uploads = item.GraphType != GraphType.image ? null : GetUploads(currentSettings);

                // Variable control settings are built only for variableControl items, and every
                // other type gets null.
                itemOutput.TypedDataConfigAdditional.VariableControls = item.GraphType != GraphType.variableControl ? null : GetVariableControl(currentSettings);

                // When GetContainerSettings returns null, SelectedTabIndex and SortOrder keep
                // whatever the mapper gave them.
                var editableTableSettings = GetContainerSettings(currentSettings);
                if (editableTableSettings != null)
                {
                    itemOutput.SelectedTabIndex = editableTableSettings.SelectedTabIndex;
                    itemOutput.SortOrder = editableTableSettings.SortOrder;
                    // The user's stored tab overrides the saved SelectedTabIndex only for
                    // container items. When GetContainerSettings returns null, neither the
                    // saved nor the stored tab is applied.
                    if (item.GraphType == GraphType.container && userActiveTabsDict.TryGetValue(item.Id, out int activeTabIndex))
                    {
                        itemOutput.SelectedTabIndex = activeTabIndex;
                    }
                }

                // Pivot settings are read from the current settings whatever the graph type is.
                itemOutput.TypedDataConfigAdditional.PivotTable = GetPivotSettings(currentSettings);

                // Geo layers are set only when the settings object is the geo subtype, and are
                // null otherwise.
                itemOutput.TypedDataConfigAdditional.GeoLayers = currentSettings is GeoViewSettingsRepositoryModel geoSettings ? geoSettings.GeoLayers : null;

                // This call runs once per item inside the loop. So do the conditional format,
                // conditional display and reference line calls below, giving a batch of N items N
                // calls of each.
                var filterOutput = await GetDashboardFiltersAsync(item.Id, cToken);

                switch (filterOutput.Status)
                {
                    case StatusOperation.Success:
                        itemOutput.TypedDataConfigAdditional.DataFilters = filterOutput.Result.MapToDashboardItemDataFilterProperties();
                        break;
                    case StatusOperation.Exception:
                        return OperationResult.Error(filterOutput.Exception);
                    case StatusOperation.AccessDenied:

                    default:
                        break;
                }

                // Applied drill is built from this item's drill states only.
                itemOutput.TypedDataConfigAdditional.AppliedDrill = GetAppliedDrill(drillStates.Where(w => w.DashboardItemId == item.Id).ToList());


                //DataSort
                var cardSort = dItemViewSettings.OfType<KpiDataSettingsRepositoryModel>().ToList();
                // These OfType lists are taken from the data settings of all fields in the batch,
                // not just this item's, and are rebuilt on every iteration.
                var pivotSorts = dItemViewSettings.OfType<PivotDataSettingsRepositoryModel>().ToList();
                var heatMapSorts = dItemViewSettings.OfType<HeatMapDataSettingsRepositoryModel>().ToList();

                // For a kpi item, a sort whose Id appears among the CardSortId values goes to
                // CardSort, and every other sort goes to DataSortList. For example, CardSortIds
                // {5} and sorts {5, 7} put sort 5 in CardSort and sort 7 in DataSortList.
                if (cardSort.Count > 0 && item.GraphType == GraphType.kpi)
                {
                    itemOutput.TypedDataConfigAdditional.CardSort = _dashboardItemSortService.GetSortProperties(currentFields,
                        sorts.Where(w => cardSort.Select(s => s.CardSortId).Contains(w.Id)).ToList()
                        );
                    itemOutput.TypedDataConfigAdditional.DataSortList = _dashboardItemSortService.GetSortProperties(currentFields,
                        sorts.Where(w => !cardSort.Select(s => s.CardSortId).Contains(w.Id)).ToList()
                        );
                }
                else if (pivotSorts.Count > 0 && item.GraphType == GraphType.pivot_table)
                {
                    // Pivot items pass their data settings in the third argument so that the sort
                    // service can use them.
                    itemOutput.TypedDataConfigAdditional.DataSortList = _dashboardItemSortService.GetSortProperties(currentFields, sorts, pivotSorts);
                }
                else if (heatMapSorts.Count > 0 && item.GraphType == GraphType.heatmap)
                {
                    // Heatmap items pass null for the pivot argument and their settings in the
                    // fourth position.
                    itemOutput.TypedDataConfigAdditional.DataSortList = _dashboardItemSortService.GetSortProperties(currentFields, sorts, null, heatMapSorts);
                }
                else
                {
                    itemOutput.TypedDataConfigAdditional.DataSortList = _dashboardItemSortService.GetSortProperties(currentFields, sorts);
                }

                // The flat sort list is built for every item type from its own fields and all
                // loaded sorts.
                itemOutput.TypedDataConfigAdditional.FlatDataSort = _dashboardItemSortService.GetFlatSortProperties(currentFields, sorts);

                // Explorations apply only to table and pivot items. The user's saved exploration
                // takes precedence over the JSON stored in the view settings.
                if (item.GraphType == GraphType.table || item.GraphType == GraphType.pivot_table)
                {
                    var explore = userExplorations.Find(f => f.DashboardItemId == item.Id);
                    if (explore != null)
                    {
                        itemOutput.TypedDataConfigAdditional.TypedExplorationConfigs = _mapper.Map<MapperTypedExplorationModelRepository>(explore.ExplorationConfigs);
                    }
                    else if (currentSettings.Exploration != null)
                    {
                        // A malformed Exploration string makes Deserialize throw. No catch
                        // surrounds this call, so the exception leaves the method.
                        itemOutput.TypedDataConfigAdditional.TypedExplorationConfigs = JsonSerializer.Deserialize<MapperTypedExplorationModelRepository>(currentSettings.Exploration);
                    }

                    // Normalization runs even when neither source was found and the configs keep
                    // their mapped value.
                    NormalizePlainExplorationSorting(itemOutput.TypedDataConfigAdditional.TypedExplorationConfigs);
                }
                //Extra Hints
                itemOutput.TypedDataConfigAdditional.TypedExtraHints = GetExtraHints(currentFields, extraHints);

                //CustomValuesConfigs
                var currentCustomValues = customValuesConfigsRepositoryModels.Where(f => f.DashboardItemId == item.Id).ToList();
                // CustomValuesConfig is set only when the item has at least one config, and is
                // otherwise left as mapped.
                if (currentCustomValues != null && currentCustomValues.Count >0)
                {
                    itemOutput.TypedDataConfigAdditional.CustomValuesConfig = GetCustomValueConfig(currentCustomValues);
                }

                //ConditionalFormat
                var conditionalFormatOutput = await _conditionalFormatService.GetAsync(item.Id, cToken);

                switch (conditionalFormatOutput.Status)
                {
                    case StatusOperation.Success:
                        // An empty list of conditional formats is stored as null rather than as an
                        // empty list.
                        itemOutput.TypedDataConfigAdditional.ConditionalFormatViewModels = conditionalFormatOutput.Result.Count > 0 ? conditionalFormatOutput.Result : null;
                        break;
                    case StatusOperation.Exception:
                        return OperationResult.Error(conditionalFormatOutput.Exception);
                    case StatusOperation.AccessDenied:

                    default:
                        break;
                }

                // ConditionalDisplay
                var conditionalDisplayOutput = await _conditionalDisplayService.GetByDashboardItemIdAsync(item.Id, cToken);

                switch (conditionalDisplayOutput.Status)
                {
                    case StatusOperation.Success:
                        // Here AccessDenied has its own break. This has the same effect as the
                        // fall-through used elsewhere and leaves the display model as mapped.
                        itemOutput.TypedDataConfigAdditional.ConditionalDisplayViewModel = conditionalDisplayOutput.Result;
                        break;
                    case StatusOperation.Exception:
                        return OperationResult.Error(conditionalDisplayOutput.Exception);
                    case StatusOperation.AccessDenied:
                        break;

                    default:
                        break;
                }

                //ReferenceLine
                var referenceLineOutput = await _referenceLineService.GetAsync(item.Id, cToken);

                switch (referenceLineOutput.Status)
                {
                    case StatusOperation.Success:
                        // The spread builds a new list from the service result.
                        itemOutput.TypedDataConfigAdditional.ReferenceLineViewModels = [.. referenceLineOutput.Result];
                        break;
                    case StatusOperation.Exception:
                        return OperationResult.Error(referenceLineOutput.Exception);
                    case StatusOperation.AccessDenied:

                    default:
                        break;
                }


                //Aggregation
                //Totals Modes
                var totalsModeMapper = _dashboardItemDataSettings.GetTotalsModes(totalsMode.Where(w => w.DashboardItemId == item.Id).ToList());
                // An item without totals modes gets null rather than an empty list.
                itemOutput.TypedDataConfigAdditional.TotalsMode = totalsModeMapper.Count > 0 ? totalsModeMapper : null;

                //Aggregation End

                result.Add(itemOutput);
            }

            // This point is reached only when no query reported an Exception, so every input item
            // has a view model.
            return OperationResult.Success(result);
        }
    }
}
