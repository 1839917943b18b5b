/*
 * Stores and reads filter bookmarks through the EF Core context, converting between the
 * FilterBookmark entity and FilterBookmarksRepositoryModel with a private AutoMapper profile. Each
 * public method catches any exception and returns it as an error OperationResult instead of
 * throwing. A missing row or an empty query result comes back as NotFound. Reads run untracked,
 * while delete and update first load a tracked entity so SaveChangesAsync persists the change.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models.DataConfigsAdditional.Filters;
using ZaldeTec.Models.Enums;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.RepositoryModel;

namespace ZaldeTec.Repositories.Implementation.Filters;

public sealed class FilterBookmarksRepository :
	IFilterBookmarksRepository
{
	private readonly ZaldeTecDatabaseContext _db;
	private readonly IMapper _mapper;

	private sealed class FilterBookmarksRepositoryProfile : Profile
	{
		public FilterBookmarksRepositoryProfile()
		{
			// Dashboard is ignored, so mapping a model on create or update never assigns the
			// entity's Dashboard navigation.
			CreateMap<FilterBookmarksRepositoryModel, Models.FilterBookmark>()
				.ForMember(dest => dest.Dashboard,
					opt => opt.Ignore());

			// FilterIdList is projected from the Filters link rows, so it reflects only the links
			// loaded on the source entity; GetAllWhereAsync includes them for this.
			CreateMap<Models.FilterBookmark, FilterBookmarksRepositoryModel>()
				.ForMember(dest => dest.Id,
					opt => opt.MapFrom(src => src.Id))
				.ForMember(dest => dest.DashboardId,
					opt => opt.MapFrom(src => src.DashboardId))
				.ForMember(dest => dest.Type,
					opt => opt.MapFrom(src => src.Type))
				.ForMember(dest => dest.OwnerId,
					opt => opt.MapFrom(src => src.OwnerId))
				.ForMember(dest => dest.FilterIdList,
					opt => opt
						.MapFrom(src => src.Filters.Select(s => s.FilterId)));
		}
	}

	public FilterBookmarksRepository(ZaldeTecDatabaseContext db)
	{
		_db = db;

		// The mapper is built per repository instance and knows only the maps of the nested
		// profile.
		_mapper = new MapperConfiguration(cfg =>
				cfg.AddProfile<FilterBookmarksRepositoryProfile>())
			.CreateMapper();
	}

	public async Task<OperationResult<List<FilterBookmarksRepositoryModel>>> GetAllWhereAsync(
		FilterBookmarksRepositoryFilter filter,
		CancellationToken cToken = default)
	{
		try
		{
			var queryResult = await _db.FilterBookmarks
				.Include(i => i.Dashboard)
				.Include(i => i.Filters)
				.AsNoTracking()
				.ApplyFilter(filter)
				.ToListAsync(cToken);

			// An empty match is reported as NotFound, not as a success with an empty list.
			if (queryResult == null || queryResult.Count == 0)
			{
				return OperationResult.NotFound<List<FilterBookmarksRepositoryModel>>();
			}

			return OperationResult.Success(_mapper
				.Map<List<FilterBookmarksRepositoryModel>>(queryResult));
		}
		catch (Exception ex)
		{
			return OperationResult.Error<List<FilterBookmarksRepositoryModel>>(ex);
		}
	}

	public async Task<OperationResult<FilterBookmarksRepositoryModel>> CreateAsync(
		FilterBookmarksRepositoryModel entity,
		CancellationToken cToken = default)
	{
		try
		{
			var createEntity = _mapper.Map<Models.FilterBookmark>(entity);
			createEntity.DateCreated = DateTime.UtcNow;
			await _db.FilterBookmarks.AddAsync(createEntity, cToken);
			// Each link points at the new bookmark through its navigation property rather than an
			// id, letting EF Core fill the foreign key when both are written by the single save
			// that follows.
			await _db.FilterBookmarkLinks
				.AddRangeAsync(entity.FilterIdList.Select(s => new FilterBookmarkLink()
				{
					FilterId = s,
					FilterBookmark = createEntity
				}), cToken);
			await _db.SaveChangesAsync(cToken);


			var result = _mapper.Map<FilterBookmarksRepositoryModel>(createEntity);
			// The returned ids echo the request, so input [4, 9] yields [4, 9] whatever the
			// entity's Filters collection holds after saving.
			result.FilterIdList = entity.FilterIdList;
			return OperationResult.Success(result);
		}
		catch (Exception ex)
		{
			return OperationResult.Error<FilterBookmarksRepositoryModel>(ex);
		}
	}

	public async Task<OperationResult> DeleteByIdAsync(
		int id,
		CancellationToken cToken = default)
	{
		try
		{
			// Loaded with tracking so Remove can act on it; an unknown id returns NotFound without
			// saving.
			var entity = await _db.FilterBookmarks
				.FirstOrDefaultAsync(f => f.Id == id, cToken);
			if (entity == null)
			{
				return OperationResult.NotFound();
			}

			_db.FilterBookmarks.Remove(entity);
			await _db.SaveChangesAsync(cToken);

			return OperationResult.Success();
		}
		catch (Exception ex)
		{
			return OperationResult.Error(ex);
		}
	}

	public async Task<OperationResult<FilterBookmarksRepositoryModel>> UpdateAsync(int id,
		FilterBookmarksRepositoryModel entity,
		CancellationToken cToken = default)
	{
		try
		{
			var bookmark = await _db.FilterBookmarks
				.FirstOrDefaultAsync(f => f.Id == id, cToken);
			if (bookmark == null)
			{
				return OperationResult.NotFound<FilterBookmarksRepositoryModel>();
			}

			// Copies the model onto the tracked entity in place, so SaveChangesAsync detects and
			// writes the changed columns.
			_mapper.Map(entity, bookmark);
			await _db.SaveChangesAsync(cToken);

			return OperationResult.Success(_mapper
				.Map<FilterBookmarksRepositoryModel>(bookmark));
		}
		catch (Exception ex)
		{
			return OperationResult.Error<FilterBookmarksRepositoryModel>(ex);
		}
	}
}
