/*
 * Read-only contract that lists data set fields matching a filter, wrapped in an OperationResult.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.RepositoryModel.DataSet;
using ZaldeTec.Repositories.Implementation.DataSet;

namespace ZaldeTec.Repositories.Interfaces.DataSet;

/// <summary>
/// Data access for data set field.
/// </summary>
public interface IDataSetFieldRepository
{
    Task<OperationResult<List<DataSetFieldRepositoryModel>>> GetAllWhereAsync(DataSetFieldRepositoryFilter filter, CancellationToken cToken = default);
}
