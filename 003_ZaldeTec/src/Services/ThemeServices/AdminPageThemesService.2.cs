/*
 * Serves the admin Themes page. Every public method first asks the admin access service whether
 * the Themes page allows the needed operation, and returns an access-denied result if it does not.
 * Reads go through the repository or through the database context with ordering, search and
 * paging. Create and update wrap their default-flag handling and the save in an ambient
 * TransactionScope, so clearing other defaults and writing the target theme commit together.
 * UnsetOtherDefaultThemesAsync is the shared helper that turns the default flag off on other
 * themes. ReplaceUserIdWithNameAsync swaps modifier ids for display names in listing results.
 */
using ZaldeTec.Database.Models.Enums;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.Extensions.Localization;
using ZaldeTec.ApiControllers.Themes;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.DatabaseContext;
using ZaldeTec.DTOs.ThemeDTOs;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Repositories.Implementation.Themes;
using ZaldeTec.Repositories.Interfaces.Themes;
using ZaldeTec.Services.Interfaces;
using System.Transactions;
using Microsoft.EntityFrameworkCore;

namespace ZaldeTec.Services.ThemeServices;

public sealed class AdminPageThemesService : IAdminPageThemesService
{
    private readonly IAdminAccessRelationshipsService _adminAccessService;

    private readonly IThemesRepository _themesRepository;
    private readonly IStringLocalizer<SharedResource> _localizerShared;

    private readonly ZaldeTecDatabaseContext _db;

    private readonly ThemesService _themesService;
    private readonly IMapper _mapper;
    /// <summary>
    /// Provides the theme-specific not-found message used by UpdateAsync; the shared localizer
    /// supplies the access-denied text.
    /// </summary>
    private readonly IStringLocalizer<UserThemesApiController> _localizer;
    private readonly IUsersService _usersService;

    public AdminPageThemesService(ZaldeTecDatabaseContext db, IStringLocalizer<SharedResource> localizerShared,
        IAdminAccessRelationshipsService adminAccessService, IThemesRepository themesRepository,
        ThemesService themesService, IMapper mapper, IStringLocalizer<UserThemesApiController> localizer,
        IUsersService usersService)
    {
        _db = db;
        _localizerShared = localizerShared;
        _adminAccessService = adminAccessService;
        _themesRepository = themesRepository;
        _themesService = themesService;
        _mapper = mapper;
        _localizer = localizer;
        _usersService = usersService;
    }

    public async Task<IOperationResult<Theme>> GetAsync(int id, CancellationToken cToken = default)
    {
        if (!await _adminAccessService.IsMethodAccessible(AdminPageType.Themes, AllowOperationType.Read))
        {
            return OperationResult.AccessDenied<Theme>(new AccessDeniedException(_localizerShared["AccessDenied"]!));
        }

        return await _themesRepository.GetByIdAsync(id, cToken);
    }

    public async Task<IOperationResult<Theme>> CreateAsync(ThemeDTO theme, CancellationToken cToken = default)
    {
        if (!await _adminAccessService.IsMethodAccessible(AdminPageType.Themes, AllowOperationType.Create))
        {
            return OperationResult.AccessDenied<Theme>(new AccessDeniedException(_localizerShared["AccessDenied"]!));
        }

        using TransactionScope scope = new(TransactionScopeAsyncFlowOption.Enabled);

        // The scope uses TransactionScopeAsyncFlowOption.Enabled so the ambient transaction
        // follows the awaits into the repository calls.
        var result = await _themesRepository.CreateAsync(theme, cToken);

        // A failed create skips this block, completes the scope and passes the repository result
        // through unchanged.
        if (result.Status == StatusOperation.Success && result.Result.IsDefault)
        {
            var resultChangeDefaultTheme = await UnsetOtherDefaultThemesAsync(result.Result.Id, cToken);

            if (resultChangeDefaultTheme.Status == StatusOperation.Error)
            {
                // Returning before Complete disposes the scope uncommitted, so the newly created
                // theme is not committed alongside a half-finished default change.
                return OperationResult.Error<Theme>(resultChangeDefaultTheme.Exception);
            }
        }

        scope.Complete();

        return result;
    }

    public async Task<OperationResult<PagedList<Theme>>> GetAllThemesWithPaginationAsync(string searchText,
        int countOnPage, int page, CancellationToken cToken = default)
    {
        if (!await _adminAccessService.IsMethodAccessible(AdminPageType.Themes, AllowOperationType.Read))
        {
            return OperationResult.AccessDenied<PagedList<Theme>>(
                new AccessDeniedException(_localizerShared["AccessDenied"]!));
        }

        IQueryable<Theme> themes = _db.Themes;

        try
        {
            // Default themes sort first, then the newest, then by name. The search text is matched
            // against Description and Name, and the paging call takes the page number before the
            // page size.
            var themesOut = await themes.OrderByDescending(t => t.IsDefault)
                .ThenByDescending(x => x.DateCreated)
                .ThenBy(u => u.Name)
                .ApplySearchFilter(new SearchTextStruct<Theme>(searchText,
                    x => x.Description,
                    y => y.Name))
                .ToPagedListAsync(page, countOnPage, cToken);

            // Users are filled in before names are substituted, because ReplaceUserIdWithNameAsync
            // edits the objects in Data and must work on the list that is returned.
            themesOut.Data = await _themesService.FillUsersInThemesAsync(themesOut.Data);
            await ReplaceUserIdWithNameAsync(themesOut, cToken);

            return themesOut;
        }
        catch (Exception e)
        {
            // Any exception from the query, the user fill or the name lookup becomes an Error
            // result instead of propagating.
            return OperationResult.Error<PagedList<Theme>>(e);
        }
    }

