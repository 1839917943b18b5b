/*
 * Persists the sort settings applied to a dashboard item as two independent sets: target-related
 * flat sorts keyed by flat data key, and plain sorts that may also carry pivot or KPI data
 * settings. Each incoming sort is tied to a dashboard item field whose properties match it. When
 * no field matches, a hidden system field is created first. Both save methods read the current
 * sorts and fields, then write inside one TransactionScope that flows across awaits, so an early
 * error return or an exception before Complete rolls back every write made so far. The private
 * helpers resolve target field ids, find or build fields, and split existing sorts by whether
 * their field holds KPI data settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.Enums.DataConfigs;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Interface;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Models.Enums;
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.RepositoryModel.Interface;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.Services.RepositoryService.Implementation.Dashboard;
using System.Transactions;
using ZaldeTec.Services.Implementation;
using ZaldeTec.Repositories.Extension;

namespace ZaldeTec.Services.RepositoryService;

public sealed class DashboardItemSortService : IDashboardItemSortService
{
    private readonly IGetExpressionService _getExpressionService;
    private readonly IDashboardItemFieldService _dashboardItemFieldService;
    private readonly IDashboardItemSortRepository _dashboardItemSortRepository;
    private readonly IDashboardItemBaseDataSettingsRepository _dashboardItemBaseDataSettingsRepository;
    public DashboardItemSortService(IGetExpressionService getExpressionService, IDashboardItemFieldService dashboardItemFieldService, IDashboardItemSortRepository dashboardItemSortRepository, IDashboardItemBaseDataSettingsRepository dashboardItemBaseDataSettingsRepository)
    {
        this._getExpressionService = getExpressionService;
        this._dashboardItemFieldService = dashboardItemFieldService;
        this._dashboardItemSortRepository = dashboardItemSortRepository;
        this._dashboardItemBaseDataSettingsRepository = dashboardItemBaseDataSettingsRepository;
    }

    /// <summary>
    /// Wraps the repository query so that a null or empty list becomes NotFound rather than an
    /// empty success; a Success result here always carries at least one sort.
    /// </summary>
    public async Task<OperationResult<List<DashboardItemSortRepositoryModel>>> GetAllWhereAsync(DashboardItemSortRepositoryFilter filter, CancellationToken cToken = default)
    {
        var sorts = await _dashboardItemSortRepository.GetAllWhereAsync(filter, cToken);
        return sorts is null || sorts.Count == 0
            ? OperationResult.NotFound()
            : OperationResult.Success(sorts);

    }

    /// <summary>
    /// Replaces the target-related sorts of a dashboard item with the given flat sorts. Existing
    /// sorts with the same target field id are updated in place, and the rest are deleted.
    /// </summary>
    public async Task<OperationResult> SaveAppliedFlatSortAsync(Dictionary<string, SortProperties> flatSorts, int dashboardItemId, int applicationId, CancellationToken cToken = default)
    {

        var existingSort = await _dashboardItemSortRepository.GetAllWhereAsync(new DashboardItemSortRepositoryFilter
        {
            DashboardItemId = new PropertyFilter<int> { Equal = dashboardItemId },
            IsTargetRelated = new PropertyFilter<bool> { Equal = true },
        }, cToken);


        // With nothing to add and nothing to remove, this returns before any field is read or any
        // transaction is opened.
        if ((flatSorts is null || flatSorts.Count == 0) && (existingSort is null || existingSort.Count == 0))
            return OperationResult.Success();

        // From here flatSorts may be empty while existing sorts remain; the loop then does nothing
        // and every existing sort is deleted below.
        flatSorts ??= new();
        // Fetches fields whose flat data key equals a sort key with its prefix stripped;
        // GetTargetId uses them to turn each key into the id of the field the sort targets.
        var operationGetFields = await _dashboardItemFieldService.GetAllWhereAsync(new DashboardItemFieldRepositoryFilter
        {
            FlatDataKey = new StringFilter { ContainsIn = flatSorts.Keys.Select(ConditionalService.GetFlatDataKeyWithoutPrefix).ToArray() },
            DashboardItemId = new PropertyFilter<int> { Equal = dashboardItemId },
        }, cToken);

        if (operationGetFields.Status == StatusOperation.Error)
            return OperationResult.Error(operationGetFields.Exception);


        // Maps each flat data key to its field id; a non-"common" sort key with no entry here
        // makes GetTargetId throw.
        var fieldsFlatDataKeyMapping = operationGetFields.Result?.ToDictionary(k => k.FlatDataKey, v => v.Id);
        // Fetches all fields of the item, not narrowed by key, to search for one whose properties
        // equal the sort's own properties.
        var existingFields = await _dashboardItemFieldService.GetAllWhereAsync(new DashboardItemFieldRepositoryFilter { DashboardItemId = new PropertyFilter<int> { Equal = dashboardItemId } }, cToken);
        if (existingFields.Status == StatusOperation.Error)
            return OperationResult.Error(existingFields.Exception);

        using TransactionScope scope = new(TransactionScopeAsyncFlowOption.Enabled);
        if (existingSort is not null && existingSort.Count > 0)
        {
            // Starts as every existing sort id, and ids are removed as their sorts are updated.
            // For example, existing sorts 5 and 6 target fields 10 and 11, and the incoming sorts
            // target 10 and 12: sort 5 is updated, a new sort is created for 12, and 6 stays in
            // the list and is deleted.
            List<int> rejectedSortIds = existingSort.Select(s => s.Id).ToList();
            foreach (var (key, value) in flatSorts)
            {
                var targetId = GetTargetId(key, fieldsFlatDataKeyMapping);
                if (!TryGetDashboardItemFieldIdForSort(value.Properties, existingFields.Result, out int dashboardItemFieldId))
                {
                    // No field matches these properties, so a system field is built from them and
                    // its Id is cleared to 0 before the create call.
                    var model = await MapToRepositoryModelAsync(value.Properties, dashboardItemId, cToken);
                    model.Id = 0;
                    var op = await _dashboardItemFieldService.CreateDashboardItemFieldAsync(new(model, applicationId), cToken);
                    if (op.Status == StatusOperation.Error)
                        return OperationResult.Error(op.Exception);

                    dashboardItemFieldId = op.Result.Id;
                }

                // The "common" key has no target, so it never matches an existing sort. It is
                // always created anew, while the old common sort stays in the delete list.
                var existed = targetId.HasValue
                    ? existingSort.FirstOrDefault(s => s.TargetFieldId == targetId.Value)
                    : null;

                DashboardItemSortRepositoryModel model2 = new()
                {
                    SortType = value.Properties.SortType,
                    DashboardItemFieldId = dashboardItemFieldId,
                    TargetFieldId = targetId,
                    IsTargetRelated = true,
                };

                if (existed is null)
                {
                    await _dashboardItemSortRepository.CreateAsync(model2, cToken);
                }
                else
                {
                    await _dashboardItemSortRepository.UpdateAsync(existed.Id, model2, cToken);
                    rejectedSortIds.Remove(existed.Id);
                }
            }

            // Runs after the loop, so every updated id has already been removed from the list.
            await _dashboardItemSortRepository.DeleteRangeByIdsAsync(rejectedSortIds, cToken);
            // Complete is reached only when every step succeeded; an earlier return leaves the
            // scope uncompleted, and its writes roll back on dispose.
            scope.Complete();
            return OperationResult.Success();
        }


        // No target-related sorts exist yet, so every flat sort is simply created.
        foreach (var (key, value) in flatSorts)
        {
            var targetId = GetTargetId(key, fieldsFlatDataKeyMapping);
            if (!TryGetDashboardItemFieldIdForSort(value.Properties, existingFields.Result, out int dashboardItemFieldId))
            {
                var model = await MapToRepositoryModelAsync(value.Properties, dashboardItemId, cToken);
                model.Id = 0;
                var op = await _dashboardItemFieldService.CreateDashboardItemFieldAsync(new(model, applicationId), cToken);
                if (op.Status == StatusOperation.Error)
                    return OperationResult.Error(op.Exception);

                dashboardItemFieldId = op.Result.Id;
            }

            DashboardItemSortRepositoryModel operationSort = new()
            {
                SortType = value.Properties.SortType,
                DashboardItemFieldId = dashboardItemFieldId,
                TargetFieldId = targetId,
                IsTargetRelated = true,
            };
            await _dashboardItemSortRepository.CreateAsync(operationSort, cToken);
        }

        scope.Complete();
        return OperationResult.Success();
    }

    /// <inheritdoc/>
    public async Task<OperationResult> SaveAppliedSortAsync(IEnumerable<ISortProperties> sorts, int dashboardItemId, int applicationId, bool isOperationsRequiredWithDashboardItemDataSettings, GraphType graphType, CancellationToken cToken = default)
    {


        // Reads the non-target sorts of the item; these and the graph type decide whether the
        // existing sorts are dropped before the given sorts are created.
        var existingSort = await _dashboardItemSortRepository.GetAllWhereAsync(new DashboardItemSortRepositoryFilter
        {
            DashboardItemId = new PropertyFilter<int> { Equal = dashboardItemId },
            IsTargetRelated = new PropertyFilter<bool> { Equal = false },
        }, cToken);

        // When sorts is null, sorts?.Any() is null and null == false is false, so a null input
        // never returns here and continues as an empty array. Only a non-null empty input with no
        // existing sorts returns early.
        if (sorts?.Any() == false && (existingSort is null || existingSort.Count == 0))
            return OperationResult.Success();

        sorts ??= Array.Empty<ISortProperties>();
        var operationGetFields = await _dashboardItemFieldService.GetAllWhereAsync(new DashboardItemFieldRepositoryFilter { DashboardItemId = new PropertyFilter<int> { Equal = dashboardItemId } }, cToken);
        if (operationGetFields.Status == StatusOperation.Error)
            return OperationResult.Error(operationGetFields.Exception);

        IEnumerable<DashboardItemSortRepositoryModel>? sortsModel;
        // Pivot tables consider every existing sort. Other graph types keep only the sorts whose
        // field has KPI data settings (kpi with data settings required), or otherwise only those
        // whose field has none.
        if (graphType == GraphType.pivot_table)
        {
            sortsModel = existingSort;
        }
        else
        {
            sortsModel = await GetFilteredExistsSortsAsync(existingSort, graphType == GraphType.kpi && isOperationsRequiredWithDashboardItemDataSettings, cToken);
        }


        using TransactionScope scope = new(TransactionScopeAsyncFlowOption.Enabled);
        // If the considered set is empty, the existing sorts are left in place and the given sorts
        // are added beside them.
        if (sortsModel?.Any() == true)
        {
            // The delete list covers every existing sort, not just the considered set.
            List<int> rejectedSortIds = existingSort.Select(s => s.Id).ToList();
            if (isOperationsRequiredWithDashboardItemDataSettings)
            {
                // Removes the data settings of every field referenced by an existing sort first,
                // so none keep the ids of the sorts deleted below.
                var fieldIds = existingSort.Select(s => s.DashboardItemFieldId).ToArray();
                var operationDeleteSettings = await _dashboardItemBaseDataSettingsRepository.GetAllWhereAsync(new FieldSettingsRepositoryFilter
                {
                    DashboardIFieldId = new PropertyFilter<int> { ContainsIn = fieldIds }
                }, cToken);

                if (operationDeleteSettings.Status == StatusOperation.Error)
                    return OperationResult.Error(operationDeleteSettings.Exception);

                var deleteIds = operationDeleteSettings.Result?.Select(ds => ds.Id) ?? Array.Empty<int>();
                await _dashboardItemBaseDataSettingsRepository.DeleteRangeByIdsAsync(deleteIds);
            }


            await _dashboardItemSortRepository.DeleteRangeByIdsAsync(rejectedSortIds, cToken);
        }

        // Each given sort is matched to a field, or gets a new system field, and is then stored as
        // a non-target sort.
        foreach (var sortProperties in sorts)
        {
            if (!TryGetDashboardItemFieldIdForSort(sortProperties, operationGetFields.Result, out int dashboardItemFieldId))
            {
                var model = await MapToRepositoryModelAsync(sortProperties, dashboardItemId, cToken);
                model.Id = 0;
                var op = await _dashboardItemFieldService.CreateDashboardItemFieldAsync(new(model, applicationId), cToken);
                if (op.Status == StatusOperation.Error)
                    return OperationResult.Error(op.Exception);

                dashboardItemFieldId = op.Result.Id;
            }


            // TargetFieldId stays at its default because these sorts are not tied to a target
            // field.
            DashboardItemSortRepositoryModel sort = new()
            {
                SortType = sortProperties.SortType,
                DashboardItemFieldId = dashboardItemFieldId,
                TargetFieldId = default,
                IsTargetRelated = false,
            };
            var operationSort = await _dashboardItemSortRepository.CreateAsync(sort, cToken);
            // The data settings need the id the repository returned for the new sort, so they are
            // created right after it, once per sort.
            if (isOperationsRequiredWithDashboardItemDataSettings)
            {
                var operationDataSettings = await CreateDashboardItemDataSettingsAsync(operationSort.Id, dashboardItemFieldId, sortProperties, graphType, cToken);
                if (operationDataSettings.Status == StatusOperation.Error)
                    return OperationResult.Error(operationDataSettings.Exception);
            }
        }

        scope.Complete();
        return OperationResult.Success();
    }

    /// <summary>
    /// Creates a <see cref="IDataSettingsRepositoryModel"/> for the provided <see cref="ISortProperties"/> and stores it in the associated repository.
    /// </summary>
    /// <param name="sortId">Id of <see cref="ISortProperties"/>.</param>
    /// <param name="dashboardItemFieldId">Id of <see cref="IFieldRepositoryModel"/> that the <see cref="ISortProperties"/> is associated with.</param>
    /// <param name="sortProperties">The sort properties for which to create DataSettings settings.</param>
    /// <param name="graphType">The graph type.</param>
    /// <returns>An <see cref="OperationResult"/> indicating the status of the operation.</returns>
    private async Task<OperationResult> CreateDashboardItemDataSettingsAsync(int sortId, int dashboardItemFieldId, ISortProperties sortProperties, GraphType graphType, CancellationToken cToken = default)
    {
        // A pivot table gets pivot settings only when the sort is IPivotSortSettings, and a kpi
        // gets card settings. Any other case, including a pivot table with plain sort properties,
        // throws NotSupportedException, which leaves the caller's transaction uncompleted so it
        // rolls back.
        IDataSettingsRepositoryModel dataSettings = graphType switch
        {
            GraphType.pivot_table when sortProperties is IPivotSortSettings ps2 => new PivotDataSettingsRepositoryModel
            {
                SortId = sortId,
                Key = ps2.Key,
                ApplyFor = (int)ps2.ApplyFor,
                SortingColumnStack = ps2.SortingColumnStack,
                DashboardItemFieldId = dashboardItemFieldId,
            },
            GraphType.kpi => new KpiDataSettingsRepositoryModel
            {
                CardSortId = sortId,
                DashboardItemFieldId = dashboardItemFieldId,
            },
            _ => throw new NotSupportedException($"GraphType {graphType} is not supported in this context.")
        };

        var result = await _dashboardItemBaseDataSettingsRepository.CreateAsync(dataSettings, cToken);
        return result.Status == StatusOperation.Error ? OperationResult.Error(result.Exception) : OperationResult.Success();


    }

    /// <summary>
    /// Scans the fields in order and returns the first one SortPropertiesComparer considers equal
    /// to the sort; a null sort yields false with id 0.
    /// </summary>
    private bool TryGetDashboardItemFieldIdForSort(ISortProperties sortProperties, IReadOnlyList<IFieldRepositoryModel> fields, out int dashboardItemFieldId)
    {
        dashboardItemFieldId = 0;
        if (sortProperties is not null)
        {
            foreach (var item in fields)
            {
                if (SortPropertiesComparer.Equals(sortProperties, item) == true)
                {
                    dashboardItemFieldId = item.Id;
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// The exact key "common" (case-sensitive) has no target and gives null. Any other key is
    /// stripped of its prefix and looked up, and the dictionary indexer throws KeyNotFoundException
    /// when the key is missing.
    /// </summary>
    private static int? GetTargetId(string key, IDictionary<string, int> mapping)
    {
        return string.Equals(key, "common", StringComparison.Ordinal)
                ? null
                : mapping[key.GetFlatDataKeyWithoutPrefix()];

    }

    private async Task<IFieldRepositoryModel> MapToRepositoryModelAsync(ISortProperties sortProperties, int dashboardItemId, CancellationToken cToken = default)
    {
        // Formula measures map through their own mapper. Everything else is cast to
        // SortDimensionProperties, so a type that is neither reaches the dimension mapper as null.
        IFieldRepositoryModel fieldModel = sortProperties is SortMeasureFormulaProperties formula
            ? formula.MapToIFieldRepositoryModel()
            : (sortProperties as SortDimensionProperties).MapToDimensionRepositoryModel();

        FillSystemFields(fieldModel, dashboardItemId);
        return fieldModel;
    }

    private static void FillSystemFields(IFieldRepositoryModel field, int dashboardItemId)
    {
        field.IsSystem = true;
        field.DashboardItemId = dashboardItemId;
        // Uses a fresh GUID in its 32-character lowercase hex form without hyphens, giving each
        // created system field its own flat data key.
        field.FlatDataKey = Guid.NewGuid().ToString().Replace("-", string.Empty, StringComparison.Ordinal).ToLower();
        // Measure fields also get MeasureType.Auto.
        if (field is IMeasureRepositoryModel m)
            m.MeasureType = MeasureType.Auto;
    }

    private async Task<IEnumerable<DashboardItemSortRepositoryModel>?> GetFilteredExistsSortsAsync(OperationResult<List<DashboardItemSortRepositoryModel>> operationSort, bool includeFieldIds, CancellationToken cToken)
    {
        // NotFound means there are no sorts, so there is nothing to filter.
        if (operationSort.Status == StatusOperation.NotFound)
            return Enumerable.Empty<DashboardItemSortRepositoryModel>();

        var fieldIds = operationSort.Result.Select(x => x.DashboardItemFieldId).ToArray();
        var operationSettings = await _dashboardItemBaseDataSettingsRepository.GetAllWhereAsync(new FieldSettingsRepositoryFilter
        {
            DashboardIFieldId = new PropertyFilter<int> { ContainsIn = fieldIds }
        }, cToken);

        // If the settings query does not succeed, the set stays empty, so includeFieldIds true
        // keeps no sorts and false keeps all of them.
        HashSet<int> fieldIds2 = new();
        if (operationSettings.Status == StatusOperation.Success)
        {

            fieldIds2 = operationSettings.Result.Where(x => x is KpiDataSettingsRepositoryModel).Select(x => x.DashboardItemFieldId).ToHashSet();
        }

        // includeFieldIds picks which side of the split is returned: sorts whose field has KPI
        // settings, or the rest. For example, with sorts on fields 3 and 4 and KPI settings only
        // on 4, true returns the sort on 4 and false returns the sort on 3.
        return operationSort.Result.Where(x => includeFieldIds ? fieldIds2.Contains(x.DashboardItemFieldId) : !fieldIds2.Contains(x.DashboardItemFieldId));
    }
}
