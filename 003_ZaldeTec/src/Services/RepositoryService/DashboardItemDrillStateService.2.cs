/*
 * Brings one dashboard item's stored drill state in line with the drilled fields the caller sends.
 * It reads the stored rows first and returns at once when both sides are empty; otherwise all
 * writes run inside one TransactionScope. With nothing stored, every drilled field is created.
 * Otherwise fields are matched to rows on the pair of data-set field Id and dashboard item field
 * Id, pairs not yet stored are created, and rows with no match are deleted.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Services.Interfaces.RepositoryService;
using System.Transactions;

namespace ZaldeTec.Services.RepositoryService;

public sealed class DashboardItemDrillStateService : IDashboardItemDrillStateService
{
    private readonly IDashboardItemFieldService _dashboardItemFieldService;
    private readonly IDashboardItemDrillStateRepository _dashboardItemDrillStateRepository;

    public DashboardItemDrillStateService(IDashboardItemFieldService dashboardItemFieldService, IDashboardItemDrillStateRepository dashboardItemDrillStateRepository)
    {
        _dashboardItemFieldService = dashboardItemFieldService;
        _dashboardItemDrillStateRepository = dashboardItemDrillStateRepository;
    }

    public Task<OperationResult<List<DrillStateRepositoryModel>>> GetAllWhereAsync(DrillStateRepositoryFilter filter, CancellationToken cToken = default)
    {
        return _dashboardItemDrillStateRepository.GetAllWhereAsync(filter, cToken);
    }

    /// <summary>
    /// A null or empty list with stored rows deletes every stored row for the item. Any failure
    /// returns its error before the scope is completed.
    /// </summary>
    public async Task<OperationResult> SaveAppliedDashboardItemDrillStateAsync(IEnumerable<DrilledDimensionRepositoryModel>? drilledFields, int applicationId, int dashboardItemId, CancellationToken cToken = default)
    {
        var operationGetDbDrillState = await _dashboardItemDrillStateRepository.GetAllWhereAsync(new DrillStateRepositoryFilter()
        {
            DashboardItemId = new PropertyFilter<int>()
            {
                Equal = dashboardItemId
            }
        }, cToken);

        if (operationGetDbDrillState.Status == StatusOperation.Error)
        {
            return OperationResult.Error(operationGetDbDrillState.Exception);
        }

        if ((drilledFields == null || drilledFields.Any() == false) && operationGetDbDrillState.Status == StatusOperation.Missing)
        {
            return OperationResult.Success();
        }

        // From here the list is only enumerated, so a null is replaced by an empty array rather
        // than handled as a special case.
        drilledFields ??= Array.Empty<DrilledDimensionRepositoryModel>();

        // Async flow is enabled so the ambient transaction follows the awaits below. Returning
        // early disposes the scope without calling Complete, so the transaction is rolled back
        // rather than committed.
        using var scope = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled);

        if (operationGetDbDrillState.Status == StatusOperation.Missing)
        {
            foreach (var drilledField in drilledFields)
            {
                var operationCreate = await _dashboardItemDrillStateRepository.CreateAsync(new DrillStateRepositoryModel()
                {
                    DataSetFieldId = drilledField.DataSetFieldId,
                    DashboardItemId = dashboardItemId,
                    Title = drilledField.Title,
                    DashboardItemFieldId = drilledField.Id,
                }, cToken);
                if (operationCreate.Status == StatusOperation.Error)
                {
                    // Returns the failed create's exception as the method's result.
                    return operationCreate.Exception!;
                }
            }
        }
        else
        {
            //creating new 
            foreach (var drilledField in drilledFields)
            {
                // The drilled field's Id is compared with the row's DashboardItemFieldId, which
                // matches how it is written on create. An existing pair is left as it is, so a
                // changed Title is not saved.
                var operationCreate = operationGetDbDrillState.Result.FirstOrDefault(f => f.DataSetFieldId == drilledField.DataSetFieldId && drilledField.Id == f.DashboardItemFieldId);
                if (operationCreate == null)
                {
                    var operationCreateResult = await _dashboardItemDrillStateRepository.CreateAsync(new DrillStateRepositoryModel()
                    {
                        DataSetFieldId = drilledField.DataSetFieldId,
                        DashboardItemId = dashboardItemId,
                        Title = drilledField.Title,
                        DashboardItemFieldId = drilledField.Id,
                    }, cToken);
                    if (operationCreateResult.Status == StatusOperation.Error)
                    {
                        return operationCreateResult.Exception!;
                    }
                }
            }

            // Example: with stored pairs (5,1) and (6,2) and a request of (6,2) and (7,3), the
            // method creates (7,3), keeps (6,2) and deletes (5,1).
            foreach (var dbDrillState in operationGetDbDrillState.Result)
            {
                var operationRemove = drilledFields.FirstOrDefault(f => f.DataSetFieldId == dbDrillState.DataSetFieldId && f.Id == dbDrillState.DashboardItemFieldId);
                if (operationRemove == null)
                {
                    //remove
                    var operationRemoveResult = await _dashboardItemDrillStateRepository.DeleteByIdAsync(dbDrillState.Id, cToken);
                    if (operationRemoveResult.Status == StatusOperation.Error)
                    {
                        return OperationResult.Error(operationRemoveResult.Exception);
                    }
                }
            }
        }

        // This line is reached only when every create and delete has succeeded, and it marks the
        // transaction to commit when the scope is disposed.
        scope.Complete();

        return OperationResult.Success();
    }
}
