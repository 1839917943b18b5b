/*
 * Builds session handlers from one set of dependencies handed in once through the constructor. The
 * constructor stores each dependency in a field, and Create passes those same references to a new
 * SessionHandler on every call. All handlers made by one factory therefore share its database
 * context, services, encryption options and HTTP context accessor.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Services;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.RepositoryService;
using ZaldeTec.SessionHandlers.Interfaces;


namespace ZaldeTec.SessionHandlers
{
    public class SessionHandlerFactory : ISessionHandlerFactory
    {
        /// <summary>
        /// These fields are assigned only in the constructor, and Create reads them without
        /// changing them.
        /// </summary>
        private ZaldeTecDatabaseContext _db;
        private IAuditService _auditService;
        private IUsersService _usersService;
        private ISettingsService _settingsService;
        private IOptions<EncryptionSettings> _encryptionSettings;
        private DashboardService _dashboardService;
        private IAccessCheckerFacade _accessCheckerFacade;
        private ISharedResourcesService _sharedResourcesService;
        private IHttpContextAccessor _httpContextAccessor;

        public SessionHandlerFactory(
            ZaldeTecDatabaseContext db,
            IAuditService auditService,
            IUsersService usersService,
            ISettingsService settingsService,
            IOptions<EncryptionSettings> encryptionSettings,
            DashboardService dashboardService,
            IAccessCheckerFacade accessCheckerFacade,
            ISharedResourcesService sharedResourcesService,
            IHttpContextAccessor httpContextAccessor)
        {
            _db = db;
            _auditService = auditService;
            _usersService = usersService;
            _settingsService = settingsService;
            _encryptionSettings = encryptionSettings;
            _dashboardService = dashboardService;
            _accessCheckerFacade = accessCheckerFacade;
            _sharedResourcesService = sharedResourcesService;
            _httpContextAccessor = httpContextAccessor;
        }

        public ISessionHandler Create()
        {
            // A new handler is built on each call, but its dependencies are the ones this factory
            // holds. The arguments follow the order of the SessionHandler constructor's
            // parameters.
            return new SessionHandler(
                _db, 
                _auditService, 
                _usersService,
                _settingsService,
                _encryptionSettings,
                _dashboardService,
                _accessCheckerFacade,
                _sharedResourcesService,
                _httpContextAccessor);
        }
    }
}
