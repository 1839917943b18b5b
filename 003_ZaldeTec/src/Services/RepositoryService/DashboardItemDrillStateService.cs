/*
 * Keeps the stored drill-down state of one dashboard item in step with the list of drilled
 * dimensions the caller applies. Saving reads the item's stored states and then opens a single
 * ambient transaction. Inside it, a state is created for each drilled dimension not yet stored,
 * and each stored state missing from the new list is deleted. States are identified by the pair of
 * data-set field id and dashboard item field id. Reads are passed straight to the repository.
 */
using System.Transactions;
using ZaldeTec.Core;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Services.Interfaces.RepositoryService;

namespace ZaldeTec.Services.RepositoryService;

public sealed class DashboardItemDrillStateService : IDashboardItemDrillStateService
{
    private readonly IDashboardItemFieldService _dashboardItemFieldService;
    private readonly IDashboardItemDrillStateRepository _dashboardItemDrillStateRepository;

    public DashboardItemDrillStateService(
        IDashboardItemFieldService dashboardItemFieldService,
        IDashboardItemDrillStateRepository dashboardItemDrillStateRepository)
    {
        _dashboardItemFieldService = dashboardItemFieldService;
        _dashboardItemDrillStateRepository = dashboardItemDrillStateRepository;
    }

    /// <summary>
    /// Pass-through to the repository with the caller's filter.
    /// </summary>
    public Task<OperationResult<List<DrillStateRepositoryModel>>> GetAllWhereAsync(
        DrillStateRepositoryFilter filter,
        CancellationToken cToken = new CancellationToken())
    {
        return _dashboardItemDrillStateRepository.GetAllWhereAsync(filter, cToken);
    }

    public async Task<OperationResult> SaveAppliedDashboardItemDrillStateAsync(
        IEnumerable<DrilledDimensionRepositoryModel> drilledFields,
        int applicationId,
        int dashboardItemId,
        CancellationToken cToken = new CancellationToken()
    )
    {
        var operationGetDbDrillState = await _dashboardItemDrillStateRepository.GetAllWhereAsync(new DrillStateRepositoryFilter
        {
            DashboardItemId = new PropertyFilter<int> { Equal = dashboardItemId }
        }, cToken);

        // A failed read stops the save before any transaction is opened.
        if (operationGetDbDrillState.Status == StatusOperation.Exception)
            return OperationResult.Error(operationGetDbDrillState.Exception);

        // Null or empty input with nothing stored does nothing. Empty input with stored states
        // carries on, and the delete loop below then removes every stored state.
        if (drilledFields == null || !drilledFields.Any())
        {
            if (operationGetDbDrillState.Status == StatusOperation.NotFound)
                return OperationResult.Success();
        }

        // Replacing null with an empty array lets the loops and lookups below run without null
        // checks.
        drilledFields ??= Array.Empty<DrilledDimensionRepositoryModel>();

        // Async flow is enabled so the ambient transaction follows the awaited repository calls.
        // If Complete is never reached, disposing the scope rolls back every create and delete
        // made here.
        using var scope = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled);

        // With nothing stored, every drilled dimension is created without any lookup.
        if (operationGetDbDrillState.Status == StatusOperation.NotFound)
        {
            foreach (var drilledField in drilledFields)
            {
                //Create applied drill state
                var addingDrillStateResult = await _dashboardItemDrillStateRepository.CreateAsync(
                    new DrillStateRepositoryModel
                    {
                        DataSetFieldId = drilledField.DataSetFieldId,
                        DashboardItemId = dashboardItemId,
                        Title = drilledField.Title,
                        DashboardItemFieldId = drilledField.Id
                    },
                    cToken
                );
                // Returning here skips Complete, so inserts made earlier in this call are rolled
                // back.
                if (addingDrillStateResult.Status == StatusOperation.Exception)
                    return addingDrillStateResult.Exception;
            }
        }
        else
        {
            foreach (var drilledField in drilledFields)
            {
                // A stored state matching both ids is left as it is, and its Title is not
                // rewritten.
                var drillState = operationGetDbDrillState.Result.FirstOrDefault(f=>f.DataSetFieldId == drilledField.DataSetFieldId && drilledField.Id == f.DashboardItemFieldId);
                if (drillState == null)
                {
                    //Create applied drill state
                    var addingDrillStateResult = await _dashboardItemDrillStateRepository.CreateAsync(
                        new DrillStateRepositoryModel
                        {
                            DataSetFieldId = drilledField.DataSetFieldId,
                            DashboardItemId = dashboardItemId,
                            Title = drilledField.Title,
                            DashboardItemFieldId = drilledField.Id
                        },
                        cToken
                    );
                    if (addingDrillStateResult.Status == StatusOperation.Exception)
                        return addingDrillStateResult.Exception;
                }
            }

            // Runs after creation and deletes, one by one by id, stored states absent from the new
            // list. Example: with stored (1,10) and (2,20) and incoming (2,20) and (3,30), (3,30)
            // is created, (1,10) is deleted and (2,20) is kept.
            foreach (var dbDrillState in operationGetDbDrillState.Result)
            {
                var updatedField = drilledFields.FirstOrDefault(f=>f.DataSetFieldId == dbDrillState.DataSetFieldId && f.Id == dbDrillState.DashboardItemFieldId);

                if (updatedField == null)
                {
                    //Remove not actual drill state
                    var removingDrillStateResult =
                        await _dashboardItemDrillStateRepository.DeleteByIdAsync(dbDrillState.Id, cToken);
                    if (removingDrillStateResult.Status == StatusOperation.Exception)
                        return OperationResult.Error(removingDrillStateResult.Exception);
                }
            }
        }

        // Reached only when every create and delete succeeded; it marks the transaction to commit
        // when the scope is disposed.
        scope.Complete();

        return OperationResult.Success();
    }
}
