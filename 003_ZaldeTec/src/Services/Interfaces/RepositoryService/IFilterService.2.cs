/*
 * Resolves the filters applied to an application for a given bookmark and user. The user is passed
 * as both an id and a ClaimsPrincipal.
 */
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.Implementation.Filters;
using ZaldeTec.Services.ServiceModel;

namespace ZaldeTec.Services.Interfaces.RepositoryService;

public interface IFilterService
{
    Task<OperationResult<List<FilterGroupServiceModel>>> GetAppliedFiltersAsync(int applicationId,
        int filterBookmarkId, string userId, ClaimsPrincipal user,
        CancellationToken cToken = default);
    /// <summary>
    /// Receives the ids of removed dataset fields and returns a plain Task with no result wrapper.
    /// </summary>
    Task RemoveFiltersAsync(int appId, int[] removedDataSetsFields);
}
