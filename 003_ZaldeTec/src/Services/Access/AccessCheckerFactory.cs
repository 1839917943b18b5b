/*
 * Builds a fresh access checker for an entity type on each call and passes it the database context
 * and the services that kind of checker needs. The type is chosen by matching the simple name of T
 * against a fixed set of names. Dashboards and applications get their checker wrapped in a ticket
 * decorator, which is given a selector that reads the matching id from a SharedResource. An
 * unknown type name ends in an ArgumentException.
 */
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Models;
using ZaldeTec.Services.Access.Checkers;
using ZaldeTec.Services.Access.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.DatabaseContext;

namespace ZaldeTec.Services.Access;

public sealed class AccessCheckerFactory : IAccessCheckerFactory
{
    #region Ctor

    private readonly ZaldeTecDatabaseContext _dbContext;
    private readonly IUsersService _usersService;
    private readonly ITicketUserProvider _ticketUserProvider;
    private readonly IAdminAccessRelationshipsService _adminAccessService;
    private readonly IResourceService _resourceService;

    public AccessCheckerFactory(ZaldeTecDatabaseContext dbContext,
        IUsersService usersService,
        ITicketUserProvider ticketUserProvider,
        IAdminAccessRelationshipsService adminAccessService,
        IResourceService resourceService)
    {
        _dbContext = dbContext;
        _usersService = usersService;
        _ticketUserProvider = ticketUserProvider;
        _adminAccessService = adminAccessService;
        _resourceService = resourceService;
    }

    #endregion


    public IAccessChecker<T, TId> Create<T, TId>() where T : IEntity<TId>
    {
        // Only typeof(T).Name is matched, without the namespace. When the built checker does not
        // implement IAccessChecker<T, TId> for the given TId, the as cast yields null and the
        // method throws below.
        IAccessChecker<T, TId>? accessChecker = typeof(T).Name switch
        {
            "Theme" => new ThemeAccessChecker(_dbContext, _usersService, _resourceService)
                as IAccessChecker<T, TId>,
            "Visualization" => new VisualizationAccessChecker(_dbContext, _usersService)
                as IAccessChecker<T, TId>,
            "DataSource" => new DataSourceAccessChecker(_dbContext, _usersService)
                as IAccessChecker<T, TId>,
            "DataSet" => new DataSetAccessChecker(_dbContext, _usersService)
                as IAccessChecker<T, TId>,
            "Directory" => new DirectoryAccessChecker(_dbContext, _usersService, _adminAccessService)
                as IAccessChecker<T, TId>,
            "Dashboard" => new AccessCheckerTicketDecorator<Dashboard, int>(new DashboardAccessChecker(_dbContext, _usersService),
                _dbContext,
                _ticketUserProvider,
                static x => x.DashboardId.GetValueOrDefault())
                as IAccessChecker<T, TId>,
            "Application" => new AccessCheckerTicketDecorator<Application, int>(new ApplicationAccessChecker(_dbContext, _usersService),
                _dbContext,
                _ticketUserProvider,
                static x => x.ApplicationId)
                as IAccessChecker<T, TId>,
            _ => null
        };

        // Reached with null both for an unmatched name and for a failed cast. The exception
        // message names the requested checker interface.
        return accessChecker ?? throw new ArgumentException($"Не удалось создать реализацию {typeof(IAccessChecker<T, TId>).Name}.");
    }
}
