using System.Linq.Expressions;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.Query;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.Users;
using ZaldeTec.Services.RepositoryService;
using ZaldeTec.ViewModels.Dashboard;
using ZaldeTec.ViewModels.SharedResource;
using ZaldeTec.Core.Extensions;

namespace ZaldeTec.Services;

// ZaldeTec.SharedResource (the localizer's key class) would hide the entity of the same name.
using SharedResource = ZaldeTec.Database.Entities.SharedResource;

/// <summary>
/// Предоставляет методы для работы с ресурсами
/// </summary>
public sealed class SharedResourcesService : ISharedResourcesService
{
    private readonly ZaldeTecDatabaseContext _db;
    private readonly IUsersService _usersService;
    private readonly IStringLocalizer<SharedResourcesService> _localizer;
    private readonly IJwtSecurityTokenService _tokenService;
    private readonly DashboardItemRepositoryService _dashboardItemRepositoryService;

    /// <summary>
    /// Конструктор
    /// </summary>
    public SharedResourcesService(
        ZaldeTecDatabaseContext db,
        IUsersService usersService,
        IStringLocalizer<SharedResourcesService> localizer,
        IJwtSecurityTokenService tokenService,
        DashboardItemRepositoryService dashboardItemRepositoryService)
    {
        _db = db;
        _usersService = usersService;
        _localizer = localizer;
        _tokenService = tokenService;
        _dashboardItemRepositoryService = dashboardItemRepositoryService;
    }

    /// <summary>
    /// Выполняет получение ресурса
    /// </summary>
    /// <exception cref="EntityException">Сущность не найдена</exception>
    /// <exception cref="EntityException">Ресурс с запрошенынми ключами не были найдены</exception>
    private async Task<T> TryGetResourceAsync<T>(int resourceId) where T : class, IEntity<int>
    {
        // Throws EntityException instead of returning null, so callers can use this purely as an
        // existence check for any entity set with an integer key.
        var resource = await _db.Set<T>().FirstOrDefaultAsync(x => x.Id == resourceId);

        if (resource is null)
        {
            var localizedResourceName = _localizer[typeof(ResourceType).Name];
            throw new EntityException(_localizer["ResourceNotFound", localizedResourceName, resourceId]);
        }

        return resource;
    }

    /// <summary>
    /// Устанавливает зависимости
    /// </summary>
    private async Task TrySetRelationsAsync(SharedResource entity)
    {
        // The application must exist. Its directory is copied onto the resource, replacing any
        // DirectoryId the caller set.
        var app = await TryGetResourceAsync<Application>(entity.ApplicationId);

        // Установка директории
        entity.DirectoryId = app.DirectoryId;

        // Если передан ключ дашборда, проверяем что такой дашборд существует
        if (entity.DashboardId.HasValue)
        {
            // The result is discarded because this call only checks that the dashboard exists. A
            // null key skips the check.
            await TryGetResourceAsync<Dashboard>(entity.DashboardId.Value);
        }

        // Если передан ключ документа, проверяем что такой документ существует
        if (entity.DashboardItemId.HasValue)
        {
            await TryGetResourceAsync<DashboardItem>(entity.DashboardItemId.Value);
        }
    }

