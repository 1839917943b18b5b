using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Services.Interfaces.RepositoryService;

public interface IFilterService
{
    /// <summary>
    /// Takes both userId and the ClaimsPrincipal. The result is a list of lists of DataConfigItem.
    /// </summary>
    Task<OperationResult<List<List<DataConfigItem>>>> GetAppliedFiltersAsync(int applicationId, int filterBookmarkId,
        string userId, ClaimsPrincipal user, CancellationToken cToken = default);
    
    /// <summary>
    ///     Отбраcывает все фильтры, для конкретный полей из датасета.
    /// </summary>
    /// <param name="appId">Id приложения</param>
    /// <param name="removedDataSetsFields">Id полей из dataset_fields</param>
    Task RemoveFiltersAsync(int appId, int[] removedDataSetsFields);
}
