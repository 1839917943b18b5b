/*
 * Serves the user-administration HTTP API: listing, reading, creating, editing and deleting users,
 * changing passwords, a manual Active Directory import, a connector migration check and logout.
 * Most actions first ask AccessService whether the caller may perform an admin page operation.
 * They then work through ASP.NET Identity's UserManager, the database context and injected
 * services, writing security audit records on failure and on success. Create, edit, password
 * change and single-user reads build their response with GetUserViewModelById, which gathers
 * roles, directory data, license and last-change details, while GetDateModified picks the newer of
 * two audit sources. Edits with LogoutAllSessions and logout both revoke tokens, drop token
 * lifetime tracking and clear the session.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Hangfire;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Middlewares;
using ZaldeTec.Services;
using ZaldeTec.UserAuth;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.Responses;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using Directory = ZaldeTec.Database.Entities.Directory;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.SerializationTypes;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.DTOs.UsersDTOs;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Services.Interfaces;
using IAuditService = ZaldeTec.Audit.Services.Interfaces.IAuditService;
using ZaldeTec.ViewModels.Users;
using ZaldeTec.ViewModels.Paginator;
using CookieOptions = Microsoft.AspNetCore.Http.CookieOptions;

namespace ZaldeTec.ApiControllers.Users
{
    /// <summary>
    /// Every action requires a Bearer-authenticated caller and also carries CheckBlockedTokens. The
    /// route's last segment comes from each action's ActionName, so CreateUser answers at
    /// api/v0/user-create and GetUserData at api/v0/user/{id}. LogoutAsync has no ActionName, so
    /// its method-derived action name fills that segment. DeleteUserAsync and ChangeUser share the
    /// name "user" and are told apart only by DELETE versus POST.
    /// </summary>
    [Authorize(AuthenticationSchemes = "Bearer")]
    [CheckBlockedTokens]
    [Route("api/v0/[action]")]
    [Consumes("application/json")]
    [Produces("application/json")]
    [Tags("Users API")]
    [ApiController]
    public sealed class UsersApiController : UsersApiControllerBase
    {
        private UsersService _usersService;
        private IImportUserService _importUserService;
        private RoleManager<IdentityRole> _roleManager;
        private SignInManager<ZaldeTecUser> _signInManager;
        private IStringLocalizer<UsersApiController> _localizer;
        private ILogger<UsersApiController> _logger;
        /// <summary>
        /// Told about a newly created user with ChangeType.Added once creation has fully succeeded.
        /// </summary>
        private IUserMediator _userMediator;
        /// <summary>
        /// DropLastActionTime is called for the user both on an edit with LogoutAllSessions and on
        /// logout.
        /// </summary>
        private ITokenLifetimeService _tokenLifetimeService;
        private IUserGroupRelationshipsService _groupService;
        /// <summary>
        /// Blocks a user's active tokens, both on logout and on an edit with LogoutAllSessions.
        /// </summary>
        private UserTokenService _userTokenService;
        /// <summary>
        /// Used for single-user deletion, which it receives as a one-element id array.
        /// </summary>
        private BulkUserOperationsService _bulkUserOperationsService;
        private UserConnectorService _userConnectorService;
        private readonly IAuditService _auditService;
        /// <summary>
        /// Optional: with the constructor's null default, it stays null when the container has no
        /// such logger. The same instance is also handed to the base class. CheckMigration opens
        /// its trace scopes on this field, while the other actions use the inherited
        /// TraceEventsLogger.
        /// </summary>
        private readonly ITraceEventsLogger<TraceEventsLog>? _traceEventsLogger;
        private readonly IUserSessionManager _userSessionManager;
        /// <summary>
        /// Hangfire client that queues the participants and user-info jobs after a successful edit.
        /// </summary>
        private readonly IBackgroundJobClient _backgroundJobClient;

        /// <summary>
        /// The context, user manager, access service, shared localizer and trace logger passed in
        /// here go to the base class instead of fields of this class. The actions reach base
        /// members named Db, UserManager, AccessService, LocalizerShared and TraceEventsLogger.
        /// </summary>
        public UsersApiController(
            ZaldeTecDatabaseContext db,
            UsersService usersService,
            IImportUserService importUserService,
            IAuditService auditService,
            UserManager<ZaldeTecUser> userManager,
            RoleManager<IdentityRole> roleManager,
            SignInManager<ZaldeTecUser> signInManager,
            IStringLocalizer<UsersApiController> localizer,
            ILogger<UsersApiController> logger,
            IStringLocalizer<SharedResource> localizerShared,
            IAdminAccessRelationshipsService accessService,
            IUserMediator userMediator,
            ITokenLifetimeService tokenLifetimeService,
            IUserGroupRelationshipsService groupService,
            UserTokenService userTokenService,
            BulkUserOperationsService bulkUserOperationsService,
            UserConnectorService userConnectorService,
            IUserSessionManager userSessionManager,
            IBackgroundJobClient backgroundJobClient,
            ITraceEventsLogger<TraceEventsLog>? traceEventsLogger = null) : base(db, accessService, localizerShared, userManager, traceEventsLogger)
        {
            _usersService = usersService;
            _importUserService = importUserService;
            _roleManager = roleManager;
            _signInManager = signInManager;
            _localizer = localizer;
            _logger = logger;
            _userMediator = userMediator;
            _tokenLifetimeService = tokenLifetimeService;
            _groupService = groupService;
            _userTokenService = userTokenService;
            _bulkUserOperationsService = bulkUserOperationsService;
            _userConnectorService = userConnectorService;
            _auditService = auditService;
            _traceEventsLogger = traceEventsLogger;
            _userSessionManager = userSessionManager;
            _backgroundJobClient = backgroundJobClient;
        }

        /// <summary>
        /// Forwards to the inherited GetUsersPage. The base qualifier binds the call to the
        /// inherited member rather than to this action itself.
        /// </summary>
        [HttpPost]
        [ActionName("users/list")]
        [TraceEventsCollecting]
        [ProducesResponseType(typeof(PagedList<User>), StatusCodes.Status200OK)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> GetUsersPage([FromBody] UserPageRequest request, CancellationToken cToken)
            => await base.GetUsersPage(request, cToken);

        /// <summary>
        /// Returns a single user's view model. The user is loaded before any permission check, so
        /// an unknown id yields 404 for every caller. A known user is shown when it is the caller's
        /// own account, or when the caller has Read access to the Users admin page; otherwise the
        /// caller gets 403.
        /// </summary>
        [HttpGet]
        [ActionName("user/{id}")]
        [TraceEventsCollecting]
        [ProducesResponseType(typeof(UserViewModel), StatusCodes.Status200OK)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<JsonResult> GetUserData([FromRoute] string id)
        {
            IOperationResult<UserViewModel> operation;
            using (TraceEventsLogger.DeriveTraceEventsLogScope("Querying user by id"))
                operation = await GetUserViewModelById(id);

            if (operation.Status == StatusOperation.NotFound)
            {
                Response.StatusCode = 404;
                return new JsonResult(new ErrorResponse(_localizer["UserIsNotFound"].ToString()));
            }

            // Self-access is decided by an exact, case-sensitive comparison of the caller's
            // identity name with the loaded user name. For example, caller "alice" reading user
            // "Alice" is not treated as self and needs the Read permission.
            var currentUser = User.Identity.Name == operation.Result.Name;

            // The permission lookup runs only for other users' records, so a user can read their
            // own record without Users Read permission.
            if (!currentUser)
                currentUser = await AccessService
                    .WithTrace("Check admin permissions")
                    .IsMethodAccessible(AdminPageType.Users, AllowOperationType.Read);

            if (!currentUser)
            {
                Response.StatusCode = 403;
                return new JsonResult(new ErrorResponse(LocalizerShared["AccessDenied"].ToString()));
            }

            return new JsonResult(operation.Result);
        }

        /// <summary>
        /// Deletes one user given by the user_id query parameter. The user is looked up before the
        /// permission check, so that even a denied request's audit record carries the user name.
        /// The existence check and then the deletion run only after permission passes.
        /// </summary>
        [HttpDelete]
        [ActionName("user")]
        [CommunityAccess]
        [TraceEventsCollecting]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> DeleteUserAsync([FromQuery(Name = "user_id")] string userId, CancellationToken cToken)
        {
            ZaldeTecUser? user;
            using (TraceEventsLogger.DeriveTraceEventsLogScope("Load user by id"))
                user = await UserManager.FindByIdAsync(userId);

            // Audit payload for the denied case; an unknown id gives an empty UserName value
            // rather than null.
            var auditParameters = new List<ChangedParameterRecord>(1)
            {
                new ChangedParameterRecord
                {
                    ParameterName = "UserName",
                    Value = user?.UserName ?? ""
                }
            };

            if (!await AccessService.WithTrace("Check admin permissions").IsMethodAccessible(AdminPageType.Users, AllowOperationType.Delete))
            {
                await _auditService.AddSecurityAuditRecordAsync(
                    action: SecurityLoggableAction.UserDeleted,
                    importanceLevel: ImportanceLevel.Info,
                    operationObject: "User",
                    operationObjectName: user?.UserName,
                    operationObjectAddress: userId,
                    changedParametersData: auditParameters,
                    operationResult: "Failed",
                    message: "AccessDenied",
                    cToken: default);

                return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(), 403);
            }

            // Reached only after permission passed. Unknown ids are therefore reported as 404 only
            // to permitted callers, while denied callers get 403 whether or not the user exists.
            if (user == null)
            {
                await _auditService.AddSecurityAuditRecordAsync(
                    action: SecurityLoggableAction.UserDeleted,
                    importanceLevel: ImportanceLevel.Info,
                    operationObject: "User",
                    operationObjectAddress: userId,
                    operationObjectName: null,
                    changedParametersData: null,
                    operationResult: "Failed",
                    message: "User is not found",
                    cToken: default);

                return ResponseHelper.ErrorResponse(_localizer["UserIsNotFound"].ToString(), 404);
            }
			
            IOperationResult result;
            using (TraceEventsLogger.DeriveTraceEventsLogScope("Deleting user"))
                result = await _bulkUserOperationsService.BulkDeleteUsersAsync(userId.ToArraySingleElement(), cToken);

            // Maps the service status to HTTP: Success gives 200, AccessDenied 403, NotFound 404,
            // and Exception 400 with the exception's message. Any other status falls back to the
            // same 404 as NotFound.
            return result.Status switch
            {
                StatusOperation.Success => Ok(new SuccessResponse(_localizer["UserWasDeletedSuccessfully"].ToString())),
                StatusOperation.AccessDenied => ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(), 403),
                StatusOperation.NotFound => ResponseHelper.ErrorResponse(_localizer["UserIsNotFound"].ToString(), 404),
                StatusOperation.Exception => BadRequest(new ErrorResponse(result.Exception.Message)),
                _ => ResponseHelper.ErrorResponse(_localizer["UserIsNotFound"].ToString(), 404)
            };
        }

        /// <summary>
        /// Creates a local Identity user with a password, then adds, step by step, a locked
        /// personal directory, the force-change claim, group membership, an optional Active
        /// Directory login and claim, and a last-password-change claim. Each failed check or step
        /// writes a Failed UserCreated audit record and returns 400. The duplicate-email check is
        /// the exception: it returns 400 without auditing. Steps after CreateAsync do not undo
        /// earlier ones, so a later failure leaves the user stored.
        /// </summary>
        [HttpPost]
        [ActionName("user-create")]
        [CommunityAccess]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> CreateUser([FromBody] CreateUserViewModel user)
        {
            // The audit payload is built before the permission check and resolves the requested
            // group ids to names with a database query, so that query runs even for denied
            // requests. Null or empty Groups give an empty string. Ids with no matching group are
            // absent from the joined names: ids [1, 99] where only group 1 exists, named Sales,
            // give "Sales".
            var changedParameters = new List<ChangedParameterRecord>(5)
            { 
                new ChangedParameterRecord { ParameterName = "UserName", Value = user.Name }, 
                new ChangedParameterRecord { ParameterName = "Email", Value = user.Email ?? string.Empty },
                new ChangedParameterRecord { ParameterName = "Groups", Value = user.Groups.IsNullOrEmpty() ? string.Empty : string.Join(", ", await Db.Groups.Where(x => user.Groups.Contains(x.Id)).Select(x => x.Name).ToListAsync()) },
                new ChangedParameterRecord { ParameterName = "ForceChangeOnLogin", Value = user.ForceChangeOnLogin.ToString() },
                new ChangedParameterRecord { ParameterName = "isActive", Value = user.IsActive.ToString() }
            };

            if (!await AccessService.IsMethodAccessible(AdminPageType.Users, AllowOperationType.Create))
            {
                await _auditService.AddSecurityAuditRecordAsync(
                    action: SecurityLoggableAction.UserCreated,
                    importanceLevel: ImportanceLevel.Info,
                    operationObject: "User",
                    operationObjectName: user.Name,
                    changedParametersData: changedParameters,
                    operationObjectAddress: null,
                    operationResult: "Failed",
                    message: "AccessDenied",
                    cToken: default);

                Response.StatusCode = 403;
                return new JsonResult(new ErrorResponse(_localizer["AccessDenied"].ToString()));
            }

            // Plain ordinal string comparison; two null values count as matching and are left to
            // the later password checks.
            if (user.Password != user.PasswordConfirm)
            {
                await _auditService.AddSecurityAuditRecordAsync(
                    action: SecurityLoggableAction.UserCreated,
                    importanceLevel: ImportanceLevel.Info,
                    operationObject: "User",
                    operationObjectName: user.Name,
                    changedParametersData: changedParameters,
                    operationObjectAddress: null,
                    operationResult: "Failed",
                    message: "Password confirmation failed",
                    cToken: default);

                Response.StatusCode = 400;
                return new JsonResult(new ErrorResponse(_localizer["ConfirmPasswordErrorMessage"].ToString()));
            }

            if (!string.IsNullOrEmpty(user.Email) && await UserManager.Users.AnyAsync(a => a.NormalizedEmail == user.Email.ToUpper()))
            {
                Response.StatusCode = 400;
                return new JsonResult(new ErrorResponse(_localizer["EmailIsAlreadyUsedErrorMessage"].ToString()));
            }

            // Application-level password check that returns a flag and a list of messages. On
            // failure the messages are joined with single spaces into both the response and the
            // audit message. CreateAsync below still applies Identity's own password validators.
            var (passwordValid, passwordErrors) = _usersService.ValidatePassword(user.Password);
            if (!passwordValid)
            {
                Response.StatusCode = 400;
                var errorMessage = string.Join(" ", passwordErrors);
                await _auditService.AddSecurityAuditRecordAsync(
                    action: SecurityLoggableAction.UserCreated,
                    importanceLevel: ImportanceLevel.Info,
                    operationObject: "User",
                    operationObjectName: user.Name,
                    changedParametersData: changedParameters,
                    operationObjectAddress: null,
                    operationResult: "Failed",
                    message: errorMessage,
                    cToken: default);
                
                return new JsonResult(new ErrorResponse(errorMessage));
            }

            // DisplayName falls back to the login name when blank, and DateCreated is stamped in
            // UTC. newUser.Id is read after CreateAsync for the audit address, the directory owner
            // and the later steps.
            var newUser = new ZaldeTecUser
            {
                UserName = user.Name,
                DisplayName = string.IsNullOrEmpty(user.DisplayName) ? user.Name : user.DisplayName,
                Email = user.Email,
                DateCreated = DateTime.UtcNow,
                IsActive = user.IsActive
            };

            // CreateAsync hashes the password and persists the user. The Success audit record is
            // written here, before the remaining steps, so a later failure produces both a Success
            // and a Failed UserCreated record for the same name.
            var result = await UserManager.CreateAsync(newUser, user.Password);
            if (result.Succeeded)
            {
                await _auditService.AddSecurityAuditRecordAsync(
                    action: SecurityLoggableAction.UserCreated,
                    importanceLevel: ImportanceLevel.Info,
                    operationObject: "User",
                    operationObjectName: newUser.UserName,
                    operationObjectAddress: newUser.Id,
                    changedParametersData: changedParameters,
                    operationResult: "Success",
                    message: "User was created",
                    cToken: default);
            }
            
            // Identity rejections, such as a user name already taken, end here with no user
            // created and the error descriptions joined by commas.
            if (!result.Succeeded)
            {
                Response.StatusCode = 400;
                var errorMessage = string.Join(", ", result.Errors.Select(s => s.Description));
				await _auditService.AddSecurityAuditRecordAsync(
                    action: SecurityLoggableAction.UserCreated,
                    importanceLevel: ImportanceLevel.Info,
                    operationObject: "User",
                    operationObjectName: user.Name,
                    changedParametersData: changedParameters,
                    operationObjectAddress: null,
                    operationResult: "Failed",
                    message: errorMessage,
                    cToken: default);
				
                return new JsonResult(new ErrorResponse(errorMessage));
            }

            // Every new user gets a personal directory that they own and that is locked. The
            // random GUID suffix keeps directory names distinct without a lookup.
            var directory = new Directory
            {
                Name = $"Personal_{Guid.NewGuid()}",
                DirectoryType = DirectoryType.Personal,
                OwnerId = newUser.Id,
                Locked = true
            };

            // The directory insert is saved by this SaveChangesAsync, separately from the user row
            // CreateAsync already stored. The Added user audit log is requested just before the
            // save.
            Db.Add(directory);
            _auditService.AddUserAuditLogs(newUser, ChangeType.Added);
            await Db.SaveChangesAsync();

            // Claim helper built over UserManager and the new user; the force-change, Active
            // Directory and last-password-change claims below all go through it.
            var claimsHelper = new UserClaimsHelper(UserManager, newUser);

            // The force-change flag is passed as a value, so this call runs for every new user,
            // whether the flag is true or false.
            var addForceChangeClaimResult = await claimsHelper.AddPassChangeRequiredClaim(user.ForceChangeOnLogin);
            if (!addForceChangeClaimResult.Succeeded)
            {
                var errorMessage = string.Join(", ", addForceChangeClaimResult.Errors.Select(s => s.Description));
                await _auditService.AddSecurityAuditRecordAsync(
                    action: SecurityLoggableAction.UserCreated,
                    importanceLevel: ImportanceLevel.Info,
                    operationObject: "User",
                    operationObjectName: user.Name,
                    changedParametersData: changedParameters,
                    operationObjectAddress: null,
                    operationResult: "Failed",
                    message: errorMessage,
                    cToken: default);
                
                Response.StatusCode = 400;
                return new JsonResult(new ErrorResponse(errorMessage));
            }

            // Group assignment runs only for a non-empty array. On a non-Success status the code
            // reads Exception.Message for both the audit record and the response, so it relies on
            // the service setting an exception for that status.
            if (user.Groups != null && user.Groups.Length > 0)
            {
                var addGroupsClaimResult = await _groupService.AddOrUpdateGroupToUserAsync(newUser.Id, user.Groups);
                if (addGroupsClaimResult.Status != StatusOperation.Success)
                {
                    await _auditService.AddSecurityAuditRecordAsync(
                        action: SecurityLoggableAction.UserCreated,
                        importanceLevel: ImportanceLevel.Info,
                        operationObject: "User",
                        operationObjectName: user.Name,
                        changedParametersData: changedParameters,
                        operationObjectAddress: null,
                        operationResult: "Failed",
                        message: addGroupsClaimResult.Exception.Message,
                        cToken: default);
                    
                    Response.StatusCode = 400;
                    return new JsonResult(new ErrorResponse(addGroupsClaimResult.Exception.Message));
                }
            }

            // Active Directory users get an external login whose provider is "Active Directory",
            // whose key is the SID and whose display name is the AD user name, plus the AD
            // authentication claim. The local password created above is kept.
            if (user.UseActiveDirectoryAuthentication)
            {
                var activeDirectoryUserName = user.ActiveDirectoryUserName;
                var addLoginResult = await UserManager.AddLoginAsync(newUser, new UserLoginInfo("Active Directory", user.ActiveDirectoryUserSid, activeDirectoryUserName));
                if (!addLoginResult.Succeeded)
                {
                    var errorMessage = string.Join(", ", addLoginResult.Errors.Select(s => s.Description));
                    await _auditService.AddSecurityAuditRecordAsync(
                        action: SecurityLoggableAction.UserCreated,
                        importanceLevel: ImportanceLevel.Info,
                        operationObject: "User",
                        operationObjectName: user.Name,
                        changedParametersData: changedParameters,
                        operationObjectAddress: null,
                        operationResult: "Failed",
                        message: errorMessage,
                        cToken: default);
                    
                    Response.StatusCode = 400;
                    return new JsonResult(new ErrorResponse(errorMessage));
                }

                // Receives the flag value, which is always true inside this branch.
                var addActiveDirectoryAuthClaimResult = await claimsHelper.AddActiveDirectoryAuthClaim(user.UseActiveDirectoryAuthentication);
                if (!addActiveDirectoryAuthClaimResult.Succeeded)
                {
                    var errorMessage = string.Join(", ", addActiveDirectoryAuthClaimResult.Errors.Select(s => s.Description));
                    await _auditService.AddSecurityAuditRecordAsync(
                        action: SecurityLoggableAction.UserCreated,
                        importanceLevel: ImportanceLevel.Info,
                        operationObject: "User",
                        operationObjectName: user.Name,
                        changedParametersData: changedParameters,
                        operationObjectAddress: null,
                        operationResult: "Failed",
                        message: errorMessage,
                        cToken: default);
                    
                    Response.StatusCode = 400;
                    return new JsonResult(new ErrorResponse(errorMessage));
                }
            }


            // The last-password-change claim is stamped with the creation time. The context is
            // then saved a second time before the mediator is told about the new user.
            await claimsHelper.UpdateLastPasswordChangeDateClaim(DateTime.UtcNow);
            await Db.SaveChangesAsync();

            await _userMediator.Notify(newUser, ChangeType.Added);

            // The response comes from rereading the user, so it shows stored roles, groups and
            // directory data rather than echoing the request.
            var operation = await GetUserViewModelById(newUser.Id);
            if (operation.Status == StatusOperation.NotFound)
            {
                await _auditService.AddSecurityAuditRecordAsync(
                    action: SecurityLoggableAction.UserCreated,
                    importanceLevel: ImportanceLevel.Info,
                    operationObject: "User",
                    operationObjectName: user.Name,
                    changedParametersData: changedParameters,
                    operationObjectAddress: null,
                    operationResult: "Failed",
                    message: "User not created for unknown reason",
                    cToken: default);
                
                Response.StatusCode = 404;
                return new JsonResult(new ErrorResponse(_localizer["UserIsNotFound"].ToString()));
            }
            
            return new JsonResult(new SuccessWithDataResponse<UserViewModel>(_localizer["UserWasCreatedSuccessfully"].ToString(), "User", operation.Result));
        }

        /// <summary>
        /// Edits an existing user. The order is: load the user, build the audit payload, check
        /// Update permission, check existence, open a transaction, validate, update claims and
        /// groups, save and commit. After that it queues background jobs, optionally revokes
        /// sessions, and rereads the user for the response. The audit payload records the requested
        /// values, not a before-and-after comparison.
        /// </summary>
        [HttpPost]
        [ActionName("user")]
        [CommunityAccess]
        [TraceEventsCollecting]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<JsonResult> ChangeUser([FromBody] EditUserViewModel changeUserModel)
        {
            ZaldeTecUser? user;
            using (TraceEventsLogger.DeriveTraceEventsLogScope("Load user"))
                user = await UserManager.FindByIdAsync(changeUserModel.Id);

            var changedParameters = new List<ChangedParameterRecord>(6)
            { 
                new ChangedParameterRecord { ParameterName = "UserName", Value = changeUserModel.Name }, 
                new ChangedParameterRecord { ParameterName = "Email", Value = changeUserModel.Email ?? string.Empty }, 
                new ChangedParameterRecord { ParameterName = "Groups", Value = changeUserModel.Groups.IsNullOrEmpty() ? string.Empty : string.Join(", ", await Db.Groups.Where(x => changeUserModel.Groups.Contains(x.Id)).Select(x => x.Name).ToListAsync()) },
                new ChangedParameterRecord { ParameterName = "LogoutAllSessions", Value = changeUserModel.LogoutAllSessions.ToString() }, 
                new ChangedParameterRecord { ParameterName = "ForceChangeOnLogin", Value = changeUserModel.ForceChangeOnLogin.ToString() }, 
                new ChangedParameterRecord { ParameterName = "isActive", Value = changeUserModel.IsActive.ToString() }
            };
			
            // Unlike DeleteUserAsync, the denied audit record takes its address from the loaded
            // user, so an unknown id leaves the address null here.
            if (!await AccessService.IsMethodAccessible(AdminPageType.Users, AllowOperationType.Update))
            {
                await _auditService.AddSecurityAuditRecordAsync(
                    action: SecurityLoggableAction.UserEdited,
                    importanceLevel: ImportanceLevel.Info,
                    operationObject: "User",
                    operationObjectName: user?.UserName,
                    operationObjectAddress: user?.Id,
                    changedParametersData: changedParameters,
                    operationResult: "Failed",
                    message: "AccessDenied",
                    cToken: default);
                
                Response.StatusCode = 403;
                return new JsonResult(new ErrorResponse(LocalizerShared["AccessDenied"].ToString()));
            }
            
            if (user == null)
            {
                await _auditService.AddSecurityAuditRecordAsync(
                    action: SecurityLoggableAction.UserEdited,
                    importanceLevel: ImportanceLevel.Info,
                    operationObject: "User",
                    operationObjectName: user?.UserName,
                    operationObjectAddress: changeUserModel.Id,
                    changedParametersData: changedParameters,
                    operationResult: "Failed",
                    message: "User is not found",
                    cToken: default);
                Response.StatusCode = 404;
                return new JsonResult(new ErrorResponse(_localizer["UserIsNotFound"].ToString()));
            }

            // The transaction opens before validation, so the claim and group updates and the save
            // all run inside it. await using disposes it on every return, and an EF Core
            // transaction disposed without CommitAsync is rolled back.
            await using var transaction = await Db.Database.BeginTransactionAsync();
            var validationResult = _usersService.ValidateUserParameters(changeUserModel);
            if (!validationResult.Valid)
            {
                Response.StatusCode = 400;
                await _auditService.AddSecurityAuditRecordAsync(
                    action: SecurityLoggableAction.UserEdited,
                    importanceLevel: ImportanceLevel.Info,
                    operationObject: "User",
                    operationObjectName: user.UserName,
                    operationObjectAddress: user.Id,
                    changedParametersData: changedParameters,
                    operationResult: "Failed",
                    message: validationResult.AuditMessage,
                    cToken: default);
                
                return new JsonResult(new ErrorResponse(validationResult.ErrorMessage));
            }

            // The group id list returned here is compared with the requested groups later, to
            // decide whether the participants job is queued.
            List<int> currentGroups;
            using (TraceEventsLogger.DeriveTraceEventsLogScope("Update user claims"))
                currentGroups = await _groupService.UpdateUserClaimsAsync(user, changeUserModel);

            using (TraceEventsLogger.DeriveTraceEventsLogScope("Save changes to db with transaction"))
                await Db.SaveChangesAsync();

            using (TraceEventsLogger.DeriveTraceEventsLogScope("Commit transaction"))
                await transaction.CommitAsync();
			
            // User audit logs are requested only after the commit, so a failing save or commit
            // throws before any Modified log is added.
            _auditService.AddUserAuditLogs(user, ChangeType.Modified);
			
            // Hangfire records each job call with user.Id as its argument and runs it later on a
            // worker. The participants job is queued only when IsGroupsChanged reports a
            // difference between the returned list and the requested groups. The user info job is
            // queued on every edit that reaches this point.
            if (currentGroups.IsGroupsChanged(changeUserModel.Groups))
                _backgroundJobClient.Enqueue<IPutParticipantsInGroupsJob>(job => job.ExecuteAsync(user.Id));
            using (TraceEventsLogger.DeriveTraceEventsLogScope("Enqueue SendUserInfo job"))
                _backgroundJobClient.Enqueue<ISendUserInfoJob>(job => job.ExecuteAsync(user.Id));

            // Session revocation is best effort: any exception from the three steps is logged and
            // swallowed, so the edit is still reported as successful. The steps use default
            // cancellation tokens and are not cut short by an aborted request.
            if (changeUserModel.LogoutAllSessions)
            {
                try
                {
                    await _userTokenService.BlockActiveTokensAsync(user.Id, cancellationToken: default);
                    _tokenLifetimeService.DropLastActionTime(user.Id);
                    await _userSessionManager.ClearSessionAsync(user.Id, cToken: default);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to block tokens during user edit - continuing with user update");
                }
            }

            var operation = await GetUserViewModelById(user.Id);
            if (operation.Status == StatusOperation.NotFound)
            {
                await _auditService.AddSecurityAuditRecordAsync(
                    action: SecurityLoggableAction.UserEdited,
                    importanceLevel: ImportanceLevel.Info,
                    operationObject: "User",
                    operationObjectName: user.UserName,
                    operationObjectAddress: user.Id,
                    changedParametersData: changedParameters,
                    operationResult: "Failed",
                    message: "User is not found",
                    cToken: default);
                
                Response.StatusCode = 404;
                return new JsonResult(new ErrorResponse(_localizer["UserIsNotFound"].ToString()));
            }

            var sucsessResponse = new SuccessWithDataResponse<UserViewModel>
            (
                _localizer[ErrorMessages.UserWasModifiedSuccessfully].ToString(),
                "User",
                operation.Result
            );

            // This message text is also the filter GetUserViewModelById uses to find the last
            // edit. Changing it would stop edits from updating DateModified and ModifiedBy.
            await _auditService.AddSecurityAuditRecordAsync(
                action: SecurityLoggableAction.UserEdited,
                importanceLevel: ImportanceLevel.Info,
                operationObject: "User",
                operationObjectName: user.UserName,
                operationObjectAddress: user.Id,
                changedParametersData: changedParameters,
                operationResult: "Success",
                message: "User was edited",
                cToken: default);

            return new JsonResult(sucsessResponse);
        }

        /// <summary>
        /// Changes the password of the caller's own account when no Id is given, or of the user
        /// with the given Id otherwise. An administrator changing someone else's password goes
        /// through a reset token and needs no current password. Anyone changing their own password,
        /// administrators included, must supply CurrentPassword. Unlike the other user-changing
        /// actions it has no CommunityAccess attribute, and all its audit records use Warn
        /// importance.
        /// </summary>
        [HttpPost]
        [ActionName("user-change")]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<JsonResult> ChangeUserPassword([FromBody] ChangeUserPasswordViewModel changeUserPassModel, CancellationToken cToken)
        {
            // With no Id, the caller's account is found by identity name; otherwise the Id is
            // matched directly against the Users set.
            var user = changeUserPassModel.Id is null
                ? await UserManager.FindByNameAsync(User.Identity!.Name!)
                : await UserManager.Users.FirstOrDefaultAsync(x => x.Id == changeUserPassModel.Id);
            
            // Decides both self-editing and the audit action. Caller "alice" sending her own Id,
            // or no Id, gets UserChangedPassword. Sending another user's Id gets
            // UserPasswordChangedByAdministrator, even if the permission check then rejects her.
            var editedUserIsCurrent = User.Identity!.Name! == user?.UserName;

            var loggableAction = editedUserIsCurrent
                ? SecurityLoggableAction.UserChangedPassword
                : SecurityLoggableAction.UserPasswordChangedByAdministrator;
            
            // Checked before permission, with the requested Id as the audit address and no user
            // name.
            if (user == null)
            {                
                await _auditService.AddSecurityAuditRecordAsync(
                    action: loggableAction,
                    importanceLevel: ImportanceLevel.Warn,
                    operationObject: "User",
                    operationObjectAddress: changeUserPassModel.Id,
                    operationObjectName: null,
                    changedParametersData: null,
                    operationResult: "Failed",
                    message: "User is not found",
                    cToken: default);
                
                Response.StatusCode = 404;
                return new JsonResult(new ErrorResponse(_localizer["UserIsNotFound"].ToString()));
            }

            // Callers pass when they have Users Update permission or are changing their own
            // password.
            if (!await AccessService.IsMethodAccessible(AdminPageType.Users, AllowOperationType.Update) && !editedUserIsCurrent)
            {
                await _auditService.AddSecurityAuditRecordAsync(
                    action: loggableAction,
                    importanceLevel: ImportanceLevel.Warn,
                    operationObject: "User",
                    operationObjectName: user.UserName,
                    operationObjectAddress: user.Id,
                    changedParametersData: null,
                    operationResult: "Failed",
                    message: "AccessDenied",
                    cToken: default);
                
                Response.StatusCode = 403;
                return new JsonResult(new ErrorResponse(LocalizerShared["AccessDenied"].ToString()));
            }

            // The view-model overload of ValidatePassword returns a result whose ErrorMessage goes
            // to the client and whose AuditMessage goes to the audit log.
            var passwordValidationResult = _usersService.ValidatePassword(changeUserPassModel);
            if (!passwordValidationResult.Valid)
            {
                await _auditService.AddSecurityAuditRecordAsync(
                    action: loggableAction,
                    importanceLevel: ImportanceLevel.Warn,
                    operationObject: "User",
                    operationObjectName: user.UserName,
                    operationObjectAddress: user.Id,
                    changedParametersData: null,
                    operationResult: "Failed",
                    message: passwordValidationResult.AuditMessage,
                    cToken: default);
                
                Response.StatusCode = 400;
                return new JsonResult(new ErrorResponse(passwordValidationResult.ErrorMessage));
            }

            IdentityResult result;
            // Permission is asked again here. Only an Update-permitted caller editing another user
            // takes the reset-token path. Every other caller reaching this point is editing their
            // own account and goes through ChangePasswordAsync, which verifies CurrentPassword.
            if (await AccessService.IsMethodAccessible(AdminPageType.Users, AllowOperationType.Update) && !editedUserIsCurrent)
            {
                var resetPasswordToken = await UserManager.GeneratePasswordResetTokenAsync(user);
                result = await UserManager.ResetPasswordAsync(user, resetPasswordToken, changeUserPassModel.Password!);
            }
            else
            {
                result = await UserManager.ChangePasswordAsync(user, changeUserPassModel.CurrentPassword!, changeUserPassModel.Password!);
            }

            if (result.Succeeded)
            {
                // After a successful change, the force-change claim is set to the requested value
                // and the last-change date is stamped in UTC.
                var claimsHelper = new UserClaimsHelper(UserManager, user);
                await claimsHelper.UpdatePassChangeRequiredClaim(changeUserPassModel.ForceChangeOnLogin);
                await claimsHelper.UpdateLastPasswordChangeDateClaim(DateTime.UtcNow);

                var operation = await GetUserViewModelById(user.Id);
                if (operation.Status == StatusOperation.NotFound)
                {
                    await _auditService.AddSecurityAuditRecordAsync(
                        action: loggableAction,
                        importanceLevel: ImportanceLevel.Warn,
                        operationObject: "User",
                        operationObjectName: user.UserName,
                        operationObjectAddress: user.Id,
                        changedParametersData: null,
                        operationResult: "Failed",
                        message: "User is not found",
                        cToken: default);
                    
                    Response.StatusCode = 404;
                    return new JsonResult(new ErrorResponse(_localizer["UserIsNotFound"].ToString()));
                }
                
                var changedParameters = new List<ChangedParameterRecord>(1)
                {
                    new ChangedParameterRecord
                    {
                        ParameterName = nameof(user.UserName), 
                        Value = user.UserName
                    }
                };
                
                // GetUserViewModelById matches the "User password was changed" message. It counts
                // the record as a modification only when the record's subject address differs from
                // the user, that is, for changes made by someone else.
                await _auditService.AddSecurityAuditRecordAsync(
                    action: loggableAction,
                    importanceLevel: ImportanceLevel.Warn,
                    operationObject: "User",
                    operationObjectName: user.UserName,
                    operationObjectAddress: user.Id,
                    changedParametersData: changedParameters,
                    operationResult: "Success",
                    message: "User password was changed",
                    cToken: default);

                return new JsonResult(new SuccessWithDataResponse<UserViewModel>(_localizer["PasswordWasChangedSuccessfully"].ToString(), "User", operation.Result));
            }

            // Identity failures, such as a wrong current password or a rejected new password, end
            // here: they are audited and returned as 400 with the descriptions joined by commas.
            var errorMessage = string.Join(", ", result.Errors.Select(s => s.Description));
            await _auditService.AddSecurityAuditRecordAsync(
                action: loggableAction,
                importanceLevel: ImportanceLevel.Warn,
                operationObject: "User",
                operationObjectName: user.UserName,
                operationObjectAddress: user.Id,
                changedParametersData: null,
                operationResult: "Failed",
                message: errorMessage,
                cToken: default);
            
            Response.StatusCode = 400;
            return new JsonResult(new ErrorResponse(errorMessage));
        }

        /// <summary>
        /// Runs a manual import of users from Active Directory and maps the service status to HTTP.
        /// Permission is checked on the UserConnector admin page rather than on Users. The import
        /// is given CancellationToken.None, so aborting the request does not cancel it.
        /// </summary>
        [HttpPost]
        [ActionName("import-ad-users")]
        [CommunityAccess]
        [TraceEventsCollecting]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<JsonResult> ImportActiveDirectoryUsers()
        {
            if (!await AccessService
                    .WithTrace("Check admin permissions")
                    .IsMethodAccessible(AdminPageType.UserConnector, AllowOperationType.Read))
            {
                Response.StatusCode = 403;
                return new JsonResult(new ErrorResponse(LocalizerShared["AccessDenied"].ToString()));
            }

            // Fixed event id shared by every log entry this action writes, so one import's
            // messages can be filtered together.
            var eventId = new EventId(1000, "AD_IMPORT");

            IOperationResult<ActiveDirectoryImportResultData> result;
            using (TraceEventsLogger.DeriveTraceEventsLogScope("Import users from Active Directory"))
                result = await _importUserService.ImportUsersFromActiveDirectory(true, CancellationToken.None);

            // Case order matters: the two guarded Exception cases must come before the general
            // one, which would otherwise catch them. Empty results give 503, LDAP errors 400,
            // other exceptions 503, no connector 404, and denial 403. Aborted and unknown statuses
            // throw instead of returning.
            switch (result.Status)
            {
                case StatusOperation.Success:
                    _logger.LogInformation(eventId, "Manual import was completed.");
                    return new JsonResult(result.Result);

                case StatusOperation.Exception
                    when result.Exception is EmptyDataImportLdapException:
                    _logger.LogInformation(eventId, "Manual import completed earlier. Users not found when importing from the connector.");
                    return new JsonResult(new ErrorResponse(_localizer["ImportUsersNotFound"].ToString())) { StatusCode = StatusCodes.Status503ServiceUnavailable };

                case StatusOperation.Exception
                    when result.Exception is LdapException ldapException:
                    _logger.LogError(eventId, ldapException, "Manual import failed. An internal LDAP error occurred.");
                    // Fills the shared template with the LDAP error code as the first argument and
                    // the localized LDAP message as the second; the exception message itself
                    // serves as the localization key.
                    return new JsonResult(new ErrorResponse(string.Format(
                        LocalizerShared["UserConnectorLdapException"].ToString(),
                        ldapException.ErrorCode,
                        _localizer[ldapException.Message]))) { StatusCode = StatusCodes.Status400BadRequest};

                case StatusOperation.Exception:
                    _logger.LogError(eventId, result.Exception,  "Manual import failed. Error when import AD users.");
                    return new JsonResult(new ErrorResponse(_localizer[result.Exception.Message].ToString())) { StatusCode = StatusCodes.Status503ServiceUnavailable };

                case StatusOperation.NotFound:
                    _logger.LogInformation(eventId, "Manual import completed earlier. There are no enabled connectors for importing users.");
                    return new JsonResult(new ErrorResponse((_localizer["NoEnableUserConnector"].ToString()))) { StatusCode = StatusCodes.Status404NotFound };

                case StatusOperation.AccessDenied:
                    _logger.LogError(eventId, "Manual import failed. Access denied.");
                    return new JsonResult(new ErrorResponse(LocalizerShared["AccessDenied"].ToString())) { StatusCode = StatusCodes.Status403Forbidden };

                case StatusOperation.Aborted:
                    _logger.LogError(eventId, "Manual import failed. Operation cancelled.");
                    // The cancellation surfaces as an exception thrown out of the action rather
                    // than as a JSON error body.
                    throw new OperationCanceledException();

                default:
                    _logger.LogError(eventId, "Manual import failed. Unknown status: \"{status}\".", result.Status);
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Reports as NeedsMigration whether any user is linked to more than one connector, and
        /// requires Users Read permission.
        /// </summary>
        [HttpGet]
        [ActionName("users/check-migration")]
        [ProducesResponseType(typeof(CheckMigrationViewModel), StatusCodes.Status200OK)]
        [TraceEventsCollecting]
        public async Task<IActionResult> CheckMigration(CancellationToken cToken)
        {
            if (!await AccessService
                    .WithTrace("Check admin permissions")
                    .IsMethodAccessible(AdminPageType.Users, AllowOperationType.Read))
            {
                return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"], 403);
            }

            bool hasMultipleConnectors;
            using (_traceEventsLogger.DeriveTraceEventsLogScope("Check users with multiple connectors"))
                hasMultipleConnectors = await _userConnectorService.HasUsersWithMultipleConnectorsAsync(cToken);

            using (_traceEventsLogger.DeriveTraceEventsLogScope("Map migration response"))
                return Ok(new CheckMigrationViewModel { NeedsMigration = hasMultipleConnectors });
        }

        [HttpPost]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<JsonResult> LogoutAsync(CancellationToken cToken)
        {
            // A missing or nameless identity gives an empty name, which skips the entity lookup
            // and is audited as an empty UserName.
            var userName = User.Identity?.Name ?? string.Empty;
            var userId = await _usersService.GetCurrentUserIdAsync(cToken);

            var user = string.IsNullOrEmpty(userName)
                ? null
                : await UserManager.FindByNameAsync(userName);

            // Signs out through Identity's SignInManager before the audit record and token
            // revocation.
            await _signInManager.SignOutAsync();

            // Removes the RefreshToken cookie by sending the browser an already-expired
            // replacement.
            Response.Cookies.Delete("RefreshToken", new CookieOptions { HttpOnly = true });

            var parameters = new List<ChangedParameterRecord>(1)
            {
                new ChangedParameterRecord
                {
                    ParameterName = "UserName",
                    Value = userName
                }
            };

            // The looked-up user entity is passed explicitly, and the Success record is written
            // before tokens are blocked. The request's cancellation token is used here and for the
            // revocation steps below.
            await _auditService.AddSecurityAuditRecordAsync(
                action: SecurityLoggableAction.Logout,
                importanceLevel: ImportanceLevel.Info,
                operationObject: "User",
                operationObjectName: userName,
                operationObjectAddress: userId,
                changedParametersData: parameters,
                operationResult: "Success",
                message: "Logout by user",
                user: user,
                cToken: cToken);

            // Token blocking, closing the entry audit record, dropping token lifetime data and
            // clearing the session run only when UsersService returned an id.
            if (!string.IsNullOrEmpty(userId))
            {
                await _userTokenService.BlockActiveTokensAsync(userId, cancellationToken: cToken);

                await _auditService.CloseUserEntryAuditRecord(userId);

                _tokenLifetimeService.DropLastActionTime(userId);
                await _userSessionManager.ClearSessionAsync(userId, cToken);
            }

            return new JsonResult(new SuccessResponse(_localizer["UserSignedOut"].ToString()));
        }

        /// <summary>
        /// Builds the full UserViewModel for one user id, or returns NotFound when no user has it.
        /// It reads Identity roles, Active Directory data, connector references, the latest user
        /// audit log, the latest matching security audit record and the license reference, then
        /// merges the audit dates with GetDateModified. Every action here that returns user data
        /// goes through it, so fields added here appear in all those responses.
        /// </summary>
        private async Task<IOperationResult<UserViewModel>> GetUserViewModelById(string id)
        {
            ZaldeTecUser? user;
            using (TraceEventsLogger.DeriveTraceEventsLogScope("Load user by id"))
                user = await UserManager.FindByIdAsync(id);

            if (user is null)
                return OperationResult.NotFound<UserViewModel>();

            IList<string> roleNames;
            using (TraceEventsLogger.DeriveTraceEventsLogScope("Get user roles"))
                roleNames = await UserManager.GetRolesAsync(user);

            string[] roles;
            // Identity returns role names, which are translated to role ids: names ["Admin"]
            // become the Admin role's Id. The Contains filter is translated into an IN list in the
            // query.
            roles = await _roleManager.Roles
                .Where(w => roleNames.Contains(w.Name))
                .Select(s => s.Id)
                .ToArrayAsync();

            LdapHelper.ActiveDirectoryData activeDirectoryData;
            using (TraceEventsLogger.DeriveTraceEventsLogScope("Get Active Directory data"))
                activeDirectoryData = await LdapHelper.GetActiveDirectoryDataAsync(user, UserManager, _usersService, _groupService);
            
            // Two notions of AD are used. IsAd in the result uses only the LdapHelper flag.
            // usesActiveDirectory also counts a reference to an Ldap-type user connector, and only
            // sets IsDisplayNameDisabled.
            var usesActiveDirectory = activeDirectoryData.UsesActiveDirectory;
            if (!usesActiveDirectory)
            {                
                using (TraceEventsLogger.DeriveTraceEventsLogScope("Checking user connector"))
                    usesActiveDirectory = await Db.UserConnectorReferences.Include(x => x.Connector).AsNoTracking().AnyAsync(c => c.UserId == id && c.Connector.Type == UserConnectorType.Ldap);
            }

            UsersAuditLog? lastAuditLog;
            // The latest user audit log is the one with the highest Id, not the latest date.
            using (TraceEventsLogger.DeriveTraceEventsLogScope("Get user last audit log"))
                lastAuditLog = await Db.UsersAuditLogs.Where(w => w.EntityId == user.Id).OrderByDescending(o => o.Id).FirstOrDefaultAsync();

            SecurityAuditLogDto? lastSecAuditLog;
            // && binds tighter than ||, so this selects records about this user that are either
            // edits, or password changes made by a different subject; a user changing their own
            // password does not count. The message strings must match the ones ChangeUser and
            // ChangeUserPassword write.
            using (TraceEventsLogger.DeriveTraceEventsLogScope("Get user last security audit log"))
                lastSecAuditLog = await Db.SecurityAuditRecords
                    .Where(w => w.OperationObjectAddress == user.Id && w.Message == "User was edited"
                        || w.OperationObjectAddress == user.Id && w.OperationSubjectAddress != user.Id && w.Message == "User password was changed")
                    .OrderByDescending(log => log.Id)
                    .Select(l => new SecurityAuditLogDto
                    (
                        DateModified: l.ActionTime, 
                        ModifiedBy:   l.OperationSubject
                    ))
                    .FirstOrDefaultAsync();

            LicenseDataDto? licenseData;
            using (TraceEventsLogger.DeriveTraceEventsLogScope("Get user license data"))
                licenseData = await Db.UserLicenseReferences
                    .Where(r => r.UserId == user.Id)
                    .Select(r => new LicenseDataDto
                    (
                        r.UserId,
                        NamingHelper.GetEnumDescriptionOrName(r.UserLicense.LicenseType)
                    ))
                    .FirstOrDefaultAsync();

            // Picks whichever audit source is newer for DateModified and ModifiedBy; both stay
            // null when neither source has a record.
            GetDateModified(lastSecAuditLog, lastAuditLog, out var maxDate, out var modifiedBy);


            using (TraceEventsLogger.DeriveTraceEventsLogScope("Creating response"))
            {
                var result = new UserViewModel
                {
                    Id = user.Id,
                    Name = user.UserName!,
                    DisplayName = user.DisplayName,
                    Email = user.Email,
                    Roles = roles,
                    IsActive = user.IsActive,
                    Groups = activeDirectoryData.UserGroupIds.ToArray(),
                    IsAd = activeDirectoryData.UsesActiveDirectory,
                    AdId = activeDirectoryData.Id,
                    AdDirectory = activeDirectoryData.ParentGroup,
                    DateCreated = user.DateCreated,
                    DateModified = maxDate,
                    ModifiedBy = modifiedBy,
                    LicenseType = licenseData?.LicenseType,
                    IsPasswordless = !await UserManager.HasPasswordAsync(user)
                };

                result.IsDisplayNameDisabled = usesActiveDirectory;

                return OperationResult.Success(result);
            }
        }
        
        /// <summary>
        /// Chooses the later of the two audit entries and reports its date and author. When only
        /// one exists, that one is used; when neither exists, both outputs are null and the result
        /// is false. Ties go to the user audit log because the comparison is strict. Example: a
        /// security record at 10:00 by admin and a user log at 09:30 by system give 10:00 and
        /// admin.
        /// </summary>
        private bool GetDateModified(SecurityAuditLogDto? lastSecAuditLog, UsersAuditLog? lastAuditLog, out DateTime? maxDate, out string? modifiedBy)
        {
            // SecurityAuditLogDto.DateModified is a non-nullable DateTime, so this is true only
            // when the record itself is missing. The user log is tested the same way through its
            // DateModified.
            var secLogIsNull = lastSecAuditLog?.DateModified == null;
            var auditLogIsNull = lastAuditLog?.DateModified == null;
            
            if (secLogIsNull && auditLogIsNull)
            {
                maxDate = null;
                modifiedBy = null;
                return false;
            }
            
            if(secLogIsNull)
            {
                maxDate = lastAuditLog.DateModified;
                modifiedBy = lastAuditLog.ModifiedBy;
                return true;
            }

            if (auditLogIsNull)
            {
                maxDate = lastSecAuditLog.DateModified;
                modifiedBy = lastSecAuditLog.ModifiedBy;
                return true;
            }

            var secAuditLogIsGreater = lastSecAuditLog.DateModified > lastAuditLog.DateModified;
            maxDate = secAuditLogIsGreater ? lastSecAuditLog.DateModified : lastAuditLog.DateModified ;
            modifiedBy =  secAuditLogIsGreater ? lastSecAuditLog.ModifiedBy : lastAuditLog.ModifiedBy;
            return true;
        }

        /// <summary>
        /// Projection target for the security audit query, holding only the action time and the
        /// operation subject the view model needs.
        /// </summary>
        private record SecurityAuditLogDto(DateTime DateModified, string? ModifiedBy);
        
        /// <summary>
        /// LicenseType holds the string NamingHelper.GetEnumDescriptionOrName produces from the
        /// license's type enum.
        /// </summary>
        private record LicenseDataDto(string UserId, string LicenseType);
    }
}
