/*
 * Read-only contract listing data set parameters that match a filter. The list is wrapped in an
 * OperationResult.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.RepositoryModel.DataSet;
using ZaldeTec.Repositories.Implementation.DataSet;

namespace ZaldeTec.Repositories.Interfaces.DataSet;

/// <summary>
/// Data access for data set parameter.
/// </summary>
public interface IDataSetParameterRepository
{
    Task<OperationResult<List<DataSetParameterRepositoryModel>>> GetAllWhereAsync(DataSetParameterRepositoryFilter filter, CancellationToken cToken = default);
}