    /// <summary>
    /// Создает новый ресурс
    /// </summary>
    /// <exception cref="EntityException">Сущность не найдена</exception>
    /// <exception cref="EntityException">Ресурс не есть уникальным</exception>
    public async Task CreateAsync(SharedResource entity)
    {
        // Names must be unique across all shared resources. This check runs before the relation
        // lookups, so a duplicate name fails first.
        if (_db.SharedResources.Any(x => x.Name == entity.Name))
        {
            throw new EntityException(_localizer["UniqueName"]);
        }
        await TrySetRelationsAsync(entity);

        // A resource that needs no authorization gets a ticket that is valid for ten years from
        // the current UTC time.
        if (!entity.IsAuthNeeded) // если ресурс не доступен с авторизацией, по нему делаем тикет
        {
            entity.Ticket = _tokenService.CreateNewTicketUser(DateTime.UtcNow.AddYears(10));
        }

        // The owner is always the current user, replacing any value passed in.
        entity.OwnerId = await _usersService.GetCurrentUserIdAsync();

        await _db.AddAsync(entity);
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Получает ресурс
    /// </summary>
    public Task<SharedResource> GetAsync(Guid id)
        => _db.SharedResources
            .Include(x => x.DashboardItem)
            .FirstOrDefaultAsync(x => x.Id == id);

    /// <summary>
    /// Изменяет ресурс
    /// </summary>
    /// <exception cref="EntityException">Сущность не найдена</exception>
    public async Task UpdateAsync(SharedResource entity)
    {
        // The resource's own row is excluded, so saving it with an unchanged name is allowed.
        if (_db.SharedResources.Any(x => x.Name == entity.Name && x.Id != entity.Id))
        {
            throw new EntityException(_localizer["UniqueName"]);
        }

        await TrySetRelationsAsync(entity);

        // An existing ticket is kept, so earlier ticket lookups still match. A new ticket is
        // issued only when none is set.
        if (!entity.IsAuthNeeded && string.IsNullOrEmpty(entity.Ticket)) // если ресурс не доступен с авторизацией, по нему делаем тикет
        {
            entity.Ticket = _tokenService.CreateNewTicketUser(DateTime.UtcNow.AddYears(10));
        }

        entity.ModifiedBy = await _usersService.GetCurrentUserIdAsync();
        entity.DateModified = DateTime.UtcNow;

        // Update marks the entity as modified, so all of its columns are written from the passed
        // object.
        _db.Update(entity);
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Удаляет ресурс
    /// </summary>
    public Task DeleteAsync(SharedResource entity)
    {
        _db.Remove(entity);
        return _db.SaveChangesAsync();
    }

    /// <summary>
    /// Получает все ресурсы
    /// </summary>
    public IQueryable<SharedResource> GetAll()
        => _db.SharedResources.Include(x => x.DashboardItem);

    /// <summary>
    /// Получить страницу списка ресурса 
    /// </summary>
    public async Task<PagedList<SharedResourceViewModel>> GetPageAsync(SharedResourcePageRequest request)
    {
        // The resource is projected with the names of its dashboard item, dashboard, application
        // and directory; the request's filters, search text (the name) and sort apply to that
        // projection.
        var resourceQuery = _db.SharedResources
            .Select(x => new SharedResourceViewModel
            {
                Id = x.Id,
                Name = x.Name,
                Description = x.Description,
                OwnerId = x.OwnerId,
                IsAuthNeeded = x.IsAuthNeeded,
                IsDateLimited = x.IsDateLimited,
                DateLimit = x.DateLimit,
                IsEnabled = x.IsEnabled,
                ResourceType = x.ResourceType,
                DateCreated = x.DateCreated,
                DirectoryId = x.DirectoryId,
                DirectoryName = _db.Directories.Where(d => d.Id == x.DirectoryId).Select(d => d.Name).FirstOrDefault(),
                ApplicationId = _db.Applications.Where(a => a.Id == x.ApplicationId).Select(a => a.ExternalId).FirstOrDefault(),
                ApplicationName = _db.Applications.Where(a => a.Id == x.ApplicationId).Select(a => a.Name).FirstOrDefault(),
                DashboardId = x.DashboardId,
                DashboardName = _db.Dashboards.Where(d => d.Id == x.DashboardId).Select(d => d.Name).FirstOrDefault(),
                DashboardItemId = x.DashboardItemId,
                DashboardItemName = x.DashboardItem.Title,
                GraphType = x.DashboardItem.GraphType,
            });

        // Paging and projection both run in the database, so only the listed fields of one page
        // are read.
        return await resourceQuery
            .ApplyFilter(request)
            .ApplySearchFilter(request, true)
            .ApplyOrdering(request)
            .ToPagedListAsync(request);
    }

    /// <summary>
    /// A ticket grants access only while the resource is enabled. When IsDateLimited is set,
    /// DateLimit must also not be past in UTC; otherwise DateLimit is ignored. An unknown ticket
    /// gives false.
    /// </summary>
    public Task<bool> HasAccessibleByTicketAsync(string ticket, CancellationToken cancellationToken)
        => _db.SharedResources
            .AnyAsync(sh => sh.Ticket == ticket && sh.IsEnabled && !(sh.IsDateLimited && sh.DateLimit < DateTime.UtcNow), cancellationToken);
}
