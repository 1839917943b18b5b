/*
 * Lists the transformation view models of one ETL table, found by its id.
 */
using System.Threading.Tasks;
using ZaldeTec.ViewModels.DataSet;
using System.Collections.Generic;
using System.Threading;

namespace ZaldeTec.Services.Etl;

public interface IEtlTransformationsService
{
    Task<List<DataSetTransformationViewModel>> GetTransformationsAsync(int etlTableId, CancellationToken cToken = default);
}
