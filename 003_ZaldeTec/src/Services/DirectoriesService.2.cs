/*
 * Manages directories: listing and fetching them with per-user access information, listing
 * publishable ones, creating shared and personal directories, updating them, deleting one or many,
 * and building admin-page views. Most public methods follow the same path. They first check
 * permission, either per resource through the access checker facade or per admin page through the
 * admin access service. They then read or change directories through the shared database context
 * and tell the resource mediator about each change. Deletions also send staged removal messages
 * through a publisher, so that shadow-table cleanup runs in step with the database save. Every
 * result is wrapped in an operation result, and bad arguments either throw or become error
 * results, depending on the method.
 */
using ZaldeTec.Database.Models.Enums;
using System.Security.Claims;

using AutoMapper;
using AutoMapper.QueryableExtensions;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Exceptions.Concrete.Directory;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.IdentityModel;
using ZaldeTec.ResourcesAuth;
using ZaldeTec.Services.Access.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Mediators.Messages;
using ZaldeTec.Mediators.Messages.Enums;
using ZaldeTec.Mediators.Subscribers.ModelRelationships;
using ZaldeTec.Services.Interfaces.Common.Storable;
using Microsoft.Extensions.Logging;
using ZaldeTec.Mediators.Interfaces.Behaviors;
using ZaldeTec.Services.Interfaces.Common;
using FluentValidation;
using FluentValidation.Results;
using ZaldeTec.SerializationTypes.Admin.Related;
using ZaldeTec.ViewModels.Directory;
using Microsoft.AspNetCore.Mvc;
using Directory = ZaldeTec.Models.Directory;
using File = System.IO.File;
using ZaldeTec.DTOs.DirectoriesDTOs;
using ZaldeTec.DTOs.ResourcesDTOs;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Interfaces.Models;

namespace ZaldeTec.Services;

public sealed class DirectoriesService
{
    /// <summary>
    /// One context is shared by every method. Adds, updates and removals are only staged on it
    /// until SaveChangesAsync runs, so the order of Notify, publisher messages and the save in each
    /// method decides what the other parties see.
    /// </summary>
    private readonly ZaldeTecDatabaseContext _dbContext;
    private readonly IUsersService _usersService;
    private readonly IResourceService _resourceService;
    private readonly IAdminAccessRelationshipsService _accessService;
    private readonly IStringLocalizer<SharedResource> _localizer;
    private readonly IMapper _mapper;
    private readonly IResourceMediator _resourceMediator;

    private readonly IAccessCheckerFacade _accessCheckerFacade;
    private readonly IApplicationService _applicationService;
    private readonly IAuditService _auditService;
    private readonly IRelatedEntitiesService _relatedEntitiesService;
    private readonly IPublisherFactory _publisherFactory;
    private readonly IDataHandlersService _dataHandlersService;
    private readonly ILogger<DirectoriesService> _logger;
    #region ctor
    /// <summary>
    /// Stores each dependency as given, with no null checks. Construction does nothing else.
    /// </summary>
    public DirectoriesService(ZaldeTecDatabaseContext dbContext,
        IUsersService usersService,
        IResourceService resourceService,
        IAdminAccessRelationshipsService accessService,
        IStringLocalizer<SharedResource> localizer,
        IMapper mapper,
        IResourceMediator resourceMediator,
        IAccessCheckerFacade accessCheckerFacade,
        IApplicationService applicationService,
        IAuditService auditService,
        IRelatedEntitiesService relatedEntitiesService,
        IPublisherFactory publisherFactory,
        IDataHandlersService dataHandlersService,
        ILogger<DirectoriesService> logger)
    {
        _dbContext = dbContext;
        _usersService = usersService;
        _resourceService = resourceService;
        _localizer = localizer;
        _accessService = accessService;
        _mapper = mapper;
        _resourceMediator = resourceMediator;

        _accessCheckerFacade = accessCheckerFacade;
        _applicationService = applicationService;
        _auditService = auditService;
        _relatedEntitiesService = relatedEntitiesService;
        _publisherFactory = publisherFactory;
        _dataHandlersService = dataHandlersService;
        _logger = logger;
    }
    #endregion

