/*
 * Contract for data transfer job records: they can be listed by filter and created, with no update
 * or delete here. Results are bare models.
 */
using ZaldeTec.Repositories.RepositoryModel.DataSet;
using ZaldeTec.Repositories.Implementation.DataSet;

namespace ZaldeTec.Repositories.Interfaces.DataSet;

/// <summary>
/// Data access for data transfer job info.
/// </summary>
public interface IDataTransferJobInfoRepository
{
    Task<List<DataTransferJobInfoRepositoryModel>> GetAllWhereAsync(DataTransferJobInfoRepositoryFilter filter, CancellationToken cToken = default);

    Task<DataTransferJobInfoRepositoryModel> CreateAsync(DataTransferJobInfoRepositoryModel entity, CancellationToken cToken = default);
}
