/*
 * Runs a QueryBuilder in the context of an EtlTable and returns a QueryResult asynchronously;
 * maxRows defaults to null, passing no row cap.
 */
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes;

namespace ZaldeTec.ETL.Services;

public interface IEtlQueryDataService
{
    Task<QueryResult> GetQueryResultAsync(
        EtlTable etlTable,
        QueryBuilder query,
        int? maxRows = null,
        CancellationToken cToken = default
    );
}