    /// <summary>
    /// Builds the directory list the user may read, using the resource service instead of the
    /// access checker facade.
    /// </summary>
    private async Task<List<Directory>> GetAvailableDirectoriesAsync(ClaimsPrincipal user)
    {
        if (user == null)
            throw new ArgumentNullException(nameof(user));

        // A null identity name is passed through as is. What user id comes back then is up to the
        // users service.
        var userId = await _usersService.GetUserIdByName(user.Identity?.Name);
        // The licence state decides below whether the user's personal directory is added.
        bool activeBaseLicense = await _usersService.UserHasActiveBaseLicense(userId);

        // Personal directories are excluded here so that other users' personal directories can
        // never come through the resource-based read filter.
        var directories = await _dbContext.Directories
            .Include(d => d.Applications)
            .Where(x => x.DirectoryType != DirectoryType.Personal)
            .AsNoTracking()
            .ToListAsync();

        // Only the non-personal directories the user may read are kept, so the returned list is a
        // subset of those loaded above.
        var accessibleDirs = await _resourceService.GetAccessibleResourcesAsync(
            user,
            ResourceType.Directory,
            directories,
            ZaldeTecOperations.Read);

        // With an active base licence the user gets only the shared or other non-personal
        // directories, and never their own personal one.
        if (activeBaseLicense)
            return accessibleDirs;

        // SingleOrDefaultAsync throws if the user owns more than one unlocked personal directory,
        // and returns null if there is none. A locked personal directory is left out.
        var personalDirs = await _dbContext.Directories
            .Include(d => d.Applications)
            .SingleOrDefaultAsync(x => x.DirectoryType == DirectoryType.Personal && x.OwnerId == userId && !x.Locked);

        if (personalDirs != null)
        {
            accessibleDirs.Add(personalDirs);
        }

        return accessibleDirs;
    }

    /// <summary>
    /// Lists all directories passing the Read access filter. Each one carries its
    /// allowed-operations string, and personal directories come first.
    /// </summary>
    public async Task<IOperationResult<IEnumerable<DirectoryDTO>>> GetDirectoriesAsync(ClaimsPrincipal user)
    {
        // The facade adds the Read access filter to the query, so rows the caller cannot read are
        // dropped before materialisation.
        var availableDirectories = await _accessCheckerFacade
            .AddAccessFilterAsync(_dbContext.Directories
            .Include(d => d.Applications)
            .AsNoTracking(), AllowOperationType.Read);

        // The result is read through Key (the directory) and Value (its allowed-operations string)
        // for each pair.
        var accessibleDirectories = await _accessCheckerFacade.GetAccessOperationsStringAsync(await availableDirectories.ToListAsync());

        // IsPersonal here depends only on the directory type and not on who owns it, unlike
        // GetDirectoryByIdAsync.
        var mappedDirectories = accessibleDirectories.Select(d => new DirectoryDTO(
            d.Key.Id,
            d.Key.Name,
            d.Key.Description,
            d.Key.DirectoryType == DirectoryType.Personal,
            new ResourceModifierDTO(d.Value)));

        // Descending on a bool puts true first. For example, shared Id 4, personal Id 2 and shared
        // Id 1 come out as 2, 1, 4.
        var result = mappedDirectories
            .OrderByDescending(d => d.IsPersonal)
            .ThenBy(x => x.Id);

        return OperationResult.Success(result);
    }

    /// <summary>
    /// Returns one directory with the caller's operations string and an "application" modifier, or
    /// NotFound, or AccessDenied carrying the basic fields.
    /// </summary>
    public async Task<IOperationResult<DirectoryDTO>> GetDirectoryByIdAsync(ClaimsPrincipal user, int id)
    {
        if (user == null)
            throw new ArgumentNullException(nameof(user));
        if (id <= 0)
            throw new ArgumentNullException(nameof(id));

        // The entity is loaded tracked, and it is read again below for the access checks.
        var directory = await _dbContext.Directories.FirstOrDefaultAsync(f => f.Id == id);
        if (directory == null)
            return OperationResult.NotFound<DirectoryDTO>();

        var currentUserId = await _usersService.GetUserIdByName(user.Identity?.Name);
        var isAvailable = await _accessCheckerFacade.CheckAsync(AllowOperationType.Read, directory,currentUserId);

        // A denied result still carries the id, name and description, with no resource modifier.
        if (!isAvailable)
            return OperationResult.AccessDenied(new DirectoryDTO(
            directory.Id,
            directory.Name,
            directory.Description,
            directory.DirectoryType == DirectoryType.Personal && directory.OwnerId == currentUserId,
            null));

        var directoryId = directory.Id;
        var directoryName = directory.Name;
        var directoryDescription = directory.Description;
        // Personal is reported only when the caller owns the directory. Someone else's personal
        // directory shows as not personal.
        var isPersonal = directory.DirectoryType == DirectoryType.Personal && directory.OwnerId == currentUserId;

        var operations = await _accessCheckerFacade.GetAccessOperationsStringAsync(directory, currentUserId);

        var resourceModifier = new Dictionary<string, string>();

        // A new, unsaved Application pointing at this directory is built only so the facade can
        // judge whether the caller may create applications inside it.
        var canCreateApplications = await _accessCheckerFacade.CheckAsync(AllowOperationType.Create, new Application
        {
            Directory = directory
        }, currentUserId);
        // The "application" key is always present. Its value is "C" when creation is allowed and
        // an empty string otherwise.
        resourceModifier.Add("application", canCreateApplications ? "C" : string.Empty);

        return OperationResult.Success(new DirectoryDTO(directoryId,
                                                        directoryName,
                                                        directoryDescription,
                                                        isPersonal,
                                                        new ResourceModifierDTO(operations, resourceModifier)));
    }

