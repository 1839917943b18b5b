/*
 * Declares the contract for filters attached to an application. It covers saving and reading
 * applied filter groups as service models, and lower-level querying, updating and deleting of
 * application filter repository records. Saving returns an IOperationResult and the reads return
 * OperationResult lists, while the repository-level members take or return repository models
 * directly.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.Implementation.Filters;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Services.ServiceModel;

namespace ZaldeTec.Services.Interfaces.RepositoryService.Filters;

public interface IApplicationFilterService
{
  Task<IOperationResult> SaveAppliedApplicationFiltersAsync(
    List<FilterGroupServiceModel> appliedFilters,
    int applicationId,
    CancellationToken cToken = default);

  Task<OperationResult<List<FilterGroupServiceModel>>> GetApplicationFiltersAsync(int appId,
    CancellationToken cToken = default);

  Task<OperationResult<List<FilterGroupServiceModel>>> GetAppFiltersWithAccessCheckAsync(int appId,
    CancellationToken cToken = default);

  Task DeleteApplicationFiltersAsync(int filterId, CancellationToken cToken = default);


  /// <summary>
  /// Selects the rows to delete with the dimension filter criteria type, not
  /// ApplicationFilterRepositoryFilter.
  /// </summary>
  Task DeleteRangeWhereAsync(
    DimensionFiltersRepositoryModelFilter filter,
    CancellationToken cToken = default);


  Task<List<ApplicationFilterRepositoryModel>> GetAllWhereAsync(ApplicationFilterRepositoryFilter filter,
    CancellationToken cToken = default);

  Task<ApplicationFilterRepositoryModel> UpdateApplicationFiltersAsync(int id,
    ApplicationFilterRepositoryModel entity, CancellationToken cToken = default);
}
