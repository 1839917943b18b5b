/*
 * Serves the bearer-authenticated user-administration JSON endpoints under api/v0: listing roles
 * and users, reading one user, creating, deleting, changing passwords, importing from Active
 * Directory, checking connector migration, and logging out. The base class supplies Db,
 * UserManager, AccessService and LocalizerShared, and this class adds the other services as
 * fields. Most actions ask AccessService whether the caller's rights on an admin page allow the
 * operation before changing anything. The write paths record a security audit entry for each
 * failure branch and for success. GetUserViewModelById builds the single-user view that
 * GetUserData returns and that CreateUser and ChangeUserPassword return after their changes.
 */
using ZaldeTec.Database.Models.Enums;
using System.Diagnostics;
using System.DirectoryServices.Protocols;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Responses;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.IdentityModel;
using ZaldeTec.Services;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.Paginator;
using ZaldeTec.ViewModels.User;
using ZaldeTec.ViewModels.Users;
using QLicenseCore;
using Directory = ZaldeTec.Models.Directory;

namespace ZaldeTec.ApiControllers.Users
{
    /// <summary>
    /// Attribute routing replaces the [action] token with each action's ActionName, or with the
    /// method name when none is given. So GetAllRoles answers at api/v0/user-roles, GetUserData at
    /// api/v0/user/{id} and Logout at api/v0/Logout. Every action here inherits the Bearer scheme
    /// and CheckBlockedTokens.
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
        /// <summary>
        /// Services used only by this part; the database context, user manager, access service and
        /// shared localizer go to the base constructor and are read through its members.
        /// </summary>
        private readonly UsersService _usersService;
        private readonly IImportUserService _importUserService;
        private readonly RoleManager<IdentityRole> _roleManager;
        private readonly SignInManager<ZaldeTecUser> _signInManager;
        private readonly IStringLocalizer<UsersApiController> _localizer;
        private readonly ILogger<UsersApiController> _logger;
        private readonly IUserMediator _userMediator;
        private readonly IMemoryCache _memoryCache;
        private readonly IUserGroupRelationshipsService _groupService;
        private readonly IResourceMediator _resourceMediator;
        private readonly IAuditService _auditService;
        private readonly UserTokenService _userTokenService;
        private readonly BulkUserOperationsService _bulkUserOperationsService;
        private readonly UserConnectorService _userConnectorService;
        

        /// <summary>
        /// Dependency injection fills every parameter; auditService is requested as the concrete
        /// AuditService and kept in the IAuditService field.
        /// </summary>
        public UsersApiController(
            ZaldeTecDatabaseContext db, 
            UsersService usersService,
            IImportUserService importUserService,
            AuditService auditService,
            UserManager<ZaldeTecUser> userManager,
            RoleManager<IdentityRole> roleManager,
            SignInManager<ZaldeTecUser> signInManager,
            IStringLocalizer<UsersApiController> localizer,
            ILogger<UsersApiController> logger,
            IStringLocalizer<SharedResource> localizerShared,
            IAdminAccessRelationshipsService accessService,
            IUserMediator userMediator,
            IMemoryCache memoryCache,
            IUserGroupRelationshipsService groupService,
            IResourceMediator resourceMediator,
            UserTokenService userTokenService,
            BulkUserOperationsService bulkUserOperationsService,
            UserConnectorService userConnectorService
            ) : base(db, accessService, localizerShared, userManager)
        {
            _usersService = usersService;
            _importUserService = importUserService;
            _roleManager = roleManager;
            _signInManager = signInManager;
            _localizer = localizer;
            _logger = logger;
            _userMediator = userMediator;
            _memoryCache = memoryCache;
            _groupService = groupService;
            _resourceMediator = resourceMediator;
            _userTokenService = userTokenService;
            _bulkUserOperationsService = bulkUserOperationsService;
            _userConnectorService = userConnectorService;
            _auditService = auditService;
        }

        /// <summary>
        /// Метод получает список всех ролей системы
        /// </summary>
        [HttpGet, ActionName("user-roles")]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<JsonResult> GetAllRoles()
        {
            // The elapsed time is logged only on the success path, because the 403 branch returns
            // before the stopwatch is stopped.
            var sw = new Stopwatch();
            sw.Start();

            // The Users page is checked with both Create and Update, so the role list serves
            // callers who assign roles; how the two operations combine is decided by the access
            // service.
            if (!await AccessService.IsMethodAccessible(AdminPageType.Users,
                    new[] { AllowOperationType.Create, AllowOperationType.Update }))
            {
                // JsonResult has no status of its own here, so the 403 set on Response is the one
                // sent with the localized message.
                Response.StatusCode = 403;
                return new JsonResult(new { Message = LocalizerShared["AccessDenied"].ToString() });
            }

            // Отмена asnotracing() - безопасна, доступ к данным только на чтение
            var roles = (await _roleManager.Roles.ToArrayAsync())
                    .Select(s => new
                    {
                        Id = s.Id,
                        Name = s.Name,
                        LocalizedName = _localizer[s.Name].ToString()
                    })
                    .ToArray()
                ; 
            
            sw.Stop();
            _logger.LogInformation("Время выполнения запроса GetAllRoles - [{SwElapsedMilliseconds}] мс", sw.ElapsedMilliseconds);
            // Roles are materialised before the projection, so the localizer lookup on each Name
            // runs in memory. A name with no resource entry comes back as the name itself, the
            // default behaviour of IStringLocalizer.
            return new JsonResult(roles);
        }

