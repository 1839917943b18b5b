using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Repositories.Extension;
using ZaldeTec.Repositories.Implementation.Filters;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Services.Interfaces.RepositoryService.Filters;
using ZaldeTec.Services.ServiceModel;
using ZaldeTec.ViewModels.FilterBookmark;
using System.Transactions;

namespace ZaldeTec.Services.RepositoryService.Filters
{
    /// <summary>
    /// Bookmark operations that span both the bookmark and its dimension filters run inside an
    /// ambient transaction.
    /// </summary>
    public sealed class FilterBookmarkServices : IFilterBookmarkServices
    {
        private readonly IFilterBookmarksRepository _filterBookmarksRepository;
        private readonly IDimensionFilterService _dimensionFilterService;
        private readonly IApplicationRepository _appRepo;
        public FilterBookmarkServices(
            IFilterBookmarksRepository filterBookmarksRepository,
            IDimensionFilterService dimensionFilterService,
            IApplicationRepository appRepo)
        {
            _filterBookmarksRepository = filterBookmarksRepository;
            _dimensionFilterService = dimensionFilterService;
            _appRepo = appRepo;
        }

        /// <summary>
        /// Создает новый закладку фильтра асинхронно.
        /// </summary>
        /// <param name="bookmarkCreateViewModel">Структура, содержащая данные для создания закладки фильтра.</param>
        /// <param name="ownerId">Id пользователя</param>
        /// <param name="cToken">Токен отмены операции. По умолчанию равен default.</param>
        public async Task<OperationResult<FilterBookmarksRepositoryModel>> CreateFilterBookmarkAsync(
            FilterBookmarkCreateViewModel bookmarkCreateViewModel, string ownerId,
            CancellationToken cToken = default)
        {
            // Async flow is required so the ambient transaction follows the awaits below. Without
            // it, the scope does not reach the continuations, and disposing it on another thread
            // throws.
            using var scope = new TransactionScope(
                TransactionScopeAsyncFlowOption.Enabled);

            var filters = new List<FilterGroupServiceModel>();

            // A bookmark without filters is still created, with an empty filter id list.
            if (bookmarkCreateViewModel.Filters is { Count: > 0 })
            {
                var filterReq = bookmarkCreateViewModel.Filters.MapToFilterGroupServiceModels();

                var res = await _dimensionFilterService.CreateFiltersAsync(filterReq, cToken);
                filters.AddRange(res);
            }

            var app = await _appRepo.GetAppAsync(bookmarkCreateViewModel.ApplicationId, cToken);
            // Filters are created before the bookmark so that their new ids can be stored on it.
            // The list is flattened across groups, and grouping is rebuilt later from the stored
            // relations.
            var requestUseCase = await _filterBookmarksRepository.CreateAsync(new FilterBookmarksRepositoryModel
            {
                ApplicationId = app.Id,
                Name = bookmarkCreateViewModel.Name,
                Description = bookmarkCreateViewModel.Description,
                IsHidden = bookmarkCreateViewModel.IsHidden,
                Type = bookmarkCreateViewModel.IsPublic
                    ? Database.Models.Enums.DirectoryType.Shared
                    : Database.Models.Enums.DirectoryType.Personal,
                OwnerId = ownerId,
                DashboardId = bookmarkCreateViewModel.DashboardId,
                FilterIdList = filters.SelectMany(s => s.FilterList).Select(s => s.DimensionFilter.Id).ToList(),
            }, cToken);

            // Returning before Complete lets the scope roll back its enlisted work, including the
            // filters created above. An exception thrown earlier has the same effect.
            if (requestUseCase.Status == StatusOperation.Exception)
            {
                return OperationResult.Error(requestUseCase.Exception);
            }

            scope.Complete();

            return OperationResult.Success(requestUseCase.Result);
        }

        /// <summary>
        /// Возвращает все закладки фильтров, соответствующие заданному фильтру
        /// </summary>
        /// <param name="filter">Фильтр для поиска закладок.</param>
        /// <param name="cToken">Токен отмены операции. По умолчанию равен default.</param>
        public Task<OperationResult<List<FilterBookmarksRepositoryModel>>>
            GetAllWhereAsync(
            FilterBookmarksRepositoryFilter filter,
            CancellationToken cToken = default)
        {
            return _filterBookmarksRepository.GetAllWhereAsync(filter, cToken);
        }

