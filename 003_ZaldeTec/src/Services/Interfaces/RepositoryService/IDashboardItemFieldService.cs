/*
 * Declares the operations on fields placed in dashboard items. These cover bulk saving of an
 * item's applied fields, creating, updating and deleting single fields, filtered lookups,
 * repointing to another dataset field, and removing an item's fields. Results use the
 * IFieldRepositoryModel interface. The parameter models are nested in DashboardItemFieldService,
 * which is why that class is imported statically.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.RepositoryModel.Interface;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Services.RepositoryService;
using static ZaldeTec.Services.RepositoryService.DashboardItemFieldService;

namespace ZaldeTec.Services.Interfaces.RepositoryService;

public interface IDashboardItemFieldService
{
    Task<OperationResult<List<IFieldRepositoryModel>>> SaveAppliedDashboardItemFieldAsync(
        DashboardItemFieldServiceModel model,
        CancellationToken cToken = default);

    Task<OperationResult<IFieldRepositoryModel>> CreateDashboardItemFieldAsync(
        DashboardItemSingleFieldServiceModel field,
        CancellationToken cToken = default);

    Task<OperationResult<IFieldRepositoryModel>> UpdateItemFieldAsync(DashboardItemSingleFieldServiceModel field,
        CancellationToken cToken = default);

    Task<OperationResult> DeleteFieldAsync(int fieldId, CancellationToken cToken = default);

    /// <summary>
    /// The only synchronous member, so callers receive the sequence without awaiting.
    /// </summary>
    IEnumerable<IFieldRepositoryModel> GetAllWhereApplicationDataContainer(
        DashboardItemSingleFieldServiceModelFilter filter);

    Task<IEnumerable<IFieldRepositoryModel>> GetAllWhereAsync(DashboardItemFieldRepositoryFilter filter,
        CancellationToken cToken = default);

    /// <summary>
    /// Takes the old and new dataset field ids together with the application id that scopes the
    /// change.
    /// </summary>
    Task<OperationResult> UpdateDataSetFieldIdAsync(int oldDataSetFieldId, int newDataSetFieldId,
        int applicationId, CancellationToken cToken = default);

    /// <summary>
    /// Unlike the other members, this cancellation token has no default and must be passed.
    /// </summary>
    Task<IReadOnlyList<IFieldRepositoryModel>> GetDashboardItemFieldsByDashboardIdAsync(int dashboardId,
        CancellationToken cToken);

    /// <summary>
    /// Removal is keyed only by the dashboard item id, not by a filter object.
    /// </summary>
    Task<OperationResult> DeleteRangeWhereAsync(int dashboardItemId, CancellationToken cToken = default);
}
