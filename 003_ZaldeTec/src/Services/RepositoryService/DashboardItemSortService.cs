/*
 * Saves and rebuilds the sort settings of a dashboard item. Sort rows come in two kinds.
 * Target-related flat sorts are keyed by a flat data key or by "common". Plain sorts can carry
 * pivot, KPI or heatmap data settings. The save methods read the existing sorts and fields first.
 * For each sort they reuse a field that SortPropertiesComparer matches, or create a system field,
 * and then create, update or delete sort rows inside one TransactionScope. The Get methods go the
 * other way, turning stored sorts and their fields back into SortProperties, and return null when
 * nothing is produced.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.DataConfigs;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Interface;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfig;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.Enums;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Repositories.Extension;
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.RepositoryModel.Interface;
using ZaldeTec.Services.Interfaces.RepositoryService;
using Microsoft.Extensions.Logging;
using System.Transactions;

namespace ZaldeTec.Services.RepositoryService
{
    /// <summary>
    /// Holds no per-call state; every method works only on its arguments and the injected services
    /// and repositories.
    /// </summary>
    public sealed class DashboardItemSortService : IDashboardItemSortService
    {
        private readonly IDashboardItemFieldService _dashboardItemFieldService;
        private readonly IDashboardItemSortRepository _dashboardItemSortRepository;
        /// <summary>
        /// Stores the pivot, KPI and heatmap data-settings rows that hang off plain sorts. It is
        /// used to create them, to find them by field id, and to delete them when sorts are
        /// replaced.
        /// </summary>
        private readonly IDashboardItemBaseDataSettingsRepository _dashboardItemBaseDataSettingsRepository;
        /// <summary>
        /// Used only to report a flat sort whose target field cannot be resolved.
        /// </summary>
        private readonly ILogger<DashboardItemSortService> _logger;
        /// <summary>
        /// Used only to open a trace scope in GetAllWhereAsync.
        /// </summary>
        private readonly ITraceEventsLogger<TraceEventsLog> _traceLogger;

        public DashboardItemSortService(
            IDashboardItemFieldService dashboardItemFieldService,
            IDashboardItemSortRepository dashboardItemSortRepository,
            IDashboardItemBaseDataSettingsRepository dashboardItemBaseDataSettingsRepository,
            ILogger<DashboardItemSortService> logger,
            ITraceEventsLogger<TraceEventsLog> traceLogger)
        {
            _dashboardItemFieldService = dashboardItemFieldService;
            _dashboardItemSortRepository = dashboardItemSortRepository;
            _dashboardItemBaseDataSettingsRepository = dashboardItemBaseDataSettingsRepository;
            _logger = logger;
            _traceLogger = traceLogger;
        }

        public async Task<OperationResult<List<DashboardItemSortRepositoryModel>>> GetAllWhereAsync(
            DashboardItemSortRepositoryFilter filter,
            CancellationToken cToken = default)
        {
            using var tScope = _traceLogger.DeriveTraceEventsLogScope(
                $"{nameof(DashboardItemSortService)}.{nameof(GetAllWhereAsync)}");

            var r = await _dashboardItemSortRepository.GetAllWhereAsync(filter, cToken);
            // Treats a null or empty repository list as NotFound, so a successful result always
            // holds at least one sort.
            return r is null || r.Count == 0 ? OperationResult.NotFound() : OperationResult.Success(r);
        }

        /// <summary>
        /// Passes straight through to the repository, with no trace scope and no transaction of its
        /// own.
        /// </summary>
        public Task DeleteRangeByIdsAsync(IEnumerable<int> ids, CancellationToken cToken = default)
            => _dashboardItemSortRepository.DeleteRangeByIdsAsync(ids, cToken);

        /// <summary>
        /// Replaces the target-related sorts of a dashboard item with the given flat sorts. Each
        /// dictionary key is either "common" or a prefixed flat data key naming the target field.
        /// Each value supplies the sort field and the sort direction.
        /// </summary>
        public async Task<OperationResult> SaveAppliedFlatSortAsync(
            Dictionary<string, SortProperties> flatSorts, int dashboardItemId, int applicationId, CancellationToken cToken = default)
        {
            var existingSorts = await _dashboardItemSortRepository.GetAllWhereAsync(
                new DashboardItemSortRepositoryFilter
                {
                    DashboardItemId = new PropertyFilter<int> { Equal = dashboardItemId },
                    IsTargetRelated = new PropertyFilter<bool> { Equal = true }
                }, cToken);

            // Nothing was sent and nothing is stored, so there is nothing to write or delete and
            // no transaction is opened.
            if ((flatSorts is null || flatSorts.Count == 0) && (existingSorts is null || existingSorts.Count == 0))
                return OperationResult.Success();

            // A null dictionary with existing sorts falls through as empty. The update branch then
            // matches no keys and deletes every stored target-related sort.
            flatSorts ??= [];

            // Loads only the item's fields whose flat data key appears among the keys with their
            // prefix stripped. This gives the target fields that GetTargetId resolves keys
            // against.
            var fields = (await _dashboardItemFieldService.GetAllWhereAsync(
                new DashboardItemFieldRepositoryFilter
                {
                    FlatDataKey = new StringFilter { ContainsIn = flatSorts.Keys.Select(ConditionalService.GetFlatDataKeyWithoutPrefix).ToArray() },
                    DashboardItemId = new PropertyFilter<int> { Equal = dashboardItemId }
                }, cToken)).ToList();

            // ToDictionary throws if two loaded fields share a flat data key. If a key other than
            // "common" has no field here, GetTargetId later throws KeyNotFoundException from the
            // indexer.
            var fieldMapping = fields.ToDictionary(k => k.FlatDataKey, v => v.Id);

            // Holds all fields of the item, not just target fields. These are the candidates for
            // reusing an existing field as the sorted field.
            var existingFieldsWithDashboardId = await _dashboardItemFieldService.GetAllWhereAsync(
                new DashboardItemFieldRepositoryFilter { DashboardItemId = new PropertyFilter<int> { Equal = dashboardItemId } }, cToken);
            var existingFields = existingFieldsWithDashboardId.ToList();

            // Both reads happen before this scope opens. With async flow enabled, the ambient
            // transaction follows the awaits below. Any early return skips Complete, so disposing
            // the scope aborts the transaction.
            using var scope = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled);

            if (existingSorts is not null && existingSorts.Count > 0)
            {
                // Starts by marking every stored sort for deletion. Each sort that gets updated is
                // struck off, so only the leftovers are deleted after the loop.
                var rejectedSortIds = existingSorts.Select(s => s.Id).ToList();

                foreach (var kvp in flatSorts)
                {
                    var targetKeyId = GetTargetId(kvp.Key, fieldMapping);
                    var sortProperties = kvp.Value;

                    // When no existing field matches the sort, a new system field is created for
                    // it. A failed create aborts the whole save.
                    if (!TryGetDashboardItemFieldIdForSort(sortProperties.Properties, existingFields, out var dashboardItemFieldId))
                    {
                        var rmField = await MapToRepositoryModelAsync(sortProperties.Properties, dashboardItemId, cToken);
                        // Clears the id taken over from the sort properties, so that a new field
                        // row is created instead of one carrying the old id.
                        rmField.Id = default;
                        var fieldCreateResult = await _dashboardItemFieldService.CreateDashboardItemFieldAsync(
                            new DashboardItemFieldService.DashboardItemSingleFieldServiceModel(rmField, applicationId), cToken);
                        if (fieldCreateResult.Status == StatusOperation.Exception)
                            return OperationResult.Error(fieldCreateResult.Exception);
                        // Only an Exception status counts as failure here; any other status is
                        // assumed to carry a created field.
                        dashboardItemFieldId = fieldCreateResult.Result!.Id;
                    }

                    // A "common" key has no target id and is never matched to a stored sort, so it
                    // is always created anew. Only the first stored sort with the same target is
                    // updated. Example: stored sorts with ids 5 and 6, where 5 has target 12; key
                    // for field 12 updates sort 5, so only 6 is deleted.
                    var targetedSort = targetKeyId.HasValue
                        ? existingSorts.FirstOrDefault(s => s.TargetFieldId == targetKeyId)
                        : null;
                    var newSortValues = new DashboardItemSortRepositoryModel
                    {
                        SortType = sortProperties.Properties.SortType,
                        DashboardItemFieldId = dashboardItemFieldId,
                        TargetFieldId = targetKeyId,
                        IsTargetRelated = true
                    };

                    if (targetedSort is null)
                    {
                        await _dashboardItemSortRepository.CreateAsync(newSortValues, cToken);
                    }
                    else
                    {
                        await _dashboardItemSortRepository.UpdateAsync(targetedSort.Id, newSortValues, cToken);
                        rejectedSortIds.Remove(targetedSort.Id);
                    }
                }

                // Deletes the stored target-related sorts that no key matched, possibly none.
                await _dashboardItemSortRepository.DeleteRangeByIdsAsync(rejectedSortIds, cToken);
            }
            else
            {
                // No target-related sorts are stored, so every flat sort is simply created and
                // nothing needs deleting.
                foreach (var sortProperties in flatSorts)
                {
                    if (!TryGetDashboardItemFieldIdForSort(sortProperties.Value.Properties, existingFields, out var dashboardItemFieldId))
                    {
                        var rmField = await MapToRepositoryModelAsync(sortProperties.Value.Properties, dashboardItemId, cToken);
                        rmField.Id = default;
                        var fieldCreateResult = await _dashboardItemFieldService.CreateDashboardItemFieldAsync(
                            new DashboardItemFieldService.DashboardItemSingleFieldServiceModel(rmField, applicationId), cToken);
                        if (fieldCreateResult.Status == StatusOperation.Exception)
                            return OperationResult.Error(fieldCreateResult.Exception);
                        dashboardItemFieldId = fieldCreateResult.Result!.Id;
                    }

                    await _dashboardItemSortRepository.CreateAsync(new DashboardItemSortRepositoryModel
                    {
                        SortType = sortProperties.Value.Properties.SortType,
                        DashboardItemFieldId = dashboardItemFieldId,
                        TargetFieldId = GetTargetId(sortProperties.Key, fieldMapping),
                        IsTargetRelated = true
                    }, cToken);
                }
            }

            // Commits the ambient transaction; reached only when every create, update and delete
            // ran.
            scope.Complete();
            return OperationResult.Success();
        }

        /// <summary>
        /// Replaces the plain (non-target-related) sorts of a dashboard item. When
        /// isOperationsRequiredWithDashboardItemDataSettings is set, the data-settings rows tied to
        /// the graph type are replaced as well.
        /// </summary>
        public async Task<OperationResult> SaveAppliedSortAsync(IEnumerable<ISortProperties>? sorts,
            int dashboardItemId, int applicationId, bool isOperationsRequiredWithDashboardItemDataSettings, GraphType graphType, CancellationToken cToken = default)
        {
            var existingSort = await _dashboardItemSortRepository.GetAllWhereAsync(new DashboardItemSortRepositoryFilter
            {
                DashboardItemId = new PropertyFilter<int> { Equal = dashboardItemId },
                IsTargetRelated = new PropertyFilter<bool> { Equal = false }
            }, cToken);

            // Only an empty, non-null sorts list takes this shortcut, because null == false is
            // false. A null list with nothing stored still runs through the transaction and writes
            // nothing.
            if (sorts?.Any() == false && existingSort is not { Count: > 0 })
            {
                return OperationResult.Success();
            }

            sorts ??= [];

            // All fields of the item are candidates for reuse by SortPropertiesComparer. Fields
            // created in the loop below are not added to this list.
            var fields = await _dashboardItemFieldService.GetAllWhereAsync(new DashboardItemFieldRepositoryFilter
            {
                DashboardItemId = new PropertyFilter<int> { Equal = dashboardItemId }
            }, cToken);


            var sortFields = fields.ToList();
            // Pivot tables consider every existing sort. For a KPI with data-settings operations,
            // only sorts whose field has KPI settings count. Every other case counts only sorts
            // whose field has none.
            var filteredExistsSorts = graphType == GraphType.pivot_table ? existingSort : await GetFilteredExistsSortsAsync(existingSort, 
                graphType == GraphType.kpi && isOperationsRequiredWithDashboardItemDataSettings, cToken);

            // Opened after the reads, as in SaveAppliedFlatSortAsync; returning early leaves it
            // uncompleted, so its ambient transaction is aborted on dispose.
            using var scope = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled);

            // The filtered set only decides whether old rows are removed. Once it has any entry,
            // every stored plain sort is deleted, including ones the filter left out.
            if (filteredExistsSorts?.Any() == true)
            {
                var rejectedSortIds = existingSort.Select(s => s.Id).ToList();
                if (isOperationsRequiredWithDashboardItemDataSettings)
                {
                    // Collects the field of every stored plain sort, so that their data-settings
                    // rows can be deleted along with the sorts.
                    var fieldIdsToDelete = existingSort.Select(x => x.DashboardItemFieldId).ToArray();
                    var settingsResult = await _dashboardItemBaseDataSettingsRepository.GetAllWhereAsync(
                        new FieldSettingsRepositoryFilter
                        {
                            DashboardIFieldId = new PropertyFilter<int> { ContainsIn = fieldIdsToDelete }
                        }, cToken);
                    if (settingsResult.Status == StatusOperation.Exception)
                    {
                        return OperationResult.Error(settingsResult.Exception);
                    }
                    // A null result is treated as no settings to delete.
                    var dataSettingsIds = settingsResult.Result?.Select(ds => ds.Id) ?? Array.Empty<int>();
                    await _dashboardItemBaseDataSettingsRepository.DeleteRangeByIdsAsync(dataSettingsIds);
                }
                await _dashboardItemSortRepository.DeleteRangeByIdsAsync(rejectedSortIds, cToken);
            }

            // Each sort gets a fresh row with no target. Its field is matched or created exactly
            // as in SaveAppliedFlatSortAsync.
            foreach (var sort in sorts)
            {
                if (!TryGetDashboardItemFieldIdForSort(sort, sortFields, out var dashboardItemFieldId))
                {
                    var rmField = await MapToRepositoryModelAsync(sort, dashboardItemId, cToken);
                    rmField.Id = default;
                    var fieldCreateResult = await _dashboardItemFieldService.CreateDashboardItemFieldAsync(
                        new DashboardItemFieldService.DashboardItemSingleFieldServiceModel(rmField, applicationId),
                        cToken);
                    if (fieldCreateResult.Status == StatusOperation.Exception)
                    {
                        return OperationResult.Error(fieldCreateResult.Exception);
                    }
                    dashboardItemFieldId = fieldCreateResult.Result!.Id;
                }
                var createSortResult = await _dashboardItemSortRepository.CreateAsync(new DashboardItemSortRepositoryModel
                {
                    SortType = sort.SortType,
                    DashboardItemFieldId = dashboardItemFieldId,
                    TargetFieldId = null,
                    IsTargetRelated = false
                }, cToken);

                if (isOperationsRequiredWithDashboardItemDataSettings)
                {
                    // Links the new settings row to the id of the sort row just created. An
                    // unsupported graph type or properties shape throws NotSupportedException
                    // here, which also leaves the scope uncompleted.
                    var dataSettingsResult = await CreateDashboardItemDataSettingsAsync(createSortResult.Id, dashboardItemFieldId, sort, graphType, cToken);
                    if (dataSettingsResult.Status == StatusOperation.Exception)
                        return OperationResult.Error(dataSettingsResult.Exception);
                }
            }
            scope.Complete();
            return OperationResult.Success();
        }

        /// <summary>
        /// Rebuilds the plain sorts as SortProperties. Pivot or heatmap settings are attached when
        /// a settings row with the sort's id is supplied. Returns null when no sort can be built.
        /// </summary>
        public List<SortProperties>? GetSortProperties(
            List<IFieldRepositoryModel> fieldList,
            List<DashboardItemSortRepositoryModel> sortList,
            List<PivotDataSettingsRepositoryModel>? pivotSortList = null,
            List<HeatMapDataSettingsRepositoryModel>? heatMapDataSettings = null)
        {
            var result = new List<SortProperties>();

            // Target-related sorts are skipped here; GetFlatSortProperties rebuilds them.
            foreach (var sort in sortList.Where(s => !s.IsTargetRelated))
            {
                // A sort whose field is not in fieldList is dropped without notice.
                var field = fieldList.FirstOrDefault(f => f.Id == sort.DashboardItemFieldId);
                if (field is null)
                    continue;

                var pivotSort = pivotSortList?.FirstOrDefault(p => p.SortId == sort.Id);
                var heatMapSort = heatMapDataSettings?.FirstOrDefault(h => h.SortId == sort.Id);

                // The measure case is tested first, and any field that is neither a measure nor a
                // DimensionRepositoryModel yields no entry.
                var item = field switch
                {
                    IMeasureRepositoryModel measure => BuildMeasureSort(sort, measure, pivotSort),
                    DimensionRepositoryModel dimension => BuildDimensionSort(sort, dimension, pivotSort, heatMapSort),
                    _ => null
                };

                if (item is not null)
                    result.Add(item);
            }

            return ApplyPivotOrdering(result, pivotSortList);
        }

        /// <summary>
        /// Builds a formula sort from a measure. It takes the pivot-aware type when a pivot
        /// settings row exists, which then also carries ApplyFor, Key and SortingColumnStack.
        /// </summary>
        private static SortProperties BuildMeasureSort(
            DashboardItemSortRepositoryModel sort,
            IMeasureRepositoryModel measure,
            PivotDataSettingsRepositoryModel? pivotSort)
        {
            // Id is the measure's ExpressionId only for a PublicMeasureRepositoryModel and 0 for
            // every other measure. Example: a public measure with ExpressionId 40 gives Id 40; a
            // config formula gives 0.
            var baseSort = new SortMeasureFormulaProperties
            {
                DashboardItemFieldId = measure.Id,
                SortType = sort.SortType,
                Type = TypePropertiesValue.formula,
                IsSqlMode = measure.IsSqlMode,
                Formula = measure.Formula,
                Title = measure.Title,
                Id = measure is PublicMeasureRepositoryModel publicMeasure ? measure.ExpressionId : 0
            };

            // baseSort is built in every case but only returned when there is no pivot settings
            // row.
            ISortProperties properties = pivotSort is null ? baseSort : new PivotSortMeasureFormulaProperties
            {
                DashboardItemFieldId = measure.Id,
                SortType = sort.SortType,
                Type = TypePropertiesValue.formula,
                IsSqlMode = measure.IsSqlMode,
                Formula = measure.Formula,
                Title = measure.Title,
                Id = measure is PublicMeasureRepositoryModel p ? measure.ExpressionId : 0,
                ApplyFor = (RowOrColumnType)(int)pivotSort.ApplyFor,
                Key = pivotSort.Key,
                SortingColumnStack = pivotSort.SortingColumnStack
            };

            return new SortProperties(TypeDataConfigItemValue.sort) { Properties = properties };
        }

        /// <summary>
        /// Builds a dimension sort whose Id is the dataset field id. A pivot settings row takes
        /// precedence over a heatmap one when both are supplied.
        /// </summary>
        private static SortProperties BuildDimensionSort(
            DashboardItemSortRepositoryModel sort,
            DimensionRepositoryModel dimension,
            PivotDataSettingsRepositoryModel? pivotSort,
            HeatMapDataSettingsRepositoryModel? heatMapSort)
        {
            ISortProperties properties;

            if (pivotSort is not null)
            {
                properties = new PivotSortDimensionProperties
                {
                    DashboardItemFieldId = dimension.Id,
                    SortType = sort.SortType,
                    Type = TypePropertiesValue.field,
                    Id = dimension.DataSetFieldId,
                    Title = dimension.Title,
                    ApplyFor = (RowOrColumnType)pivotSort.ApplyFor,
                    Key = pivotSort.Key,
                    SortingColumnStack = pivotSort.SortingColumnStack
                };
            }
            else if (heatMapSort is not null)
            {
                properties = new HeatMapSortDimensionProperties
                {
                    DashboardItemFieldId = dimension.Id,
                    SortType = sort.SortType,
                    Type = TypePropertiesValue.field,
                    Id = dimension.DataSetFieldId,
                    Title = dimension.Title,
                    ApplyForAxis = heatMapSort.ApplyForAxis
                };
            }
            else
            {
                properties = new SortDimensionProperties
                {
                    DashboardItemFieldId = dimension.Id,
                    SortType = sort.SortType,
                    Type = TypePropertiesValue.field,
                    Id = dimension.DataSetFieldId,
                    Title = dimension.Title,
                };
            }

            // Dimension sorts are wrapped with the same sort config value that measure sorts
            // use.
            return new SortProperties(TypeDataConfigItemValue.sort) { Properties = properties };
        }

        /// <summary>
        /// Returns null for an empty list even when pivot settings exist. Returns the list
        /// unchanged when no pivot settings list is given at all.
        /// </summary>
        private static List<SortProperties>? ApplyPivotOrdering(
            List<SortProperties> result,
            List<PivotDataSettingsRepositoryModel>? pivotSortList)
        {
            if (result.Count == 0)
                return null;

            if (pivotSortList is null)
                return result;

            // Orders by the ApplyFor value as an int, with non-pivot sorts keyed as 0. OrderBy is
            // stable, so equal keys keep their order from sortList. Example: keys 1, 0, 0 come out
            // as the second, the third, then the first.
            return [.. result.OrderBy(r => r.Properties switch
            {
                PivotSortMeasureFormulaProperties pm => (int)pm.ApplyFor,
                PivotSortDimensionProperties pd => (int)pd.ApplyFor,
                _ => 0
            })];
        }

        /// <summary>
        /// Rebuilds the target-related sorts as a dictionary. Each key is the prefixed flat data
        /// key of the target field, or "common" for a sort without a target, matching the keys
        /// SaveAppliedFlatSortAsync accepts. Returns null when the dictionary is empty.
        /// </summary>
        public Dictionary<string, SortProperties>? GetFlatSortProperties(
            List<IFieldRepositoryModel> fieldList, List<DashboardItemSortRepositoryModel> sortList)
        {
            var result = new Dictionary<string, SortProperties>();

            // Loads only the target fields named by sortList, to translate target ids back into
            // flat data keys.
            var fields = _dashboardItemFieldService.GetAllWhereApplicationDataContainer(
                new DashboardItemFieldService.DashboardItemSingleFieldServiceModelFilter
                {
                    DashboardItemFieldId = new PropertyFilter<int>
                    {
                        ContainsIn = sortList
                                .Select(x => x.TargetFieldId)
                                .Where(x => x.HasValue)
                                .Select(x => x!.Value)
                                .ToArray()
                    }
                });

            var fieldsDict = fields.ToDictionary(f => f.Id, f => f.FlatDataKey);

            // Sorts are deduplicated by field, target and direction, and the first sort with each
            // combination is kept. The IsTargetRelated filter runs after that choice, so a
            // combination whose first sort is plain is dropped.
            foreach (var sort in sortList
                .Select(x => new { DashboardItemFieldId = x.DashboardItemFieldId, TargetFieldId = x.TargetFieldId, x.SortType })
                .Distinct()
                .Select(g => sortList.First(x => x.DashboardItemFieldId == g.DashboardItemFieldId && x.TargetFieldId == g.TargetFieldId && x.SortType == g.SortType))
                .Where(w => w.IsTargetRelated))
            {
                // The sorted field is looked up in the given list, not in the target fields loaded
                // above.
                var field = fieldList.Find(f => f.Id == sort.DashboardItemFieldId);

                string flatKey;
                if (sort.TargetFieldId is int tId)
                {
                    if (fieldsDict.TryGetValue(tId, out var targetFlatKey))
                    {
                        flatKey = ConditionalService.GetFlatDataKeyWithPrefix(targetFlatKey);
                    }
                    else
                    {
                        // A target id with no loaded field cannot form a key, so the sort is
                        // logged and left out rather than failing the call.
                        _logger.LogError(
                            "Unknown target field {TargetFieldId} in sorting {SortingId} of dashboard item field {DashboardItemFieldId}.",
                            tId, sort.Id, sort.DashboardItemFieldId);
                        continue;
                    }
                }
                else
                {
                    flatKey = "common";
                }

                // A sort whose field is missing from fieldList is skipped after its key has been
                // worked out.
                if (field is null) continue;

                // Only these three field types produce an entry; any other field type adds
                // nothing. Dictionary.Add throws ArgumentException when two sorts resolve to the
                // same flat key, such as two different fields sorting the same target.
                switch (field)
                {
                    case MeasureFormulaRepositoryModel configMeasure:
                        result.Add(flatKey, new SortProperties(TypeDataConfigItemValue.sort)
                        {
                            Properties = new SortMeasureFormulaProperties
                            {
                                DashboardItemFieldId = configMeasure.Id,
                                SortType = sort.SortType,
                                Type = TypePropertiesValue.formula,
                                IsSqlMode = configMeasure.IsSqlMode,
                                Formula = configMeasure.Formula,
                                Title = configMeasure.Title,
                            }
                        });
                        break;
                    case PublicMeasureRepositoryModel publicMeasure:
                        result.Add(flatKey, new SortProperties(TypeDataConfigItemValue.sort)
                        {
                            Properties = new SortMeasureFormulaProperties
                            {
                                DashboardItemFieldId = publicMeasure.Id,
                                SortType = sort.SortType,
                                Type = TypePropertiesValue.formula,
                                IsSqlMode = publicMeasure.IsSqlMode,
                                Formula = publicMeasure.Formula,
                                Title = publicMeasure.Title,
                                Id = publicMeasure.ExpressionId,
                            }
                        });
                        break;
                    case DimensionRepositoryModel configDimension:
                        result.Add(flatKey, new SortProperties(TypeDataConfigItemValue.sort)
                        {
                            Properties = new SortDimensionProperties
                            {
                                DashboardItemFieldId = configDimension.Id,
                                SortType = sort.SortType,
                                Type = TypePropertiesValue.field,
                                Id = configDimension.DataSetFieldId,
                                Title = configDimension.Title,
                            }
                        });
                        break;
                }
            }
            return result.Count > 0 ? result : null;
        }

        /// <summary>
        /// Creates the single data-settings row that belongs to a new plain sort, chosen by graph
        /// type.
        /// </summary>
        private async Task<OperationResult> CreateDashboardItemDataSettingsAsync(int sortId, int dashboardItemFieldId, ISortProperties sortProperties,
            GraphType graphType, CancellationToken cToken = default)
        {
            // Pivot and heatmap need properties that implement their settings interface; KPI needs
            // none. Every other combination throws NotSupportedException, including a pivot table
            // whose sort lacks pivot settings.
            IDataSettingsRepositoryModel baseDataSettings = graphType switch
            {
                GraphType.pivot_table when sortProperties is IPivotSortSettings pivot =>
                    new PivotDataSettingsRepositoryModel()
                    {
                        SortId = sortId,
                        Key = pivot.Key,
                        ApplyFor = (int)pivot.ApplyFor,
                        SortingColumnStack = pivot.SortingColumnStack,
                        DashboardItemFieldId = dashboardItemFieldId
                    },

                GraphType.kpi =>
                    new KpiDataSettingsRepositoryModel()
                    {
                        CardSortId = sortId,
                        DashboardItemFieldId = dashboardItemFieldId
                    },

                GraphType.heatmap when sortProperties is IHeatMapSortSettings heatMap =>
                    new HeatMapDataSettingsRepositoryModel()
                    {
                        SortId = sortId,
                        ApplyForAxis = heatMap.ApplyForAxis,
                        DashboardItemFieldId = dashboardItemFieldId
                    }
                ,
                _ => throw new NotSupportedException($"GraphType {graphType} is not supported in this context.")
            }; 
            
            var createResult = await _dashboardItemBaseDataSettingsRepository.CreateAsync(baseDataSettings, cToken);
        
            // Only an Exception status is reported as failure.
            return createResult.Status == StatusOperation.Exception 
                ? OperationResult.Error(createResult.Exception) 
                : OperationResult.Success();
        }

        #region Private Methods

        /// <summary>
        /// Returns the id of the first field that SortPropertiesComparer considers equal to the
        /// sort. The out value is 0 when sortProperties is null or no field matches.
        /// </summary>
        private bool TryGetDashboardItemFieldIdForSort(ISortProperties? sortProperties, IReadOnlyList<IFieldRepositoryModel> fields, out int dashboardItemFieldId)
        {
            dashboardItemFieldId = 0;
            if (sortProperties is not null)
            {
                foreach (var field in fields)
                {
                    if (SortPropertiesComparer.Equals(sortProperties, field))
                    {
                        dashboardItemFieldId = field.Id;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// "common" means no target and maps to null, compared case-sensitively. Any other key is
        /// stripped of its prefix and looked up with the indexer, which throws when the key is
        /// absent.
        /// </summary>
        private static int? GetTargetId(string key, IDictionary<string, int> mapping)
            => string.Equals(key, "common", StringComparison.Ordinal) ? null : mapping[ConditionalService.GetFlatDataKeyWithoutPrefix(key)];

        private async Task<IFieldRepositoryModel> MapToRepositoryModelAsync(ISortProperties sortProperties,
            int dashboardItemId, CancellationToken cToken = default)
        {
            // A SortMeasureFormulaProperties becomes a measure field; anything else is assumed to
            // be a SortDimensionProperties.
            IFieldRepositoryModel fieldRepositoryModel =
                sortProperties as SortMeasureFormulaProperties is { } measureSortFormulaProperties
                    ? measureSortFormulaProperties.MapToIFieldRepositoryModel()
                    : (sortProperties as SortDimensionProperties)!.MapToDimensionRepositoryModel();
            FillSystemFields(fieldRepositoryModel, dashboardItemId);

            return fieldRepositoryModel;
        }

        /// <summary>
        /// Marks a field built for a sort as a system field of the item. A measure is also given
        /// the System measure type.
        /// </summary>
        private static void FillSystemFields(IFieldRepositoryModel @field, int dashboardItemId)
        {
            @field.IsSystem = true;
            @field.DashboardItemId = dashboardItemId;
            // Gives the new field a unique flat data key: a new GUID as 32 lowercase hex
            // characters with the hyphens removed.
            @field.FlatDataKey = Guid.NewGuid().ToString().Replace("-", string.Empty, StringComparison.Ordinal).ToLower();
            if (@field is IMeasureRepositoryModel measureData)
                measureData.MeasureType = MeasureType.System;
        }

        /// <summary>
        /// Splits stored sorts by whether their field has a KPI data-settings row. With
        /// includeFieldIds true, only those sorts are kept; with it false, only the others are
        /// kept.
        /// </summary>
        private async Task<IEnumerable<DashboardItemSortRepositoryModel>> GetFilteredExistsSortsAsync(
            OperationResult<List<DashboardItemSortRepositoryModel>> operationSort,
            bool includeFieldIds, CancellationToken cToken)
        {
            // Returns an empty set for a NotFound result; the settings repository is not queried.
            if (operationSort.Status == StatusOperation.NotFound)
            {
                return [];
            }

            var fieldsWithSortedChilds = operationSort.Result.Select(x => x.DashboardItemFieldId).ToArray();
            var settingsResult = await _dashboardItemBaseDataSettingsRepository.GetAllWhereAsync(
                new FieldSettingsRepositoryFilter
                {
                    DashboardIFieldId = new PropertyFilter<int>() { ContainsIn = fieldsWithSortedChilds }
                }, cToken);
            var fieldIds = new HashSet<int>();
            // When loading settings does not succeed, the set stays empty, so includeFieldIds true
            // keeps no sorts and false keeps all. Example: sorts on fields 3 and 4 with a KPI row
            // only for 3 give [3] or [4].
            if (settingsResult.Status == StatusOperation.Success)
                fieldIds = settingsResult.Result.Where(x => x is KpiDataSettingsRepositoryModel)
                    .Select(x => x.DashboardItemFieldId).ToHashSet();

            // The Where is lazy, so it is evaluated each time the caller enumerates the result.
            return operationSort.Result.Where(x => includeFieldIds ? fieldIds.Contains(x.DashboardItemFieldId) : !fieldIds.Contains(x.DashboardItemFieldId));

        }

        #endregion
    }
}
