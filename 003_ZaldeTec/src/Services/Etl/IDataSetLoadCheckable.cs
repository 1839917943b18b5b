/*
 * Checks whether an ETL table's data set counts as loaded. The transformation check and the
 * query-change check are opt-in flags that default to false.
 */
using ZaldeTec.Database.Entities.ETL;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Services.Etl;

public interface IDataSetLoadCheckable {
    Task<bool> CheckDataSetLoadedAsync(EtlTable etlTable, bool optionalChecksResult, bool checkTransformations = false, bool checkDataSetQueryChanged = false, CancellationToken cToken = default);
}
