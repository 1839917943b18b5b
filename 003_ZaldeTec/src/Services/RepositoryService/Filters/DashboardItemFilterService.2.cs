/*
 * Keeps the saved filters of one dashboard item in step with a set of applied filter groups, reads
 * them back, and deletes them. The repository holds link rows that pair a dashboard item id with a
 * filter id, while the dimension filter service owns the filter records. Saving reads the links
 * first, then the dimension filters they point to, and inside one transaction creates, updates or
 * deletes filters so the stored set matches the applied one. Reading resolves the linked filter
 * ids through the dimension filter service, and range deletion removes the dimension filters
 * behind every link of an item.
 */
using System.Transactions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Repositories.Implementation.Filters;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.Services.ServiceModel;

namespace ZaldeTec.Services.RepositoryService.Filters
{
    public sealed class DashboardItemFilterService
    {
        /// <summary>
        /// Link rows between dashboard items and filter ids; queried by dashboard item id and, for
        /// updates, by data set field id.
        /// </summary>
        private readonly IDashboardItemFilterRepository _dashboardItemFilterRepository;

        /// <summary>
        /// Creates, updates, reads and deletes the dimension filter records that the link rows
        /// point to.
        /// </summary>
        private readonly IDimensionFilterService _dimensionFilterService;

        public DashboardItemFilterService(IDashboardItemFilterRepository dashboardItemFilterRepository, IDimensionFilterService dimensionFilterService)
        {
            _dashboardItemFilterRepository = dashboardItemFilterRepository;
            _dimensionFilterService = dimensionFilterService;
        }

        /// <summary>
        /// Matches stored and applied filters by DataSetFieldId. For example, if stored ids are [5,
        /// 7] and applied filters carry 5 and 9, then 9 is created, 5 is updated, and 7 is deleted.
        /// Returns Success when there is nothing stored and nothing applied.
        /// </summary>
        public async Task<IOperationResult> SaveAppliedDashboardItemFiltersAsync(List<FilterGroupServiceModel> appliedFilters, int dashboardItemId, CancellationToken cToken =default)
        {
            var dbResult = await _dashboardItemFilterRepository.GetAllWhereAsync(new DashboardItemFilterRepositoryFilter()
            {
                DashboardItemId = new PropertyFilter<int>()
                {
                    Equal = dashboardItemId
                }
            }, cToken);

            // Stays empty when the lookup returns NotFound, so the dimension query below then runs
            // with an empty ContainsIn set.
            var currentFiltersIdList = new List<DashboardItemFilterRepositoryModel>();

            // NotFound falls through without returning, because having no stored links is a valid
            // starting point for creating them.
            switch (dbResult.Status)
            {
                case StatusOperation.Success:
                    currentFiltersIdList.AddRange(dbResult.Result); 
                    break;
                case StatusOperation.Error:
                    return OperationResult.Error(dbResult.Exception);
            }

            // Nothing stored and nothing applied means there is no work to do, so no transaction
            // is opened.
            if ((appliedFilters == null || appliedFilters.Count == 0) && dbResult.Status ==
                StatusOperation.NotFound)
            {
                return OperationResult.Success();
            }

            // A null list is treated as empty from here on, so on the update path the loops delete
            // every stored filter.
            appliedFilters ??= new List<FilterGroupServiceModel>();
            
            var dbDimensions = await _dimensionFilterService.GetAllWhereAsync(new DimensionFiltersRepositoryModelFilter()
            {
                FilterId = new PropertyFilter<int>
                {
                    ContainsIn = currentFiltersIdList.Select(s=>s.FilterId).ToArray()
                }
            }, cToken);
            
            // These are the DataSetFieldIds still waiting to be matched. Matched ids are removed
            // in the loop below, and any ids left over are deleted.
            var existingFilterIds = new List<int>();
            
            switch (dbDimensions.Status)
            {
                case StatusOperation.Success:
                    existingFilterIds.AddRange(dbDimensions.Result.Select(s=>s.DataSetFieldId));
                    break;
                case StatusOperation.Error:
                    return OperationResult.Error(dbDimensions.Exception);
            }
            
            // The async flow option keeps the ambient transaction across awaits. Every early
            // return below disposes the scope without calling Complete, which rolls back the work
            // already done.
            using var transaction = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled);
            
