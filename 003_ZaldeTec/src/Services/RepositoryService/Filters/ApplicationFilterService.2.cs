/*
 * Keeps the set of dimension filters attached to an application in step with a newly applied set,
 * and reads that set back. The save path loads the application's link rows, then creates, updates
 * or deletes dimension filters through the dimension filter service inside one ambient
 * transaction. New links are written to the application filter repository only after their
 * dimension filters exist. Reads go from link rows to filter ids to grouped filters, with an
 * optional read-access check against the current HTTP user first.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Transactions;
using Microsoft.AspNetCore.Http;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Models.Enums;
using ZaldeTec.Repositories.Implementation.Filters;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.ResourcesAuth;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.Services.ServiceModel;

namespace ZaldeTec.Services.RepositoryService.Filters;

public sealed class ApplicationFilterService : IApplicationFilterService
{
    /// <summary>
    /// Dimension filters hold the filter data; the application filter repository holds only rows
    /// linking an application id to a filter id.
    /// </summary>
    private readonly IDimensionFilterService _dimensionFilterService;
    private readonly IApplicationFilterRepository _applicationFilterRepository;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IResourceService _resourceService;

    public ApplicationFilterService(
        IDimensionFilterService dimensionFilterService,
        IApplicationFilterRepository applicationFilterRepository,
        IHttpContextAccessor httpContextAccessor,
        IResourceService resourceService)
    {
        _dimensionFilterService = dimensionFilterService;
        _applicationFilterRepository = applicationFilterRepository;
        _httpContextAccessor = httpContextAccessor;
        _resourceService = resourceService;
    }

    public async Task<IOperationResult> SaveAppliedApplicationFiltersAsync(List<FilterGroupServiceModel> appliedFilters, int applicationId, CancellationToken cToken = default)
    {
        // The link rows for the application decide whether this is a first save or a merge. This
        // read happens before the transaction scope opens, so it is not part of it.
        var oldFilterApp = await _applicationFilterRepository.GetAllWhereAsync(new ApplicationFilterRepositoryFilter{ApplicationId = new PropertyFilter<int>{Equal = applicationId}}, cToken);

        if (oldFilterApp.Status == StatusOperation.Exception)
            return OperationResult.Error(oldFilterApp.Exception);

        using TransactionScope scope = new (TransactionScopeAsyncFlowOption.Enabled);

        // With no existing links, every applied group is created as is and nothing is compared or
        // deleted.
        if (oldFilterApp.Result == null || oldFilterApp.Result.Count == 0)
        {
            var createAppFilterResult = await CreateApplicationFiltersAsync(appliedFilters, applicationId, cToken);

            if (createAppFilterResult.Status == StatusOperation.Exception)
                return OperationResult.Error(createAppFilterResult.Exception);
        }
        else
        {
            // Loads the dimension filters behind the existing links, so their data set field ids
            // can be matched against the applied filters.
            var oldFilters = await _dimensionFilterService.GetAllWhereAsync(
                new DimensionFiltersRepositoryModelFilter
                {
                    FilterId = new PropertyFilter<int>
                    {
                        ContainsIn = oldFilterApp.Result.Select(s=>s.FilterId).ToArray()
                    }
                }, cToken);

            if (oldFilters.Status == StatusOperation.Exception)
                return OperationResult.Error(oldFilters.Exception);
            
            // Field ids left in this list after the loops belong to filters that were not
            // reapplied. For example, old ids [5, 7] with applied fields 7 and 9 give an update
            // for 7, a create for 9, and 5 left over for deletion.
            var oldFilterIds = oldFilters.Result.Select(s => s.DataSetFieldId).ToList();

            foreach (FilterGroupServiceModel filterGroup in appliedFilters)
            {
                foreach (FilterServiceModel filter in filterGroup.FilterList)
                {
                    // Find returns the matching field id itself, or 0 when there is no match, so
                    // the value is a field id, not a position.
                    int index = oldFilterIds.Find( f => f == filter.DimensionFilters.DataSetFieldId);

                    if (index == default)
                    {
                        var createAppFilterResult = await CreateApplicationFiltersAsync(filter, applicationId, cToken);

                        if (createAppFilterResult.Status == StatusOperation.Exception)
                            return OperationResult.Error(createAppFilterResult.Exception);
                    }
                    else
                    {
                        var updateUserFilterResult = await UpdateUserFilterAsync(filter, applicationId, cToken);

                        if (updateUserFilterResult.Status == StatusOperation.Exception)
                            return OperationResult.Error(updateUserFilterResult.Exception);

                        // Removes one occurrence of the matched field id, so a duplicate of it in
                        // the list would still be deleted later.
                        oldFilterIds.Remove(index);
                    }
                }
            }

            // Each leftover field id is resolved to the first old dimension filter with that
            // field, and that filter is deleted by its Id.
            foreach (var item in oldFilterIds)
            {
                var deleteResult = await DeleteApplicationFiltersAsync(oldFilters.Result.Find(f => f.DataSetFieldId == item).Id, cToken);
                
                if (deleteResult.Status == StatusOperation.Exception)
                    return OperationResult.Error(deleteResult.Exception);
            }
        }
        // Reached only when no step returned an Exception status, so only then is the transaction
        // marked to commit.
        scope.Complete();
        return OperationResult.Success();
    }

    private Task<OperationResult> CreateApplicationFiltersAsync(FilterServiceModel filter, int applicationId, CancellationToken cToken = default)
    {
        // Wraps the single filter as the only filter of one group so it can use the list-based
        // create below.
        List<FilterGroupServiceModel> filters = new()
        {
            new(new() { filter })
        };
        return CreateApplicationFiltersAsync(filters, applicationId, cToken);
    }

    private async Task<OperationResult> CreateApplicationFiltersAsync(List<FilterGroupServiceModel> filters, int applicationId, CancellationToken cToken)
    {
        // The dimension filters are created before any link row, and the link rows read
        // DimensionFilters.Id after this call, so they use whatever Id each filter carries at that
        // point.
        var result = await _dimensionFilterService.CreateFiltersAsync(filters, cToken);
        
        if (result.Status == StatusOperation.Exception)
            return OperationResult.Error(result.Exception);
            
        // One link row is written per filter across all groups. The first failure stops the loop
        // and leaves the remaining filters unlinked.
        foreach (var filter in filters.SelectMany(s=>s.FilterList))
        {
            var filterResult = await _applicationFilterRepository.CreateAsync(
            new ()
            {
                FilterId = filter.DimensionFilters.Id,
                ApplicationId = applicationId
            }, 
            cToken);
            
            if (filterResult.Status == StatusOperation.Exception)
                return OperationResult.Error(filterResult.Exception);
        }
        return OperationResult.Success();
    }

    private async Task<OperationResult> UpdateUserFilterAsync(FilterServiceModel filter, int applicationId, CancellationToken cToken)
    {
        // An Id of 0 means the caller gave no filter id, so it is looked up from the link row that
        // matches this application and data set field.
        if (filter.DimensionFilters.Id == 0)
        {
            var filterResult = await _applicationFilterRepository.GetAllWhereAsync(
                new()
                {
                    ApplicationId = new()
                    {
                        Equal = applicationId
                    },
                    DataSetFieldId = new ()
                    {
                        Equal = filter.DimensionFilters.DataSetFieldId
                    }
                }, 
                cToken);
            
            if (filterResult.Status == StatusOperation.Exception)
                return OperationResult.Error(filterResult.Exception);
            
            // With no matching link, NotFound is returned. The save loop only checks for
            // Exception, so it carries on in that case.
            if (filterResult.Result.FirstOrDefault() == null)
                return OperationResult.NotFound();
            
            // The first matching link's FilterId is used if more than one row matches.
            filter.DimensionFilters.Id = filterResult.Result.FirstOrDefault().FilterId;
        }

        var result = await _dimensionFilterService.UpdateFiltersAsync(filter, cToken);

        // Any status other than Exception, NotFound included, is reported as Success.
        return result.Status switch
        {
            StatusOperation.Exception => OperationResult.Error(result.Exception),
            _ => OperationResult.Success()
        };
    }

    /// <summary>
    /// Deletes the dimension filter by id. No link row is removed here.
    /// </summary>
    public Task<OperationResult> DeleteApplicationFiltersAsync(int filterId, CancellationToken cToken = default) => _dimensionFilterService.DeleteFilterAsync(filterId, cToken);
    public Task<OperationResult> DeleteRangeWhereAsync(DimensionFiltersRepositoryModelFilter filter, CancellationToken cToken = default) => _dimensionFilterService.DeleteRangeWhereAsync(filter, cToken);
    public Task<OperationResult<ApplicationFilterRepositoryModel>> UpdateApplicationFiltersAsync(int id, ApplicationFilterRepositoryModel entity, CancellationToken cToken = default) => _applicationFilterRepository.UpdateAsync(id, entity, cToken);
    public Task<OperationResult<System.Collections.Generic.List<ApplicationFilterRepositoryModel>>> GetAllWhereAsync(ApplicationFilterRepositoryFilter filter, CancellationToken cToken = default) => _applicationFilterRepository.GetAllWhereAsync(filter, cToken);

    public async Task<OperationResult<List<FilterGroupServiceModel>>> GetAppFiltersWithAccessCheckAsync(int appId, CancellationToken cToken = default)
    {
        // The current user must have Read access to the Application resource keyed by the app id
        // as a string before any filters are loaded.
        var resourceAccessible = await _resourceService.IsResourceAccessible(_httpContextAccessor.HttpContext.User, ResourceType.Application, appId.ToString(), ZaldeTecOperations.Read, false, cToken);

        if (!resourceAccessible)
            return OperationResult.AccessDenied();

        return await GetApplicationFiltersAsync(appId, cToken);
    }

    public async Task<OperationResult<List<FilterGroupServiceModel>>> GetApplicationFiltersAsync(int appId, CancellationToken cToken = default)
    {
        var appFilters =
            await _applicationFilterRepository.GetAllWhereAsync(
                new ApplicationFilterRepositoryFilter
                {
                    ApplicationId = new PropertyFilter<int> { Equal = appId}
                }, cToken);
                
        // A NotFound from the link lookup is passed on as NotFound. Any other status that is not
        // Exception goes on to load the linked filters.
        switch (appFilters.Status)
        {
            case StatusOperation.Exception:
                return OperationResult.Error(appFilters.Exception);
            case StatusOperation.NotFound:
                return OperationResult.NotFound();
            default:
                // Passes all linked filter ids in one call. The dimension filter service returns
                // them already grouped.
                var filtersResult = await _dimensionFilterService.GetFilterAsync(appFilters.Result.Select(s => s.FilterId).ToArray(), cToken);
                
                switch (filtersResult.Status)
                {
                    case StatusOperation.Exception:
                        return OperationResult.Error(filtersResult.Exception);
                    // NotFound from the filter load is passed on as is, and any other
                    // non-Exception status returns the grouped filters as Success.
                    case StatusOperation.NotFound:
                        return OperationResult.NotFound();
                    default:
                        return OperationResult.Success(filtersResult.Result);
                }
        }
    }
}
