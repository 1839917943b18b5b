/*
 * Creates, updates, deletes and queries the fields of dashboard items. It also repoints fields
 * from one data set field id to another.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.RepositoryModel.Interface;
using ZaldeTec.Services.RepositoryService.DashboardItemFieldService;

namespace ZaldeTec.Services.Interfaces.RepositoryService;

public interface IDashboardItemFieldService
{
    /// <summary>
    /// Saves a whole applied set from one service model and returns the resulting list; create and
    /// update handle a single field.
    /// </summary>
    Task<OperationResult<List<IFieldRepositoryModel>>> SaveAppliedDashboardItemFieldAsync(
        DashboardItemFieldServiceModel model, CancellationToken cToken = default);

    Task<OperationResult<IFieldRepositoryModel>> CreateDashboardItemFieldAsync(
        DashboardItemSingleFieldServiceModel field, CancellationToken cToken = default);

    Task<OperationResult<IFieldRepositoryModel>> UpdateItemFieldAsync(DashboardItemSingleFieldServiceModel field,
        CancellationToken cToken = default);

    Task<OperationResult> DeleteFieldAsync(int fieldId, CancellationToken cToken = default);

    Task<OperationResult<List<IFieldRepositoryModel>>> GetAllWhereAsync(DashboardItemFieldRepositoryFilter filter,
        CancellationToken cToken = default);

    Task<OperationResult> UpdateDataSetFieldIdAsync(
        int oldDataSetFieldId, 
        int newDataSetFieldId,
        CancellationToken cToken = default);

    /// <summary>
    /// Overload of the repointing call above that adds an application id.
    /// </summary>
    Task<OperationResult> UpdateDataSetFieldIdAsync(
        int oldDataSetFieldId, 
        int newDataSetFieldId,
        int applicationId,
        CancellationToken cToken = default);

    /// <summary>
    /// The cancellation token has no default here, unlike the other members, and the list entries
    /// are nullable.
    /// </summary>
    Task<IReadOnlyList<IFieldRepositoryModel?>> GetDashboardItemFieldsByDashboardIdAsync(
        int dashboardId, CancellationToken cToken);
}