            // With no stored links, every applied filter is new, so all groups are created in one
            // call.
            if (dbResult.Status == StatusOperation.NotFound)
            {
                if (appliedFilters != null && appliedFilters.Count > 0)
                {
                    var createResult = await CreateDashboardItemFilterAsync(appliedFilters, dashboardItemId, cToken);

                    if (createResult.Status == StatusOperation.Error)
                    {
                        return OperationResult.Error(createResult.Exception);
                    }   
                }
            }
            else
            {
                // The loop flattens all groups, so group boundaries play no part in matching.
                foreach (var filter in appliedFilters.SelectMany(s=>s.FilterList))
                {
                    var filterResult = existingFilterIds.Find(f => f == filter.DimensionFilters.DataSetFieldId);
                    
                    // Find returns 0 when there is no match, so a filter whose field id is not
                    // stored is created and linked here.
                    if (filterResult == default)
                    {
                        var createResult = await CreateDashboardItemFilterAsync(filter, dashboardItemId, cToken);
                        if (createResult.Status == StatusOperation.Error)
                        {
                            return OperationResult.Error(createResult.Exception);
                        }

                        // Skips the update and the removal below, because a newly created filter
                        // has no entry in existingFilterIds.
                        continue;
                    }
                    
                    var updateResult = await UpdateDashboardItemFilterAsync(filter, dashboardItemId, cToken);
                    if (updateResult.Status == StatusOperation.Error)
                    {
                        return OperationResult.Error(updateResult.Exception);
                    }
                    
                    // Removes only the first matching occurrence, so a duplicate stored field id
                    // stays in the list and is deleted afterwards.
                    existingFilterIds.Remove(filterResult);
                }
                
                foreach (var item in existingFilterIds)
                {
                    // Maps the leftover field id back to the dimension filter record that carries
                    // it and deletes that record by its Id.
                    var deleteResult = await DeleteDashboardItemFiltersAsync(dbDimensions.Result.Find(f=>f.DataSetFieldId == item).Id,cToken);
                                
                    if (deleteResult.Status == StatusOperation.Error)
                    {
                        return OperationResult.Error(deleteResult.Exception);
                    }
                }
            }
            
            // Commits all creates, updates and deletes together, and only after every step has
            // succeeded.
            transaction.Complete();
            return OperationResult.Success();
        }

        /// <summary>
        /// Returns the dimension service's result unchanged. Error or NotFound from the link lookup
        /// is returned before that service is called.
        /// </summary>
        public async Task<OperationResult<List<FilterGroupServiceModel>>> GetDashboardItemFilterAsync(int dashboardItemId, CancellationToken cToken = default)
        {
            var filtersResult = await _dashboardItemFilterRepository.GetAllWhereAsync(new DashboardItemFilterRepositoryFilter()
            {
                DashboardItemId = new PropertyFilter<int>()
                {
                    Equal = dashboardItemId
                }
            }, cToken);

            switch (filtersResult.Status)
            {
                case StatusOperation.Error:
                    return OperationResult.Error(filtersResult.Exception);
                case StatusOperation.NotFound:
                    return OperationResult.NotFound();
            }
            
            var getAppliedFilterResult = await _dimensionFilterService.GetFilterAsync(filtersResult.Result.Select(s=>s.FilterId).ToArray(), cToken);

            return getAppliedFilterResult;
        }

        /// <summary>
        /// Wraps the single filter in a one-group list so that it goes through the same create path
        /// as a batch.
        /// </summary>
        private Task<OperationResult> CreateDashboardItemFilterAsync(FilterServiceModel filters, int dashboardItemId, CancellationToken cToken)
        {
            var filter = new List<FilterGroupServiceModel>
            {
                new(new List<FilterServiceModel>()
                {
                    filters
                })
            };

            return CreateDashboardItemFilterAsync(filter, dashboardItemId, cToken);
        }
        
