/*
 * Fetches the data set transformation view models for one ETL table, identified by id.
 */
using ZaldeTec.ViewModels.DataSet;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Services.Etl;

public interface IEtlTransformationsService {
    Task<List<DataSetTransformationViewModel>> GetTransformationsAsync(int etlTableId, CancellationToken cToken = default);
}
