/*
 * Declares the contract for dimension filters: fetching filter groups by id, creating, updating
 * and deleting filters, querying and updating dimension filter repository records, and setting how
 * two filters are joined. The service-model members work with FilterGroupServiceModel and
 * FilterServiceModel, while the repository-level members take
 * DimensionFiltersRepositoryModelFilter criteria.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Services.ServiceModel;
using ZaldeTec.Repositories.Implementation.Filters;
using ZaldeTec.Repositories.RepositoryModel;

namespace ZaldeTec.Services.Interfaces.RepositoryService.Filters;

public interface IDimensionFilterService
{
  Task<List<FilterGroupServiceModel>> GetFilterAsync(int[] filterIds, CancellationToken cToken = default);
  Task<List<FilterGroupServiceModel>> CreateFiltersAsync(List<FilterGroupServiceModel> filters, CancellationToken cToken = default);
  Task UpdateFiltersAsync(FilterServiceModel filter, CancellationToken cToken = default);
  Task DeleteFilterAsync(int filterId, CancellationToken cToken = default);

  Task<List<DimensionFilterRepositoryModel>> GetAllWhereAsync(
    DimensionFiltersRepositoryModelFilter dimensionFiltersRepositoryModelFilter,
    CancellationToken cToken = default);

  Task<DimensionFilterRepositoryModel> UpdateDimensionFilterAsync(
    DimensionFilterRepositoryModel dimensionFilter,
    CancellationToken cToken = default);

  Task DeleteRangeWhereAsync(DimensionFiltersRepositoryModelFilter filter,
    CancellationToken cToken = default);

  /// <summary>
  /// Links the left and right filters, given by id, with the given JoinType.
  /// </summary>
  Task UpdateFiltersRelationAsync(int leftFilterId, int rightFilterId, JoinType joinType,
    CancellationToken cToken = default);
}