        /// <summary>
        /// Creates the dimension filters first and then one link row per filter. Each link takes
        /// its FilterId from DimensionFilters.Id as it stands after CreateFiltersAsync returns. The
        /// method stops at the first failed link.
        /// </summary>
        private async Task<OperationResult> CreateDashboardItemFilterAsync(List<FilterGroupServiceModel> filters, int dashboardItemId, CancellationToken cToken)
        {
            var createFiltersResult = await _dimensionFilterService.CreateFiltersAsync(filters, cToken);

            if (createFiltersResult.Status == StatusOperation.Error)
            {
                return OperationResult.Error(createFiltersResult.Exception);
            }
            
            foreach (var filter in filters.SelectMany(s=>s.FilterList))
            {
                var createResult = await _dashboardItemFilterRepository.CreateAsync(new DashboardItemFilterRepositoryModel()
                {
                    FilterId = filter.DimensionFilters.Id,
                    DashboardItemId = dashboardItemId
                }, cToken);

                if (createResult.Status == StatusOperation.Error)
                {
                    return OperationResult.Error(createResult.Exception);
                }
            }

            return OperationResult.Success();
        }

        /// <summary>
        /// Updates the dimension filter behind one applied filter. When the model has no Id, the
        /// method looks it up through the link for this dashboard item and field.
        /// </summary>
        private async Task<OperationResult> UpdateDashboardItemFilterAsync(FilterServiceModel filter, int dashboardItemId, CancellationToken cToken)
        {
            // An Id of 0 is taken to mean that the caller did not supply the stored filter id.
            if (filter.DimensionFilters.Id == 0)
            {
                var dbResult = await _dashboardItemFilterRepository.GetAllWhereAsync(
                    new DashboardItemFilterRepositoryFilter()
                    {
                        DashboardItemId = new PropertyFilter<int>() { Equal = dashboardItemId },
                        DataSetFieldId  = new PropertyFilter<int>() { Equal = filter.DimensionFilters.DataSetFieldId }
                    }, cToken);

                if (dbResult.Status == StatusOperation.Error)
                {
                    return OperationResult.Error(dbResult.Exception);
                }

                // No link for this item and field gives NotFound. The caller treats only Error as
                // a failure, so the loop continues.
                if (dbResult.Result.FirstOrDefault() == null)
                {
                    return OperationResult.NotFound();
                }

                // Writes the found FilterId into the caller's model, so the update below targets
                // the stored record.
                filter.DimensionFilters.Id = dbResult.Result.FirstOrDefault().FilterId;
            }

            var updateResult = await _dimensionFilterService.UpdateFiltersAsync(filter, cToken);
                
            return updateResult.Status == StatusOperation.Error ? OperationResult.Error(updateResult.Exception) : OperationResult.Success();
        }

        /// <summary>
        /// Deletes only the dimension filter record. No link row is touched through
        /// _dashboardItemFilterRepository here.
        /// </summary>
        private Task<OperationResult> DeleteDashboardItemFiltersAsync(int filterId, CancellationToken cToken =default)
        {
           return _dimensionFilterService.DeleteFilterAsync(filterId, cToken);
        }
        
        /// <summary>
        /// Collects the filter ids linked to the item and deletes the matching dimension filters in
        /// one call. Success returns that call's outcome, Error is passed on, and any other lookup
        /// status gives NotFound.
        /// </summary>
        public async Task<OperationResult> DeleteRangeWhereAsync(int dashboardItemId, CancellationToken cToken = default)
        {
            var dbResult = await _dashboardItemFilterRepository.GetAllWhereAsync(
                new DashboardItemFilterRepositoryFilter
                {
                    DashboardItemId = new PropertyFilter<int>
                    {
                        Equal = dashboardItemId
                    }
                }, cToken);

            switch (dbResult.Status)
            {
                case StatusOperation.Success:
                {
                    var deleteFilterResult = await
                        _dimensionFilterService.DeleteRangeWhereAsync(
                            new DimensionFiltersRepositoryModelFilter()
                            {
                                FilterId = new PropertyFilter<int>()
                                {
                                    ContainsIn = dbResult.Result.Select(s => s.FilterId).ToArray()
                                }
                            }, cToken);

                    return deleteFilterResult.Status == StatusOperation.Error ? OperationResult.Error(deleteFilterResult.Exception) : OperationResult.Success();
                }
                case StatusOperation.Error:
                    return OperationResult.Error(dbResult.Exception);
                // Covers NotFound and any other status, so an item with no links reports NotFound
                // and not Success.
                default:
                    return OperationResult.NotFound();
            }
        }
    }
}
