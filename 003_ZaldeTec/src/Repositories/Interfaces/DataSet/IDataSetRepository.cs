using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.RepositoryModel.DataSet;

namespace ZaldeTec.Repositories.Interfaces.DataSet;

/// <summary>
/// Data access for data set.
/// </summary>
public interface IDataSetRepository
{
    Task<OperationResult<DataSetRepositoryModel>> GetByIdAsync(int id, CancellationToken cToken = default);
}
