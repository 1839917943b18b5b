/*
 * Lists, reads, creates, updates and deletes directory records through one Entity Framework
 * context. Most operations are gated either by the access-checker facade's per-directory rights or
 * by the admin DirectoryManagement rights. Read paths apply the access filter and load rows, then
 * compute per-directory operation strings that travel in ResourceModifierDTO, sometimes with an
 * "application" entry set to "C" when an application may be created in the directory. Personal
 * directories are handled apart: one per owner is created on demand, they sort first in the user
 * listing, and failed user-side updates or deletes of them return a dedicated exception. Deletion
 * removes the directory's applications first, then marks and saves the directory, publishing
 * Started, Fixed and Completed messages to a shadow-table cleaner that shares the same context.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using Directory = ZaldeTec.Database.Entities.Directory;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Models;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.DirectoriesDTOs;
using ZaldeTec.DTOs.ResourcesDTOs;
using ZaldeTec.Exceptions.Concrete.Directory;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Mediators.Messages;
using ZaldeTec.Mediators.Messages.Enums;
using ZaldeTec.Mediators.Subscribers.ModelRelationships;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.ApplicationServices;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.SerializationTypes.Admin.Related;
using ZaldeTec.ViewModels.Directory;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Services.Interfaces.Users;

namespace ZaldeTec.Services
{
    /// <summary>
    /// Holds no state of its own beyond the injected dependencies. Every method reads or writes
    /// through the one _dbContext, so entities loaded in a call are tracked by that context until
    /// it saves.
    /// </summary>
    public sealed class DirectoriesService
    {

        /// <summary>
        /// Also handed to the ShadowTablesCleanerSubscriber built in both delete methods.
        /// </summary>
        private readonly ZaldeTecDatabaseContext _dbContext;
        private readonly IUsersService _usersService;
        /// <summary>
        /// Answers only admin-page questions, always for DirectoryManagement with Read, Update or
        /// Delete. It is used for create, the admin update and delete paths, the admin views and
        /// bulk delete, but never for rights on one specific directory.
        /// </summary>
        private readonly IAdminAccessRelationshipsService _accessService;
        private readonly IStringLocalizer<SharedResource> _localizer;
        private readonly IMapper _mapper;
        /// <summary>
        /// Per-entity rights. It filters queries or lists by an operation, checks a single entity,
        /// builds operation strings, and tests whether an Application may be created.
        /// </summary>
        private readonly IAccessCheckerFacade _accessCheckerFacade;
        private readonly IApplicationService _applicationService;
        private readonly IAuditService _auditService;
        private readonly IRelatedEntitiesService _relatedEntitiesService;
        private readonly IPublisherFactory _publisherFactory;
        private readonly IDataHandlersService _dataHandlersService;
        private readonly ILogger<DirectoriesService> _logger;
        /// <summary>
        /// Optional, since the constructor parameter defaults to null. Every trace scope in this
        /// class is derived from this field through DeriveTraceEventsLogScope.
        /// </summary>
        private readonly ITraceEventsLogger<TraceEventsLog>? _traceEventsLogger;

        /// <summary>
        /// Stores the injected dependencies without checking them. Only the trace logger may be
        /// omitted.
        /// </summary>
        public DirectoriesService(ZaldeTecDatabaseContext dbContext,
            IUsersService usersService,
            IAdminAccessRelationshipsService accessService,
            IStringLocalizer<SharedResource> localizer,
            IMapper mapper,
            IAccessCheckerFacade accessCheckerFacade,
            IApplicationService applicationService,
            IAuditService auditService,
            IRelatedEntitiesService relatedEntitiesService,
            IPublisherFactory publisherFactory,
            IDataHandlersService dataHandlersService,
            ILogger<DirectoriesService> logger,
            ITraceEventsLogger<TraceEventsLog>? traceEventsLogger = null)
        {
            _dbContext = dbContext;
            _usersService = usersService;
            _localizer = localizer;
            _accessService = accessService;
            _mapper = mapper;
            _accessCheckerFacade = accessCheckerFacade;
            _applicationService = applicationService;
            _auditService = auditService;
            _relatedEntitiesService = relatedEntitiesService;
            _publisherFactory = publisherFactory;
            _dataHandlersService = dataHandlersService;
            _logger = logger;
            _traceEventsLogger = traceEventsLogger;
        }

        /// <summary>
        /// Builds the directories the current user may read. These are every non-personal directory
        /// that passes the Read filter, plus that user's own unlocked personal directory when the
        /// user has no active base license. The user argument is only checked for null; identity
        /// comes from the cached current-user info.
        /// </summary>
        private async Task<List<Directory>> GetAvailableDirectoriesAsync(ClaimsPrincipal user)
        {
            if (user == null)
            {
                throw new ArgumentNullException(nameof(user));
            }

            var userInfo = await _usersService.GetCachedCurrentUserInfoAsync();

            // Non-personal directories are loaded untracked with their applications and then
            // filtered as a list. Personal ones are left out here so the license rule below
            // decides whether one is added.
            var permittedDirs = await _dbContext.Directories
                                                   .Include(d => d.Applications)
                                                   .Where(x => x.DirectoryType != DirectoryType.Personal)
                                                   .AsNoTracking()
                                                   .ToListAsync();

            var accessibleDirs = (await _accessCheckerFacade
                .AddAccessFilterAsync<Directory, int>(permittedDirs, AllowOperationType.Read))
                .ToList();

            // With an active base license the result is just the filtered shared directories, and
            // no personal directory is added.
            if (userInfo.HasActiveBaseLicense)
            {
                return accessibleDirs;
            }

            // SingleOrDefaultAsync throws if more than one unlocked personal directory matches the
            // owner, so this relies on at most one per owner. A locked one is not matched, and the
            // user then gets only the shared directories.
            var personalDir = await _dbContext.Directories
                .Include(d => d.Applications)
                .SingleOrDefaultAsync(x =>
                    x.DirectoryType == DirectoryType.Personal
                    && x.OwnerId == userInfo.UserId
                    && !x.Locked);

            if (personalDir != null)
            {
                accessibleDirs.Add(personalDir);
            }

            return accessibleDirs;
        }

        /// <summary>
        /// Lists every directory the caller may read, personal ones included, each with its
        /// operation string. The Read filter is added to the query before loading, and the
        /// operations are then computed for the whole loaded list in one call. Personal directories
        /// sort first, then by ascending Id. For example, ids 2, 5 and 7 with 7 personal come out
        /// as 7, 2, 5.
        /// </summary>
        public async Task<IOperationResult<IEnumerable<DirectoryDTO>>> GetDirectoriesAsync(ClaimsPrincipal user)
        {
            var accessTree = await _accessCheckerFacade
                .WithTrace("Apply directory access filter")
                .AddAccessFilterAsync<Directory, int>(
                    _dbContext.Directories
                        .AsNoTracking()
                        .Include(x => x.Applications),
                    AllowOperationType.Read);

            List<Directory> dirs;
            using (_traceEventsLogger.DeriveTraceEventsLogScope("Load directories from database"))
            {
                dirs = await accessTree.ToListAsync();
            }

            // Returns key/value pairs keyed by directory, with the operation string as the value.
            // That string becomes the modifier, and no per-type entries are added here.
            var directories = await _accessCheckerFacade
                    .WithTrace("Calculate directory access modifiers")
                    .GetAccessOperationsStringAsync<Directory, int>(dirs);

            return OperationResult.Success(directories.Select(d => new DirectoryDTO(
                d.Key.Id,
                d.Key.Name,
                d.Key.Description,
                d.Key.DirectoryType == DirectoryType.Personal,
                new ResourceModifierDTO(d.Value, null)))
                .OrderByDescending(d => d.IsPersonal)
                .ThenBy(x => x.Id));

        }

        /// <summary>
        /// Loads one directory and reports it with the caller's operation string and whether an
        /// application may be created in it. A missing directory gives NotFound before any rights
        /// are checked. A directory without Read gives AccessDenied that still carries id, name and
        /// description but no modifier.
        /// </summary>
        public async Task<IOperationResult<DirectoryDTO>> GetDirectoryByIdAsync(int id)
        {
            // Ids of zero or below are rejected by throwing rather than by a result.
            if (id <= 0)
            {
                throw new ArgumentNullException(nameof(id));
            }

            Directory? directory;
            using (_traceEventsLogger.DeriveTraceEventsLogScope("Load directory entity"))
            {
                directory = await _dbContext.Directories.FirstOrDefaultAsync(f => f.Id == id);
            }

            if (directory == null)
            {
                return OperationResult.NotFound<DirectoryDTO>();
            }

            var user = await _usersService.GetCurrentUserIdAsync();

            var hasPermissions = await _accessCheckerFacade
                .WithTrace("Check directory permissions")
                .CheckAsync<Directory, int>(AllowOperationType.Read, directory);

            if (!hasPermissions)
            {
                // IsPersonal is true only for a personal directory owned by the current user, so
                // another user's personal directory reads as not personal here and in the success
                // result.
                return OperationResult.AccessDenied(new DirectoryDTO(
                        directory.Id,
                        directory.Name,
                        directory.Description,
                        directory.DirectoryType == DirectoryType.Personal && directory.OwnerId == user,
                        null));
            }

            var accessOperations = await _accessCheckerFacade.WithTrace("Calculate directory access modifiers").GetAccessOperationsStringAsync<Directory, int>(directory);

            // Create rights are probed with a transient Application carrying only this
            // DirectoryId. The probe is not added to the context here.
            var hasPermission = await _accessCheckerFacade.WithTrace("Calculate directory access modifiers").CheckCreateAsync<Application, int>(new Application
            {
                DirectoryId = directory.Id
            });
            // The "application" key is always present. Its value is "C" when creation is allowed
            // and an empty string otherwise.
            var modifierData = new ResourceModifierDTO(
                accessOperations,
                new Dictionary<string, string>
                {
                    ["application"] = hasPermission ? "C" : string.Empty
                });

            return OperationResult.Success(new DirectoryDTO(
                    directory.Id,
                    directory.Name,
                    directory.Description,
                    directory.DirectoryType == DirectoryType.Personal && directory.OwnerId == user,
                    modifierData));
        }

        /// <summary>
        /// Only shared directories that pass the Publish filter are returned, each with the
        /// external ids of its applications.
        /// </summary>
        public async Task<IOperationResult<IEnumerable<PublishableDirectoryViewModel>>> GetPublishableDirectoriesAsync(ClaimsPrincipal user)
        {
            if (user == null)
            {
                throw new ArgumentNullException(nameof(user));
            }

            // The Publish filter runs in the query. The Shared type test is applied only after
            // loading, so personal directories that pass Publish are dropped in memory.
            var accessTree = await _accessCheckerFacade.AddAccessFilterAsync<Directory, int>(
                                                           _dbContext.Directories
                                                                         .AsNoTracking()
                                                                         .Include(x => x.Applications),
                                                           AllowOperationType.Publish);
            var dirs = await accessTree.ToListAsync();

            return OperationResult.Success(
                dirs.Where(d => d.DirectoryType == DirectoryType.Shared)
                       .Select(d => new PublishableDirectoryViewModel
                       {
                           Id = d.Id,
                           Name = d.Name,
                           Applications = d.Applications.Select(a => a.ExternalId).ToList()
                       })
                       .ToList());
        }

        /// <summary>
        /// Creates a shared directory owned by the caller and returns it with freshly computed
        /// modifiers. The checks run in this order: a null or empty name throws, a caller without
        /// the DirectoryManagement Update right gets AccessDenied, and an existing name gets an
        /// error result. An unauthorised caller therefore gets AccessDenied even for a clashing
        /// name.
        /// </summary>
        public async Task<IOperationResult<DirectoryDTO>> CreateDirectoryAsync(ClaimsPrincipal user,
                                                                                               string directoryName,
                                                                                               string directoryDescription)
        {
            if (user == null)
            {
                throw new ArgumentNullException(nameof(user));
            }

            if (string.IsNullOrEmpty(directoryName))
            {
                throw new ArgumentNullException(nameof(directoryName));
            }

            // Creating a directory is gated by the admin DirectoryManagement write right, not by the
            // per-directory access checker.
            var hasAdminPermissions = await _accessService.IsMethodAccessible(AdminPageType.DirectoryManagement, AllowOperationType.Update);
            if (!hasAdminPermissions)
            {
                return OperationResult.AccessDenied<DirectoryDTO>();
            }

            // The name is compared against directories of every type, personal included.
            var hasDuplicate = await _dbContext.Directories.AnyAsync(f => f.Name == directoryName);
            if (hasDuplicate)
            {
                return OperationResult.Error<DirectoryDTO>(new DirectoryWithNameAlreadyExistsException());
            }

            var userId = await _usersService.GetCurrentUserIdAsync();

            // Description falls back to an empty string and DateCreated is taken in UTC. The
            // creator is both owner and ModifiedBy, and DateModified is not set here.
            var directory = new Directory
            {
                Name = directoryName,
                Description = directoryDescription ?? string.Empty,
                OwnerId = userId,
                DirectoryType = DirectoryType.Shared,
                DateCreated = DateTime.UtcNow,
                ModifiedBy = userId,
            };

            _dbContext.Add(directory);

            await _dbContext.SaveChangesAsync();

            // Read after the save, so it holds the key assigned on insert, which the checks and
            // the DTO below depend on.
            var directoryId = directory.Id;
            var name = directory.Name;
            var description = directory.Description;

            var accessOperations = await _accessCheckerFacade.GetAccessOperationsStringAsync<Directory, int>(directory);

            // This probe carries the directory entity, its Id and the owner id, which is more than
            // the probes in the read and update paths carry.
            var applicationPermission = await _accessCheckerFacade.CheckCreateAsync<Application, int>(new Application { Directory = directory, DirectoryId = directory.Id, OwnerId = directory.OwnerId });

            // The "application" entry needs both the create right and
            // IsDirectoryAccessibleAsPersonal. Because && short-circuits, the second call is
            // skipped when create is denied.
            var canCreateInPersonal = applicationPermission && await _accessCheckerFacade.IsDirectoryAccessibleAsPersonal(directory);

            var modifierDTO = new ResourceModifierDTO(accessOperations,
                                                      new Dictionary<string, string>()
                                                      {
                                                          {"application", canCreateInPersonal ? "C" : string.Empty },
                                                      });

            // IsPersonal is false because this path always creates a Shared directory.
            return OperationResult.Success(
                                    new DirectoryDTO(directoryId, name, description, false, modifierDTO));
        }
        
        /// <summary>
        /// Returns the user's personal directory, creating one only if none exists, so repeated
        /// calls yield the same directory. The lookup does not test Locked, unlike
        /// GetAvailableDirectoriesAsync. Both outcomes report IsPersonal as true with a null
        /// modifier.
        /// </summary>
        public async Task<IOperationResult<DirectoryDTO>> CreatePersonalDirectoryAsync(ZaldeTecUser user,
            CancellationToken cToken = default)
        {
            if (user == null)
            {
                throw new ArgumentNullException(nameof(user));
            }

            var ownerId = user.Id;
            var personalDir = await _dbContext.Directories
                                              .FirstOrDefaultAsync(x =>
                                                  x.OwnerId == ownerId
                                                  && x.DirectoryType == DirectoryType.Personal, cToken);
            if (personalDir != null)
            {
                return OperationResult.Success(new DirectoryDTO(personalDir.Id,
                                                                    personalDir.Name,
                                                                    personalDir.Description,
                                                                    true,
                                                                    null));
            }

            // The name is "Personal_" followed by a new Guid in its 36-character default form,
            // which keeps each generated name distinct. The description embeds the user's
            // UserName.
            var newDir = new Directory()
            {
                Name = $"Personal_{Guid.NewGuid()}",
                OwnerId = user.Id,
                Description = $"Персональная директория пользователя {user.UserName}",
                DirectoryType = DirectoryType.Personal
            };
            _dbContext.Add(newDir);
            // The token reaches both the lookup and the save, so cancellation can stop either
            // step.
            await _dbContext.SaveChangesAsync(cToken);

            return OperationResult.Success(new DirectoryDTO(newDir.Id, newDir.Name, newDir.Description, true, null));
        }

        /// <summary>
        /// Replaces a directory's name and description, choosing the rights check by isAdminApi.
        /// Argument checks throw inside the outer trace scope. A missing directory gives NotFound
        /// before any rights are checked. On success, the modifiers are recomputed after the save,
        /// and IsPersonal is always reported as false.
        /// </summary>
        public async Task<IOperationResult<DirectoryDTO>> UpdateDirectoryAsync(ClaimsPrincipal user, int id,
                                                                                               string directoryName,
                                                                                               string directoryDescription,
                                                                                               bool isAdminApi = false)
        {
            using (var traceScope = _traceEventsLogger.DeriveTraceEventsLogScope("DirectoriesService.UpdateDirectoryAsync"))
            {
                if (user == null)
                {
                    throw new ArgumentNullException(nameof(user));
                }

                if (id <= 0)
                {
                    throw new ArgumentNullException(nameof(id));
                }

                if (string.IsNullOrEmpty(directoryName))
                {
                    throw new ArgumentNullException(nameof(directoryName));
                }

                string? userId;
                using (_traceEventsLogger.DeriveTraceEventsLogScope("Load current user"))
                {
                    userId = await _usersService.GetCurrentUserIdAsync();
                }

                Directory? directory;
                using (_traceEventsLogger.DeriveTraceEventsLogScope("Load directory"))
                {
                    directory = await _dbContext.Directories.FirstOrDefaultAsync(f => f.Id == id);
                }

                if (directory == null)
                {
                    return OperationResult.NotFound<DirectoryDTO>();
                }

                // The admin path checks only the DirectoryManagement Update right. It does not consult
                // per-directory access and does not reject personal directories.
                if (isAdminApi)
                {
                    using var permissionScope = _traceEventsLogger.DeriveTraceEventsLogScope("Check directory update access");
                    var hasAdminPermissions = await _accessService.IsMethodAccessible(AdminPageType.DirectoryManagement, AllowOperationType.Update);
                    if (!hasAdminPermissions)
                    {
                        return OperationResult.AccessDenied(new DirectoryDTO(directory.Id,
                                                                                                    directory.Name,
                                                                                                    directory.Description,
                                                                                                    directory.DirectoryType == DirectoryType.Personal,
                                                                                                    null));
                    }
                }
                else
                {
                    using var permissionScope = _traceEventsLogger.DeriveTraceEventsLogScope("Check directory update access");
                    var hasPermissions = await _accessCheckerFacade.CheckAsync<Directory, int>(AllowOperationType.Update, directory);
                    if (!hasPermissions)
                    {
                        // On the user path, a failed Update check on a personal directory returns
                        // the dedicated error carrying its id and name. A shared directory returns
                        // AccessDenied with a null modifier instead.
                        return directory.DirectoryType != DirectoryType.Personal
                            ? OperationResult.AccessDenied(new DirectoryDTO(directory.Id,
                                                                                                        directory.Name,
                                                                                                        directory.Description,
                                                                                                        false,
                                                                                                        null))
                            : OperationResult.Error<DirectoryDTO>(new PersonalDirectoriesAreForbiddenForModificationException(new DirectoryInfoRecord(directory.Id,
                                                                                                                                                                                                      directory.Name)));
                    }
                }

                // The directory was loaded by this context, so these assignments are stored by the
                // single save below. A null description becomes empty, and ModifiedBy takes the
                // current user id, which the type allows to be null.
                directory.Name = directoryName;
                directory.Description = directoryDescription ?? string.Empty;
                directory.DateModified = DateTime.UtcNow;
                directory.ModifiedBy = userId;

                using (_traceEventsLogger.DeriveTraceEventsLogScope("Persist directory changes"))
                {
                    _dbContext.Update(directory);
                    await _dbContext.SaveChangesAsync();
                }

                using (_traceEventsLogger.DeriveTraceEventsLogScope("Build updated directory response")) {
                    // This overload takes the directory's Id rather than the entity, and it runs
                    // after the save.
                    var accessOperations = await _accessCheckerFacade.WithTrace("Calculate directory access modifiers").GetAccessOperationsStringAsync<Directory, int>(directory.Id);
                    // This probe sets Directory and DirectoryId but, unlike CreateDirectoryAsync,
                    // no OwnerId.
                    var hasPermission = await _accessCheckerFacade.WithTrace("Check create application in directory").CheckCreateAsync<Application, int>(new Application
                    {
                        Directory = directory,
                        DirectoryId = directory.Id
                    });
                    var modifierData = new ResourceModifierDTO(
                        accessOperations,
                        new Dictionary<string, string>
                        {
                            { "application", hasPermission ? "C" : string.Empty }
                        });

                    return OperationResult.Success(
                        new DirectoryDTO(directory.Id,
                                                                directory.Name,
                                                                directory.Description,
                                                                false,
                                                                modifierData));
                }
            }
        }

        /// <summary>
        /// Deletes one directory after its applications, notifying removal subscribers at three
        /// stages around the save. Invalid arguments throw, and a missing directory gives NotFound.
        /// The rights check follows isAdminApi as in UpdateDirectoryAsync. Any non-success from
        /// application deletion ends the call with a matching result, leaving the directory in
        /// place.
        /// </summary>
        public async Task<IOperationResult<DirectoryDTO>> DeleteDirectoryAsync(ClaimsPrincipal user,
                                                                                               int id,
                                                                                               bool isAdminApi = false)
        {
            using (var traceScope = _traceEventsLogger.DeriveTraceEventsLogScope("DirectoriesService.DeleteDirectoryAsync"))
            {
                if (user == null)
                {
                    throw new ArgumentNullException(nameof(user));
                }

                if (id <= 0)
                {
                    throw new ArgumentNullException(nameof(id));
                }

                Directory? directory;
                using (_traceEventsLogger.DeriveTraceEventsLogScope("Load directory"))
                {
                    directory = await _dbContext.Directories.FirstOrDefaultAsync(f => f.Id == id);
                }

                if (directory == null)
                {
                    return OperationResult.NotFound<DirectoryDTO>();
                }

                // Built before removal so the result can still describe the directory once it is
                // gone. It also serves as the payload of AccessDenied.
                var deleteDTO = new DirectoryDTO(directory.Id,
                                                                    directory.Name,
                                                                    directory.Description,
                                                                    directory.DirectoryType == DirectoryType.Personal,
                                                                    null);
                // As in UpdateDirectoryAsync, the admin API relies only on the DirectoryManagement right. The
                // user path checks rights on this specific directory.
                if (isAdminApi)
                {
                    using var permissionScope = _traceEventsLogger.DeriveTraceEventsLogScope("Check admin directory delete access");
                    var hasPermissions = await _accessService.IsMethodAccessible(AdminPageType.DirectoryManagement, AllowOperationType.Delete);
                    if (!hasPermissions)
                    {
                        return OperationResult.AccessDenied(deleteDTO);
                    }
                }
                else
                {
                    using var permissionScope = _traceEventsLogger.DeriveTraceEventsLogScope("Check user directory delete access");
                    var hasPermissions = await _accessCheckerFacade.CheckAsync<Directory, int>(AllowOperationType.Delete, directory);

                    if (!hasPermissions)
                    {
                        // Same split as in UpdateDirectoryAsync: personal directories get the
                        // dedicated error, and others get AccessDenied with the prepared DTO.
                        return directory.DirectoryType != DirectoryType.Personal
                            ? OperationResult.AccessDenied(deleteDTO)
                            : OperationResult.Error<DirectoryDTO>(new PersonalDirectoriesAreForbiddenForModificationException(
                                new DirectoryInfoRecord(directory.Id, directory.Name)));
                    }
                }

                // A fresh publisher is created for each call. Its only subscriber is the
                // shadow-table cleaner, built on the shared context and the default storable
                // handler.
                var publisher = _publisherFactory.CreatePublisher();
                publisher.AddSubscriber(new ShadowTablesCleanerSubscriber(_dbContext,
                                                                          _dataHandlersService.GetDefaultStorableHandler(),
                                                                          _logger));

                using (_traceEventsLogger.DeriveTraceEventsLogScope("Notify directory removal started"))
                {
                    // Started is published only after both permission branches have
                    // passed. It is still sent when application deletion below fails and the
                    // method returns early with the directory kept.
                    await publisher.NotifySubscribersAsync(
                        new ResourceRemovingMessage(ResourceType.Directory,
                                                    id,
                                                    EventStage.Started));
                }

                using (_traceEventsLogger.DeriveTraceEventsLogScope("Delete directory applications"))
                {
                    // The bulk method is called with a one-element id array, before the directory
                    // itself is marked for removal.
                    var appDeletingResult = await _applicationService.BulkDeleteApplicationsAsync(new[] { directory.Id });
                    if (appDeletingResult.Status != StatusOperation.Success)
                    {
                        // Maps the application result onto this method's type. AccessDenied and
                        // NotFound keep their status with no payload, and Exception forwards its
                        // exception. Any other status becomes an error, using
                        // NotSupportedException when no exception is attached.
                        return appDeletingResult.Status switch
                        {
                            StatusOperation.AccessDenied => OperationResult.AccessDenied<DirectoryDTO>(),
                            StatusOperation.NotFound => OperationResult.NotFound<DirectoryDTO>(),
                            StatusOperation.Exception => OperationResult.Error<DirectoryDTO>(appDeletingResult.Exception!),
                            _ => OperationResult.Error<DirectoryDTO>(appDeletingResult.Exception ?? new NotSupportedException())
                        };
                    }
                }

                using (_traceEventsLogger.DeriveTraceEventsLogScope("Mark directory for deletion"))
                {
                    // Remove only marks the entity, and nothing reaches the database until the
                    // save below.
                    _dbContext.Directories.Remove(directory);
                }

                using (_traceEventsLogger.DeriveTraceEventsLogScope("Notify directory removal fixed"))
                {
                    // Fixed is published after the directory is marked for removal but
                    // before SaveChangesAsync. The cleaner subscriber was given this same context,
                    // so whatever it stages here is committed by the one save below. Moving this
                    // after the save would leave those changes unsaved.
                    await publisher.NotifySubscribersAsync(
                        new ResourceRemovingMessage(ResourceType.Directory,
                                                    id,
                                                    EventStage.Fixed));
                }

                using (_traceEventsLogger.DeriveTraceEventsLogScope("Persist directory deletion"))
                {
                    await _dbContext.SaveChangesAsync();
                }

                using (_traceEventsLogger.DeriveTraceEventsLogScope("Notify directory removal completed"))
                {
                    // Completed is sent only after the save has succeeded. If
                    // SaveChangesAsync throws, subscribers have seen the first two stages but
                    // never this one.
                    await publisher.NotifySubscribersAsync(
                        new ResourceRemovingMessage(ResourceType.Directory,
                                                    id,
                                                    EventStage.Completed));
                }

                // The DTO captured before removal is returned, although its Id no longer exists in
                // the store.
                return OperationResult.Success(deleteDTO);
            }

        }

        /// <summary>
        /// Builds the admin view of one directory: the AutoMapper projection, the owner's user name
        /// and the resources connected to the directory.
        /// </summary>
        public async Task<IOperationResult<AdminDirectoryRelatedDto>> GetAdminDirectoryRelatedAsync(int directoryId)
        {
            // Rights are checked before the id is validated, so callers without DirectoryManagement read get
            // AccessDenied even for an invalid id.
            var hasPermissions = await _accessService.IsMethodAccessible(AdminPageType.DirectoryManagement, AllowOperationType.Read);

            if (!hasPermissions)
            {
                return OperationResult.AccessDenied<AdminDirectoryRelatedDto>();
            }

            if (directoryId <= 0)
            {
                // An invalid id is returned as an error result here, whereas the other
                // single-directory methods throw.
                return OperationResult.Error<AdminDirectoryRelatedDto>(new ArgumentNullException(nameof(directoryId)));
            }

            // ProjectTo maps inside the query using the mapper configuration. The Id filter
            // applies to the projected DTO, so it relies on the mapping carrying Id through.
            var directory = await _dbContext.Directories.ProjectTo<AdminDirectoryRelatedDto>(_mapper.ConfigurationProvider).FirstOrDefaultAsync(f => f.Id == directoryId);
            if (directory == null)
            {
                return OperationResult.NotFound<AdminDirectoryRelatedDto>();
            }

            // A missing owner leaves OwnerName null instead of failing the call.
            var owner = await _usersService.GetUserByIdAsync(directory.OwnerId);
            directory.OwnerName = owner?.UserName;

            // Connected resources are looked up by the numeric id together with
            // ResourceType.Directory.
            directory.ConnectedResources = await _relatedEntitiesService.GetConnectedResourcesAsync(directoryId, ResourceType.Directory);
            return OperationResult.Success(directory);
        }

        /// <summary>
        /// Returns one admin page of directories of every type, with search, filters, ordering and
        /// paging taken from the request. The DirectoryManagement Read right is checked against the
        /// current user id passed explicitly. Any exception while building or running the query is
        /// returned as an error result.
        /// </summary>
        public async Task<IOperationResult<PagedList<AdminPageDirectoryDto>>> GetPagedAllDirectoriesAsync(DirectoryPageRequest request, CancellationToken cancellationToken = default)
        {
            var userId = await _usersService.GetCurrentUserIdAsync();

            var hasPermissions = await _accessService.IsMethodAccessible(AdminPageType.DirectoryManagement, AllowOperationType.Read, userId);

            if (!hasPermissions)
            {
                return OperationResult.AccessDenied<PagedList<AdminPageDirectoryDto>>();
            }

            try
            {
                return OperationResult.Success(await _dbContext.Directories
                    .Include(dir => dir.Owner)
                    .Include(dir => dir.Applications)
                    .Select(dir => new AdminPageDirectoryDto()
                    {
                        Id = dir.Id,
                        Name = dir.DirectoryType == DirectoryType.Personal
                            ? (dir.Owner != null ? dir.Owner.UserName : null) + $" ({_localizer["Personal"]})"
                            : dir.Name,
                        Description = dir.Description,
                        IsPersonal = dir.DirectoryType == DirectoryType.Personal,
                        OwnerId = dir.OwnerId,
                        OwnerName = dir.Owner != null
                            ? dir.Owner.UserName
                            : null,
                        DateCreated = dir.DateCreated,
                        DateModified = dir.DateModified,
                        ModifiedBy = dir.ModifiedBy,
                        ApplicationCount = dir.Applications.Count
                    })
                    .ApplySearchFilter(request, true)
                    .ApplyFilter(request)
                    .OrderByDescending(x => x.DateCreated, OrderMode.Default)
                    .ApplyOrdering(request)
                    .ToPagedListAsync(request, cancellationToken));
            }
            catch (Exception e)
            {
                return OperationResult.Error<PagedList<AdminPageDirectoryDto>>(e);
            }
        }

        /// <summary>
        /// Admin bulk delete by id. After the Delete right is checked, the matching rows are loaded
        /// and Started is published. The method then returns early for an empty list, for ids that
        /// did not all match, or for any personal directory, and each of these returns comes after
        /// Started. Otherwise applications go first, then the directories, with Fixed before the
        /// save and Completed after it.
        /// </summary>
        public async Task<IOperationResult> BulkDeleteDirectoriesAsync(IReadOnlyList<int> directoryIds)
        {
            try
            {
                if (!await _accessService.IsMethodAccessible(AdminPageType.DirectoryManagement, AllowOperationType.Delete))
                {
                    return OperationResult.AccessDenied();
                }

                var directories = await _dbContext.Directories
                    .Where(d => directoryIds.Contains(d.Id))
                    .ToListAsync();

                var publisher = _publisherFactory.CreatePublisher();
                publisher.AddSubscriber(new ShadowTablesCleanerSubscriber(_dbContext,
                                                                          _dataHandlersService.GetDefaultStorableHandler(),
                                                                          _logger));

                await publisher.NotifySubscribersAsync(
                    new BulkResourcesRemovingMessage(ResourceType.Directory,
                                                     directoryIds,
                                                     EventStage.Started));

                // Empty input succeeds with nothing removed, but only after Started has gone out.
                if (!directoryIds.Any())
                {
                    return OperationResult.Success();
                }

                // The test compares raw id counts, not distinct ids. For example, [4, 4] with
                // directory 4 present gives 2 > 1 and NotFound, and a single unknown id also gives
                // NotFound.
                if (directoryIds.Count > directories.Count)
                {
                    return OperationResult.NotFound();
                }

                // Any personal directory blocks the whole batch. Each one gets a Failed audit
                // record, and the returned error names only the first of them in load order.
                var personal = directories.Where(e => e.IsPersonal()).ToArray();
                if (personal.Length > 0)
                {
                    foreach (var d in personal)
                    {
                        await _auditService.AddEventAuditRecordAsync(LoggableAction.Delete,
                            "directory",
                            d.Name,
                            d.Id,
                            "Failed",
                            "Personal directories are forbidden for modification");
                    }

                    var first = personal.First();
                    return OperationResult.Error(new PersonalDirectoriesAreForbiddenForModificationException(
                        new DirectoryInfoRecord(first.Id, first.Name)));
                }

                // Applications of all listed directories are removed before the directories. A
                // failed result is returned unchanged, and no directory is removed.
                var appDeletingResult = await _applicationService.BulkDeleteApplicationsAsync(directoryIds);
                if (appDeletingResult.Status != StatusOperation.Success)
                {
                    return appDeletingResult;
                }

                _dbContext.Directories.RemoveRange(directories);

                // Success audit records are written before SaveChangesAsync runs.
                foreach (var n in directories)
                {
                    await _auditService.AddEventAuditRecordAsync(LoggableAction.Delete,
                        "directory",
                        n.Name,
                        n.Id,
                        "Success",
                        "Directory was deleted");
                }

                // Fixed precedes the save here too, so the cleaner's work on the shared context is
                // saved along with the removals.
                await publisher.NotifySubscribersAsync(
                    new BulkResourcesRemovingMessage(ResourceType.Directory,
                                                     directoryIds,
                                                     EventStage.Fixed));

                await _dbContext.SaveChangesAsync();

                await publisher.NotifySubscribersAsync(
                    new BulkResourcesRemovingMessage(ResourceType.Directory,
                                                     directoryIds,
                                                     EventStage.Completed));

                return OperationResult.Success();
            }
            catch (Exception e)
            {
                // The try block covers the whole body, so exceptions from the rights check,
                // queries, auditing, publishing or the save all become an error result instead of
                // being thrown.
                return OperationResult.Error(e);
            }
        }
    }
}
