using ZaldeTec.Core.Query;
using ZaldeTec.DTOs.ModelDTOs;
using ZaldeTec.ViewModels;

namespace ZaldeTec.Services.Interfaces.AppModels;

/// <summary>
/// Стратегия для извлечения DataSet (i) из модели для последующей их замены.
/// </summary>
public interface IStrategyForGettingDataSetsForReplace
{
    /// <summary>
    /// It has no model or paging arguments, so each strategy instance must already hold them.
    /// </summary>
    Task<PagedList<DataSetForReplace>> GetDataSetsForReplaceInModelAsync(
        CancellationToken cToken = default);
}
