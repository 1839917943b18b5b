/*
 * Stores dimension filters together with the join relations that chain them into groups, and
 * rebuilds those groups when reading them back. CreateFiltersAsync saves each group's filters in
 * order and links every filter after the first to the one before it, using its join type.
 * GetFilterAsync loads filters and relations by id, walks the relations from each chain head into
 * an ordered group, and puts filters with no relation into groups of their own. UpdateFiltersAsync
 * rewrites one filter and the join type of its first relation. The remaining methods pass straight
 * to the filter repository, and every repository error is returned as an OperationResult rather
 * than thrown.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.Implementation.Filters;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.Interfaces.DimensionFitler;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.Services.ServiceModel;
using System.Threading;

namespace ZaldeTec.Services.RepositoryService.Filters;

public sealed class DimensionFilterService : IDimensionFilterService
{
    private readonly IDimensionFiltersRepository _dimensionFiltersRepository;
    private readonly IDimensionFilterRelationshipRepository _dimensionFilterRelationship;

    public DimensionFilterService(IDimensionFiltersRepository dimensionFiltersRepository,
        IDimensionFilterRelationshipRepository dimensionFilterRelationship)
    {
        _dimensionFiltersRepository = dimensionFiltersRepository;
        _dimensionFilterRelationship = dimensionFilterRelationship;
    }

    /// <summary>
    /// Rebuilds filter groups from stored ids. A group is either one relation chain or a single
    /// filter that is not in any chain.
    /// </summary>
    public async Task<OperationResult<List<FilterGroupServiceModel>>> GetFilterAsync(int[] filterIds, CancellationToken cToken = default)
    {
        // A null or empty id array returns NotFound without calling either repository.
        if (filterIds == null || filterIds.Length == 0)
        {
            return OperationResult.NotFound();
        }

        List<DimensionFiltersRepositoryModel>? filterList = null;
        var operationFilter = await _dimensionFiltersRepository.GetAllWhereAsync(
            new DimensionFiltersRepositoryModelFilter
            {
                FilterId = new()
                {
                    ContainsIn = filterIds
                }
            },
            cToken);

        // Only Success and Error are handled here. Any other status leaves filterList null, so the
        // relation query below receives a null id list.
        switch (operationFilter.Status)
        {
            case StatusOperation.Success:
                filterList = operationFilter.Result;
                break;
            case StatusOperation.Error:
                return OperationResult.Error(operationFilter.Exception);
        }

        List<DimensionFilterRelationRepositoryModel>? related = null;

        // The relation lookup uses the ids of the filters that were actually found, not the ids
        // that were requested.
        var operationRelated = await _dimensionFilterRelationship.GetAllWhereAsync(new()
        {
            FilterId = filterList?.Select(s => s.Id).ToList()
        }, cToken);

        switch (operationRelated.Status)
        {
            case StatusOperation.Success:
                related = operationRelated.Result;
                break;
            case StatusOperation.Error:
                return OperationResult.Error(operationRelated.Exception);
        }

        var leftIds = related.Select(s => s.LeftFilterId).ToList();
        var rightIds = related.Select(s => s.RightFilterId).ToList();
        var allFiltersId = filterList?.Select(s => s.Id).ToList();

        // A chain head is a filter that is the left side of some relation but never the right
        // side. With relations (1→2) and (2→3), leftIds is [1,2] and rightIds is [2,3], so only 1
        // starts a walk. Except also drops duplicate heads.
        var standAloneFiltersId = leftIds.Except(rightIds).ToList();

        var filtersGroup = new List<FilterGroupServiceModel>();
        foreach (var filterId in standAloneFiltersId)
        {
            var filters = new List<FilterServiceModel>();

            // If a head is the left side of several relations, First takes only the first one
            // returned.
            var relatedFilters = related.First(f => f.LeftFilterId == filterId);

            // Each pass adds the current relation's left filter with no join and its right filter
            // with the relation's join type. It then moves to the relation whose left side is that
            // right filter, and stops when there is none.
            while (true)
            {
                filters.Add(new FilterServiceModel(
                    filterList.First(f => f.Id == relatedFilters.LeftFilterId),
                    ZaldeTec.Core.Enums.JoinType.None));

                filters.Add(new FilterServiceModel(
                    filterList.First(f => f.Id == relatedFilters.RightFilterId),
                    relatedFilters.JoinType));

                // Removing walked ids from allFiltersId keeps the second loop from putting them
                // into single-filter groups as well.
                allFiltersId.Remove(relatedFilters.LeftFilterId);
                allFiltersId.Remove(relatedFilters.RightFilterId);

                var subNode = related.FirstOrDefault(f => f.LeftFilterId == relatedFilters.RightFilterId);

                if (subNode == null)
                {
                    break;
                }

                relatedFilters = subNode;
            }

            filtersGroup.Add(new FilterGroupServiceModel(filters));
        }

        // Whatever ids are still left, for example filter 4 when only 1, 2 and 3 are related, each
        // become a one-filter group with JoinType.None.
        foreach (var filterId in allFiltersId)
        {
            var filters = new List<FilterServiceModel>
            {
                new FilterServiceModel(
                    filterList.First(f => f.Id == filterId),
                    ZaldeTec.Core.Enums.JoinType.None)
            };

            filtersGroup.Add(new FilterGroupServiceModel(filters));
        }

        return OperationResult.Success(filtersGroup);
    }

    /// <summary>
    /// Filters are created one at a time in list order, because each relation needs the generated
    /// id of the filter created just before it.
    /// </summary>
    public async Task<OperationResult<List<FilterGroupServiceModel>>> CreateFiltersAsync(List<FilterGroupServiceModel> filters, CancellationToken cToken = default)
    {
        foreach (var filterGroup in filters)
        {
            // leftId starts at 0 for each group, so no relation ever links filters from two
            // different groups.
            int leftId = 0;
            for (int filterIndex = 0; filterIndex < filterGroup.FilterList.Count; filterIndex++)
            {
                var filter = filterGroup.FilterList[filterIndex];
                var operationCreateFilter = await _dimensionFiltersRepository.CreateAsync(filter.DimensionFilters, cToken);
                if (operationCreateFilter.Status == StatusOperation.Error)
                {
                    // Rows created earlier in this call are not removed by this method when a
                    // later create fails.
                    return OperationResult.Error(operationCreateFilter.Exception);
                }
                // The generated id is written back into the caller's model, so the returned list
                // is the input list with ids filled in.
                filter.DimensionFilters.Id = operationCreateFilter.Result.Id;

                // The first filter of a group gets no relation, so its JoinType is not stored by
                // this method.
                if (filterIndex > 0 && leftId != 0)
                {
                    // The relation holds the new filter's id, the previous filter's id and this
                    // filter's join type.
                    var relation = new DimensionFilterRelationRepositoryModel(
                        operationCreateFilter.Result.Id,
                        leftId,
                        filter.JoinType);

                    var operationCreateRelationship = await _dimensionFilterRelationship.CreateAsync(relation, cToken);
                    if (operationCreateRelationship.Status == StatusOperation.Error)
                    {
                        return OperationResult.Error(operationCreateRelationship.Exception);
                    }
                }

                leftId = operationCreateFilter.Result.Id;
            }
        }

        return OperationResult.Success(filters);
    }

    /// <summary>
    /// The filter row is always updated. The relation is updated only when its stored join type
    /// differs from the one passed in.
    /// </summary>
    public async Task<OperationResult> UpdateFiltersAsync(FilterServiceModel filter, CancellationToken cToken = default)
    {
        var opFilter = await _dimensionFiltersRepository.UpdateAsync(filter.DimensionFilters.Id, filter.DimensionFilters, cToken);
        if (opFilter.Status == StatusOperation.Error)
        {
            return OperationResult.Error(opFilter.Exception);
        }

        var opRelation = await _dimensionFilterRelationship.GetAllWhereAsync(new DimensionFilterRelationshipRepositoryFilter()
        {
            FilterId = new List<int> { filter.DimensionFilters.Id }
        }, cToken);

        if (opRelation.Status == StatusOperation.Error)
        {
            return OperationResult.Error(opRelation.Exception);
        }

        // Only the first relation returned for this filter id is checked. An empty list means
        // there is no relation to update.
        var relation = opRelation.Result.FirstOrDefault();
        if (relation != null && relation.JoinType != filter.JoinType)
        {
            // The with expression copies the record and changes only JoinType, keeping the
            // relation's ids.
            var opUpdateRelation = await _dimensionFilterRelationship.UpdateAsync(relation.Id, relation with
            {
                JoinType = filter.JoinType
            }, cToken);

            if (opUpdateRelation.Status == StatusOperation.Error)
            {
                return OperationResult.Error(opUpdateRelation.Exception);
            }
        }

        return OperationResult.Success();
    }

    /// <summary>
    /// This method and the ones below forward directly to the filter repository without extra
    /// checks.
    /// </summary>
    public Task<OperationResult> DeleteFilterAsync(int filterId, CancellationToken cToken = default)
    {
        return _dimensionFiltersRepository.DeleteByIdAsync(filterId, cToken);
    }

    public Task<OperationResult> DeleteRangeWhereAsync(DimensionFiltersRepositoryModelFilter filter, CancellationToken cToken = default)
    {
        return _dimensionFiltersRepository.DeleteRangeWhereAsync(filter, cToken);
    }

    public Task<OperationResult<List<DimensionFiltersRepositoryModel>>> GetAllWhereAsync(DimensionFiltersRepositoryModelFilter dimensionFiltersRepositoryModelFilter, CancellationToken cToken = default)
    {
        return _dimensionFiltersRepository.GetAllWhereAsync(dimensionFiltersRepositoryModelFilter, cToken);
    }

    public Task<OperationResult<DimensionFiltersRepositoryModel>> UpdateDimensionFilterAsync(DimensionFiltersRepositoryModel dimensionFilter, CancellationToken cToken = default)
    {
        return _dimensionFiltersRepository.UpdateAsync(dimensionFilter.Id, dimensionFilter, cToken);
    }
}