    /// <summary>
    /// Lists the directories the caller may publish, each with the external ids of its
    /// applications.
    /// </summary>
    public async Task<IOperationResult<IEnumerable<PublishableDirectoryViewModel>>> GetPublishableDirectoriesAsync(ClaimsPrincipal user)
    {
        if (user == null)
            throw new ArgumentNullException(nameof(user));

        // Applications are included so that their external ids are available after
        // materialisation.
        var availableDirectories = await _accessCheckerFacade
            .AddAccessFilterAsync(_dbContext.Directories
            .Include(d => d.Applications)
            .AsNoTracking(), AllowOperationType.Publish);

        var directories = await availableDirectories.ToListAsync();

        // The Shared type filter runs in memory after the Publish access filter. Personal
        // directories are dropped even when publishing would be allowed.
        var result = directories
            .Where(d => d.DirectoryType == DirectoryType.Shared)
            .Select(d => new PublishableDirectoryViewModel
            {
                Id = d.Id,
                Name = d.Name,
                Applications = d.Applications.Select(a => a.ExternalId).ToList()
            })
            .ToList();

        return OperationResult.Success((IEnumerable<PublishableDirectoryViewModel>)result);
    }

    #region Create

    /// <summary>
    /// Creates a shared directory owned by the caller. It needs admin-page Create permission and a
    /// name no other directory already has.
    /// </summary>
    public async Task<IOperationResult<DirectoryDTO>> CreateDirectoryAsync(ClaimsPrincipal user, string directoryName, string directoryDescription)
    {
        if (user == null)
            throw new ArgumentNullException(nameof(user));
        // An empty or null name throws. A null description is stored as an empty string.
        if (string.IsNullOrEmpty(directoryName))
            throw new ArgumentNullException(nameof(directoryName));

        if (!await _accessService.IsMethodAccessible(AdminPageType.DirectoryManagement, AllowOperationType.Create))
            return OperationResult.AccessDenied<DirectoryDTO>();

        // Uniqueness is checked against every directory, personal ones included, before anything
        // is written. A duplicate returns an error result instead of throwing.
        if (await _dbContext.Directories.AnyAsync(f => f.Name == directoryName))
            return OperationResult.Error<DirectoryDTO>(new DirectoryWithNameAlreadyExistsException());

        var currentUserId = await _usersService.GetUserIdByName(user.Identity?.Name);

        var newDirectory = new Directory
        {
            Name = directoryName,
            Description = directoryDescription ?? string.Empty,
            OwnerId = currentUserId,
            DirectoryType = DirectoryType.Shared,
            DateCreated = DateTime.UtcNow,
            ModifiedBy = currentUserId
        };

        _dbContext.Add(newDirectory);
        // The save comes before Notify and before the access lookups, because those use the
        // generated Id.
        await _dbContext.SaveChangesAsync();

        // The mediator is told only after the row exists.
        await _resourceMediator.Notify(newDirectory, resourceChangeType: ChangeType.Created);

        var userId = await _usersService.GetUserIdByName(user.Identity?.Name);

        var directoryId = newDirectory.Id;
        var createdDirectoryName = newDirectory.Name;
        var createdDirectoryDescription = newDirectory.Description;
        // Access operations are looked up by the new Id as a string, through the resource service.
        var resourceAccess = await _resourceService.GetAccessOperationsResourceById(user, ResourceType.Directory, newDirectory.Id.ToString());

        var resourceModifier = new Dictionary<string, string>();
        var canCreateApplications = await _resourceService.IsResourceCreationAccessible(user, ResourceType.Application);

        // "C" is given only when the caller may create applications in general and the new
        // directory is accessible as personal to this user. Otherwise the value is empty.
        resourceModifier.Add("application", canCreateApplications && newDirectory.IsAccessibleAsPersonal(userId)
            ? "C"
            : string.Empty);

        // IsPersonal is always false because the directory was just created as Shared.
        return OperationResult.Success(new DirectoryDTO(directoryId,
                                            createdDirectoryName,
                                            createdDirectoryDescription,
                                            false,
                                            new ResourceModifierDTO(resourceAccess, resourceModifier)));
    }