    public async Task<IOperationResult<Theme>> UpdateAsync(int id, ThemeDTO theme, CancellationToken cToken = default)
    {
        if (!await _adminAccessService.IsMethodAccessible(AdminPageType.Themes, AllowOperationType.Update))
        {
            return OperationResult.AccessDenied<Theme>(
                new AccessDeniedException(_localizerShared["AccessDenied"]!));
        }

        // This placeholder is replaced by the stored theme on Success; Error and NotFound return
        // before it is used.
        var oldValue = new Theme();

        var resultGetById = await _themesRepository.GetByIdAsync(id, cToken);
        switch (resultGetById.Status)
        {
            case StatusOperation.Success:
                oldValue = resultGetById.Result!;
                break;
            case StatusOperation.Error:
                return OperationResult.Error<Theme>(resultGetById.Exception);
            case StatusOperation.NotFound:
                return OperationResult.NotFound<Theme>(new ThemeNotFoundException(_localizer["ThemeIsNotFound"]!));
        }

        // For a system theme the stored values are mapped back over the incoming DTO and only the
        // requested IsDefault is restored. A request can therefore change a system theme's default
        // flag but nothing else the DTO carries.
        if (oldValue.IsSystem)
        {
            var isDefault = theme.IsDefault;
            _mapper.Map(oldValue, theme);

            theme.IsDefault = isDefault;
        }

        var currentUserId = await _usersService.GetCurrentUserIdAsync();
        // The DTO values are copied onto oldValue together with the current user id, and oldValue
        // is the entity saved at the end.
        _themesService.MapSourceTheme(theme, oldValue, currentUserId, cToken);

        using TransactionScope scope = new(TransactionScopeAsyncFlowOption.Enabled);

        // This check runs on oldValue after mapping. A default theme first clears the flag on
        // every other default theme; a non-default one is passed to CheckingOneThemeDefault, and
        // an error from it aborts the update before anything is saved.
        if (oldValue.IsDefault)
        {
            var resultChangeDefaultTheme = await UnsetOtherDefaultThemesAsync(id, cToken);
            if (resultChangeDefaultTheme.Status == StatusOperation.Error)
            {
                return OperationResult.Error<Theme>(resultChangeDefaultTheme.Exception);
            }
        }
        else
        {
            var result = await _themesService.CheckingOneThemeDefault(id, cToken);
            if (result.Status == StatusOperation.Error)
            {
                return OperationResult.Error<Theme>(result.Exception);
            }
        }

        // The scope is completed only after the save call returns, whatever status the repository
        // reports.
        var updateResult = await _themesRepository.UpdateAsync(id, oldValue, cToken);

        scope.Complete();

        return updateResult;
    }

    public async Task<IOperationResult<Theme>> DeleteAsync(int id, CancellationToken cToken = default)
    {
        if (!await _adminAccessService.IsMethodAccessible(AdminPageType.Themes, AllowOperationType.Delete))
        {
            return OperationResult.AccessDenied<Theme>(
                new AccessDeniedException(_localizerShared["AccessDenied"]!));
        }

        // Deletion is refused when CheckingOneThemeDefault reports an error. Unlike create and
        // update, this path opens no transaction scope.
        var result = await _themesService.CheckingOneThemeDefault(id, cToken);
        if (result.Status == StatusOperation.Error)
        {
            return OperationResult.Error<Theme>(result.Exception);
        }

        return await _themesRepository.DeleteByIdAsync(id, cToken);
    }

    private async Task ReplaceUserIdWithNameAsync(PagedList<Theme> collection, CancellationToken cToken = default)
    {
        // Empty or null ModifiedBy values are dropped and duplicates removed, so ids "a", "a" and
        // "" lead to a single lookup for "a".
        var userIds = collection.Data
            .Select(x => x.ModifiedBy)
            .Where(x => !string.IsNullOrEmpty(x))
            .Distinct();

        // {userId, name}
        var namesLookup = await _usersService.GetUserNamesByIdsDictionary(userIds!, cToken);

        // With an empty lookup there is nothing to substitute, and every theme keeps its raw id.
        if (namesLookup.Count <= 0) return;
        
        foreach (var theme in collection.Data)
        {
            // Themes whose id has no entry in the dictionary keep the id rather than a name.
            if (!string.IsNullOrEmpty(theme.ModifiedBy) && namesLookup.TryGetValue(theme.ModifiedBy, out var name))
            {
                theme.ModifiedBy = name;
            }
        }
    }

    private async Task<OperationResult> UnsetOtherDefaultThemesAsync(int id, CancellationToken cToken)
    {
        // The filter selects themes flagged default whose id differs from the given one, so the
        // theme being made default is never cleared itself.
        var oldDefaultThemesResult = await _themesRepository.GetAllWhereAsync(new ThemesRepositoryFilter
        {
            IsDefault = new PropertyFilter<bool>
            {
                Equal = true
            },
            ThemeId = new PropertyFilter<int>
            {
                NotEqual = id
            }
        }, cToken);

        if (oldDefaultThemesResult.Status == StatusOperation.Error)
        {
            return OperationResult.Error(oldDefaultThemesResult.Exception);
        }

        // Each theme is updated on its own. The first failure returns at once, and earlier updates
        // stay pending in the caller's transaction scope, which is then disposed without Complete.
        foreach (var theme in oldDefaultThemesResult.Result!)
        {
            theme.IsDefault = false;
            var resultChangeDefaultTheme = await _themesRepository.UpdateAsync(theme.Id, theme, cToken);
            if (resultChangeDefaultTheme.Status == StatusOperation.Error)
            {
                return OperationResult.Error(resultChangeDefaultTheme.Exception);
            }
        }

        return OperationResult.Success();
    }
}
