/*
 * Declares generic reading of dataset meta information of type T, returned as an operation result.
 */
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.Operations;

namespace ZaldeTec.Services.MetaInformation;

public interface IMetaInformationService<T>
{
    public Task<IOperationResult<T>> GetMetaInformationAsync(int datasetId, CancellationToken cancellationToken = default);
}
