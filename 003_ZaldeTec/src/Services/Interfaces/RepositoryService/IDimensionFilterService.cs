/*
 * Declares the service contract for dimension filters, and every method returns its outcome
 * wrapped in an OperationResult.
 */
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.Implementation.Filters;
using ZaldeTec.Services.ServiceModel;

namespace ZaldeTec.Services.Interfaces.RepositoryService;

public interface IDimensionFilterService
{
    /// <summary>
    /// Takes an array of filter ids and returns the matching filter groups.
    /// </summary>
    Task<OperationResult<List<FilterGroupServiceModel>>> GetFilterAsync(int[] filterIds, CancellationToken cToken = default);

    /// <summary>
    /// Creates the given filter groups and returns them as a list.
    /// </summary>
    Task<OperationResult<List<FilterGroupServiceModel>>> CreateFiltersAsync(List<FilterGroupServiceModel> filters,
        CancellationToken cToken = default);

    Task<OperationResult> UpdateFiltersAsync(FilterServiceModel filter, CancellationToken cToken = default);
    
    Task<OperationResult> DeleteFilterAsync(int filterId, CancellationToken cToken = default);
    
    /// <summary>
    /// Returns repository models rather than service models, selected by a repository filter
    /// object.
    /// </summary>
    Task<OperationResult<List<Repositories.RepositoryModel.DimensionFiltersRepositoryModel>>> GetAllWhereAsync(DimensionFiltersRepositoryModelFilter dimensionFiltersRepositoryModelFilter
        , CancellationToken cToken = default);
    
    Task<OperationResult<Repositories.RepositoryModel.DimensionFiltersRepositoryModel>> UpdateDimensionFilterAsync(
        Repositories.RepositoryModel.DimensionFiltersRepositoryModel dimensionFilter,
        CancellationToken cToken = default);
    
    /// <summary>
    /// Deletes all records that match the filter, rather than deleting a single record by id.
    /// </summary>
    Task<OperationResult> DeleteRangeWhereAsync(DimensionFiltersRepositoryModelFilter filter, CancellationToken cToken = default);
}