    /// <summary>
    /// Returns the user's personal directory and creates it first if it does not exist. Calling it
    /// again for the same user returns the existing one.
    /// </summary>
    public async Task<IOperationResult<DirectoryDTO>> CreatePersonalDirectoryAsync(ZaldeTecUser user, CancellationToken cToken = default)
    {
        if (user == null)
            throw new ArgumentNullException(nameof(user));

        // The GUID suffix keeps generated personal names from clashing with each other or with the
        // uniqueness check that shared directories go through.
        var directoryName = "Personal_" + Guid.NewGuid();

        // This lookup has no Locked filter, so a locked personal directory is returned rather than
        // replaced.
        var newDirectory = await _dbContext.Directories.FirstOrDefaultAsync(x => x.OwnerId == user.Id && x.DirectoryType == DirectoryType.Personal, cancellationToken: cToken);
        if (newDirectory == null)
        {
            // The description embeds the user name. Only the type, owner, name and description are
            // set here.
            newDirectory = new Directory
            {
                Name = directoryName,
                OwnerId = user.Id,
                Description = $"Персональная директория пользователя {user.UserName}",
                DirectoryType = DirectoryType.Personal
            };

            _dbContext.Add(newDirectory);
            await _dbContext.SaveChangesAsync(cToken);

            // The mediator is notified only when a directory was actually created. Returning an
            // existing one sends nothing.
            await _resourceMediator.Notify(newDirectory, resourceChangeType: ChangeType.Created);
        }

        // The result is always marked personal and has no resource modifier, since no access check
        // is made here.
        return OperationResult.Success(new DirectoryDTO(
            newDirectory.Id,
            newDirectory.Name,
            newDirectory.Description,
            true,
            null));
    }
    #endregion

