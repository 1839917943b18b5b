/*
 * Saves, reads, updates and deletes filters applied to an application. It works with service-model
 * filter groups and repository models.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.Implementation.Filters;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Services.ServiceModel;

namespace ZaldeTec.Services.Interfaces.RepositoryService;

public interface IApplicationFilterService
{
    /// <summary>
    /// Only this save returns the IOperationResult interface; the other members return concrete
    /// OperationResult types.
    /// </summary>
    Task<IOperationResult> SaveAppliedApplicationFiltersAsync(List<FilterGroupServiceModel> appliedFilters, int applicationId,
        CancellationToken cToken = default);
    Task<OperationResult<List<FilterGroupServiceModel>>> GetApplicationFiltersAsync(int appId, CancellationToken cToken = default);
    /// <summary>
    /// Variant of the read above that adds an access check.
    /// </summary>
    Task<OperationResult<List<FilterGroupServiceModel>>> GetAppFiltersWithAccessCheckAsync(int appId, CancellationToken cToken = default);
    Task<OperationResult> DeleteApplicationFiltersAsync(int filterId, CancellationToken cToken = default);
    /// <summary>
    /// Deletes the entries matched by a dimension filter instead of a single id.
    /// </summary>
    Task<OperationResult> DeleteRangeWhereAsync(DimensionFiltersRepositoryModelFilter filter, CancellationToken cToken = default);
    Task<OperationResult<List<ApplicationFilterRepositoryModel>>> GetAllWhereAsync(ApplicationFilterRepositoryFilter filter,
        CancellationToken cToken = default);
    Task<OperationResult<ApplicationFilterRepositoryModel>> UpdateApplicationFiltersAsync(int id, ApplicationFilterRepositoryModel entity,
        CancellationToken cToken = default);
}
