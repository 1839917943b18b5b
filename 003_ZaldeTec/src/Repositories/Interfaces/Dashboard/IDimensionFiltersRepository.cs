using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.Implementation.Filters;

namespace ZaldeTec.Repositories.Interfaces.Dashboard;

/// <summary>
/// Data access for dimension filters.
/// </summary>
public interface IDimensionFiltersRepository :
    IUpdateRepositoryModel<DimensionFilterRepositoryModel, int, DimensionFilterRepositoryModel>,
    ICreateRepositoryModel<DimensionFilterRepositoryModel, int, DimensionFilterRepositoryModel>,
    IDeleteRepositoryByIdWithoutOutput<int>,
    IDeleteRangeWhereRepository<DimensionFiltersRepositoryModelFilter>,
    IWhereFilterRepositoryCollection<DimensionFiltersRepositoryModelFilter, int, List<DimensionFilterRepositoryModel>>
{
}