    /// <summary>
    /// Renames a directory and replaces its description. isAdminApi chooses between the admin-page
    /// permission check and the per-directory Update check.
    /// </summary>
    public async Task<IOperationResult<DirectoryDTO>> UpdateDirectoryAsync(ClaimsPrincipal user,
        int id,
        string directoryName, string directoryDescription, bool isAdminApi = false)
    {
        if (user == null)
            throw new ArgumentNullException(nameof(user));
        if (id <= 0)
            throw new ArgumentNullException(nameof(id));
        if (string.IsNullOrEmpty(directoryName))
            throw new ArgumentNullException(nameof(directoryName));

        var currentUserId = await _usersService.GetUserIdByName(user.Identity?.Name);

        // Loaded tracked, so the property changes below are saved by SaveChangesAsync.
        var updatableDirectory = await _dbContext.Directories.FirstOrDefaultAsync(f => f.Id == id);
        if (updatableDirectory == null)
            return OperationResult.NotFound<DirectoryDTO>();

        // On the admin path only the admin-page Update permission counts, so personal directories
        // can also be changed there.
        if (isAdminApi)
        {
            var isAdminDirectoryManagementAvailable = await _accessService.IsMethodAccessible(AdminPageType.DirectoryManagement, AllowOperationType.Update);
            if (!isAdminDirectoryManagementAvailable)
                return OperationResult.AccessDenied(new DirectoryDTO(updatableDirectory.Id,
                updatableDirectory.Name,
                updatableDirectory.Description,
                updatableDirectory.DirectoryType == DirectoryType.Personal,
                null));
        }
        else
        {
            var isUpdateAvailable = await _accessCheckerFacade.CheckAsync(AllowOperationType.Update, updatableDirectory, currentUserId);
            // On the user path a denied shared directory gives AccessDenied, while a denied
            // personal directory gives the dedicated personal-directory error instead.
            if (!isUpdateAvailable)
                if (updatableDirectory.DirectoryType != DirectoryType.Personal)
                    return OperationResult.AccessDenied(new DirectoryDTO(updatableDirectory.Id,
                updatableDirectory.Name,
                updatableDirectory.Description,
                false,
                null));
                else
                    return OperationResult.Error<DirectoryDTO>(new PersonalDirectoriesAreForbiddenForModificationException(
                        new DirectoryInfoRecord(updatableDirectory.Id, updatableDirectory.Name)));
        }


        updatableDirectory.Name = directoryName;
        // As on create, a null description becomes an empty string.
        updatableDirectory.Description = directoryDescription ?? string.Empty;
        updatableDirectory.DateModified = DateTime.UtcNow;
        updatableDirectory.ModifiedBy = currentUserId;

        _dbContext.Update(updatableDirectory);
        // The mediator is notified while the update is still pending, and the save follows right
        // after. Anything the mediator does with the context in between takes part in that same
        // save.
        await _resourceMediator.Notify(updatableDirectory, resourceChangeType: ChangeType.Updated);

        await _dbContext.SaveChangesAsync();

        var directoryId = updatableDirectory.Id;
        var updatedDirectoryName = updatableDirectory.Name;
        var updatedDirectoryDescription = updatableDirectory.Description;
        // Operations and the create-application check are worked out against the updated entity,
        // in the same way as GetDirectoryByIdAsync.
        var operations = await _accessCheckerFacade.GetAccessOperationsStringAsync(updatableDirectory, currentUserId);

        var resourceModifier = new Dictionary<string, string>();
        var canCreateApplications = await _accessCheckerFacade.CheckAsync(AllowOperationType.Create, new Application
        {
            Directory = updatableDirectory,
        },
            currentUserId);
        resourceModifier.Add("application", canCreateApplications ? "C" : string.Empty);

        // IsPersonal is always reported false here, even when an admin updated a personal
        // directory.
        return OperationResult.Success(new DirectoryDTO(directoryId,
                                                        updatedDirectoryName,
                                                        updatedDirectoryDescription,
                                                        false,
                                                        new ResourceModifierDTO(operations, resourceModifier)));
    }

    /// <summary>
    /// Deletes one directory and its applications, sending Pre, MainAffair and Post removal
    /// messages around the database work.
    /// </summary>
    public async Task<IOperationResult<DirectoryDTO>> DeleteDirectoryAsync(
        ClaimsPrincipal user,
        int id,
        bool isAdminApi = false)
    {
        if (user == null)
            throw new ArgumentNullException(nameof(user));
        if (id <= 0)
            throw new ArgumentNullException(nameof(id));

        var findDir = await _dbContext.Directories.FirstOrDefaultAsync(f => f.Id == id);

        if (findDir == null)
            return OperationResult.NotFound<DirectoryDTO>();

        // The DTO is built before any check, so every outcome after the lookup returns the same
        // snapshot, including the successful deletion.
        var mappedDirectory = new DirectoryDTO(findDir.Id,
                                                findDir.Name,
                                                findDir.Description,
                                                 findDir.DirectoryType == DirectoryType.Personal,
                                                 null);

        if (isAdminApi)
        {
            var isAdminMethodsAvailable = await _accessService.IsMethodAccessible(AdminPageType.DirectoryManagement, AllowOperationType.Delete);
            if (!isAdminMethodsAvailable)
                return OperationResult.AccessDenied(mappedDirectory);
        }
        else
        {
            // Unlike update, this per-directory check is called without the current user id.
            var isDeletionAvailable = await _accessCheckerFacade.CheckAsync(AllowOperationType.Delete, findDir);
            if (!isDeletionAvailable)
            {
                // Personal directories denied here give the dedicated error instead of
                // AccessDenied, in the same way as update.
                if (mappedDirectory.IsPersonal)
                    return OperationResult.Error<DirectoryDTO>(new PersonalDirectoriesAreForbiddenForModificationException(new DirectoryInfoRecord(findDir.Id, findDir.Name)));
                else
                    return OperationResult.AccessDenied(mappedDirectory);
            }
        }

        // A fresh publisher is created for each call, with only the shadow-table cleaner
        // subscribed, so the stage messages below reach just that subscriber.
        var publisher = _publisherFactory.CreatePublisher();
        publisher.AddSubscriber(
            new ShadowTablesCleanerSubscriber(
                _dbContext,
                _dataHandlersService.GetDefaultStorableHandler(),
                _logger));

        // Pre is sent before anything is removed, so the subscriber still sees the directory and
        // its applications.
        await publisher.NotifySubscribersAsync(new ResourceRemovingMessage(ResourceType.Directory, id, EventStage.Pre));

        // Applications are found by directory id and deleted through the application service by
        // their external ids before the directory itself is removed.
        var applicationIds = await _dbContext.Applications
            .Where(a => a.DirectoryId == findDir.Id)
            .Select(a => a.ExternalId)
            .ToListAsync();
        await _applicationService.BulkDeleteApplicationsAsync(applicationIds);

        // Remove only stages the deletion. The row stays in the database until the save below.
        _dbContext.Remove(findDir);
        await _resourceMediator.Notify(findDir, resourceChangeType: ChangeType.Deleted);

        // MainAffair is sent after the removal is staged but before the save, so subscriber
        // changes made now are written in the same save.
        await publisher.NotifySubscribersAsync(new ResourceRemovingMessage(ResourceType.Directory, id, EventStage.MainAffair));

        await _dbContext.SaveChangesAsync();

        // Post is sent only after the save succeeds. An exception from the save stops it.
        await publisher.NotifySubscribersAsync(new ResourceRemovingMessage(ResourceType.Directory, id, EventStage.Post));

        return OperationResult.Success(mappedDirectory);
    }

