/*
 * Manages Theme rows: lookup by id, filtered listing, creation from a ThemeDTO, update and delete,
 * with user-facing errors built from localized strings. Create and update first check that the
 * JSON payloads have an array or object root and that the name is not taken by another theme, and
 * only then touch the database. Create, update and delete each report the change through
 * IResourceMediator, and the owner of a new theme comes from IUsersService. Only GetAllWhereAsync
 * catches exceptions; in the other methods database failures propagate to the caller.
 * ThemesRepositoryFilter supplies the filter expressions for the listing query.
 */
using System.Text.Json;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using ZaldeTec.ApiControllers.Themes;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.DTOs.ThemeDTOs;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Models;
using ZaldeTec.Repositories.Interfaces.Themes;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;

namespace ZaldeTec.Repositories.Implementation.Themes;

public sealed class ThemesRepository : IThemesRepository
{
    private readonly ZaldeTecDatabaseContext _db;

    private readonly IStringLocalizer<UserThemesApiController> _localizer;

    private readonly IUsersService _usersService;
    
    private readonly IMapper _mapper;

    private readonly IResourceMediator _resourceMediator;
    
    private readonly IStringLocalizer<SharedResource> _localizerShared;

    public ThemesRepository(ZaldeTecDatabaseContext db,IStringLocalizer<UserThemesApiController> localizer,IUsersService usersService, IMapper mapper, IResourceMediator resourceMediator, IStringLocalizer<SharedResource> localizerShared)
    {
        _db = db;
        _localizer = localizer;
        _usersService = usersService;
        _mapper = mapper;
        _resourceMediator = resourceMediator;
        _localizerShared = localizerShared;
    }

    public async Task<OperationResult<Theme>> GetByIdAsync(int id, CancellationToken cToken = default)
    {
        // Read without tracking, so the returned theme and the User attached below are detached
        // from the context.
        var theme = await _db.Themes.AsNoTracking().FirstOrDefaultAsync(f => f.Id == id, cToken);
        if (theme == null)
        {
            return OperationResult.NotFound<Theme>(
                new ThemeNotFoundException(_localizer["ThemeIsNotFound"]));
        }

        // The owner is loaded in a separate query and attached by hand; when no user has that id,
        // User stays null and the result is still a success.
        theme.User = await _db.Users.FirstOrDefaultAsync(f => f.Id == theme.OwnerId, cToken);

        return OperationResult.Success(theme);
    }

    public async Task<OperationResult<Theme>> CreateAsync(ThemeDTO entity, CancellationToken cToken = default)
    {
        // Checks run in a fixed order, Visualizations, then Configs, then the name, and the first
        // failure is returned without running the rest.
        if (!IsValidJsonData(entity.Visualizations))
        {
            return OperationResult.Error<Theme>(new Exception(_localizer["ThemeVisualizationsDataNotValid"]));
        }

        if (!IsValidJsonData(entity.Configs))
        {
            return OperationResult.Error<Theme>(new Exception(_localizer["ThemeConfigsDataNotValid"]));
        }

        if (await IsThemeNameExistsAsync(entity.Name, cToken: cToken))
        {
            return OperationResult.Error<Theme>(
                new ThemeWithNameAlreadyExistsException(_localizer["ThemeWithTheSameNameAlreadyExists"]));
        }

        // The owner is always the current user and DateCreated is always set here, overriding
        // anything the mapper copied from the DTO.
        var ownerId = await _usersService.GetCurrentUserIdAsync();

        var newTheme = _mapper.Map<Theme>(entity);
        newTheme.OwnerId = ownerId;
        newTheme.DateCreated = DateTime.UtcNow;

        await _db.Themes.AddAsync(newTheme, cToken);
        await _db.SaveChangesAsync(cToken);

        // The Created notification is sent only after SaveChangesAsync succeeds, so the theme it
        // carries already has its saved state.
        await _resourceMediator.Notify(newTheme, ChangeType.Created);

        return OperationResult.Success(newTheme);
    }

