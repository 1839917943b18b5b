/*
 * Builds session handlers from dependencies supplied once through the constructor. The constructor
 * stores each dependency in a read-only field, and Create passes all nine, in constructor order,
 * to a new SessionHandler on every call.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Services.Access.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.RepositoryService;
using ZaldeTec.SessionHandlers.Interfaces;

namespace ZaldeTec.SessionHandlers;

public class SessionHandlerFactory : ISessionHandlerFactory
{
    private readonly ZaldeTecDatabaseContext _db;
    private readonly IAuditService _auditService;
    private readonly IUsersService _usersService;
    private readonly ISettingsService _settingsService;
    private readonly IOptions<EncryptionSettings> _encryptionSettings;
    /// <summary>
    /// Taken as the concrete DashboardService type rather than an interface, so any substitute must
    /// be that class or derive from it.
    /// </summary>
    private readonly DashboardService _dashboardService;
    private readonly IResourceService _resourceService;
    private readonly ITicketUserProvider _ticketUserProvider;
    private readonly IHttpContextAccessor _httpContextAccessor;

    public SessionHandlerFactory(ZaldeTecDatabaseContext db, IAuditService auditService, IUsersService usersService, ISettingsService settingsService, IOptions<EncryptionSettings> encryptionSettings, DashboardService dashboardService, IResourceService resourceService, ITicketUserProvider ticketUserProvider, IHttpContextAccessor httpContextAccessor)
    {
        _db = db;
        _auditService = auditService;
        _usersService = usersService;
        _settingsService = settingsService;
        _encryptionSettings = encryptionSettings;
        _dashboardService = dashboardService;
        _resourceService = resourceService;
        _ticketUserProvider = ticketUserProvider;
        _httpContextAccessor = httpContextAccessor;
    }

    public ISessionHandler Create()
    {
        // Every call returns a new handler, but handlers made by one factory hold the same
        // database context and service references, so state kept in those objects is shared
        // between them.
        return new SessionHandler(_db, _auditService, _usersService, _settingsService, _encryptionSettings, _dashboardService, _resourceService, _ticketUserProvider, _httpContextAccessor);
    }
}
