using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.Implementation.DataSet;
using ZaldeTec.Repositories.RepositoryModel.DataSet;

namespace ZaldeTec.Repositories.Interfaces.DataSet;

/// <summary>
/// Data access for data sets. Through IFieldResolverRepository it also tells whether data set
/// names are taken.
/// </summary>
public interface IDataSetRepository : IFieldResolverRepository
{
    Task<OperationResult<List<DataSetRepositoryModel>>> GetAllWhereAsync(DataSetRepositoryFilter filter, CancellationToken cToken = default);

    Task<OperationResult<DataSetRepositoryModel>> GetByIdAsync(int id, CancellationToken cToken = default);
}
