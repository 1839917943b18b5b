/*
 * Serves themes to the current user: a filtered, sorted and paged list, single lookups, and
 * create, update and delete gated by access checks. Themes are loaded through the repository,
 * narrowed by the access checker facade or, when the request carries a ticket, by the ticket
 * checker, and then mapped to response models by the converter. The default-or-system theme is the
 * shared fallback. It is added to every list and returned in place of a theme the user may not
 * read. Most steps run inside trace scopes derived from the trace logger.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.ApiControllers.Themes;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.ThemeDTOs;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Infrastructure.Converters.Interfaces;
using ZaldeTec.Repositories.Implementation.Themes;
using ZaldeTec.Repositories.Interfaces.Themes;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.Theme;
using ZaldeTec.ViewModels.Theme.UserPage;
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Core.QueryLogs;

namespace ZaldeTec.Services.ThemeServices;

public sealed class UserThemesService : IUserThemesService
{
    /// <summary>
    /// Used by create, update and delete, by the read check on the non-ticket path of GetAsync, and
    /// to filter the list.
    /// </summary>
    private readonly IAccessCheckerFacade _accessCheckerFacade;
    /// <summary>
    /// Consulted only in GetAsync when the request carries a ticket code.
    /// </summary>
    private readonly ITicketUserAccessChecker _ticketAccessChecker;
    private readonly ITicketUserProvider _ticketUserProvider;
    private readonly IThemesRepository _themesRepository;
    private readonly IUsersService _usersService;
    private readonly IStringLocalizer<SharedResource> _localizerShared;
    private readonly IStringLocalizer<UserThemesApiController> _localizer;
    /// <summary>
    /// Queried directly, outside the repository, only to find the default or system theme.
    /// </summary>
    private readonly ZaldeTecDatabaseContext _db;
    private readonly IThemesConverter _themesConverter;
    /// <summary>
    /// Used only in DeleteAsync, to check the default-theme condition before deletion.
    /// </summary>
    private readonly ThemesService _themesService;
    private readonly ITraceEventsLogger<TraceEventsLog> _traceLogger;

    public UserThemesService(
        IStringLocalizer<UserThemesApiController> localizer,
        IStringLocalizer<SharedResource> localizerShared,
        IAccessCheckerFacade accessCheckerFacade,
        ITicketUserAccessChecker ticketAccessChecker,
        ITicketUserProvider ticketUserProvider,
        IThemesRepository
        themesRepository,
        ThemesService themesService,
        IUsersService usersService,
        ZaldeTecDatabaseContext db,
        IThemesConverter themesConverter,
        ITraceEventsLogger<TraceEventsLog> traceLogger
    )
    {
        // The trace logger is checked eagerly; the other dependencies are stored as given.
        ArgumentNullException.ThrowIfNull(traceLogger);
        _localizer = localizer;
        _localizerShared = localizerShared;
        _accessCheckerFacade = accessCheckerFacade;
        _ticketAccessChecker = ticketAccessChecker;
        _ticketUserProvider = ticketUserProvider;
        _themesRepository = themesRepository;
        _usersService = usersService;
        _db = db;
        _themesConverter = themesConverter;
        _themesService = themesService;
        _traceLogger = traceLogger;
    }

    public async Task<IOperationResult<PagedList<UserThemeResponse>>> GetPaginatedThemesAsync(
        ThemePageRequest pageRequest,
        CancellationToken cToken = default)
    {
        using var _ = _traceLogger.DeriveTraceEventsLogScope("UserThemesService.GetPaginatedThemesAsync");

        // Access filtering and the default-theme merge happen here, before any search or paging.
        var allowedThemesResult = await GetAllAccessibleThemesAsync(cToken);
        if (allowedThemesResult.Status != StatusOperation.Success)
        {
            return OperationResult.Error<PagedList<UserThemeResponse>>(allowedThemesResult.Exception);
        }

        // With no accessible themes, an empty page is returned and the sort is never defaulted.
        if (allowedThemesResult.Result.IsNullOrEmpty())
        {
            return OperationResult.Success(new PagedList<UserThemeResponse>());
        }

        // A request without sort keys gets a default sort, so paging runs over a defined order.
        if (pageRequest.Sort.IsNullOrEmpty())
        {
            pageRequest = pageRequest.WithDefaultSort();
        }

        using var _select = _traceLogger.DeriveTraceEventsLogScope("Filter and paginate themes");
        // The themes are already in memory, so AsQueryable runs search, filter, ordering and
        // paging in-process. Paging comes last so page boundaries reflect the filtered and sorted
        // set.
        var pagedList = allowedThemesResult.Result
            .AsQueryable()
            .ApplySearchFilter(pageRequest)
            .ApplyFilter(pageRequest)
            .ApplyOrdering(pageRequest)
            .ToPagedList(pageRequest);

        return OperationResult.Success(pagedList);
    }

    public async Task<IOperationResult<Theme>> GetAsync(int id, CancellationToken cToken = default)
    {
        IOperationResult<Theme> getResult;
        using (_traceLogger.DeriveTraceEventsLogScope("Load requested theme"))
        {
            getResult = await _themesRepository.GetByIdAsync(id, cToken);
        }

        // A repository failure does not surface directly: if a default or system theme exists, the
        // caller gets it as a success instead.
        if (getResult.Status != StatusOperation.Success)
        {
            return await DefaultNonAdminTheme(getResult);
        }
        // A successful load with no entity is treated as a denial, not as not-found, and then goes
        // through the same fallback.
        if (getResult.Result == null)
        {
            return await DefaultNonAdminTheme(OperationResult.AccessDenied<Theme>(
                new AccessDeniedException(_localizerShared["AccessDenied"]))
            );
        }

        bool isAvailableThemeForAccess;
        using (_traceLogger.DeriveTraceEventsLogScope("Check theme access"))
        {
            // A ticket code, when present, decides access through the ticket checker by resource
            // type and id. Otherwise the facade checks read access on the loaded entity.
            isAvailableThemeForAccess = _ticketUserProvider.TryGetUserTicket(out var ticketCode)
                ? await _ticketAccessChecker.CheckByTicketAsync<int>(
                    ResourceType.Theme, getResult.Result.Id, AllowOperationType.Read, ticketCode, cToken)
                : await _accessCheckerFacade.CheckAsync<Theme, int>(getResult.Result, AllowOperationType.Read, cToken);
        }

        return isAvailableThemeForAccess
            ? getResult
            : await DefaultNonAdminTheme(OperationResult.AccessDenied<Theme>(
                new AccessDeniedException(_localizerShared["AccessDenied"])
            )
        );

        // Returns the default or system theme as a success when one exists, so callers see a
        // readable theme rather than the failure. The passed failure result comes back only when
        // no such theme exists.
        async Task<IOperationResult<Theme>> DefaultNonAdminTheme(IOperationResult<Theme> result)
        {
            using var _selectDefaultOrSystemTheme = _traceLogger.DeriveTraceEventsLogScope("Load default theme");
            Theme? defaultOrSystemTheme = await GetDefaultOrSystemThemeAsync(cToken);

            return defaultOrSystemTheme == null ? result : OperationResult.Success(defaultOrSystemTheme);
        }
    }

    public async Task<IOperationResult<Theme>> CreateAsync(ThemeDTO theme, CancellationToken cToken = default)
    {
        // No entity exists yet, so create permission is checked against a blank Theme rather than
        // the DTO.
        var access = await _accessCheckerFacade.CheckCreateAsync<Theme, int>(new Theme(), cToken);
        if (!access)
        {
            return OperationResult.AccessDenied<Theme>(
                new AccessDeniedException(_localizerShared["AccessDenied"])

            );
        }

        var result = await _themesRepository.CreateAsync(theme, cToken);
        return result;
    }

    public async Task<IOperationResult<Theme>> UpdateAsync(int id, ThemeDTO theme, CancellationToken cToken = default)
    {
        using var _ = _traceLogger.DeriveTraceEventsLogScope("UserThemesService.UpdateAsync");

        OperationResult<Theme> result;
        using (_traceLogger.DeriveTraceEventsLogScope("Load source theme"))
        {
            result = await _themesRepository.GetByIdAsync(id, cToken);
        }

        // NotFound and any status not listed below both map to ThemeNotFoundException. Only
        // Exception keeps the original error.
        switch (result.Status)
        {
            case StatusOperation.Success:
                break;
            case StatusOperation.Exception:
                return OperationResult.Error<Theme>(result.Exception);
            case StatusOperation.NotFound:
            default:
                return OperationResult.NotFound<Theme>(
                    new ThemeNotFoundException(_localizer["ThemeIsNotFound"])
                );
        }

        Theme updatingTheme = result.Result;

        string currentUserId;
        using (_traceLogger.DeriveTraceEventsLogScope("Load current user"))
        {
            // The current user id is passed to the converter below along with the DTO.
            currentUserId = await _usersService.GetCurrentUserIdAsync(cToken);
        }

        bool access;
        using (_traceLogger.DeriveTraceEventsLogScope("Check theme update access"))
        {
            access = await _accessCheckerFacade.CheckAsync<Theme, int>(updatingTheme, AllowOperationType.Update, cToken);
        }

        if (!access)
        {
            return OperationResult.AccessDenied<Theme>(
                new AccessDeniedException(_localizerShared["AccessDenied"])
            );
        }

        using (_traceLogger.DeriveTraceEventsLogScope("Map updated theme"))
        {
            // The converter writes the DTO values into the loaded entity, which is then saved
            // through the repository by id.
            _themesConverter.ConvertToTheme(updatingTheme, theme, currentUserId);
        }

        using var _saveChanges = _traceLogger.DeriveTraceEventsLogScope("Save theme");
        return await _themesRepository.UpdateAsync(id, updatingTheme, cToken);
    }

    public async Task<IOperationResult<Theme>> DeleteAsync(int id, CancellationToken cToken = default)
    {
        Theme theme = new();

        var result = await _themesRepository.GetByIdAsync(id, cToken);

        switch (result.Status)
        {
            case StatusOperation.Success:
                theme = result.Result;
                break;
            case StatusOperation.Exception:
                return OperationResult.Error<Theme>(result.Exception);
            case StatusOperation.NotFound:
                return OperationResult.NotFound<Theme>(
                    new ThemeNotFoundException(_localizer["ThemeIsNotFound"])
                );
        }

        // Only an Exception status from the default-theme check stops the deletion here. It runs
        // before the access check, so its failure is returned even to users without delete rights.
        var status = await _themesService.CheckingOneThemeDefault(id, cToken);
        if (status.Status == StatusOperation.Exception)
        {
            return OperationResult.Error<Theme>(status.Exception);
        }

        var access = await _accessCheckerFacade.CheckAsync<Theme, int>(theme, AllowOperationType.Delete, cToken);

        if (!access)
        {
            return OperationResult.AccessDenied<Theme>(
                new AccessDeniedException(_localizerShared["AccessDenied"])
            );
        }

        var response = await _themesRepository.DeleteByIdAsync(id, cToken);
        return response;
    }

    /// <summary>
    /// Returns null when no theme is marked default or system. Sorting by IsDefault descending puts
    /// default themes ahead of system-only ones, so a default theme wins when both exist.
    /// </summary>
    public Task<Theme?> GetDefaultOrSystemThemeAsync(CancellationToken cToken = default)
    {
        return _db.Themes
            .Where(x => x.IsDefault || x.IsSystem)
            .OrderByDescending(x => x.IsDefault)
            .FirstOrDefaultAsync(cToken);
    }

    /// <summary>
    /// Always yields a concrete theme on success. GetAsync already falls back on failure, and this
    /// method falls back once more. If no default or system theme exists, the NotSupportedException
    /// is caught below and returned as an Error result.
    /// </summary>
    public async Task<IOperationResult<Theme>> GetAccessibleThemeAsync(int themeId, CancellationToken cToken = default)
    {
        try
        {
            var result = await GetAsync(themeId, cToken);

            var theme = (result.Status == StatusOperation.Success && result.Result != null)
                ? result.Result
                : await GetDefaultOrSystemThemeAsync(cToken) ??
                  throw new NotSupportedException("Null default theme is not supported.");

            return OperationResult.Success(theme);
        }
        catch (Exception ex)
        {
            return OperationResult.Error<Theme>(ex);
        }
    }

    private async Task<IOperationResult<IEnumerable<UserThemeResponse>>> GetAllAccessibleThemesAsync(
        CancellationToken cToken)
    {
        try
        {
            OperationResult<List<Theme>> allThemesResult;
            using (_traceLogger.DeriveTraceEventsLogScope("Load themes from repository"))
            {
                // An empty filter loads every theme, and access filtering happens afterwards in
                // memory.
                allThemesResult = await _themesRepository.GetAllWhereAsync(new ThemesRepositoryFilter(), cToken);
            }
            if (allThemesResult.Status != StatusOperation.Success)
            {
                return OperationResult.Error<IEnumerable<UserThemeResponse>>(allThemesResult.Exception);
            }

            string currentUserId;
            using (_traceLogger.DeriveTraceEventsLogScope("Load current user for themes"))
            {
                currentUserId = await _usersService.GetCurrentUserIdAsync(cToken);
            }

            // Keeps only the themes the current user may read, for the non-ticket case.
            var allowedThemes = await _accessCheckerFacade
                .WithTrace("Filter themes by access")
                .AddAccessFilterAsync<Theme, int>(
                    allThemesResult.Result!,
                    AllowOperationType.Read,
                    cToken);
            // Materialized into a list so the default theme can be appended below.
            var allowedThemesList = allowedThemes.ToList();

            Theme? defaultOrSystemTheme;
            using (_traceLogger.DeriveTraceEventsLogScope("Load default or system theme"))
            {
                defaultOrSystemTheme = await GetDefaultOrSystemThemeAsync(cToken);
            }

            // The default or system theme is added to every user's list, even without read access,
            // so the list is never missing the fallback that GetAsync returns. The id comparison
            // prevents a duplicate when the user could already read it.
            if (defaultOrSystemTheme != null &&
                !allowedThemesList.Any(x => x.Id == defaultOrSystemTheme.Id))
            {
                allowedThemesList.Add(defaultOrSystemTheme);
            }

            using var _mapThemes = _traceLogger.DeriveTraceEventsLogScope("Map themes response");
            // The current user id goes to the converter along with the themes.
            IEnumerable<UserThemeResponse> resultList = _themesConverter.ConvertToUserThemeResponseCollection(allowedThemesList, currentUserId);
            return OperationResult.Success(resultList);
        }
        catch (Exception ex)
        {
            // Any exception in loading, filtering or mapping becomes an Error result, which
            // GetPaginatedThemesAsync passes on.
            return OperationResult.Error<IEnumerable<UserThemeResponse>>(ex);
        }
    }
}
