using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Repositories.Implementation.Filters;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.Interfaces.DimensionFitler;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Services.Interfaces.RepositoryService.Filters;
using ZaldeTec.Services.ServiceModel;
using ZaldeTec.Repositories.Extension;
using ZaldeTec.Core.Query;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;


namespace ZaldeTec.Services.RepositoryService.Filters
{
    /// <summary>
    /// Сервис для управления фильтрами измерений (DimensionFilters) и связями между ними.
    /// Позволяет создавать, получать, обновлять и удалять фильтры и их связи.
    /// </summary>
    public sealed class DimensionFilterService : IDimensionFilterService
    {
        private readonly IDimensionFiltersRepository _dimensionFiltersRepository;
        private readonly IDimensionFilterRelationshipRepository _dimensionFilterRelationship;

        public DimensionFilterService(
            IDimensionFiltersRepository dimensionFiltersRepository,
            IDimensionFilterRelationshipRepository dimensionFilterRelationship)
        {
            _dimensionFiltersRepository = dimensionFiltersRepository;
            _dimensionFilterRelationship = dimensionFilterRelationship;
        }

        /// <summary>
        /// Получает фильтры по массиву идентификаторов фильтров.
        /// </summary>
        /// <param name="filterIds">Массив ID фильтров.</param>
        /// <param name="cToken">Токен отмены операции.</param>
        /// <returns>Список групп фильтров (GroupFilters).</returns>
        public async Task<List<FilterGroupServiceModel>> GetFilterAsync(int[] filterIds, CancellationToken cToken = default)
        {
            // A null or empty id list returns an empty result without touching either repository.
            if (filterIds == null || filterIds.Length == 0)
            {
                return new List<FilterGroupServiceModel>();
            }

            var filterList = await _dimensionFiltersRepository.GetAllWhereAsync(new DimensionFiltersRepositoryModelFilter
            {
                FilterId = new PropertyFilter<int>
                {
                    ContainsIn = filterIds
                }
            }, cToken);

            if (filterList.Count == 0)
            {
                return new List<FilterGroupServiceModel>();
            }

            // Relations are loaded only for filters that were found, so links to ids outside the
            // request are not used for chaining.
            var relationFilters = await _dimensionFilterRelationship.GetAllWhereAsync(
                new DimensionFilterRelationshipRepositoryFilter
                {
                    FilterId = filterList.Select(s => s.Id).ToList()
                }, cToken);

            var leftFilterIds = relationFilters.Select(s => s.LeftFilterId).ToList();
            var rightFilterIds = relationFilters.Select(s => s.RightFilterId).ToList();
            var remainingFilterIds = filterList.Select(s => s.Id).ToList();
            // A chain starts at a filter that is a left side but never a right side. For relations
            // 1→2 (Inner) and 2→3 (Left) with filters 1..4, the only start is 1, giving group [1
            // default, 2 Inner, 3 Left]. Filter 4 becomes a single-filter group. A closed cycle
            // such as 1→2, 2→1 has no start, so its filters come back as single-filter groups.
            var relationFilterIds = leftFilterIds.Except(rightFilterIds).ToList();

            var groupFilters = new List<FilterGroupServiceModel>();

            foreach (var filterId in relationFilterIds)
            {
                var filterRelations = new List<FilterServiceModel>();
                var addedFilterIds = new HashSet<int>();
                var visitedRelationIds = new HashSet<int>();

                // The join type belongs to the filter on the right of a relation. The first filter
                // of a group keeps the default join type.
                void AddFilterById(int localFilterId, JoinType relatedFiltersJoinType = default)
                {
                    // A filter reached twice within one chain is added only once.
                    if (!addedFilterIds.Add(localFilterId))
                        return;

                    var filterEntity = filterList.FirstOrDefault(f => f.Id == localFilterId);
                    // Relation ids that were not loaded by the first query are skipped, so a group
                    // holds only requested filters.
                    if (filterEntity is null) return;

                    filterRelations.Add(new FilterServiceModel(filterEntity, relatedFiltersJoinType));
                }

                var leftFilterId = filterId;
                // This always matches, because the start id was taken from the left sides of these
                // relations.
                var relatedFilters = relationFilters.First(f => f.LeftFilterId == leftFilterId);

                // The walk stops when a relation repeats, so a cycle reachable from a start cannot
                // loop forever.
                while (visitedRelationIds.Add(relatedFilters.Id))
                {
                    AddFilterById(relatedFilters.LeftFilterId);
                    AddFilterById(relatedFilters.RightFilterId, relatedFilters.JoinType);

                    remainingFilterIds.Remove(relatedFilters.LeftFilterId);
                    remainingFilterIds.Remove(relatedFilters.RightFilterId);

                    // A self-relation ends the chain. Otherwise the next lookup could match a
                    // different relation leaving the same filter.
                    if (relatedFilters.LeftFilterId == relatedFilters.RightFilterId) break;

                    // Only the first unvisited relation leaving the current right filter is
                    // followed, so each group is a single chain.
                    var nextRelation = relationFilters.FirstOrDefault(f =>
                        f.LeftFilterId == relatedFilters.RightFilterId &&
                        !visitedRelationIds.Contains(f.Id));

                    if (nextRelation is null) break;

                    relatedFilters = nextRelation;
                }

                groupFilters.Add(new FilterGroupServiceModel(filterRelations));
            }

            // Filters that no walked chain reached come back one per group with the default join
            // type.
            foreach (var filterId in remainingFilterIds)
            {
                var filterList2 = new List<FilterServiceModel>
                {
                    new FilterServiceModel(filterList.First(f => f.Id == filterId), default)
                };

                groupFilters.Add(new FilterGroupServiceModel(filterList2));
            }

            return groupFilters;
        }



