/*
 * Serves theme reads and changes for the current user and wraps each outcome in an operation
 * result. Methods get the current user id from the users service and ask the access checker facade
 * for Read, Create, Update or Delete permission before returning or changing data through the
 * themes repository. The themes service fills in users, maps DTOs and checks the default theme.
 * Reads fall back to a default theme, or else a system theme, which is read straight from the
 * database context.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using ZaldeTec.ApiControllers.Themes;
using ZaldeTec.DatabaseContext;
using ZaldeTec.DTOs.ThemeDTOs;
using ZaldeTec.Core.Operations;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Repositories.Implementation.Themes;
using ZaldeTec.Repositories.Interfaces.Themes;
using ZaldeTec.Services.Access.Interfaces;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Services.ThemeServices;

public sealed class UserThemesService : IUserThemesService
{
    private readonly IAccessCheckerFacade _accessCheckerFacade;
    private readonly IThemesRepository _themesRepository;
    private readonly ThemesService _themesService;
    private readonly IUsersService _usersService;
    private readonly IStringLocalizer<SharedResource> _localizerShared;
    private readonly IStringLocalizer<UserThemesApiController> _localizer;
    private readonly ZaldeTecDatabaseContext _db;

    public UserThemesService(IStringLocalizer<UserThemesApiController> localizer,
        IStringLocalizer<SharedResource> localizerShared, IAccessCheckerFacade accessCheckerFacade,
        IThemesRepository themesRepository, ThemesService themesService, IUsersService usersService,
        ZaldeTecDatabaseContext db)
    {
        _localizer = localizer;
        _localizerShared = localizerShared;
        _accessCheckerFacade = accessCheckerFacade;
        _themesRepository = themesRepository;
        _themesService = themesService;
        _usersService = usersService;
        _db = db;
    }

    public async Task<IOperationResult<List<Theme>>> GetAllThemesAsync(CancellationToken cToken = default)
    {
        try
        {
            var result = await _themesRepository.GetAllWhereAsync(new ThemesRepositoryFilter(), cToken);
            if (result.Status == StatusOperation.Error)
                return OperationResult.Error<List<Theme>>(result.Exception);

            // Sorting by name happens before the access filter and user filling, so the returned
            // list keeps name order. Any fallback theme added below is appended at the end.
            var themes = result.Result.OrderBy(o => o.Name).ToList();

            var userId = await _usersService.GetCurrentUserIdAsync(cToken: default);
            var themesResult = await _accessCheckerFacade.AddAccessFilterAsync(themes, AllowOperationType.Read, userId, cToken);

            var accessibleThemes = await _themesService.FillUsersInThemesAsync(themesResult.ToList());

            // If there is neither a default nor a system theme, the Id access below throws. The
            // catch then returns that exception as an Error result.
            var defaultOrSystemTheme = await GetDefaultOrSystemThemeAsync(cToken);
            // The fallback theme is added even when the access filter removed it, so callers
            // always have a theme they can use. It is not added twice if it is already in the
            // list.
            if (!accessibleThemes.Exists(x => x.Id == defaultOrSystemTheme.Id))
                accessibleThemes.Add(defaultOrSystemTheme);
            
            return OperationResult.Success(accessibleThemes);
        }
        catch (Exception exp)
        {
            return OperationResult.Error<List<Theme>>(exp);
        }
    }

    public async Task<IOperationResult<Theme>> GetAsync(int id, CancellationToken cToken = default)
    {
        var result = await _themesRepository.GetByIdAsync(id, cToken);
        // Any status other than Success, including NotFound and Error, goes to the fallback.
        if (result.Status != StatusOperation.Success)
            return await FallbackToDefaultThemeAsync(result);

        var userId = await _usersService.GetCurrentUserIdAsync(cToken: default);
        var accessCheckerResult = await _accessCheckerFacade.CheckAsync(result.Result, AllowOperationType.Read, userId, cToken);
        // A denied read is also replaced by the default or system theme. Callers may therefore get
        // Success with a different Id than they asked for.
        if (!accessCheckerResult)
            return await FallbackToDefaultThemeAsync(OperationResult.AccessDenied<Theme>(
                new AccessDeniedException(_localizerShared["AccessDenied"])));
        return result;

        // This returns the given failure unchanged only when no default or system theme exists.
        async Task<IOperationResult<Theme>> FallbackToDefaultThemeAsync(IOperationResult<Theme> operationResult)
        {
            var defaultOrSystemTheme = await GetDefaultOrSystemThemeAsync(cToken);
            if (defaultOrSystemTheme != null)
                return OperationResult.Success(defaultOrSystemTheme);
            return operationResult;
        }
    }

    public async Task<IOperationResult<Theme>> CreateAsync(ThemeDTO theme,
        CancellationToken cToken = default)
    {
        var userId = await _usersService.GetCurrentUserIdAsync(cToken: default);
        // Create is checked against the entity type alone, with no existing instance, so null is
        // passed as the entity.
        var accessCheckerResult =
            await _accessCheckerFacade.CheckAsync<Theme, int>(AllowOperationType.Create, null, userId, cToken);
        if (!accessCheckerResult)
            return OperationResult.AccessDenied<Theme>(
                new AccessDeniedException(_localizerShared["AccessDenied"]));

        return await _themesRepository.CreateAsync(theme, cToken);
    }

    public async Task<IOperationResult<Theme>> UpdateAsync(int id, ThemeDTO theme,
        CancellationToken cToken = default)
    {
        var result = await _themesRepository.GetByIdAsync(id, cToken);

        Theme themeModel;

        // The stored theme must load before the access check, because Update permission is judged
        // on that model.
        switch (result.Status)
        {
            case StatusOperation.Success:
                themeModel = result.Result;
                break;
            case StatusOperation.Error:
                return OperationResult.Error<Theme>(result.Exception);
            case StatusOperation.NotFound:
            // NotFound and any other status both return a ThemeNotFoundException.
            default:
                return OperationResult.NotFound<Theme>(
                    new ThemeNotFoundException(_localizer["ThemeIsNotFound"]));
        }

        var userId = await _usersService.GetCurrentUserIdAsync(cToken: default);
        var accessCheckerResult =
            await _accessCheckerFacade.CheckAsync(themeModel, AllowOperationType.Update, userId, cToken);
        if (!accessCheckerResult)
            return OperationResult.AccessDenied<Theme>(
                new AccessDeniedException(_localizerShared["AccessDenied"]));
        
        // Mapping runs only after the access check has passed. The checked model is then given to
        // the repository update.
        _themesService.MapSourceTheme(theme, themeModel, userId, cToken);

        return await _themesRepository.UpdateAsync(id, themeModel, cToken);
    }

    public async Task<IOperationResult<Theme>> DeleteAsync(int id, CancellationToken cToken = default)
    {
        var userId = await _usersService.GetCurrentUserIdAsync(cToken: default);

        var theme = new Theme();
        var result = await _themesRepository.GetByIdAsync(id, cToken);
        switch (result.Status)
        {
            case StatusOperation.Success:
                theme = result.Result;
                break;
            case StatusOperation.Error:
                return OperationResult.Error<Theme>(result.Exception);
            case StatusOperation.NotFound:
                return OperationResult.NotFound<Theme>(
                    new ThemeNotFoundException(_localizer[nameof(WhyLogsEnum.ThemeIsNotFound)]));
        }

        // The default-theme check runs before the access check. Only an Error status stops the
        // delete here.
        var checkingDelete = await _themesService.CheckingOneThemeDefault(id, cToken);
        if (checkingDelete.Status == StatusOperation.Error)
            return OperationResult.Error<Theme>(checkingDelete.Exception);

        var accessCheckerResult =
            await _accessCheckerFacade.CheckAsync(theme, AllowOperationType.Delete, userId, cToken);
        if (!accessCheckerResult)
            return OperationResult.AccessDenied<Theme>(
                new AccessDeniedException(_localizerShared[nameof(WhyLogsEnum.AccessDenied)]));

        // The row is deleted by id rather than through the loaded theme instance.
        return await _themesRepository.DeleteByIdAsync(id, cToken);
    }

    /// <summary>
    /// The theme marked IsDefault wins. The IsSystem theme is used only when no default exists, and
    /// the result is null when neither is found. There is no ordering, so if several themes carry a
    /// flag, the one returned is whichever the database gives first.
    /// </summary>
    public async Task<Theme?> GetDefaultOrSystemThemeAsync(CancellationToken cToken = default)
    {
        Theme theme = await _db.Themes.FirstOrDefaultAsync(x => x.IsDefault, cancellationToken: cToken);
        theme ??= await _db.Themes.FirstOrDefaultAsync(x => x.IsSystem, cancellationToken: cToken);
        return theme;
    }

    public async Task<IOperationResult<Theme>> GetAccessibleThemeAsync(int themeId, CancellationToken cToken = default)
    {
        try
        {
            // GetAsync already returns the fallback on failure. This branch is reached only when
            // GetAsync failed and no default or system theme existed at that moment.
            var result = await GetAsync(themeId, cToken);
            var themeResult = result.Result;
            if (result.Status != StatusOperation.Success)
            {
                var defaultOrSystemTheme = await GetDefaultOrSystemThemeAsync(cToken);
                // Throwing here sends the missing-fallback case into the catch below. The method
                // therefore never returns Success with a null theme from this branch.
                if (defaultOrSystemTheme == null)
                    throw new NotSupportedException("Null default theme is not supported.");
                themeResult = defaultOrSystemTheme;
            }
            return OperationResult.Success(themeResult);
        }
        catch (Exception exp)
        {
            return OperationResult.Error<Theme>(exp);
        }
    }
    
}
