/*
 * Supplies a paged list of data sets that can be offered for replacement in a model.
 */
using ZaldeTec.Core.Query;
using ZaldeTec.DTOs.ModelDTOs;

namespace ZaldeTec.Services.Interfaces.AppModels;

public interface IStrategyForGettingDataSetsForReplace
{
    Task<PagedList<DataSetForReplace>> GetDataSetsForReplaceInModelAsync(CancellationToken cToken = default);
}
