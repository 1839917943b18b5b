using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Models.ETL;
using ZaldeTec.Models.Enums;
using ZaldeTec.SerializationTypes;

namespace ZaldeTec.DataHandlers.MetaInformation;

/// <summary>
/// Обработчик информации в базе о мета таблице
/// </summary>
public interface IDataBaseMetaInformationHandler
{
    /// <summary>
    /// Возвращает результат выполнения запроса к метаданным.
    /// </summary>
    Task<QueryResultStreaming> GetMetaInformationFromDbOrDefaultAsync(EtlTable etlTable, System.Collections.Generic.ICollection<EtlTableField> fields, MetaInformationType metaInformationType, CancellationToken cToken = default);
}
