/*
 * Handles the admin page's theme operations: reading one theme, listing themes page by page, and
 * creating, updating and deleting them. Each public method first asks the admin-access service
 * whether the Themes page allows the matching operation type, and returns an access-denied result
 * if not. Outcomes travel back as operation results with a status (Success, Exception, NotFound)
 * instead of thrown exceptions. Create and update run inside an ambient TransactionScope, so that
 * giving one theme the default flag and clearing it on every other default theme happen together.
 * Update and delete call the themes service's single-default check before they write.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using ZaldeTec.ApiControllers.Themes;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.ThemeDTOs;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Infrastructure.Converters.Interfaces;
using ZaldeTec.Repositories.Implementation.Themes;
using ZaldeTec.Repositories.Interfaces.Themes;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.Paginator;
using System.Transactions;
using ZaldeTec.ViewModels.Theme.AdminPage;

namespace ZaldeTec.Services.ThemeServices;

public sealed class AdminPageThemesService : IAdminPageThemesService
{
    private readonly IAdminAccessRelationshipsService _adminAccessService;
    private readonly IThemesRepository _themesRepository;
    private readonly IStringLocalizer<SharedResource> _localizerShared;
    private readonly ZaldeTecDatabaseContext _db;
    /// <summary>
    /// The concrete themes service is injected for its CheckingOneThemeDefault check, which update
    /// and delete use.
    /// </summary>
    private readonly ThemesService _themesService;
    private readonly IMapper _mapper;
    /// <summary>
    /// Supplies the localized "ThemeIsNotFound" message that update returns when the theme lookup
    /// reports NotFound.
    /// </summary>
    private readonly IStringLocalizer<UserThemesApiController> _localizer;
    private readonly IUsersService _usersService;
    private readonly IThemesConverter _themesConverter;
    
    public AdminPageThemesService(
        ZaldeTecDatabaseContext db,
        IStringLocalizer<SharedResource> localizerShared,
        IAdminAccessRelationshipsService adminAccessService,
        IThemesRepository themesRepository,
        ThemesService themesService,
        IMapper mapper,
        IStringLocalizer<UserThemesApiController> localizer,
        IUsersService usersService,
        IThemesConverter themesConverter)
    {
        _db = db;
        _localizerShared = localizerShared;
        _adminAccessService = adminAccessService;
        _themesRepository = themesRepository;
        _themesService = themesService;
        _mapper = mapper;
        _localizer = localizer;
        _usersService = usersService;
        _themesConverter = themesConverter;
    }

    public async Task<IOperationResult<Theme>> GetAsync(int id, CancellationToken cToken = default)
    {
        if (!await _adminAccessService.IsMethodAccessible(
                AdminPageType.Themes,
                AllowOperationType.Read))
        {
            return OperationResult.AccessDenied<Theme>(new AccessDeniedException(
                _localizerShared["AccessDenied"]));
        }

        return await _themesRepository.GetByIdAsync(id, cToken);
    }

    public async Task<IOperationResult<Theme>> CreateAsync(ThemeDTO theme, CancellationToken cToken = default)
    {
        if (!await _adminAccessService.IsMethodAccessible(
                AdminPageType.Themes,
                AllowOperationType.Create))
        {
            return OperationResult.AccessDenied<Theme>(new AccessDeniedException(
                _localizerShared["AccessDenied"]));
        }
        
        // Async flow is enabled so the ambient transaction follows the awaits below. If an early
        // return skips ts.Complete(), disposing the scope leaves the transaction uncommitted.
        using var ts = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled);
        
        var operationReсreate = await _themesRepository.CreateAsync(theme, cToken);
        // Other themes are un-defaulted only when creation succeeded and the new theme is marked
        // default. Any other creation status is returned unchanged.
        if (operationReсreate.Status == StatusOperation.Success && operationReсreate.Result.IsDefault)
        {
            var operationUnset = await UnsetOtherDefaultThemesAsync(operationReсreate.Result.Id, cToken);
            if (operationUnset.Status == StatusOperation.Exception)
            {
                return OperationResult.Error<Theme>(operationUnset.Exception);
            }
        }
        
        // Complete is also reached when creation itself failed, and that failed result is returned
        // as is.
        ts.Complete();
        
        return operationReсreate;
    }

    public async Task<OperationResult<ZaldeTec.Core.Query.PagedList<ThemeAdminResponse>>> GetAllThemesWithPaginationAsync(BasePaginator basePaginator, CancellationToken cToken = default)
    {
        if (!await _adminAccessService.IsMethodAccessible(
                AdminPageType.Themes,
                AllowOperationType.Read))
        {
            return OperationResult.AccessDenied<ZaldeTec.Core.Query.PagedList<ThemeAdminResponse>>(
                new AccessDeniedException(_localizerShared["AccessDenied"]));
        }
        try
        {
            var currentUserId = await _usersService.GetCurrentUserIdAsync(cToken);
            // Themes are loaded with their Owner and filtered by the paginator's search text
            // against Description and Name. They are ordered with default themes first, then
            // newest, then by name. Each one is projected with the current user id, and the
            // requested page is taken using CurrentPage and CountOnPage.
            var collection = await _db.Themes
                .Include(t => t.Owner)
                .ApplySearchFilter(
                    new SearchTextStruct<Theme>(basePaginator.SearchText, x => x.Description, y => y.Name),
                    true)
                .OrderByDescending(t => t.IsDefault)
                .ThenByDescending(t => t.DateCreated)
                .ThenBy(t => t.Name)
                .Select(_themesConverter.ExpressionConvertToThemeAdminResponse(currentUserId))
                .ToPagedListAsync(basePaginator.Pager.CurrentPage, basePaginator.Pager.CountOnPage, cToken);

            // Runs after paging, so the name lookup only covers the rows on this page.
            await ReplaceModifiedByUserIdWithNameAsync(collection, cToken);

            return collection;
        }
        catch (Exception e)
        {
            // Any exception from the query, the current-user lookup or the name replacement
            // becomes an Error result.
            return OperationResult.Error<ZaldeTec.Core.Query.PagedList<ThemeAdminResponse>>(e);
        }
    }

    public async Task<IOperationResult<Theme>> UpdateAsync(int id, ThemeDTO theme, CancellationToken cToken = default)
    {
        if (!await _adminAccessService.IsMethodAccessible(
                AdminPageType.Themes,
                AllowOperationType.Update))
        {
            return OperationResult.AccessDenied<Theme>(new AccessDeniedException(
                _localizerShared["AccessDenied"]));
        }

        // Placeholder that the Success branch replaces with the stored entity. Exception and
        // NotFound return before it is used.
        var Theme = new Theme();
        var operationGetById = await _themesRepository.GetByIdAsync(id, cToken);
        switch (operationGetById.Status)
        {
            case StatusOperation.Success:
                Theme = operationGetById.Result;
                break;
            case StatusOperation.Exception:
                return OperationResult.Error<Theme>(operationGetById.Exception);
            case StatusOperation.NotFound:
                return OperationResult.NotFound<Theme>(new ThemeNotFoundException(
                    _localizer["ThemeIsNotFound"]));
        }

        // For a system theme, the stored values are mapped back over the incoming DTO, so only the
        // requested IsDefault survives. Example: an admin sends a new name with IsDefault = true;
        // the name reverts to the stored one, but the theme still becomes default.
        if (Theme.IsSystem)
        {
            var isDefault = theme.IsDefault;
            _mapper.Map(Theme, theme);
            theme.IsDefault = isDefault;
        }

        var currentUserId = await _usersService.GetCurrentUserIdAsync();
        // Copies the DTO's values onto the loaded entity, passing the current user id along with
        // them.
        _themesConverter.ConvertToTheme(Theme, theme, currentUserId);

        using var ts = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled);

        // The branch is chosen by the entity's IsDefault after conversion, i.e. the value the
        // update will store.
        if (Theme.IsDefault)
        {
            var operationUnset = await UnsetOtherDefaultThemesAsync(id, cToken);
            if (operationUnset.Status == StatusOperation.Exception)
            {
                return OperationResult.Error<Theme>(operationUnset.Exception);
            }
        }
        else
        {
            // When the theme will not be default, the single-default check runs for this id. Only
            // an Exception status stops the update.
            var operationCheckOneDefault = await _themesService.CheckingOneThemeDefault(id, cToken);
            if (operationCheckOneDefault.Status == StatusOperation.Exception)
            {
                return OperationResult.Error<Theme>(operationCheckOneDefault.Exception);
            }
        }

        // The update result is returned whatever its status, and the scope is completed before the
        // return.
        var updateResult = await _themesRepository.UpdateAsync(id, Theme, cToken);

        ts.Complete();

        return updateResult;
    }

    public async Task<IOperationResult<Theme>> DeleteAsync(int id, CancellationToken cToken = default)
    {
        if (!await _adminAccessService.IsMethodAccessible(
                AdminPageType.Themes,
                AllowOperationType.Delete))
        {
            return OperationResult.AccessDenied<Theme>(new AccessDeniedException(
                _localizerShared["AccessDenied"]));
        }

        // Same single-default check as in update. Only an Exception status blocks the deletion.
        var operationCheckOneDefault = await _themesService.CheckingOneThemeDefault(id, cToken);
        if (operationCheckOneDefault.Status == StatusOperation.Exception)
        {
            return OperationResult.Error<Theme>(operationCheckOneDefault.Exception);
        }

        return await _themesRepository.DeleteByIdAsync(id, cToken);
    }
    
    /// <summary>
    /// Gathers the distinct non-empty ModifiedBy ids on the page and resolves them in one lookup,
    /// then overwrites each id with the user's name in place. For ids "a", "a" and "", only "a" is
    /// looked up. Ids missing from the returned dictionary keep their raw value.
    /// </summary>
    private async Task ReplaceModifiedByUserIdWithNameAsync(ZaldeTec.Core.Query.PagedList<ThemeAdminResponse> collection, CancellationToken cToken = default)
    {
        var userIds = collection.Data
            .Select(x => x.ModifiedBy)
            .Where(x => !String.IsNullOrEmpty(x))
            .Distinct();

        var userNameDict = await _usersService.GetUserNamesByIdsDictionary(userIds, cToken);

        // An empty dictionary means no name was found, so the page is left as it is.
        if (userNameDict.Count > 0)
        {
            foreach (var item in collection.Data)
            {
                if (!String.IsNullOrEmpty(item.ModifiedBy))
                {
                    if (userNameDict.TryGetValue(item.ModifiedBy, out var name))
                        item.ModifiedBy = name;
                }
            }
        }
    }
    
    /// <summary>
    /// Finds every theme that is default but has a different id from the given one, and clears its
    /// flag with a separate update. The first failed query or update returns an Error immediately.
    /// The callers then return before ts.Complete(), so the scope is never completed.
    /// </summary>
    private async Task<OperationResult> UnsetOtherDefaultThemesAsync(int id, CancellationToken cToken)
    {
        var operationGetOtherDefaultThemes = await _themesRepository.GetAllWhereAsync(
            new ThemesRepositoryFilter()
            {
                IsDefault = new PropertyFilter<bool>()
                {
                    Equal = true
                },
                ThemeId = new PropertyFilter<int>
                {
                    NotEqual = id
                }
            }, cToken);
        if (operationGetOtherDefaultThemes.Status == StatusOperation.Exception)
        {
            return OperationResult.Error(operationGetOtherDefaultThemes.Exception);
        }

        // Each item's IsDefault is cleared before its update call. The stored flag changes only
        // once that update is made.
        foreach (var item in operationGetOtherDefaultThemes.Result)
        {
            item.IsDefault = false;
            var operationCangeFlag = await _themesRepository.UpdateAsync(item.Id, item, cToken);
            if (operationCangeFlag.Status == StatusOperation.Exception)
            {
                return OperationResult.Error(operationCangeFlag.Exception);
            }
        }
        
        return OperationResult.Success();
    }
}
