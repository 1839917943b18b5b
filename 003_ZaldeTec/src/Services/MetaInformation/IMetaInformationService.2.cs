/*
 * Generic contract that loads meta information of type T for a dataset id.
 */
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.Operations;

namespace ZaldeTec.Services.MetaInformation
{
    public interface IMetaInformationService<T>
    {
        Task<IOperationResult<T>> GetMetaInformationAsync(int datasetId, CancellationToken cancellationToken = default);
    }
}
