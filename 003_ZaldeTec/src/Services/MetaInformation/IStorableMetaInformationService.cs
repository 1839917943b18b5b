/*
 * Extends meta information reading with storage: deciding whether to save, saving, deleting and
 * checking existence.
 */
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.Operations;

namespace ZaldeTec.Services.MetaInformation;

public interface IStorableMetaInformationService<T> : IMetaInformationService<T>
{
    /// <summary>
    /// Decides by ETL table id, while the other members take a dataset id.
    /// </summary>
    public Task<bool> ShouldMetaInformationBeSavedAsync(int etlTableId, CancellationToken cToken);

    public Task<IOperationResult<T>> SaveMetaInformationAsync(int dataSetId, CancellationToken cToken);

    public Task DeleteMetaInformationAsync(int datasetId, CancellationToken cancellationToken);

    public Task<bool> ExistMetaInformationAsync(int datasetId, CancellationToken cancellationToken);
}