    public async Task<OperationResult<Theme>> UpdateAsync(int id, Theme entity, CancellationToken cToken = default)
    {
        if (!IsValidJsonData(entity.Visualizations))
        {
            return OperationResult.Error<Theme>(new Exception(_localizer["ThemeVisualizationsDataNotValid"]));
        }

        // Update validates FlatConfigs on the Theme, whereas create validates Configs on the DTO.
        if (!IsValidJsonData(entity.FlatConfigs))
        {
            return OperationResult.Error<Theme>(new Exception(_localizer["ThemeConfigsDataNotValid"]));
        }

        // Passing the id excludes this theme from the name check, so saving a theme under its own
        // unchanged name is allowed.
        if (await IsThemeNameExistsAsync(entity.Name, id, cToken))
        {
            return OperationResult.Error<Theme>(
                new ThemeWithNameAlreadyExistsException(_localizer["ThemeWithTheSameNameAlreadyExists"]));
        }

        // The Updated notification goes out with the incoming entity, before the stored theme is
        // looked up or saved.
        await _resourceMediator.Notify(entity, ChangeType.Updated);

        var dbEntity = await _db.Themes.FirstOrDefaultAsync(f => f.Id == id, cToken);

        if (dbEntity == null)
        {
            return OperationResult.NotFound<Theme>(new ThemeNotFoundException(_localizer["ThemeIsNotFound"]));
        }
        
        // Every value, including OwnerId, DateModified and ModifiedBy, is taken from the caller's
        // entity; nothing is stamped here.
        dbEntity.Name = entity.Name;
        dbEntity.Description = entity.Description;
        dbEntity.OwnerId = entity.OwnerId;
        dbEntity.FlatConfigs = entity.FlatConfigs;
        dbEntity.IsDefault = entity.IsDefault;
        dbEntity.DateModified = entity.DateModified;
        dbEntity.ModifiedBy = entity.ModifiedBy;
        dbEntity.IsSystem = entity.IsSystem;
        dbEntity.Visualizations = entity.Visualizations;
        
        // Update marks the tracked entity as modified as a whole, so all of its columns are
        // written.
        _db.Themes.Update(dbEntity);
        await _db.SaveChangesAsync(cToken);
        
        return OperationResult.Success(dbEntity);
    }

    private Task<bool> IsThemeNameExistsAsync(string themeName, int? id = null, CancellationToken cToken = default)
    {
        // Example: theme 5 is named Dark. Updating theme 5 with the name Dark finds no other match
        // and returns false, while creating a new theme named Dark returns true.
        if (id.HasValue)
        {
            return _db.Themes.AnyAsync(t => t.Name == themeName && t.Id != id, cToken);
        }
        
        return _db.Themes.AnyAsync(t => t.Name == themeName, cToken);
    }

    private static bool IsValidJsonData(JsonDocument doc)
    {
        // A null document counts as valid, so the field may be left empty; a present document
        // passes only if its root is an array or an object, so a root of 42 or a bare string
        // fails.
        return doc == null || doc.RootElement.ValueKind is JsonValueKind.Array or JsonValueKind.Object;
    }

    public async Task<OperationResult<Theme>> DeleteByIdAsync(int id, CancellationToken cToken = default)
    {
        var targetTheme = await _db.Themes.FirstOrDefaultAsync(f => f.Id == id, cToken);
        if (targetTheme == null)
        {
            return OperationResult.NotFound<Theme>(
                new ThemeNotFoundException(_localizer["ThemeIsNotFound"]));
        }
        
        // System and default themes can never be deleted through this method; the caller gets
        // AccessDenied and the row is kept.
        if (targetTheme.IsSystem || targetTheme.IsDefault)
        {
            return OperationResult.AccessDenied<Theme>(new AccessDeniedException(_localizerShared["AccessDenied"]));
        }
        
        // The Deleted notification is sent while the row still exists and before SaveChangesAsync
        // removes it.
        await _resourceMediator.Notify(targetTheme, ChangeType.Deleted);
        
        _db.Themes.Remove(targetTheme);
        await _db.SaveChangesAsync(cToken);
        
        return OperationResult.Success(targetTheme);
    }

    public async Task<OperationResult<List<Theme>>> GetAllWhereAsync(
        ThemesRepositoryFilter filter,
        CancellationToken cToken = default)
    {
        try
        {
            // Unlike the ApplicationFilter repository, an empty result here is returned as Success
            // with an empty list.
            var themes = await _db.Themes
                .AsNoTracking()
                .ApplyFilter(filter)
                .ToListAsync(cToken);
        
            return OperationResult.Success(themes);
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }
}

/// <summary>
/// Two optional criteria for listing themes, IsDefault and ThemeId, each compared against its own
/// Theme property.
/// </summary>
public sealed record ThemesRepositoryFilter : IQueryFilter<Theme>
{
    public PropertyFilter<bool> IsDefault { get; set; }
    
    public PropertyFilter<int> ThemeId { get; set; }
    
    public IEnumerable<System.Linq.Expressions.Expression<Func<Theme, bool>>> GetFilters()
    {
        // Bind pairs each PropertyFilter with the Theme member it compares: IsDefault with
        // Theme.IsDefault and ThemeId with Theme.Id.
        return this.Bind<Theme>(bindings =>
        {
            bindings.Add(IsDefault, x => x.IsDefault);
            bindings.Add(ThemeId, x => x.Id);
        });
    }
}