        /// <summary>
        /// Метод получает список всех пользователей системы
        /// </summary>
        /// <param name="input">Параметры фильтрации получаемо набора</param>
        /// <param name="cToken">Обязательное поле.</param>
        [HttpPost, ActionName("users")]
        [ProducesResponseType(typeof(UsersBasePaginator), 200)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> GetAllUsers([FromBody] UsersBasePaginator input, CancellationToken cToken)
        {
            var sw = new Stopwatch();
            sw.Start();

            // Read rights on any of the listed pages are passed in one call, so the license pages
            // can also show the user list; the combination rule belongs to the access service.
            if (!await AccessService.IsMethodAccessible(new List<AdminPageType> { AdminPageType.Users, AdminPageType.LicensesPro, AdminPageType.LicensesBase },
                    AllowOperationType.Read))
                return ResponseHelper.CreateResponse(OperationResult.AccessDenied(new Exception(LocalizerShared["AccessDenied"].ToString())));
            
            // Отмена asnotracing() - безопасна, доступ к данным только на чтение
            var users = new List<ZaldeTecUser>();
            // Starts from all users; the optional license filter below narrows this IQueryable
            // before anything is loaded.
            var query = UserManager.Users;

            // ExcludeLicenseType wins over LicenseType: when both are set only the exclusion is
            // applied and LicenseType is ignored.
            if (!string.IsNullOrEmpty(input.ExcludeLicenseType))
            {
                // The request carries the license type as its description text, which is turned
                // back into the BILicenseTypes value here.
                var licType = NamingHelper.GetEnumByDescription<BILicenseTypes>(input.ExcludeLicenseType);

                var excludedLicenseTypes = new List<BILicenseTypes>(1) { licType };
                // Example: excluding the BIENDU description removes users holding either BIENDU or
                // BIPRO, while excluding BIPRO removes only BIPRO holders.
                if (licType == BILicenseTypes.BIENDU)
                {
                    // add BIPRO, because BIPRO has more priority than BIENDU
                    excludedLicenseTypes.Add(BILicenseTypes.BIPRO);
                }

                // Matching user ids are loaded into memory first; the later Contains on that list
                // becomes a SQL IN over the ids.
                var excludedUserIds = await Db.UserLicenseReferences
                    .Include(i => i.UserLicense)
                    .Where(w => excludedLicenseTypes.Contains(w.UserLicense!.LicenseType)) // not using equals, because sqlite does not support it
                    .Select(s => s.UserId)
                    .AsNoTracking()
                    .ToListAsync(cToken);
                // Negated membership keeps users with no license reference at all, as well as
                // users whose licenses are all of other types.
                query = query.Where(w => !excludedUserIds.Contains(w.Id));
            }
            else if (!string.IsNullOrEmpty(input.LicenseType))
            {
                // Mirror of the exclusion branch: the same description lookup and the same
                // BIENDU-to-BIPRO widening, but keeping only the listed holders.
                var licType = NamingHelper.GetEnumByDescription<BILicenseTypes>(input.LicenseType);

                var includedLicenseTypes = new List<BILicenseTypes>(1) { licType };
                if (licType == BILicenseTypes.BIENDU)
                {
                    // add BIPRO, because BIPRO has more priority than BIENDU
                    includedLicenseTypes.Add(BILicenseTypes.BIPRO);
                }

                var includedUserIds = await Db.UserLicenseReferences
                    .Include(i => i.UserLicense)
                    .Where(w => includedLicenseTypes.Contains(w.UserLicense!.LicenseType)) // not using equals, because sqlite does not support it
                    .Select(s => s.UserId)
                    .AsNoTracking()
                    .ToListAsync(cToken);
                // A user holding several licenses appears once, because the filter tests
                // membership instead of joining.
                query = query.Where(w => includedUserIds.Contains(w.Id));
            }

            // All users left after the license filter are loaded here; text search, ordering and
            // paging below run in memory on this list.
            users = await query
                .AsNoTracking()
                .ToListAsync(cToken);

            // The search term is upper-cased to match the normalized name and email columns.
            // Example: "ivan" becomes "IVAN" and matches NormalizedUserName "IVAN.PETROV". Group
            // names get the raw text through SearchGroup, so their case handling follows the
            // database.
            if (!string.IsNullOrEmpty(input.SearchText))
            {
                var searchText = input.SearchText.ToUpper();

                // SearchGroup is evaluated only for users whose normalized name does not already
                // match, since the || short-circuits; each such call is one database query.
                users = users
                    .Where(x => x.NormalizedUserName.Contains(searchText) ||
                                SearchGroup(x, input.SearchText) ||
                                (x.NormalizedEmail != null && x.NormalizedEmail.Contains(searchText))).ToList();
            }

            // Paging after sorting by UserName: with CountOnPage 20 and CurrentPage 3, Skip is 20
            // * 2 = 40 and users 41 to 60 are returned. A CurrentPage of 1 or less skips nothing,
            // because Skip treats a non-positive count as zero.
            var resultUsers = users
                .OrderBy(o => o.UserName)
                .Skip(input.Pager.CountOnPage * (input.Pager.CurrentPage - 1))
                .Take(input.Pager.CountOnPage)
                .ToList();

            // Ids of the current page only, used to limit the audit-log query to these users.
            var ids = resultUsers.Select(o => o?.Id).ToArray();
            // Reads every user-license reference with its type as display text. A license counts
            // as blocked only while BlockedUntil lies after the current UTC time, so a past date
            // means unblocked again.
            var usersLicense = await Db.UserLicenseReferences
                .Include(i => i.UserLicense)
                .Select(l => new
                {
                    l.UserId,
                    LicType = NamingHelper.GetEnumDescriptionOrName(l.UserLicense!.LicenseType), 
                    IsBlocked = l.UserLicense.BlockedUntil != null && l.UserLicense.BlockedUntil > DateTime.UtcNow
                })
                .AsNoTracking()
                .ToListAsync(cToken);

            // For each user on the page, the audit entry with the highest Id is taken as the
            // latest, and its date and author become the row's last-modified data.
            var lastAuditLog = await Db.UsersAuditLogs
                .Where(x => ids.Contains(x.EntityId))
                .GroupBy(x => x.EntityId)
                .Select(g => new
                {
                    Id = g.Key,
                    DateModified = g.OrderByDescending(x => x.Id).FirstOrDefault().DateModified,
                    ModifiedBy = g.OrderByDescending(x => x.Id).FirstOrDefault().ModifiedBy,
                })
                .AsNoTracking()
                .ToListAsync(cToken);

            // TotalCount is the size of the filtered and searched list before paging, so the
            // client can compute the page count: 45 users at 20 per page gives 3 pages.
            var usersBasePaginator = new UsersBasePaginator()
            {
                TotalCount = users.Count,
                SearchText = input.SearchText,
            };
            // The pager is echoed back with the request's values and is not recalculated.
            usersBasePaginator.Pager = new Pager()
            {
                CountOnPage = input.Pager.CountOnPage,
                CurrentPage = input.Pager.CurrentPage
            };

            var userViewModels = new List<User>();
            // Each page row costs several queries of its own: AD data, group names, connectors and
            // the password check.
            foreach (var user in resultUsers)
            {
                List<string> relatedGroups = new();
                // A default ActiveDirectoryData stands in when the list slot is null, so AdId is
                // then whatever that default holds.
                var adData = new LdapHelper.ActiveDirectoryData();
                if (user != null)
                {
                    var roleNames = await UserManager.GetRolesAsync(user);
                    adData = await LdapHelper.GetActiveDirectoryDataAsync(user, UserManager, _usersService,
                        _groupService);
                }
                // Null when the user has no audit entry, leaving DateModified and ModifiedBy
                // empty.
                var userModifiedData = lastAuditLog.FirstOrDefault(x => x.Id == user?.Id);
                var groupNames = await _groupService.GetUserGroupNames(user!.Id);
                // Group names are shown as one comma-separated string, e.g. "Sales, Analysts".
                var userGroups = string.Join(", ", groupNames);
                // The first unblocked license is shown; a user whose only licenses are blocked
                // gets a null LicenseType.
                var userLicense = usersLicense.FirstOrDefault(x => x.UserId == user.Id && !x.IsBlocked);
                // Connectors are projected straight into PersonalUserConnector records (id, name,
                // type) for this user.
                var userConnectors = await Db.UserConnectorReferences.Include(x => x.Connector)
                    .Where(x => x.UserId == user.Id)
                    .Select(x => new PersonalUserConnector (x.Connector.Id, x.Connector.Name, x.Connector.Type)).AsNoTracking()
                    .ToListAsync(cToken);
                // IsPasswordless is true when the account has no password hash, e.g. users
                // authenticated only through an external login.
                userViewModels.Add(new User()
                {
                    Id = user.Id,
                    UserName = user.UserName,
                    DisplayName = user.DisplayName,
                    Email = user.Email,
                    AdId = adData.Id,
                    IsActive = user.IsActive,
                    DateCreated = user.DateCreated,
                    DateModified = userModifiedData?.DateModified,
                    ModifiedBy = userModifiedData?.ModifiedBy,
                    LicenseType = userLicense?.LicType,
                    UserGroups = userGroups,
                    UserConnectors = userConnectors,
                    IsPasswordless = !await UserManager.HasPasswordAsync(user)
                });
            }
            usersBasePaginator.Users = userViewModels;
            
            // Wrapped as a successful operation; the response status comes from ResponseHelper.
            return ResponseHelper.CreateResponse(OperationResult.Success(usersBasePaginator));
        }

        /// <summary>
        /// Метод получает данные пользователя
        /// </summary>
        /// <param name="id">ID пользователя</param>
        [HttpGet, ActionName("user/{id}")]
        [ProducesResponseType(typeof(UserViewModel), 200)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<JsonResult> GetUserData([FromRoute] string id)
        {
            // Loads the full view model first, because the permission check below needs the user's
            // name.
            var operation = await GetUserViewModelById(id);
            if (operation.Status == StatusOperation.NotFound)
            {
                // Unknown id: 404 with the localized not-found text.
                Response.StatusCode = 404;
                return new JsonResult(new { Message = _localizer["UserIsNotFound"].ToString() });
            }
            
            // Despite its name, the flag is true when access is allowed: the caller is reading
            // their own record (identity name equals UserName) or holds Read rights on the Users
            // page.
            var isPermitDenied = User.Identity.Name == operation.Result.Name || await AccessService.IsMethodAccessible(AdminPageType.Users, AllowOperationType.Read);
            if (!isPermitDenied)
            {
                Response.StatusCode = 403;
                return new JsonResult(new { Message = LocalizerShared["AccessDenied"].ToString() });
            }

            return new JsonResult(operation.Result);
        }

        /// <summary>
        /// Builds the single-user view: roles as ids, AD and connector state, the later of two
        /// audit sources as the last modification, and the first license type. Returns NotFound
        /// with a null result when the id does not exist.
        /// </summary>
        private async Task<IOperationResult<UserViewModel>> GetUserViewModelById(string id)
        {
            var user = await UserManager.FindByIdAsync(id);
            if (user == null)
            {
                return OperationResult.NotFound<UserViewModel>(null);
            }

            // Identity returns role names; the role table maps them to ids, which is the form the
            // view model exposes.
            var roleNames = await UserManager.GetRolesAsync(user);
            var roles = await _roleManager.Roles
                .Where(w => roleNames.Contains(w.Name!))
                .Select(s => s.Id)
                .ToArrayAsync();

            // AD data supplies the AD flag, id, parent directory and the user's group ids.
            var adData = await LdapHelper.GetActiveDirectoryDataAsync(user, UserManager, _usersService, _groupService);
            // The display name is locked for AD-backed users; otherwise it is locked only if the
            // user is linked to a connector of the type checked below.
            var isDisplayNameDisabled = adData.UsesActiveDirectory;

            if (!adData.UsesActiveDirectory)
            {
                // check user connectors
                var hasConnector = await Db.UserConnectorReferences
                    .Include(x => x.Connector)
                    .AsNoTracking()
                    .AnyAsync(c => c.UserId == id && (int)c.Connector.Type == 2); // AD type
                // Without such a connector the display name stays editable.
                isDisplayNameDisabled = hasConnector;
            }

            // Latest users audit entry, taken by highest Id.
            var lastAuditLog = await Db.UsersAuditLogs
                .Where(w=>w.EntityId == user.Id)
                .OrderByDescending(o=>o.Id)
                .FirstOrDefaultAsync();
            // Latest security record that counts as a modification: an edit of this user, or a
            // password change made by someone other than the user. A user changing their own
            // password therefore does not move the last-modified date.
            var lastSecAuditLog = await Db.SecurityAuditRecords
                .Where(log => 
                    (log.OperationObjectAddress == user.Id && log.Message == "User was edited") ||
                    (log.OperationObjectAddress == user.Id && log.OperationSubjectAddress != user.Id && log.Message == "User password was changed")
                    )
                .OrderByDescending(log => log.Id)
                .Select(log => new { DateModified = log.ActionTime, ModifiedBy = log.OperationSubject })
                .FirstOrDefaultAsync();
            // First license reference of the user, shown as its type's display text; null when the
            // user has none.
            var usersLicense = await Db.UserLicenseReferences
                .Select(l => new
                {
                    l.UserId,
                    LicType = NamingHelper.GetEnumDescriptionOrName(l.UserLicense!.LicenseType), 
                })
                .FirstOrDefaultAsync(l=>l.UserId == user.Id);

            // Picks the later of the two audit sources. Example: security record at 10:05 and
            // audit log at 10:00 gives 10:05 with its author. Equal times fall to the else branch
            // and use the audit log. When only one exists it is used, and with neither both values
            // stay null.
            DateTime? maxDate;
            string modifiedBy;
            if (lastSecAuditLog?.DateModified == null && lastAuditLog?.DateModified == null)
            {
                maxDate = null;
                modifiedBy = null;
            }
            else if (lastSecAuditLog?.DateModified == null)
            {
                maxDate = lastAuditLog.DateModified;
                modifiedBy = lastAuditLog.ModifiedBy;
            }
            else if (lastAuditLog?.DateModified == null)
            {
                maxDate = lastSecAuditLog.DateModified;
                modifiedBy = lastSecAuditLog.ModifiedBy;
            }
            else if (lastSecAuditLog.DateModified > lastAuditLog.DateModified)
            {
                maxDate = lastSecAuditLog.DateModified;
                modifiedBy = lastSecAuditLog.ModifiedBy;
            }
            else
            {
                maxDate = lastAuditLog.DateModified;
                modifiedBy = lastAuditLog.ModifiedBy;
            }

            var result = new UserViewModel()
            {
                Id = user.Id,
                Name = user.UserName,
                DisplayName = user.DisplayName,
                IsPasswordless = !await UserManager.HasPasswordAsync(user),
                Email = user.Email,
                Roles = roles,
                IsActive = user.IsActive,
                IsDisplayNameDisabled = isDisplayNameDisabled,
                Groups = adData.UserGroupIds.ToArray(),
                IsAd = adData.UsesActiveDirectory,
                AdId = adData.Id,
                AdDirectory = adData.ParentGroup,
                DateCreated = user.DateCreated,
                DateModified = maxDate,
                ModifiedBy = modifiedBy,
                LicenseType = usersLicense?.LicType
            };

            // Always Success once the user exists; missing audit, license or AD data only leave
            // fields empty.
            return OperationResult.Success(result);
        }

        /// <summary>
        /// Метод удаляет пользователя из системы
        /// </summary>
        /// <param name="userId">Id пользователя, который нужно удалить</param>
        [HttpDelete, ActionName("user"), CommunityAccess]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> DeleteUserAsync([FromQuery(Name = "user_id")] string userId,
            CancellationToken cToken)
        {
            // The lookup runs before the permission check so that a denied attempt can still be
            // audited with the user name.
            var user = await UserManager.FindByIdAsync(userId);
            var auditParameters = new List<ChangedParameterRecord>(1)
            {
                new ChangedParameterRecord
                {
                    // An unknown id is recorded with an empty user name instead of null.
                    ParameterName = "UserName",
                    Value = user?.UserName ?? "",
                }
            };
            
            // Deleting needs Delete rights on the Users page; the denial is audited with the
            // target id and name.
            if (!await AccessService.IsMethodAccessible(AdminPageType.Users, AllowOperationType.Delete))
            {
                await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.UserDeleting,
                    ImportanceLevel.Normal,
                    "User", user?.UserName, userId, auditParameters, "Failed",
                    "AccessDenied");
                return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(), 403);
            }

            // Not-found is audited without parameters, because there is no name to record.
            if (user == null)
            {
                await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.UserDeleting,
                    ImportanceLevel.Normal,
                    "User", null, userId, null, "Failed",
                    "User is not found");
                return ResponseHelper.ErrorResponse(_localizer["UserIsNotFound"].ToString(), 404);
            }

