/*
 * Manages the filter groups applied to a dashboard item: saving, reading, deleting and duplicating
 * them. The item repository stores link rows that pair a DashboardItemId with a FilterId, while
 * the dimension filter service owns the filters and the join relations between them. Saving loads
 * the linked filters and compares them with the incoming ones. Matches are reused, the rest are
 * created, join relations are rewritten and unmatched filters are deleted, all under one
 * transaction. Duplication reads each original item's groups, copies every filter and saves the
 * copies under the new item through the same save path.
 */
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Repositories.Implementation.Filters;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.RepositoryService.Filters;
using ZaldeTec.Services.ServiceModel;

namespace ZaldeTec.Services.RepositoryService.Filters
{
    public sealed class DashboardItemFilterService : IDashboardItemFilterService
    {
        /// <summary>
        /// Reads and creates the link rows between dashboard items and filter ids; it does not hold
        /// the filter definitions.
        /// </summary>
        private readonly IDashboardItemFilterRepository _dashboardItemFilterRepository;
        /// <summary>
        /// Owns the filter definitions: lookup, creation, join relations and deletion by id or by
        /// id set.
        /// </summary>
        private readonly IDimensionFilterService _dimensionFilterService;
        /// <summary>
        /// Supplies the transaction that save wraps around its creates, join updates and deletes.
        /// </summary>
        private readonly ITransactionManager<ZaldeTecDatabaseContext> _transactionManager;

        public DashboardItemFilterService(
            IDashboardItemFilterRepository dashboardItemFilterRepository,
            IDimensionFilterService dimensionFilterService,
            ITransactionManager<ZaldeTecDatabaseContext> transactionManager)
        {
            _dashboardItemFilterRepository = dashboardItemFilterRepository;
            _dimensionFilterService = dimensionFilterService;
            _transactionManager = transactionManager;
        }

        /// <summary>
        /// Persists applied dashboard item filters to the database,
        /// reconciling the full filter tree in one pass.
        ///
        /// Reconciliation strategy per filter group:
        ///   1. Try to match each incoming filter to an existing DB filter by
        ///      DataSetFieldId + FilterType + Values (order-sensitive).
        ///      - Match found  → reuse DB Id (no insert needed)
        ///      - No match     → insert as new filter
        ///   2. Update the join chain: first filter has no join, each subsequent
        ///      filter gets an UPDATE based on its JoinType.
        ///   3. Delete any DB filters that were not matched by any incoming filter.
        ///
        /// All operations run inside a single explicit transaction.
        /// Falls back to clear everything when appliedFilters is null or empty.
        /// </summary>
        public async Task<IOperationResult> SaveAppliedDashboardItemFiltersAsync(
            List<FilterGroupServiceModel> appliedFilters,
            int dashboardItemId,
            CancellationToken cToken = default)
        {
            // Loads the link rows for this item to find which filter ids it currently owns.
            var existingFiltersResult = await _dashboardItemFilterRepository.GetAllWhereAsync(
                new DashboardItemFilterRepositoryFilter
                {
                    DashboardItemId = new PropertyFilter<int> { Equal = dashboardItemId }
                }, cToken);

            var allExistingFilterIds = new List<int>();

            // Only Success adds ids. NotFound leaves the list empty, Exception ends the call, and
            // any other status also leaves the list empty.
            switch (existingFiltersResult.Status)
            {
                case StatusOperation.Success:
                    allExistingFilterIds.AddRange(existingFiltersResult.Result.Select(s => s.FilterId));
                    break;
                case StatusOperation.Exception:
                    return OperationResult.Error(existingFiltersResult.Exception);
                case StatusOperation.NotFound:
                    // No existing filters — handled below, not an error
                    break;
            }

            // Null and an empty list mean the same thing: the item should end up with no filters.
            bool shouldClearAll = appliedFilters == null || appliedFilters.Count == 0;

            // Nothing to save and nothing to delete — fast path
            if (shouldClearAll && existingFiltersResult.Status == StatusOperation.NotFound)
            {
                return OperationResult.Success();
            }

            // Null becomes an empty list so the reconcile loop can run. With existing filters and
            // no input, every existing id stays in remainingDBFilterIds and is deleted in step 3.
            appliedFilters ??= [];

            // Loads the full definitions of the linked filters so incoming filters can be matched
            // on field, type and values.
            var existingDbFilters = await _dimensionFilterService.GetAllWhereAsync(
                new DimensionFiltersRepositoryModelFilter
                {
                    FilterId = new PropertyFilter<int>
                    {
                        ContainsIn = allExistingFilterIds.ToArray()
                    }
                }, cToken);

            // Starts as every existing filter id and shrinks as matches are found. Whatever is
            // left at the end is deleted.
            var remainingDBFilterIds = new List<int>(existingDbFilters.Select(s => s.Id));

            // The name suggests an outer transaction can be reused. CommitIfNotNullAsync lets that
            // case skip the commit here. An early error return also skips the commit.
            await using var transaction = await _transactionManager.BeginTransactionIfNotExistsAsync(cToken);

            // No existing DB filters — create all incoming filters for this item
            if (existingDbFilters.Count == 0)
            {
                // When no filter definitions were found, every incoming group is created in one
                // call and no join updates are issued from here.
                if (appliedFilters is { Count: > 0 })
                {
                    var createResult = await CreateDashboardItemFilterAsync(appliedFilters, dashboardItemId, cToken);
                    if (createResult.Status == StatusOperation.Exception)
                    {
                        return OperationResult.Error(createResult.Exception);
                    }
                }
            }
            else
            {
                // Normal path — reconcile incoming filters against existing DB filters
                var matchedExistingFilterIds = new HashSet<int>();

                // Step 1 & 2: Upsert each group and its filters, then update join chain
                foreach (var filterGroup in appliedFilters)
                {
                    foreach (var filter in filterGroup.FilterList)
                    {
                        // Try to find a matching existing DB filter
                        var matchingExisting = existingDbFilters.Find(
                            existFilter =>
                                !matchedExistingFilterIds.Contains(existFilter.Id)
                                && existFilter.DataSetFieldId == filter.DimensionFilter.DataSetFieldId
                                && filter.DimensionFilter.FilterType == existFilter.FilterType
                                && filter.DimensionFilter.Values.SequenceEqual(existFilter.Values));

                        if (matchingExisting is null)
                        {
                            // No match — INSERT as a new filter
                            var createResult = await CreateDashboardItemFilterAsync(filter, dashboardItemId, cToken);
                            if (createResult.Status == StatusOperation.Exception)
                            {
                                return OperationResult.Error(createResult.Exception);
                            }
                            // No need to add to remainingDBFilterIds — it never existed in DB
                        }
                        else
                        {
                            // Match found — reuse DB Id (no INSERT needed)
                            filter.DimensionFilter.Id = matchingExisting.Id;
                            matchedExistingFilterIds.Add(matchingExisting.Id);
                            remainingDBFilterIds.Remove(matchingExisting.Id);
                        }
                    }

                    // Update join chain using resolved DB Ids
                    // First filter in each group is the chain root — no join to update
                    for (var i = 1; i < filterGroup.FilterList.Count; i++)
                    {
                        var current = filterGroup.FilterList[i];
                        var previous = filterGroup.FilterList[i - 1];

                        await _dimensionFilterService.UpdateFiltersRelationAsync(
                            previous.DimensionFilter.Id,
                            current.DimensionFilter.Id,
                            current.JoinType,
                            cToken);
                    }
                }

                // Step 3: Delete any DB filters not referenced by any incoming filter
                foreach (var filterId in remainingDBFilterIds)
                {
                    await DeleteDashboardItemFiltersAsync(filterId, cToken);
                }
            }

            // Commits only when all creates, join updates and deletes succeeded. Every exception
            // path returns before this line.
            await transaction.CommitIfNotNullAsync(cToken);

            return OperationResult.Success();
        }

