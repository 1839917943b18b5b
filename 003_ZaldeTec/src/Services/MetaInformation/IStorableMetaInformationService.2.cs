using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.Operations;

namespace ZaldeTec.Services.MetaInformation
{
    /// <summary>
    /// Adds storage to the lookup. ShouldMetaInformationBeSavedAsync is keyed by ETL table id,
    /// while the other members are keyed by dataset id.
    /// </summary>
    public interface IStorableMetaInformationService<T> : IMetaInformationService<T>
    {
        /// <summary>
        /// Check if meta information should be saved in database, if meta information is already exist in database it returns false.
        /// </summary>
        /// <param name="etlTableId">EtlTable for which meta information will be checked</param>
        /// <param name="cToken">CancelationToken</param>
        /// <returns>False if meta information is already exist in db or could not be created; True if meta information should be saved in db</returns>
        Task<bool> ShouldMetaInformationBeSavedAsync(int etlTableId, CancellationToken cToken);
    
        /// <summary>
        /// Save meta information about dataset in database.
        /// </summary>
        /// <param name="dataSetId">DataSet parameter id</param>
        /// <param name="cToken">Cancelation Token</param>
        /// <returns>Operation result holding the saved meta information data.</returns>
        Task<IOperationResult<T>> SaveMetaInformationAsync(int dataSetId, CancellationToken cToken);

        /// <summary>
        /// Returns a plain Task, so there is no result to inspect.
        /// </summary>
        Task DeleteMetaInformationAsync(int datasetId, CancellationToken cancellationToken);

        /// <summary>
        /// Existence check by dataset id. It is separate from the save check, which takes an ETL
        /// table id.
        /// </summary>
        Task<bool> ExistMetaInformationAsync(int datasetId, CancellationToken cancellationToken);
    }
}
