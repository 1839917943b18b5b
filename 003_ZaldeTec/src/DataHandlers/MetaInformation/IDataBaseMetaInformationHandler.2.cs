using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.Enums;

namespace ZaldeTec.DataHandlers.MetaInformation;
/// <summary>
/// Извлекает информацию о таблице косвенным путем взаимодействия с базой данных
/// </summary>
public interface IDataBaseMetaInformationHandler
{
    /// <summary>
    /// metaInformationType selects the kind of meta information fetched for the given fields. The
    /// result comes back as a stream.
    /// </summary>
    Task<QueryResultStreaming> GetMetaInformationFromDbOrDefaultAsync(EtlTable etlTable,
        ICollection<EtlTableField> fields, MetaInformationType metaInformationType,
        CancellationToken cToken = default);
}