        /// <summary>
        /// Удаляет закладку фильтра вместе со связанными фильтрами.
        /// </summary>
        /// <param name="bookmark">Закладка фильтра для удаления</param>
        /// <param name="cToken">Токен отмены операции. По умолчанию равен default.</param>
        public async Task<OperationResult> DeleteFilterBookmarkAsync(
            FilterBookmarksRepositoryModel bookmark, CancellationToken cToken = default)
        {
            // Async flow keeps the transaction ambient across the awaited deletes.
            using var scope = new TransactionScope(
                TransactionScopeAsyncFlowOption.Enabled);
            {
                // Filters are deleted first. A null FilterIdList deletes only the bookmark.
                if (bookmark.FilterIdList != null)
                    foreach (var filterId in bookmark.FilterIdList)
                        await _dimensionFilterService.DeleteFilterAsync(filterId, cToken);

                var request = await _filterBookmarksRepository.DeleteByIdAsync(bookmark.Id, cToken);
                scope.Complete();
                return request.Status == StatusOperation.Exception
                    ? OperationResult.Error(request.Exception)
                    : OperationResult.Success();
            }
        }

        /// <summary>
        /// Обновляет существующую закладку фильтра асинхронно.
        /// </summary>
        /// <param name="bookmark">Структура, содержащая данные для обновления закладки фильтра.</param>
        /// <param name="cToken">Токен отмены операции. По умолчанию равен default.</param>
        public Task<OperationResult<FilterBookmarksRepositoryModel>> UpdateFilterBookmarkAsync(
            FilterBookmarksRepositoryModel bookmark, CancellationToken cToken = default)
        {
            // Only the bookmark record is written. Its dimension filters and their relations are
            // not touched by this call.
            return _filterBookmarksRepository.UpdateAsync(bookmark.Id, bookmark, cToken);
        }
        /// <summary>
        /// Удаляет только фильтр измерения по его Id, без удаления закладки фильтра.
        /// </summary>
        /// <param name="filterId">Id фильтра для удаления.</param>
        /// <param name="cToken">Токен отмены операции. По умолчанию равен default.</param>
        public Task DeleteOnlyFilterAsync(
            int filterId, CancellationToken cToken = default)
        {
            return _dimensionFilterService.DeleteFilterAsync(filterId, cToken);
        }
        /// <summary>
        /// Получает список фильтров для закладки фильтра по её Id.
        /// </summary>
        /// <param name="bookmarkFilterId">Id закладки фильтра, для которой нужно получить список фильтров.</param>
        /// <param name="cToken">Токен отмены операции. По умолчанию равен default.</param>
        public async Task<OperationResult<List<FilterGroupServiceModel>>> GetBookmarkFilterAsync(
            int bookmarkFilterId, CancellationToken cToken = default)
        {
            var filterBookmark = await _filterBookmarksRepository.GetAllWhereAsync(
                new FilterBookmarksRepositoryFilter
                {
                    FilterBookmarkId = new PropertyFilter<int>
                    {
                        Equal = bookmarkFilterId
                    }
                }, cToken);

            // Error and NotFound are passed through. Any other status is read as a result holding
            // the bookmark.
            switch (filterBookmark.Status)
            {
                case StatusOperation.Exception:
                    return OperationResult.Error(filterBookmark.Exception);
                case StatusOperation.NotFound:
                    return OperationResult.NotFound(filterBookmark.Exception);
            }

            // The spread copies the stored id list into the array GetFilterAsync expects.
            var groupFilters = await _dimensionFilterService
                .GetFilterAsync([.. filterBookmark.Result[0].FilterIdList], cToken);

            // A bookmark with no ids, or whose filters are all gone, is reported as NotFound with
            // a null result rather than as an empty success.
            return groupFilters.Count == 0
                ? OperationResult.NotFound<List<FilterGroupServiceModel>>()
                : OperationResult.Success(groupFilters);
        }
    }
}