        /// <summary>
        /// Создает фильтры в базе данных и их связи на основе входных групп фильтров.
        /// Обрабатывает создание фильтров и их связей построчно.
        /// </summary>
        /// <param name="filters">Группы фильтров для создания.</param>
        /// <param name="cToken">Токен отмены операции.</param>
        /// <returns>Список созданных групп фильтров (GroupFilters).</returns>
        public async Task<List<FilterGroupServiceModel>> CreateFiltersAsync(
            List<FilterGroupServiceModel> filters,
            CancellationToken cToken = default)
        {
            // Filters are written one at a time because each relation needs the ids of both of its
            // filters.
            foreach (var filterGroup in filters)
            {
                var leftId = 0;
                for (var i = 0; i < filterGroup.FilterList.Count; i++)
                {
                    var filter = filterGroup.FilterList[i];

                    var createdFilter = await _dimensionFiltersRepository.CreateAsync(filter.DimensionFilter, cToken);
                    // The generated id is written back into the caller's model. The returned list
                    // is the same list, now carrying database ids.
                    filter.DimensionFilter.Id = createdFilter.Id;

                    // Each filter is linked to the previous one in its group, using this filter's
                    // join type. Group [A, B(Left), C(Inner)] stores A→B Left and B→C Inner. No
                    // relation is created when the previous filter came back with id 0. The first
                    // filter's join type is not stored.
                    if (i > 0 && leftId != 0)
                    {
                        var newFilterRelation = new DimensionFilterRelationRepositoryModel(leftId,
                                createdFilter.Id, filter.JoinType);
                        await _dimensionFilterRelationship.CreateAsync(newFilterRelation, cToken);
                    }

                    leftId = createdFilter.Id;
                }
            }

            return filters;
        }