    /// <summary>
    /// Builds the admin detail view of one directory, with owner name, connected resources and
    /// connected rules.
    /// </summary>
    public async Task<IOperationResult<AdminDirectoryRelatedDto>> GetAdminDirectoryRelatedAsync(int directoryId)
    {
        // Permission is checked before the id is checked, so a caller without rights gets
        // AccessDenied even for an invalid id.
        if (!await _accessService.IsMethodAccessible(AdminPageType.DirectoryManagement, AllowOperationType.Read))
            return OperationResult.AccessDenied<AdminDirectoryRelatedDto>();

        // An id of zero or less is returned as an error result instead of being thrown.
        if (directoryId <= 0)
            return OperationResult.Error<AdminDirectoryRelatedDto>(new ArgumentNullException(nameof(directoryId)));

        // ProjectTo turns the mapping into the query, so the filter below runs on the projected
        // Id.
        var selection = _dbContext.Directories
            .ProjectTo<AdminDirectoryRelatedDto>(_mapper.ConfigurationProvider);

        var findDirectory = await selection.FirstOrDefaultAsync(f => f.Id == directoryId);
        if (findDirectory is null)
            return OperationResult.NotFound<AdminDirectoryRelatedDto>();

        var owner = await _usersService.GetUserByIdAsync(findDirectory.OwnerId);
        // If the owner is not found, OwnerName stays null.
        findDirectory.OwnerName = owner?.UserName;
        findDirectory.ConnectedResources = await _relatedEntitiesService.GetConnectedResourcesAsync(
            directoryId, ResourceType.Directory);
        findDirectory.ConnectedRules = await _relatedEntitiesService.GetConnectedRulesAsync(
            directoryId, ResourceType.Directory);

        return OperationResult.Success(findDirectory);
    }

