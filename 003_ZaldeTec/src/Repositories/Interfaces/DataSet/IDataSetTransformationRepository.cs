/*
 * Read-only contract listing transformations of data sets by filter, with the list wrapped in an
 * OperationResult the caller must check.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.RepositoryModel.DataSet;
using ZaldeTec.Repositories.Implementation.DataSet;

namespace ZaldeTec.Repositories.Interfaces.DataSet;

/// <summary>
/// Data access for data set transformation.
/// </summary>
public interface IDataSetTransformationRepository
{
    Task<OperationResult<List<DataSetTransformationRepositoryModel>>> GetAllWhereAsync(DataSetTransformationRepositoryFilter filter, CancellationToken cToken = default);
}
