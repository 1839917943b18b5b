/*
 * Guards each model relationship operation with an access check before delegating it to another
 * IModelRelationshipsService. Every public method first loads the owning application with its
 * directory, either through the relationship id or the application id, and returns NotFound if
 * there is none. It then asks the access checker facade and returns AccessDenied on refusal;
 * otherwise it forwards the call and returns the wrapped service's result unchanged. Change and
 * create pass on personal ownership of the directory or on rights outside a Personal directory,
 * removal passes only on personal ownership, and reads need Read rights on the application. Any
 * exception is logged and becomes an Error result.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ModelRelationships;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.ModelDTOs.RelationshipsDTOs;
using ModelRelationship = ZaldeTec.DTOs.ModelDTOs.RelationshipsDTOs.ModelRelationship;
using ZaldeTec.Exceptions.AppModels;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Interfaces.AppModels;
using ZaldeTec.Services.Interfaces.Users;
using ZaldeTec.Core.Infrastructure.Helpers;
namespace ZaldeTec.Services.AppModels.Proxy
{
    /// <summary>
    /// Implements the same interface as the service it wraps, so callers use it in place of that
    /// service.
    /// </summary>
    public class ModelRelationshipsAccessCheckingServiceProxy : IModelRelationshipsService
    {
        /// <summary>
        /// Does the real work; it is called only after the lookup and the access check have both
        /// passed.
        /// </summary>
        private readonly IModelRelationshipsService _originalService;
        private readonly IAccessCheckerFacade _accessCheckerFacade;
        /// <summary>
        /// Used only to load applications and directories for the checks; no method here writes
        /// through it.
        /// </summary>
        private readonly ZaldeTecDatabaseContext _db;
        private readonly ILogger<ModelRelationshipsAccessCheckingServiceProxy> _logger;
        /// <summary>
        /// Read only by the create path, which passes the user id explicitly to the facade.
        /// </summary>
        private readonly ICurrentUserProvider _currentUserProvider;

        public ModelRelationshipsAccessCheckingServiceProxy(
            IModelRelationshipsService originalService,
            IAccessCheckerFacade accessCheckerFacade,
            ZaldeTecDatabaseContext db,
            ILogger<ModelRelationshipsAccessCheckingServiceProxy> logger,
            ICurrentUserProvider currentUserProvider)
        {
            _originalService = originalService;
            _accessCheckerFacade = accessCheckerFacade;
            _db = db;
            _logger = logger;
            _currentUserProvider = currentUserProvider;
        }

        /// <summary>
        /// Loads the relationship untracked with its Application and that application's Directory,
        /// because callers read app.Directory and DirectoryType. It yields null when no
        /// relationship matches or when the relationship has no application. SingleOrDefaultAsync
        /// throws if more than one row matches, and callers turn that into an Error result.
        /// </summary>
        private async Task<Application?> FindApplicationByRelationshipIdAsync(int relationshipId, CancellationToken cToken = default)
        {
            // Any exception from this guard happens inside the callers' try blocks, so the caller
            // returns an Error result rather than NotFound.
            relationshipId.ThrowIfDefaultOrNegativeIdentifier();
            var application = (await _db.ModelRelationshipsBase
                .AsNoTracking()
                .Include(x => x.Application)
                .ThenInclude(x => x.Directory)
                .SingleOrDefaultAsync(x => x.Id == relationshipId, cToken))?.Application;
            return application;
        }

        /// <summary>
        /// Returns the query task without awaiting it, so the identifier guard runs synchronously
        /// at the call. That call sits inside each caller's try, so a rejected id still ends as an
        /// Error result. Directory is included for the directory-type and personal checks.
        /// </summary>
        private Task<Application?> FindApplicationByIdAsync(int appId, CancellationToken cToken = default)
        {
            appId.ThrowIfDefaultOrNegativeIdentifier();
            return _db.Applications
                .Include(x => x.Directory)
                .FirstOrDefaultAsync(
                    x => x.Id == appId,
                    cToken);
        }

        public async Task<IOperationResult<ModelRelationship>> ChangeModelRelationshipAsync(
            int relationshipId,
            ModelRelationshipChangeParams changeParams,
            CancellationToken cToken = default)
        {
            IOperationResult<ModelRelationship> operRes;
            try
            {
                // A missing application is reported with the relationship id, since the caller
                // only knows that id.
                var app = await FindApplicationByRelationshipIdAsync(relationshipId, cToken);
                if (app is null)
                {
                    operRes = OperationResult.NotFound<ModelRelationship>(
                        new ModelRelationshipNotFoundException(relationshipId));
                }
                else
                {
                    // Unlike the create path, no WithUser call is made, so the facade decides
                    // which user is checked.
                    var isPersonalApp = await _accessCheckerFacade.IsDirectoryAccessibleAsPersonal(app.Directory);
                    // The directory-type test comes first, so for a Personal directory
                    // CheckAsync is never called and only personal ownership can allow the change.
                    var hasAccess = app.Directory.DirectoryType != DirectoryType.Personal
                                    && await _accessCheckerFacade.CheckAsync<ModelApplication, int>(
                                        app.Id,
                                        AllowOperationType.Update,
                                        cToken);
                    // Either condition is enough: personal ownership of the directory, or Update
                    // rights on the application outside a Personal directory.
                    if (!isPersonalApp && !hasAccess)
                    {
                        operRes = OperationResult.AccessDenied<ModelRelationship>();
                    }
                    else
                    {
                        // Whatever the wrapped service returns, including its own NotFound or
                        // Error, goes back to the caller as is.
                        operRes = await _originalService.ChangeModelRelationshipAsync(
                            relationshipId,
                            changeParams,
                            cToken);
                    }
                }
            }
            catch (Exception exc)
            {
                // The catch also takes OperationCanceledException raised through cToken, so a
                // cancelled call returns an Error result instead of throwing.
                _logger.LogError(
                    exc,
                    $"An error occurred when check access for changing the model relationship by id {relationshipId}.");
                operRes = OperationResult.Error<ModelRelationship>(exc);
            }
            return operRes;
        }

        public async Task<IOperationResult<ModelRelationship>> CreateModelRelationshipAsync(
            ModelRelationshipCreationParams creationParams,
            CancellationToken cToken = default)
        {
            IOperationResult<ModelRelationship> operRes;
            try
            {
                // The null check sits inside try, so a null argument yields an Error result, not a
                // thrown exception.
                ArgumentNullException.ThrowIfNull(creationParams);

                // The relationship does not exist yet, so the owning application comes from the
                // creation parameters.
                var app = await FindApplicationByIdAsync(creationParams.ApplicationId, cToken);
                if (app is null)
                {
                    // The error carries the application id, because no relationship id exists
                    // before creation.
                    operRes = OperationResult.NotFound<ModelRelationship>(
                        new ApplicationNotFoundException(creationParams.ApplicationId));
                }
                else
                {
                    // The user id is fetched once and passed to both checks, so both judge the
                    // same user.
                    var curUserId = await _currentUserProvider.GetCurrentUserIdAsync();
                    
                    var isPersonalApp = await _accessCheckerFacade
                        .WithUser(curUserId)
                        .IsDirectoryAccessibleAsPersonal(app.Directory);
                    // The create check uses a new ModelApplication holding only the application's
                    // DirectoryId. It therefore asks whether this user may create model
                    // applications in that directory, not whether they may update this
                    // application. For example, an application in a non-Personal directory with id
                    // 7 passes if creation in directory 7 is allowed.
                    var hasAccess =
                        app.Directory.DirectoryType != DirectoryType.Personal
                        && await _accessCheckerFacade
                            .WithUser(curUserId)
                            .CheckCreateAsync<ModelApplication,int>(
                                new ModelApplication
                                {
                                    DirectoryId = app.DirectoryId
                                },
                                cToken);
                    // As in the change path, passing either the personal test or the create check
                    // is enough.
                    if (!isPersonalApp && !hasAccess)
                    {
                        operRes = OperationResult.AccessDenied<ModelRelationship>();
                    }
                    else
                    {
                        operRes = await _originalService.CreateModelRelationshipAsync(
                            creationParams,
                            cToken);
                    }
                }
            }
            catch (Exception exc)
            {
                _logger.LogError(
                    exc,
                    "An error occurred when check access for creating the model relationship.");
                operRes = OperationResult.Error<ModelRelationship>(exc);
            }
            return operRes;
        }

        public async Task<IOperationResult<IEnumerable<ModelRelationship>>> GetAppModelRelationshipsAsync(
            int applicationId,
            CancellationToken cToken = default)
        {
            IOperationResult<IEnumerable<ModelRelationship>> operRes;
            try
            {
                var app = await FindApplicationByIdAsync(applicationId, cToken);
                if (app is null)
                {
                    operRes = OperationResult.NotFound<IEnumerable<ModelRelationship>>(
                        new ApplicationNotFoundException(applicationId));
                }
                else
                {
                    // The || short-circuits, so the ModelApplication check runs only when Read on
                    // the Application entity is refused. Both checks use the same id under two
                    // entity types.
                    var hasAccess = await _accessCheckerFacade.CheckAsync<Database.Entities.Application, int>(
                            applicationId,
                            AllowOperationType.Read,
                            cToken)
                                    || await _accessCheckerFacade.CheckAsync<ModelApplication, int>(
                                     applicationId,
                                     AllowOperationType.Read,
                                     cToken);
                    // Reads have no personal-directory branch; a user who fails both Read checks
                    // is refused even for an application in their own Personal directory.
                    if (!hasAccess)
                    {
                        operRes = OperationResult.AccessDenied<IEnumerable<ModelRelationship>>();
                    }
                    else
                    {
                        operRes = await _originalService.GetAppModelRelationshipsAsync(
                            applicationId,
                            cToken);
                    }
                }
            }
            catch (Exception exc)
            {
                _logger.LogError(
                    exc,
                    $"An error occurred when check access for getting model relationships by application id {applicationId}.");
                operRes = OperationResult.Error<IEnumerable<ModelRelationship>>(exc);
            }
            return operRes;
        }

        /// <summary>
        /// Shared read gate for the single-relationship and invalid-relationship lookups. It
        /// returns true on the first passing check, with the same order and short-circuit as the
        /// inline check in GetAppModelRelationshipsAsync. The directory type is not consulted.
        /// </summary>
        private async Task<bool> HasApplicationViewAccessAsync(int applicationId, CancellationToken cToken)
        {
            return await _accessCheckerFacade.CheckAsync<Database.Entities.Application, int>(
                       applicationId,
                       AllowOperationType.Read,
                       cToken)
                   || await _accessCheckerFacade.CheckAsync<ModelApplication, int>(
                       applicationId,
                       AllowOperationType.Read,
                       cToken);
        }

        public async Task<IOperationResult<ModelRelationship>> GetModelRelationshipByIdAsync(
            int relationshipId,
            CancellationToken cToken = default)
        {
            IOperationResult<ModelRelationship> operRes;
            try
            {
                // The access check below uses the owning application's id from this lookup, not
                // the relationship id.
                var app = await FindApplicationByRelationshipIdAsync(relationshipId, cToken);
                if (app is null)
                {
                    operRes = OperationResult.NotFound<ModelRelationship>(
                        new ModelRelationshipNotFoundException(relationshipId));
                }
                else if (!await HasApplicationViewAccessAsync(app.Id, cToken))
                {
                    operRes = OperationResult.AccessDenied<ModelRelationship>();
                }
                else
                {
                    operRes = await _originalService.GetModelRelationshipByIdAsync(
                        relationshipId,
                        cToken);
                }
            }
            catch (Exception exc)
            {
                _logger.LogError(
                    exc,
                    $"An error occurred when check access for getting the model relationship by id {relationshipId}.");
                operRes = OperationResult.Error<ModelRelationship>(exc);
            }
            return operRes;
        }
        
        /// <summary>
        /// Removal is the strictest path: no CheckAsync is made.
        /// </summary>
        public async Task<IOperationResult> RemoveModelRelationshipByIdAsync(
            int relationshipId,
            CancellationToken cToken = default)
        {
            IOperationResult operRes;
            try
            {
                var app = await FindApplicationByRelationshipIdAsync(relationshipId, cToken);
                if (app is null)
                {
                    operRes = OperationResult.NotFound(
                        new ModelRelationshipNotFoundException(relationshipId));
                }
                else
                {
                    // Only personal ownership counts, so Update rights on an application in a
                    // non-Personal directory still end in AccessDenied here.
                    var isPersonalApp = await _accessCheckerFacade.IsDirectoryAccessibleAsPersonal(app.Directory);
                    if (!isPersonalApp)
                    {
                        operRes = OperationResult.AccessDenied();
                    }
                    else
                    {
                        // The wrapped service gets the relationship id unchanged; the application
                        // found above serves only the check.
                        operRes = await _originalService.RemoveModelRelationshipByIdAsync(
                            relationshipId,
                            cToken);
                    }
                }
            }
            catch (Exception exc)
            {
                _logger.LogError(
                    exc,
                    $"An error occurred when check access for removing the model relationship by id {relationshipId}.");
                operRes = OperationResult.Error<ModelRelationship>(exc);
            }
            return operRes;
        }

        /// <summary>
        /// Checks existence first and then read access, so a missing application gives NotFound
        /// even for a user without rights.
        /// </summary>
        public async Task<IOperationResult<IEnumerable<InvalidModelRelationship>>> FindInvalidAppModelRelationshipsAsync(int applicationId,
            CancellationToken cToken = default)
        {
            IOperationResult<IEnumerable<InvalidModelRelationship>> operRes;
            try
            {
                var app = await FindApplicationByIdAsync(applicationId, cToken);
                if (app is null)
                {
                    operRes = OperationResult.NotFound<IEnumerable<InvalidModelRelationship>>(
                        new ApplicationNotFoundException(applicationId));
                }
                else if (!await HasApplicationViewAccessAsync(applicationId, cToken))
                {
                    operRes = OperationResult.AccessDenied<IEnumerable<InvalidModelRelationship>>();
                }
                else
                {
                    // The list of invalid relationships is passed through as the wrapped service
                    // returns it.
                    operRes = await _originalService.FindInvalidAppModelRelationshipsAsync(applicationId, cToken);
                }
            }
            catch (Exception exc)
            {
                _logger.LogError(
                    exc,
                    $"An error occurred when check access for finding invalid model relationships by application id {applicationId}.");
                operRes = OperationResult.Error<IEnumerable<InvalidModelRelationship>>(exc);
            }
            return operRes;
        }
    }
}
