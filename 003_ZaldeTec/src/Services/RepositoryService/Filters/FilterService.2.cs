/*
 * Resolves which filter groups apply to a report for a user, and removes stored filters tied to
 * deleted dataset fields. GetFiltersForUserAsync picks one source: a bookmark when its id is
 * nonzero, otherwise the user's own filters, otherwise the report's application filters.
 * GetAppliedFiltersAsync then keeps only filters whose dataset field the caller may read and that
 * are not marked deleted, and drops groups left empty. RemoveFiltersAsync clears matching filters
 * from the user, application and bookmark stores in that order, one awaited delete at a time.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.ResourcesAuth;
using ZaldeTec.Models.Enums;
using ZaldeTec.Repositories.Implementation.Filters;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Services.Extensions.ServiceModel;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.Services.ServiceModel;
using System.Security.Claims;
using System;

namespace ZaldeTec.Services.RepositoryService.Filters
{
    public sealed class FilterService : IFilterService
    {
        /// <summary>
        /// Used only to read a bookmark's filters in GetFiltersForUserAsync.
        /// </summary>
        private readonly IFilterBookmarkServices _bookmarkServices;
        private readonly IUserFilterService _userFilterService;
        private readonly IApplicationFilterService _applicationFilterService;
        private readonly IResourceService _resourceService;
        /// <summary>
        /// Used only in RemoveFiltersAsync, to find and delete bookmark filters.
        /// </summary>
        private readonly IFilterBookmarkServices _filterBookmarkServices;

        public FilterService(IFilterBookmarkServices bookmarkServices, 
            IUserFilterService userFilterService, 
            IApplicationFilterService applicationFilterService,
            IResourceService resourceService,
            IFilterBookmarkServices filterBookmarkServices)
        {
            _bookmarkServices = bookmarkServices;
            _userFilterService = userFilterService;
            _applicationFilterService = applicationFilterService;
            _resourceService = resourceService;
            _filterBookmarkServices = filterBookmarkServices;
        }

        /// <summary>
        /// Метод для получения применённых фильтров для отчета
        /// </summary>
        /// <param name="applicationId">Идентификатор отчета</param>
        /// <param name="filterBookmarkId">Идентификатор фильтра</param>
        /// <param name="userId">Идентификатор пользователя</param>
        public async Task<OperationResult<List<FilterGroupServiceModel>>> GetAppliedFiltersAsync(int applicationId, int filterBookmarkId, string userId, 
            ClaimsPrincipal user, CancellationToken cToken = default)
        {
            // Error and NotFound from the source lookup are passed straight back to the caller.
            var operationGetFilterForUser = await GetFiltersForUserAsync(applicationId, filterBookmarkId, userId, cToken);
            
                switch (operationGetFilterForUser.Status) {
                    
                    case StatusOperation.Error: return OperationResult.Error(operationGetFilterForUser.Exception);
                    case StatusOperation.NotFound: return OperationResult.NotFound();
                    default:
                        // Collects one field id per filter across all groups, so duplicates are
                        // possible; a single access check for the whole set avoids one call per
                        // filter.
                        var filterGroupIds = operationGetFilterForUser.Result!.SelectMany(s => s.FilterList).Select(s => s.DimensionFilters.DataSetFieldId).ToList();
                        var hasAccessToDataSetField = await _resourceService.GetAccessibleResourcesAsync(user, ResourceType.DataSet, filterGroupIds, ZaldeTecOperations.Read, cToken);

                        var result = new List<FilterGroupServiceModel>();
                        foreach (var filterGroup in operationGetFilterForUser.Result!)
                        {
                            var filters = new List<FilterServiceModel>();
                            foreach (var item in filterGroup.FilterList)
                            {
                                // For example, a group with filters on fields 5 and 7, where only
                                // field 5 is readable, keeps just the field 5 filter; a deleted
                                // field's filter is dropped even if it is readable.
                                if (hasAccessToDataSetField.Contains(item.DimensionFilters.DataSetFieldId) && !item.DimensionFilters.IsDeleted)
                                {
                                    filters.Add(item);
                                }
                            }

                            // A group with no surviving filters is left out, so the method can
                            // succeed with an empty list rather than returning NotFound.
                            if (filters != null && filters.Count > 0)
                            {
                                result.Add(new FilterGroupServiceModel(filters));
                            }
                        }
                            // The list becomes the successful result through a conversion to
                            // OperationResult.
                            return result;
                }
        }
        //Удаление фильтров по удаленным полям DataSet'ов
        public async Task RemoveFiltersAsync(int appId, int[] removedDataSetsFields)
        {
            // An empty array returns before any query runs; the array itself must not be null, or
            // reading Length throws.
            if (removedDataSetsFields.Length == 0) { return; }
            //в репорт фильтрах
            var reportFilters = await _userFilterService.GetAllWhereAsync(new UserFiltersRepositoryFilter()
            {
				ApplicationId = new PropertyFilter<Int32> { Equal = appId },
				DataSetFieldId = new PropertyFilter<Int32> { ContainsIn = removedDataSetsFields }
			});
            // The lookup's status is not inspected; only a null Result skips the loop.
            if(reportFilters.Result != null)
            {
                foreach (var item in reportFilters.Result)
                {
                    // Deletes run one after another; if one throws, the later application and
                    // bookmark cleanup does not run.
                    await _userFilterService.DeleteUserFiltersAsync(item.FilterId);
                }
            }

            var applicationFilters = await _applicationFilterService.GetAllWhereAsync(new ApplicationFilterRepositoryFilter()
            {
                ApplicationId = new PropertyFilter<Int32> { Equal = appId },
                DataSetFieldId = new PropertyFilter<Int32> { ContainsIn = removedDataSetsFields }
            });

            if(applicationFilters.Result != null)
            {
                foreach (var item in applicationFilters.Result)
                {
                    await _applicationFilterService.DeleteApplicationFiltersAsync(item.FilterId);
                }
            }
            
            
            //В фильтрах для букмарков
            var bookMarks = await _filterBookmarkServices.GetAllWhereAsync( new FilterBookmarksRepositoryFilter()
            {
                ApplicationId = new PropertyFilter<Int32> { Equal = appId },
                DataSetFieldId = new PropertyFilter<Int32> { ContainsIn = removedDataSetsFields }
            });

            if (bookMarks.Result != null)
            {
                // Each matching bookmark can hold several filter ids, so they are flattened and
                // each is deleted separately.
                foreach (var item in bookMarks.Result.SelectMany(item => item.FilterIdList))
                {
                    await _filterBookmarkServices.DeleteOnlyFilterAsync(item);
                }
            }
           
        }

        private async Task<OperationResult<List<FilterGroupServiceModel>>> GetFiltersForUserAsync(int applicationId, int filterBookmarkId, string userId, CancellationToken cToken = default)
        {
            // Zero means no bookmark was chosen, so the user's or application's filters are used
            // instead.
            if (filterBookmarkId != 0)
            {
                var operationBookmarkFilter = await _bookmarkServices.GetBookmarkFilterAsync(filterBookmarkId, cToken);
                switch (operationBookmarkFilter.Status)
                {
                    case StatusOperation.Success: return operationBookmarkFilter;
                    case StatusOperation.Error: return OperationResult.Error(operationBookmarkFilter.Exception);
                    case StatusOperation.NotFound: return OperationResult.NotFound();
                   
                }
            }
            else
            {
                var operationUserFilter = await _userFilterService.GetUserFilterAsync(userId, applicationId, cToken);
                switch (operationUserFilter.Status)
                {
                    case StatusOperation.Success: return operationUserFilter;
                    case StatusOperation.Error: return OperationResult.Error(operationUserFilter.Exception);
                    // With no user filters, the application filters are returned as is, including
                    // their own status.
                    case StatusOperation.NotFound: return await _applicationFilterService.GetApplicationFiltersAsync(applicationId, cToken);
                }
            }
            // Reached when a lookup reports a status other than Success, Error or NotFound.
            return OperationResult.NotFound();
        }
    }
}