        /// <summary>
        /// Returns the item's filters rebuilt into groups. It gives NotFound when the item has no
        /// links or when the ids resolve to no filters.
        /// </summary>
        public async Task<OperationResult<List<FilterGroupServiceModel>>> GetDashboardItemFilterAsync(
            int dashboardItemId,
            CancellationToken cToken = default)
        {
            var existingFilterResult = await _dashboardItemFilterRepository.GetAllWhereAsync(
                new DashboardItemFilterRepositoryFilter
                {
                    DashboardItemId = new PropertyFilter<int>
                    {
                        Equal = dashboardItemId
                    }
                }, cToken);

            // Success falls through to the lookup. Any status not listed also falls through.
            switch (existingFilterResult.Status)
            {
                case StatusOperation.Exception:
                    return OperationResult.Error(existingFilterResult.Exception);

                case StatusOperation.NotFound:
                    return OperationResult.NotFound();
            }

            // Passes every linked filter id at once. The dimension filter service assembles them
            // into groups.
            var filters = await _dimensionFilterService.GetFilterAsync(
                existingFilterResult.Result.Select(s => s.FilterId).ToArray(),
                cToken);

            if (filters.Count == 0)
            {
                return OperationResult.NotFound<List<FilterGroupServiceModel>>();
            }

            return OperationResult.Success(filters);
        }

        /// <summary>
        /// Wraps one filter in a single-filter group so it can go through the list overload. Its
        /// join to neighbours is set later by the caller's join loop.
        /// </summary>
        private async Task<OperationResult> CreateDashboardItemFilterAsync(
            FilterServiceModel filters,
            int dashboardItemId,
            CancellationToken cToken)
        {
            List<FilterGroupServiceModel> filterGroup = [
                new FilterGroupServiceModel([filters])
            ];

            return await CreateDashboardItemFilterAsync(filterGroup, dashboardItemId, cToken);
        }