    /// <summary>
    /// Returns one page of all directories for the admin page, with owner names filled in and
    /// personal directories renamed after their owner.
    /// </summary>
    public async Task<IOperationResult<PagedList<AdminPageDirectoryDto>>> GetPagedAllDirectoriesAsync(DirectoryPageRequest request, CancellationToken cancellationToken = default)
    {
        var currentUserId = await _usersService.GetCurrentUserIdAsync();
        if (!await _accessService.IsMethodAccessible(AdminPageType.DirectoryManagement, AllowOperationType.Read, currentUserId))
            return OperationResult.AccessDenied<PagedList<AdminPageDirectoryDto>>();

        try
        {
            // Every directory is loaded and projected into memory. Search, filtering, ordering and
            // paging are all applied afterwards on that list.
            var adminPage = await _dbContext.Directories
                .Include(d => d.Applications)
                .OrderByDescending(x => x.DateCreated, OrderMode.Descending)
                .AsQueryable()
                .ProjectTo<AdminPageDirectoryDto>(_mapper.ConfigurationProvider)
                .ToListAsync(cancellationToken);

            var owners = adminPage.Select(a => a.OwnerId);
            // Owner names come from one batch lookup, turned into an id-to-name dictionary instead
            // of one query per row.
            var ownerDictionary = (await _usersService.GetUsersByIdsAsync(owners, cancellationToken))
                .ToDictionary(x => x.Id, x => x.UserName);

            foreach (var item in adminPage)
            {
                // A missing owner gives an empty string. Rows with a null OwnerId keep their
                // mapped OwnerName.
                if (item.OwnerId != null)
                    item.OwnerName = ownerDictionary.TryGetValue(item.OwnerId, out var owner) ? owner : string.Empty;

                // For example, an owner named "admin" gives "admin (X)", where X is the localized
                // "Personal" text. With an empty owner name, Trim leaves "(X)".
                if (item.IsPersonal)
                    item.Name = $"{item.OwnerName} ({_localizer["Personal"]})".Trim();
            }

            // Because these steps run in memory after the renaming, search and ordering use the
            // rewritten personal names.
            var result = adminPage
                .AsQueryable()
                .ApplySearchFilter(request)
                .ApplyFilter(request)
                .ApplyOrdering(request)
                .ToPagedList(request);

            return OperationResult.Success(result);
        }
        catch (Exception ex)
        {
            return OperationResult.Error<PagedList<AdminPageDirectoryDto>>(ex);
        }
    }

    /// <summary>
    /// Deletes several directories at once for the admin page. If any requested directory is
    /// personal, none of them are deleted.
    /// </summary>
    public async Task<IOperationResult> BulkDeleteDirectoriesAsync(IReadOnlyList<int> directoryIds)
    {
        try
        {
            var canDelete = await _accessService.IsMethodAccessible(AdminPageType.DirectoryManagement, AllowOperationType.Delete);
            if (!canDelete)
                return OperationResult.AccessDenied();
            // Only ids that exist are loaded, and duplicate ids match a single row.
            var directories = await _dbContext.Directories.Where(d => directoryIds.Contains(d.Id)).ToListAsync();
            var publisher = _publisherFactory.CreatePublisher();
            publisher.AddSubscriber(
                new ShadowTablesCleanerSubscriber(
                    _dbContext,
                    _dataHandlersService.GetDefaultStorableHandler(),
                    _logger));
            // Pre is sent with the full requested id list before the checks below, so it also goes
            // out for an empty list or when ids are missing.
            await publisher.NotifySubscribersAsync(new BulkResourcesRemovingMessage(ResourceType.Directory, directoryIds,
                EventStage.Pre));
            if (!directoryIds.Any()) return OperationResult.Success();
            // For example, ids [3, 5, 9] with only 3 and 5 present gives 3 > 2, so NotFound comes
            // back and nothing is deleted. The duplicate list [3, 3] also gives NotFound.
            if (directoryIds.Count > directories.Count) return OperationResult.NotFound();

            var personalElements = directories.Where(e => e.IsPersonal).ToArray();

            // Each personal directory gets a failed audit record, but the error names only the
            // first. Nothing is removed in that case.
            if (personalElements.Length > 0)
            {
                foreach (var personalElement in personalElements)
                {
                    await _auditService.AddEventAuditRecordAsync(
                        LoggableAction.Delete,
                        "directory", personalElement.Name,
                        personalElement.Id,
                        "Failed",
                        "Personal directories are forbidden for modification");
                }
                var element = personalElements.First();
                return OperationResult.Error(
                    new PersonalDirectoriesAreForbiddenForModificationException(
                        new DirectoryInfoRecord(element.Id, element.Name)));
            }

            // The removals are staged together. Notify and the audit record then run for each
            // directory before anything is saved.
            _dbContext.Directories.RemoveRange(directories);
            foreach (var directory in directories)
            {
                await _resourceMediator.Notify(directory, resourceChangeType: ChangeType.Deleted);
                // nameof(directory) is the literal "directory", matching the resource name used in
                // the failure records above.
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Delete, nameof(directory), directory.Name, directory.Id);
            }

            // The MainAffair, save and Post order is the same as in the single-directory delete.
            await publisher.NotifySubscribersAsync(new BulkResourcesRemovingMessage(ResourceType.Directory, directoryIds,
                EventStage.MainAffair));
            await _dbContext.SaveChangesAsync();
            await publisher.NotifySubscribersAsync(new BulkResourcesRemovingMessage(ResourceType.Directory, directoryIds,
                EventStage.Post));
            return OperationResult.Success();
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }
}