        /// <summary>
        /// Обновляет информацию о фильтре и его связь с другим фильтром.
        /// </summary>
        /// <param name="filter">Данные для обновления фильтра, включая тип связи.</param>
        /// <param name="cToken">Токен отмены операции.</param>
        public async Task UpdateFiltersAsync(FilterServiceModel filter, CancellationToken cToken = default)
        {
            await _dimensionFiltersRepository.UpdateAsync(filter.DimensionFilter.Id, filter.DimensionFilter, cToken);

            // Only the first relation returned for this id is considered. A missing relation is
            // not created here.
            var relation = (await  _dimensionFilterRelationship.GetAllWhereAsync(
                            new DimensionFilterRelationshipRepositoryFilter
                            {
                                FilterId = new List<int> { filter.DimensionFilter.Id }
                            }, cToken))
                               .FirstOrDefault();

            // The relation is written only when its join type actually changes.
            if (relation != null && relation.JoinType != filter.JoinType)
            {
                await _dimensionFilterRelationship.UpdateAsync(relation.Id, relation with { JoinType = filter.JoinType }, cToken);
            }
        }
        /// <summary>
        /// Обновляет топологию (связь) между двумя фильтрами. Если связь не существует, она будет создана.
        /// Метод идемпотентный - если связь уже имеет нужный тип, ничего не изменится.
        /// </summary>
        /// <param name="leftFilterId">ID левого фильтра в связи измерений.</param>
        /// <param name="rightFilterId">ID правого фильтра в связи измерений.</param>
        /// <param name="joinType">Новый тип связи (INNER, LEFT, RIGHT, FULL).</param>
        /// <param name="cToken">Токен отмены операции.</param>
        public async Task UpdateFiltersRelationAsync(int leftFilterId,
                                            int rightFilterId,
                                            JoinType joinType,
                                            CancellationToken cToken = default)
        {
            // A relation from a filter to itself is never created or updated.
            if (leftFilterId == rightFilterId)
                return;

            // Both ids are used to load candidates, but only the exact left→right direction
            // counts. A right→left relation is treated as missing, and a new one is created.
            var existingRelation = (await _dimensionFilterRelationship
                    .GetAllWhereAsync(new DimensionFilterRelationshipRepositoryFilter
                    {
                        FilterId = new List<int> { leftFilterId, rightFilterId }
                    }, cToken))
                .FirstOrDefault(x => x.LeftFilterId == leftFilterId && x.RightFilterId == rightFilterId);

            // Three outcomes are possible: a different join type is updated, a missing relation is
            // created, and an equal one is left untouched.
            if (existingRelation != null && existingRelation.JoinType != joinType)
            {
                await _dimensionFilterRelationship.UpdateAsync(
                    existingRelation.Id, existingRelation with { JoinType = joinType }, cToken);
            }
            else if (existingRelation == null)
            {
                await _dimensionFilterRelationship.CreateAsync(
                                new DimensionFilterRelationRepositoryModel(leftFilterId, rightFilterId, joinType),
                                cToken);
            }
        }

        /// <summary>
        /// Удаляет фильтр по его идентификатору.
        /// </summary>
        /// <param name="filterId">Идентификатор фильтра.</param>
        /// <param name="cToken">Токен отмены операции.</param>
        public Task DeleteFilterAsync(int filterId, CancellationToken cToken = default)
        {
            return _dimensionFiltersRepository.DeleteByIdAsync(filterId, cToken);
        }

        /// <summary>
        /// Удаляет фильтры по критериям, указанным в фильтре репозитория.
        /// </summary>
        /// <param name="filter">Фильтр для удаления фильтров.</param>
        /// <param name="cToken">Токен отмены операции.</param>
        public Task DeleteRangeWhereAsync(
            DimensionFiltersRepositoryModelFilter filter,
            CancellationToken cToken = default)
        {
            return _dimensionFiltersRepository.DeleteRangeWhereAsync(filter, cToken);
        }

        /// <summary>
        /// Получает список фильтров измерений, соответствующих указанным критериям фильтрации.
        /// </summary>
        /// <param name="dimensionFiltersRepositoryModelFilter">Модель фильтра для репозитория по фильтрам измерений.</param>
        /// <param name="cToken">Токен отмены операции.</param>
        /// <returns>Список фильтров измерений, соответствующих указанным критериям.</returns>
        public Task<List<DimensionFilterRepositoryModel>> GetAllWhereAsync(
            DimensionFiltersRepositoryModelFilter
                dimensionFiltersRepositoryModelFilter,
            CancellationToken cToken = default)
        {
            return _dimensionFiltersRepository
                .GetAllWhereAsync(
                    dimensionFiltersRepositoryModelFilter,
                    cToken);
        }

        public Task<DimensionFilterRepositoryModel> UpdateDimensionFilterAsync(DimensionFilterRepositoryModel dimensionFilter, CancellationToken cToken = default)
        {
            return _dimensionFiltersRepository
                .UpdateAsync(
                    dimensionFilter.Id,
                    dimensionFilter,
                    cToken);
        }
    }
}