        /// <summary>
        /// Creates the filter definitions first, then one link row per filter across all groups.
        /// Link creation stops at the first exception, and any links already created remain in the
        /// open transaction.
        /// </summary>
        private async Task<OperationResult> CreateDashboardItemFilterAsync(
            List<FilterGroupServiceModel> filters,
            int dashboardItemId,
            CancellationToken cToken)
        {
            await _dimensionFilterService.CreateFiltersAsync(
                filters,
                cToken);

            // FilterId comes from DimensionFilter.Id, so this must run after CreateFiltersAsync
            // has assigned Ids.
            foreach (var filter in filters.SelectMany(s => s.FilterList))
            {
                var result = await _dashboardItemFilterRepository.CreateAsync(
                    new DashboardItemFilterRepositoryModel
                    {
                        FilterId = filter.DimensionFilter.Id,
                        DashboardItemId = dashboardItemId
                    },
                    cToken);

                if (result.Status == StatusOperation.Exception)
                {
                    return OperationResult.Error(result.Exception);
                }
            }

            return OperationResult.Success();
        }

        /// <summary>
        /// Deletes the filter definition by id; the link row is not touched here.
        /// </summary>
        private async Task DeleteDashboardItemFiltersAsync(int filterId,
            CancellationToken cToken = default)
        {
            await _dimensionFilterService.DeleteFilterAsync(filterId, cToken);
        }

        /// <summary>
        /// Deletes every filter definition linked to the item in a single id-set delete. Returns
        /// NotFound for any status other than Success or Exception.
        /// </summary>
        public async Task<OperationResult> DeleteRangeWhereAsync(int dashboardItemId,
            CancellationToken cToken = default)
        {
            var getFiltersResult = await _dashboardItemFilterRepository.GetAllWhereAsync(
                new DashboardItemFilterRepositoryFilter
                {
                    DashboardItemId = new PropertyFilter<int>
                    {
                        Equal = dashboardItemId
                    }
                }, cToken);

            switch (getFiltersResult.Status)
            {
                case StatusOperation.Success:
                    await _dimensionFilterService.DeleteRangeWhereAsync(
                        new DimensionFiltersRepositoryModelFilter
                        {
                            FilterId = new PropertyFilter<int>
                            {
                                ContainsIn = getFiltersResult.Result.Select(s => s.FilterId).ToArray()
                            }
                        }, cToken);

                    return OperationResult.Success();

                case StatusOperation.Exception:
                    return OperationResult.Error(getFiltersResult.Exception);

                default:
                    return OperationResult.NotFound();
            }
        }

        /// <summary>
        /// Throws on failure rather than returning a result, and a thrown error stops the remaining
        /// mappings. Keys are original item ids, and values are the new items whose Id receives the
        /// copies.
        /// </summary>
        public async Task DuplicateFilterAsync(
            IReadOnlyDictionary<int, DashboardItem> originalToNewDashboardItemMapping,
            CancellationToken cToken = default)
        {
            ArgumentNullException.ThrowIfNull(originalToNewDashboardItemMapping, nameof(originalToNewDashboardItemMapping));

            if (originalToNewDashboardItemMapping.Count == 0)
            {
                return;
            }

            foreach (var (originalDashboardItemId, newDashboardItem) in originalToNewDashboardItemMapping)
            {
                // Reuses the read path, so an original item with no links or no resolvable filters
                // is skipped through NotFound.
                var existingFilterResult = await GetDashboardItemFilterAsync(originalDashboardItemId, cToken);

                switch (existingFilterResult.Status)
                {
                    case StatusOperation.Success:
                        break;
                    case StatusOperation.NotFound:
                        continue;
                    default:
                        // Any status other than Success or NotFound rethrows the stored exception.
                        throw existingFilterResult.Exception;
                }

                if (existingFilterResult.Result is null || !existingFilterResult.Result.Any())
                {
                    continue;
                }

                // Save writes ids into the models it receives, so new copies are saved instead of
                // the models read from the original item.
                var newFilters = MapNewFilters(existingFilterResult.Result);

                // If the new item has no links yet, save takes the create-all branch. If it
                // already has links, they are reconciled against the copies.
                var saveResult = await SaveAppliedDashboardItemFiltersAsync(
                    newFilters.ToList(), newDashboardItem.Id, cToken);

                if (saveResult.Status == StatusOperation.Exception)
                {
                    throw saveResult.Exception;
                }
            }
        }

        /// <summary>
        /// Keeps group order and filter order, because save derives join relations from each
        /// filter's position in its group.
        /// </summary>
        private static List<FilterGroupServiceModel> MapNewFilters(List<FilterGroupServiceModel> filterGroups)
        {
            var result = new List<FilterGroupServiceModel>();

            foreach (var filterGroup in filterGroups)
            {
                var newFilters = filterGroup.FilterList
                    .Select(filter => filter.DeepCopy())
                    .ToList();

                result.Add(new FilterGroupServiceModel(newFilters));
            }

            return result;
        }
    }
}
