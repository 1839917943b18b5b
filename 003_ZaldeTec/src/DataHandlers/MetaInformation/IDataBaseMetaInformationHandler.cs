/*
 * Contract for fetching meta-information about an ETL table's fields as a streamed query result,
 * selected by MetaInformationType.
 */
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Infrastructure.Factories.MetaInformation;
using ZaldeTec.QueryBuilders;
using ZaldeTec.QueryBuilders.Interfaces;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.DataHandlers.MetaInformation
{
    public interface IDataBaseMetaInformationHandler
    {
        /// <summary>
        /// The abstract implementation returns null when the data source, base query or composed
        /// query cannot be obtained.
        /// </summary>
        Task<QueryResultStreaming> GetMetaInformationFromDbOrDefaultAsync(
            EtlTable etlTable,
            ICollection<EtlTableField> fields,
            MetaInformationType metaInformationType,
            CancellationToken cToken = default);
    }
}
