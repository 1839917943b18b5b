/*
 * Read-only contract listing data source parameters by filter. The list comes back inside an
 * OperationResult.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.RepositoryModel.DataSource;
using ZaldeTec.Repositories.Implementation.DataSource;

namespace ZaldeTec.Repositories.Interfaces.DataSource;

/// <summary>
/// Data access for data source parameter.
/// </summary>
public interface IDataSourceParameterRepository
{
    Task<OperationResult<List<DataSourceParameterRepositoryModel>>> GetAllWhereAsync(DataSourceParameterRepositoryFilter filter,CancellationToken cToken = default);
}
