/*
 * Wraps an ETL query result together with a query string.
 */
using ZaldeTec.SerializationTypes.Etl;

namespace ZaldeTec.ViewModels.Etl;

public sealed class EtlQueryResultResponse
{
    public EtlQueryResult Data { get; set; }

    public string QueryString { get; set; }
}
