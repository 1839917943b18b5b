using ZaldeTec.Database.Entities;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Services.SubDatasets;

/// <summary>
///     Предоставляет информацию об источнике данных и параметрах датасетов связанных с вложенными датасетами
/// </summary>
public interface ISubDatasetLocator
{
    /// <summary>
    ///     Возвращает источник для родительского вложенного датасета
    /// </summary>
    /// <param name="parentDatasetId">Id вложенного датасета</param>
    Task<DataSource> GetDatasourceAsync(int parentDatasetId,
        CancellationToken cToken = default);

    /// <summary>
    /// Uses the same parent dataset id as GetDatasourceAsync.
    /// </summary>
    Task<List<DataSetParameter>> GetDefaultDatasetParameters(int parentDatasetId,
        CancellationToken cToken = default);

    /// <summary>
    /// Returns the query text of the parent dataset as a string.
    /// </summary>
    Task<string> GetDatasetQueryStringAsync(int parentDatasetId,
        CancellationToken cToken = default);
}
