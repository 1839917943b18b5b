/*
 * Stores and reads filter bookmarks through the EF Core context. Every outcome comes back wrapped
 * in an OperationResult, and any thrown exception is caught and returned as an error result
 * instead of being rethrown. A private AutoMapper profile, built for each repository instance,
 * converts between the repository model and the FilterBookmark entity. Reads load bookmarks
 * untracked and narrow them with the filter object's predicates. Writes work on the injected
 * context and commit with SaveChangesAsync. Creating a bookmark adds it and its link rows in a
 * single save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.DataConfigsAdditional.Filters;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.RepositoryModel;

namespace ZaldeTec.Repositories.Implementation.Filters
{
    public sealed class FilterBookmarksRepository : IFilterBookmarksRepository
    {
        private readonly ZaldeTecDatabaseContext _db;
        private readonly IMapper _mapper;

        /// <summary>
        /// Builds a new mapper configuration from the nested profile each time a repository is
        /// constructed, so these mapping rules are private to this class.
        /// </summary>
        public FilterBookmarksRepository(ZaldeTecDatabaseContext db)
        {
            _db = db;
            var mapperConfig = new MapperConfiguration(cfg =>
            {
                cfg.AddProfile<FilterBookmarksRepositoryProfile>();
            });
            _mapper = mapperConfig.CreateMapper();
        }

        public async Task<OperationResult<List<FilterBookmarksRepositoryModel>>> GetAllWhereAsync(
            FilterBookmarksRepositoryFilter filter, CancellationToken cToken = default)
        {
            try
            {
                // Filters must be included because the entity-to-model map reads FilterIdList from
                // these link rows. AsNoTracking keeps the returned entities out of the change
                // tracker.
                var entity = await _db.FilterBookmarks
                    .Include(i => i.Dashboard)
                    .Include(i => i.Filters)
                    .AsNoTracking()
                    .ApplyFilter(filter)
                    .ToListAsync(cToken);

                // An empty match is reported as NotFound rather than as a successful empty list.
                if (entity == null || entity.Count == 0)
                    return OperationResult.NotFound();

                return OperationResult.Success(_mapper.Map<List<FilterBookmarksRepositoryModel>>(entity));
            }
            catch (Exception e)
            {
                return OperationResult.Error(e);
            }
        }

        public async Task<OperationResult<FilterBookmarksRepositoryModel>> CreateAsync(
            FilterBookmarksRepositoryModel entity, CancellationToken cToken = default)
        {
            try
            {
                var createEntity = _mapper.Map<FilterBookmark>(entity);
                // Set after mapping, so any creation date supplied in the model is overwritten.
                createEntity.DateCreated = DateTime.UtcNow;
                await _db.FilterBookmarks.AddAsync(createEntity, cToken);
                // Each link points at the new bookmark through the navigation rather than by id,
                // so EF fills in the generated key when both are saved together. For example,
                // FilterIdList [4, 9] adds two link rows.
                await _db.FilterBookmarkLinks.AddRangeAsync(entity.FilterIdList.Select(s => new FilterBookmarkLink
                    {
                        FilterId = s, FilterBookmark = createEntity
                    }),
                    cToken);
                await _db.SaveChangesAsync(cToken);
                var result = _mapper.Map<FilterBookmarksRepositoryModel>(createEntity);
                // Replaced with the caller's list so the result echoes exactly the ids that were
                // requested.
                result.FilterIdList = entity.FilterIdList;
                return OperationResult.Success(result);
            }
            catch (Exception e)
            {
                return OperationResult.Error(e);
            }
        }

        public async Task<OperationResult> DeleteByIdAsync(int id, CancellationToken cToken = default)
        {
            try
            {
                // Loaded with tracking so that Remove and the following save act on this instance.
                var bookmark = await _db.FilterBookmarks.FirstOrDefaultAsync(f => f.Id == id, cToken);

                if (bookmark == null)
                    return OperationResult.NotFound();

                _db.FilterBookmarks.Remove(bookmark);

                await _db.SaveChangesAsync(cToken);

                return OperationResult.Success();
            }
            catch (Exception e)
            {
                return OperationResult.Error(e);
            }
        }

        public async Task<OperationResult<FilterBookmarksRepositoryModel>> UpdateAsync(int id,
            FilterBookmarksRepositoryModel entity, CancellationToken cToken = default)
        {
            try
            {
                var bookmark = await _db.FilterBookmarks.FirstOrDefaultAsync(f => f.Id == id, cToken);

                if (bookmark == null)
                    return OperationResult.NotFound();
                // Copies the model's values onto the tracked entity, so SaveChangesAsync writes
                // only the columns that actually changed.
                _mapper.Map(entity, bookmark);

                await _db.SaveChangesAsync(cToken);

                return OperationResult.Success(_mapper.Map<FilterBookmarksRepositoryModel>(bookmark));
            }
            catch (Exception e)
            {
                return OperationResult.Error(e);
            }
        }

        private class FilterBookmarksRepositoryProfile : Profile
        {
            public FilterBookmarksRepositoryProfile()
            {
                // Dashboard is ignored so that mapping a model never replaces the entity's
                // navigation object.
                CreateMap<FilterBookmarksRepositoryModel, FilterBookmark>()
                    .ForMember(dest => dest.Dashboard, opt => opt.Ignore());

                // FilterIdList is flattened from the link rows, one FilterId per
                // FilterBookmarkLink.
                CreateMap<FilterBookmark, FilterBookmarksRepositoryModel>()
                    .ForMember(dest => dest.Id, opt => opt.MapFrom(src => src.Id))
                    .ForMember(dest => dest.DashboardId, opt => opt.MapFrom(src => src.DashboardId))
                    .ForMember(dest => dest.Type, opt => opt.MapFrom(src => src.Type))
                    .ForMember(dest => dest.OwnerId, opt => opt.MapFrom(src => src.OwnerId))
                    .ForMember(dest => dest.FilterIdList, opt => opt.MapFrom(src => src.Filters.Select(s => s.FilterId)));
            }
        }
    }
}
