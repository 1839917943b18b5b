/*
 * Stores and reads Theme entities through the EF Core context and reports not-found, invalid-JSON,
 * duplicate-name and access-denied cases as OperationResult values instead of exceptions. Create
 * and update first check that the JSON payloads are null or have an array or object root. They
 * then reject a name another theme already uses, and only then write and save at once. Reads use
 * no tracking and load Owner. Update and delete load a tracked entity. User-facing messages come
 * from the theme and shared localizers.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using ZaldeTec.ApiControllers;
using ZaldeTec.ApiControllers.Themes;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.DTOs;
using ZaldeTec.DTOs.ThemeDTOs;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Repositories.Interfaces.Themes;
using ZaldeTec.Services.Interfaces;
using System.Security.Claims;
using System.Text.Json;
using ZaldeTec.Repositories.Interfaces;
using Theme = ZaldeTec.Database.Entities.Theme;

namespace ZaldeTec.Repositories.Implementation.Themes;

public sealed class ThemesRepository : IThemesRepository
{
	private readonly ZaldeTecDatabaseContext _db;
	private readonly IStringLocalizer<UserThemesApiController> _localizer;
	private readonly IStringLocalizer<SharedResource> _localizerShared;
	private readonly IUsersService _usersService;
	private readonly IMapper _mapper;

	public ThemesRepository(
		ZaldeTecDatabaseContext db,
		IStringLocalizer<UserThemesApiController> localizer,
		IUsersService usersService,
		IMapper mapper, IStringLocalizer<SharedResource> localizerShared)
	{
		_db = db;
		_localizer = localizer;
		_usersService = usersService;
		_mapper = mapper;
		_localizerShared = localizerShared;
	}

	/// <summary>
	/// The theme comes back untracked, so later changes to it are not saved through this context.
	/// </summary>
	public async Task<OperationResult<Theme>> GetByIdAsync(int id, CancellationToken cToken = default)
	{
		var existingTheme = await _db.Themes
			.AsNoTracking()
			.Include(t => t.Owner)
			.FirstOrDefaultAsync(f => f.Id == id, cToken);

		return existingTheme is null
		 ? OperationResult.NotFound<Theme>(
			 new ThemeNotFoundException(_localizer["ThemeIsNotFound"]))
		 : OperationResult.Success(existingTheme);
	}

	/// <summary>
	/// The cheap JSON checks run first, so invalid input returns before any database query. The
	/// owner is always the current user, whatever the DTO holds, and the creation time is set in
	/// UTC.
	/// </summary>
	public async Task<OperationResult<Theme>> CreateAsync(ThemeDTO entity, CancellationToken cToken = default)
	{
		if (!IsValidJsonData(entity.Visualizations))
			return OperationResult.Error<Theme>(new Exception(_localizer["ThemeVisualizationsDataNotValid"]));

		if (!IsValidJsonData(entity.Configs))
			return OperationResult.Error<Theme>(new Exception(_localizer["ThemeConfigsDataNotValid"]));

		if (await IsThemeNameExistsAsync(entity.Name, cToken: cToken))
			return OperationResult.Error<Theme>(new ThemeWithNameAlreadyExistsException(_localizer["ThemeWithTheSameNameAlreadyExists"]));

		var currentUserId = await _usersService.GetCurrentUserIdAsync();

		var newTheme = _mapper.Map<Theme>(entity);
		newTheme.OwnerId = currentUserId;
		newTheme.DateCreated = DateTime.UtcNow;

		await _db.Themes.AddAsync(newTheme, cToken);
		await _db.SaveChangesAsync(cToken);

		return OperationResult.Success(newTheme);
	}

	public async Task<OperationResult<Theme>> UpdateAsync(int id, Theme entity, CancellationToken cToken = default)
	{
		if (!IsValidJsonData(entity.Visualizations))
			return OperationResult.Error<Theme>(new Exception(_localizer["ThemeVisualizationsDataNotValid"]));

		if (!IsValidJsonData(entity.FlatConfigs))
			return OperationResult.Error<Theme>(new Exception(_localizer["ThemeConfigsDataNotValid"]));

		// Passing id leaves this theme out of the name check, so keeping its own name is not a
		// conflict. For example, theme 5 renamed to its existing name "Dark" finds no other row
		// with Id != 5, and the update proceeds.
		if (await IsThemeNameExistsAsync(entity.Name, id, cToken))
			return OperationResult.Error<Theme>(new ThemeWithNameAlreadyExistsException(_localizer["ThemeWithTheSameNameAlreadyExists"]));

		var dbEntity = await _db.Themes.FirstOrDefaultAsync(f => f.Id == id, cToken);
		if (dbEntity is null)
			return OperationResult.NotFound<Theme>(new ThemeNotFoundException(_localizer["ThemeIsNotFound"]));

		// The fields are copied one by one onto the tracked entity. DateCreated is not among them,
		// so it keeps its stored value. DateModified and ModifiedBy are taken from the caller as
		// given.
		dbEntity.Name = entity.Name;
		dbEntity.Description = entity.Description;
		dbEntity.OwnerId = entity.OwnerId;
		dbEntity.FlatConfigs = entity.FlatConfigs;
		dbEntity.IsDefault = entity.IsDefault;
		dbEntity.DateModified = entity.DateModified;
		dbEntity.ModifiedBy = entity.ModifiedBy;
		dbEntity.IsSystem = entity.IsSystem;
		dbEntity.Visualizations = entity.Visualizations;

		_db.Themes.Update(dbEntity);
		await _db.SaveChangesAsync(cToken);

		return OperationResult.Success(dbEntity);
	}

	/// <summary>
	/// Without id, any theme with the name counts. With id, the theme with that id is ignored.
	/// </summary>
	private Task<bool> IsThemeNameExistsAsync(string themeName, int? id = null, CancellationToken cToken = default)
	{
		if(id.HasValue)
			return _db.Themes.AnyAsync(t => t.Name == themeName && t.Id != id, cToken);

		return _db.Themes.AnyAsync(t => t.Name == themeName, cToken);
	}

	/// <summary>
	/// A null document counts as valid. A root that is a string, number, boolean or JSON null
	/// fails.
	/// </summary>
	private static bool IsValidJsonData(JsonDocument? doc) 
		=> doc is null || doc.RootElement.ValueKind is JsonValueKind.Array or JsonValueKind.Object;

	public async Task<OperationResult<Theme>> DeleteByIdAsync(int id, CancellationToken cToken = default)
	{
		var targetTheme = await _db.Themes.FirstOrDefaultAsync(f => f.Id == id, cToken);
		if (targetTheme is null)
			return OperationResult.NotFound<Theme>(
				new ThemeNotFoundException(_localizer["ThemeIsNotFound"]));

		// System and default themes are never removed. The caller gets AccessDenied with the
		// shared localized message.
		if(targetTheme.IsSystem || targetTheme.IsDefault)
			return OperationResult.AccessDenied<Theme>(
				new AccessDeniedException(_localizerShared["AccessDenied"]));
		
		_db.Themes.Remove(targetTheme);

		await _db.SaveChangesAsync(cToken);

		return OperationResult.Success(targetTheme);
	}

	public async Task<OperationResult<List<Theme>>> GetAllWhereAsync(
		ThemesRepositoryFilter filter, CancellationToken cToken = default)
	{
		// Only this method catches exceptions, turning query failures into an Error result.
		try
		{
			var query = _db.Themes
				.AsNoTracking()
				.Include(t => t.Owner)
				.ApplyFilter(filter);

			var themes = await query.ToListAsync(cToken);

			return OperationResult.Success(themes);
		}
		catch (Exception e)
		{
			return OperationResult.Error(e);
		}
	}
}