            // Single deletion reuses the bulk path with a one-element array, so any cleanup and
            // auditing in the bulk service apply here too.
            var result = await _bulkUserOperationsService.BulkDeleteUsersAsync(new[] { userId }, cToken);

            // Maps the bulk result to HTTP. Error returns 400 with the exception message, and any
            // unlisted status falls back to 404 user-not-found.
            return result.Status switch
            {
                StatusOperation.Success => Ok(
                    new SuccessResponse(_localizer["UserWasDeletedSuccessfully"].ToString())),
                StatusOperation.AccessDenied => ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(),
                    403),
                StatusOperation.NotFound => ResponseHelper.ErrorResponse(_localizer["UserIsNotFound"].ToString(),
                    404),
                StatusOperation.Error => BadRequest(new ErrorResponse(result.Exception.Message)),
                _ => ResponseHelper.ErrorResponse(_localizer["UserIsNotFound"].ToString(), 404)
            };
        }

        /// <summary>
        /// Метод создает пользователя в системе
        /// </summary>
        /// <param name="user">Новый пользователь</param>
        [HttpPost, ActionName("user-create"), CommunityAccess]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> CreateUser([FromBody] CreateUserViewModel user)
        {
            // Audit parameters are built before any check so that every outcome, including access
            // denial, is recorded with the same five values.
            var changedParameters = new List<ChangedParameterRecord>(5)
            {
                new ChangedParameterRecord
                {
                    // Group ids are turned into names with a database query when groups are given;
                    // none gives an empty string.
                    ParameterName = "UserName",
                    Value = user.Name,
                },
                new ChangedParameterRecord
                {
                    ParameterName = "Email",
                    Value = user.Email ?? string.Empty,
                },
                new ChangedParameterRecord
                {
                    ParameterName = "Groups",
                    Value = user.Groups.IsNullOrEmpty() ? string.Empty :
                        string.Join(", ",
                        await Db.Groups.Where(x => user.Groups.Contains(x.Id)).Select(x => x.Name).ToListAsync()),
                },
                new ChangedParameterRecord
                {
                    ParameterName = "ForceChangeOnLogin",
                    Value = user.ForceChangeOnLogin.ToString(),
                },
                new ChangedParameterRecord
                {
                    ParameterName = "isActive",
                    Value = user.IsActive.ToString(),
                }
            };

            // Creating needs Create rights on the Users page.
            if (!await AccessService.IsMethodAccessible(AdminPageType.Users, AllowOperationType.Create))
            {
                await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.UserCreating,
                    ImportanceLevel.Normal, "User", user.Name, null,
                    changedParameters, "Failed", "AccessDenied");

                Response.StatusCode = 403;
                // This denial message comes from the controller's own localizer, while other
                // actions take AccessDenied from the shared one.
                return new JsonResult(new { Message = _localizer["AccessDenied"].ToString() });
            }

            // проверка валидности введенного пароля
            if (user.Password != user.PasswordConfirm)
            {
                // Mismatched password and confirmation is audited and answered with 400 before any
                // other validation.
                await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.UserCreating,
                    ImportanceLevel.Normal, "User", user.Name, null,
                    changedParameters, "Failed", "Password confirmation failed");

                Response.StatusCode = 400;
                return new JsonResult(new { Message = _localizer["ConfirmPasswordErrorMessage"].ToString() });
            }

            // Email uniqueness is checked only when an email is supplied, by comparing its
            // upper-cased form with the stored normalized email.
            if (!string.IsNullOrEmpty(user.Email))
            {
                var emailExists = await UserManager.Users.AnyAsync(a => a.NormalizedEmail == user.Email.ToUpper());
                if (emailExists)
                {
                    // A duplicate email returns 400 without an audit entry.
                    Response.StatusCode = 400;
                    return new JsonResult(
                        new { Message = _localizer["EmailIsAlreadyUsedErrorMessage"].ToString() });
                }
            }

            // The result is a pair: Key tells whether the password is valid and Value holds the
            // messages, joined with spaces for the response and the audit.
            var passwordValidationResult = _usersService.ValidatePassword(user.Password);
            if (!passwordValidationResult.Key)
            {
                Response.StatusCode = 400;
                var errorMessage = string.Join(" ", passwordValidationResult.Value);

                await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.UserCreating,
                    ImportanceLevel.Normal, "User", user.Name, null,
                    changedParameters, "Failed", errorMessage);

                return new JsonResult(new { Message = errorMessage });
            }

            // An empty DisplayName falls back to the login name, e.g. Name "jdoe" with no display
            // name gives DisplayName "jdoe".
            var newUser = new ZaldeTecUser
            {
                UserName = user.Name,
                DisplayName = string.IsNullOrEmpty(user.DisplayName) ? user.Name : user.DisplayName,
                Email = user.Email,
                DateCreated = DateTime.UtcNow,
                IsActive = user.IsActive,
            };

            // Identity hashes the password and runs its own user and password validators, which
            // can still reject the request here.
            var result = await UserManager.CreateAsync(newUser, user.Password);

            // Success is audited as soon as the identity row exists, before the directory, claims
            // and groups are added.
            if (result.Succeeded)
            {
                await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.UserCreating,
                    ImportanceLevel.Normal, "User", newUser.UserName, newUser.Id,
                    changedParameters, "Success", "User was created");
            }

            if (!result.Succeeded)
            {
                Response.StatusCode = 400;

                // Identity errors are joined with commas into one message.
                var errorMessage = string.Join(", ", result.Errors.Select(s => s.Description));

                await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.UserCreating,
                    ImportanceLevel.Normal, "User", user.Name, null,
                    changedParameters, "Failed", errorMessage);

                return new JsonResult(new { Message = errorMessage });
            }

            // Each new user receives a locked personal directory, with a GUID in its name so that
            // names never clash.
            var personalDirectory = new Directory
            {
                Name = $"Personal_{Guid.NewGuid()}",
                DirectoryType = DirectoryType.Personal,
                OwnerId = newUser.Id,
                Locked = true
            };
            // The directory and the user audit logs are only tracked here and are stored together
            // by the next SaveChangesAsync.
            Db.Add(personalDirectory);

            _auditService.AddUserAuditLogs(newUser, ChangeType.Added);
            
            await Db.SaveChangesAsync();
            
            // The helper is kept for the password-change, AD and last-change claims written below.
            var claimsHelper = new UserClaimsHelper(UserManager, newUser);
            
            // Records whether the user must change the password at first login; failure ends the
            // request with 400.
            result = await claimsHelper.AddPassChangeRequiredClaim(user.ForceChangeOnLogin);

            if (!result.Succeeded)
            {
                var errorMessage = string.Join(", ", result.Errors.Select(s => s.Description));
                
                await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.UserCreating,
                    ImportanceLevel.Normal, "User", user.Name, null,
                    changedParameters, "Failed", errorMessage);
                
                Response.StatusCode = 400;
                return new JsonResult(new { Message = errorMessage });
            }

            // Groups are assigned only for a non-null, non-empty array; the group service's
            // exception message becomes the response on failure.
            if (user.Groups is {Length: > 0})
            {
                var addGroupsClaimResult = await _groupService.AddOrUpdateGroupToUserAsync(newUser.Id, user.Groups);
                
                if (addGroupsClaimResult.Status != StatusOperation.Success)
                {
                    await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.UserCreating,
                        ImportanceLevel.Normal, "User", user.Name, null,
                        changedParameters, "Failed", addGroupsClaimResult.Exception.Message);
                    
                    Response.StatusCode = 400;
                    return new JsonResult(new { Message = addGroupsClaimResult.Exception.Message });
                }
            }

            // AD authentication links an external login with provider name "Active Directory", the
            // SID as provider key and the AD user name as display name, then marks the account
            // with the AD claim.
            if (user.UseActiveDirectoryAuthentication)
            {
                var userLogin = user.ActiveDirectoryUserName;
                result = await UserManager.AddLoginAsync(newUser,
                    new UserLoginInfo("Active Directory", user.ActiveDirectoryUserSid, userLogin));
                if (!result.Succeeded)
                {
                    var errorMessage = string.Join(", ", result.Errors.Select(s => s.Description));
                    
                    await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.UserCreating,
                        ImportanceLevel.Normal, "User", user.Name, null,
                        changedParameters, "Failed", errorMessage);
                    
                    Response.StatusCode = 400;
                    return new JsonResult(new { Message = errorMessage });
                }

                result = await claimsHelper.AddActiveDirectoryAuthClaim(user.UseActiveDirectoryAuthentication);
                if (!result.Succeeded)
                {
                    var errorMessage = string.Join(", ", result.Errors.Select(s => s.Description));
                    
                    await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.UserCreating,
                        ImportanceLevel.Normal, "User", user.Name, null,
                        changedParameters, "Failed", errorMessage);
                    
                    Response.StatusCode = 400;
                    return new JsonResult(new { Message = errorMessage });
                }
            }

            // Stamps the current UTC time as the last password change.
            await claimsHelper.UpdateLastPasswordChangeDateClaim(DateTime.UtcNow);

            // Second save for changes tracked since the first one.
            await Db.SaveChangesAsync();

            // Mediators are notified only after everything is stored, first for the user and then
            // for the personal directory.
            await _userMediator.Notify(newUser, ChangeType.Added);
            await _resourceMediator.Notify(personalDirectory, ChangeType.Added);
            
            // The created user is read back through the shared builder so that the response
            // matches GetUserData.
            var operation = await GetUserViewModelById(newUser.Id);

            if (operation.Status == StatusOperation.NotFound)
            {
                await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.UserCreating,
                    ImportanceLevel.Normal, "User", user.Name, null,
                    changedParameters, "Failed", "User not created for unknown reason");

                // Only reached if the user cannot be found right after creation; audited as an
                // unexplained failure.
                Response.StatusCode = 404;
                return new JsonResult(new { Message = _localizer["UserIsNotFound"].ToString() });
            }

            return new JsonResult(new SuccessWithDataResponse<UserViewModel>(
                _localizer["UserWasCreatedSuccessfully"].ToString(), "User", operation.Result));
        }

        /// <summary>
        /// Метод изменяет пароль пользователя
        /// </summary>
        /// <param name="changeUserPassModel">Данные нового пароля</param>
        [HttpPost, ActionName("user-change")]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<JsonResult> ChangeUserPassword(
            [FromBody] ChangeUserPasswordViewModel changeUserPassModel,
            CancellationToken cToken)
        {
            // A null Id means the caller changes their own password, found by the name in the
            // identity; otherwise the target is looked up by id.
            var user = changeUserPassModel.Id == null
                ? await UserManager.FindByNameAsync(User.Identity.Name)
                : await UserManager.Users.FirstOrDefaultAsync(x => x.Id == changeUserPassModel.Id);

            // Comparing the caller's name with the target's decides between the own-password and
            // admin audit actions, and later the way the password is set.
            var editedUserIsCurrent = User.Identity.Name == user?.UserName;
            var loggableAction = editedUserIsCurrent
                ? SecurityLoggableAction.UserChangeOwnPassword
                : SecurityLoggableAction.UserChangePassword;
            
            // An unknown target is audited with the requested id and answered with 404.
            if (user == null)
            {
                await _auditService.AddSecurityAuditRecordAsync(loggableAction, ImportanceLevel.Important,
                    "User", null, changeUserPassModel.Id, null, "Failed", "User is not found");
                
                Response.StatusCode = 404;
                return new JsonResult(new { Message = _localizer["UserIsNotFound"].ToString() });
            }

            // Changing another user's password needs Update rights on the Users page; changing
            // one's own always passes this check.
            if (!await AccessService.IsMethodAccessible(AdminPageType.Users, AllowOperationType.Update)
                && !editedUserIsCurrent)
            {
                await _auditService.AddSecurityAuditRecordAsync(loggableAction, ImportanceLevel.Important,
                    "User", user.UserName, user.Id, null, "Failed", "AccessDenied");

                Response.StatusCode = 403;
                return new JsonResult(new { Message = LocalizerShared["AccessDenied"].ToString() });
            }

            // валидация пароля
            var passwordValidationResult = _usersService.ValidatePassword(changeUserPassModel);
            if (!passwordValidationResult.Valid)
            {
                await _auditService.AddSecurityAuditRecordAsync(loggableAction, ImportanceLevel.Important,
                    "User", user.UserName, user.Id, null, "Failed", passwordValidationResult.AuditMessage);
                
                Response.StatusCode = 400;
                return new JsonResult(new { Message = passwordValidationResult.ErrorMessage });
            }
            
            // set reset password in case admin is changing other user password
            IdentityResult result;
            // An administrator changing someone else's password gets a reset token and sets the
            // new password without the old one. Users changing their own password, administrators
            // included, go through ChangePasswordAsync and must give CurrentPassword.
            if (await AccessService.IsMethodAccessible(AdminPageType.Users, AllowOperationType.Update)
                && !editedUserIsCurrent)
            {
                var resetPasswordToken = await UserManager.GeneratePasswordResetTokenAsync(user);
                result = await UserManager.ResetPasswordAsync(user, resetPasswordToken, changeUserPassModel.Password);
            }
            else
            {
                result = await UserManager.ChangePasswordAsync(user, changeUserPassModel.CurrentPassword,
                    changeUserPassModel.Password);
            }

            if (result.Succeeded)
            {
                // The claims are updated only after the password is set: the force-change flag
                // from the request and the change time.
                var claimsHelper = new UserClaimsHelper(UserManager, user);

                await claimsHelper.UpdatePassChangeRequiredClaim(changeUserPassModel.ForceChangeOnLogin);
                await claimsHelper.UpdateLastPasswordChangeDateClaim(DateTime.UtcNow);

                // The fresh view model is returned so that the client sees the updated state.
                var operation = await GetUserViewModelById(user.Id);

                if (operation.Status == StatusOperation.NotFound)
                {
                    await _auditService.AddSecurityAuditRecordAsync(loggableAction, ImportanceLevel.Important,
                        "User", user.UserName, user.Id, null, "Failed", "User is not found");
                    
                    Response.StatusCode = 404;
                    return new JsonResult(new { Message = _localizer["UserIsNotFound"].ToString() });
                }
                
                // audit record with parameters
                var auditParameters = new List<ChangedParameterRecord>(1)
                {
                    new ChangedParameterRecord
                    {
                        ParameterName = "UserName",
                        Value = user.UserName,
                    }
                };

                // This message is the same literal that GetUserViewModelById compares with the
                // Message of security audit records when looking for the last modification.
                await _auditService.AddSecurityAuditRecordAsync(loggableAction, ImportanceLevel.Important,
                    "User", user.UserName, user.Id, auditParameters, "Success", "User password was changed");
                
                return new JsonResult(new SuccessWithDataResponse<UserViewModel>(
                    _localizer["PasswordWasChangedSuccessfully"].ToString(), "User", operation.Result));
            }

            // Identity errors such as a wrong current password or failed validators are joined
            // with commas, audited and returned with 400.
            var errorMessage = string.Join(", ", result.Errors.Select(s => s.Description));
            await _auditService.AddSecurityAuditRecordAsync(loggableAction, ImportanceLevel.Important,
                "User", user.UserName, user.Id, null, "Failed", errorMessage);
            
            Response.StatusCode = 400;
            return new JsonResult(new { Message = errorMessage });
        }

        /// <summary>
        /// Метод получает список пользователей с пагинацией
        /// </summary>
        /// <param name="request">Параметры фильтрации и пагинации (обязательный параметр)</param>
        /// <param name="cToken">Обязательный параметр</param>
        [HttpPost, ActionName("users/list")]
        [ProducesResponseType(typeof(PagedList<User>), 200)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public new Task<IActionResult> GetUsersPage([FromBody] UserPageRequest request, CancellationToken cToken)
            => base.GetUsersPage(request, cToken);

        /// <summary>
        /// Метод импортирует пользователей из Active Directory
        /// </summary>
        [HttpPost, ActionName("import-ad-users"), CommunityAccess]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<JsonResult> ImportActiveDirectoryUsers()
        {
            // Import needs Create rights on the Users page.
            if (!await AccessService.IsMethodAccessible(AdminPageType.Users, AllowOperationType.Create))
            {
                Response.StatusCode = 403;
                return new JsonResult(new { Message = LocalizerShared["AccessDenied"].ToString() });
            }

            // A fixed event id groups the log lines of manual imports.
            var importLog = new EventId(1000, "AD_IMPORT");
            // The argument true is passed to the service, and CancellationToken.None means a
            // dropped request does not stop the import.
            var operation = await _importUserService.ImportUsersFromActiveDirectory(true, CancellationToken.None);
            // Maps the import outcome to a response. Success returns the service result; empty
            // LDAP data and unexpected errors give 503; LDAP errors give 400; no enabled connector
            // gives 404; access denied gives 403. Cancellation and unknown statuses throw.
            switch (operation.Status)
            {
                case StatusOperation.Success:
                    _logger.LogInformation(importLog, "Manual import was completed.");
                    return new JsonResult(operation.Result);

                case StatusOperation.Error:
                    switch (operation.Exception)
                    {
                        // The connector returned no users, which is logged as information and not
                        // as an error.
                        case EmptyDataImportLdapException:
                            _logger.LogInformation(importLog,
                                "Manual import completed earlier. Users not found when importing from the connector.");
                            return new JsonResult(new { Message = _localizer["ImportUsersNotFound"].ToString() }) {StatusCode = 503};

                        // The message joins the LDAP error code with a localized form of the LDAP
                        // message, e.g. code 49 with its text.
                        case LdapException e:
                            _logger.LogError(importLog, e, "Manual import failed. An internal LDAP error occurred.");
                            return new JsonResult(new { Message = string.Format(LocalizerShared["UserConnectorLdapException"].ToString(), e.ErrorCode, _localizer[e.Message]) }){StatusCode = 400};

                        // The exception message is used as a localizer key, so a message with no
                        // resource entry is returned unchanged.
                        default:
                            _logger.LogError(importLog, operation.Exception, "Manual import failed. Error when import AD users.");
                            return new JsonResult(new { Message = _localizer[operation.Exception.Message].ToString() }) {StatusCode = 503};
                    }

                case StatusOperation.NotFound:
                    _logger.LogInformation(importLog, "Manual import completed earlier. There are no enabled connectors for importing users.");
                    return new JsonResult(new { Message = _localizer["NoEnableUserConnector"].ToString() }) {StatusCode = 404};

                case StatusOperation.AccessDenied:
                    _logger.LogError(importLog, "Manual import failed. Access denied.");
                    return new JsonResult(new { Message = LocalizerShared["AccessDenied"].ToString() }) { StatusCode = 403 };

                // Cancellation is logged and rethrown as OperationCanceledException instead of
                // being turned into a JSON answer.
                case StatusOperation.Canceled:
                    _logger.LogError(importLog, "Manual import failed. Operation cancelled.");
                    throw new OperationCanceledException();

                default:
                    _logger.LogError(importLog, "Manual import failed. Unknown status: \"{status}\".", operation.Status);
                    // Statuses outside those handled above end in an exception after logging.
                    throw new ArgumentOutOfRangeException();
            }
        }
        /// <summary>
        /// Проверяет, нужна ли миграция AD-пользователей.
        /// </summary>
        [HttpGet, ActionName("users/check-migration")]
        [ProducesResponseType(typeof(CheckMigrationViewModel), 200)]
        public async Task<IActionResult> CheckMigration(CancellationToken cToken)
        {
            // Checking migration needs Read rights on the Users page.
            if (!await AccessService.IsMethodAccessible(AdminPageType.Users, AllowOperationType.Read))
            {
                return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"], 403);
            }

            // Migration is reported as needed when some user is linked to more than one connector.
            var needsMigration = await _userConnectorService.HasUsersWithMultipleConnectorsAsync(cToken);

            return Ok(new CheckMigrationViewModel
            {
                NeedsMigration = needsMigration
            });
        }

        /// <summary>
        /// Logout has no permission check beyond the class-level bearer authentication; any
        /// signed-in caller can end their own session.
        /// </summary>
        [HttpPost]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<JsonResult> Logout()
        {
            // Ends the cookie sign-in and expires the refresh-token cookie, then invalidates the
            // stored tokens below.
            await _signInManager.SignOutAsync();
            Response.Cookies.Delete("RefreshToken", new CookieOptions {HttpOnly = true});
            
            // Отмена asnotracing() - безполасна
            var user = await UserManager.FindByNameAsync(User.Identity.Name);

            // The user name is audited from the identity claims and not from the loaded entity.
            var changedParameters = new List<ChangedParameterRecord>(1)
            {   
                new ChangedParameterRecord
                {
                    ParameterName = "UserName",
                    Value = User.Identity.Name,
                },
            };
            // Logout is always recorded as a success, with the user entity passed to the audit
            // service.
            await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.UserLogOut,
                ImportanceLevel.Normal, "User", User.Identity.Name, user.Id, changedParameters,
                "Success", "Logout by user", user, null, null);
            
            await _usersService.GetUserIdByName(User.Identity.Name);
            // Every unblocked token of the user is marked blocked; the tracked changes are written
            // by the following SaveChangesAsync.
            foreach (var token in await Db.EvvivioUserTokens.Where(w => w.UserId == user.Id && !w.IsBlocked).ToArrayAsync())
            {
                token.IsBlocked = true;
            }
            await Db.SaveChangesAsync();

            // Closes the user's open entry audit record after the tokens are stored as blocked.
            await _auditService.CloseUserEntryAuditRecord(user.Id);
            // Drops the user's cached entry under the key "act-" followed by the user id.
            _memoryCache.Remove($"act-{user.Id}");
            return new JsonResult(new { Result = _localizer["UserSignedOut"].ToString() });
        }

        /// <summary>
        /// Synchronous query used by the GetAllUsers search: true when the user belongs to a group
        /// whose name contains the raw search text. Case sensitivity follows the database
        /// collation, since the text is not upper-cased here.
        /// </summary>
        private bool SearchGroup(ZaldeTecUser user, string searchText)
        {
            return Db.UserGroupRelationships.Any(x => x.UserId == user.Id && x.UserGroup.Name.Contains(searchText));
        }
    }
}
