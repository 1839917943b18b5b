/*
 * Looks up the data source, the default parameters and the query string of a sub-dataset, each
 * from its parent dataset id.
 */
using ZaldeTec.Models;

namespace ZaldeTec.Services.SubDatasets;

public interface ISubDatasetLocator
{
    Task<DataSource> GetDatasourceAsync(int parentDatasetId, CancellationToken cToken = default);
    Task<List<DataSetParameter>> GetDefaultDatasetParameters(int parentDatasetId, CancellationToken cToken = default);
    Task<string> GetDatasetQueryStringAsync(int parentDatasetId, CancellationToken cToken = default);
}
