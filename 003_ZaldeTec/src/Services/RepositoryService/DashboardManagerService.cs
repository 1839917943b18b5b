/*
 * Handles admin work on dashboards: creating one for a chosen owner inside an application, and
 * loading a dashboard's admin summary. Creation checks the owner, then the application, then its
 * folder type. Only then does it stamp ownership onto the dashboard and pass it, with its mapped
 * items, to DashboardService. The summary lookup projects the dashboard from the database context
 * into a DTO, then fills in the owner name and connected resources from other services.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Microsoft.EntityFrameworkCore;

using ZaldeTec.Core.Operations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.DashboardDTOs;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.ApplicationServices;
using ZaldeTec.ViewModels.Dashboard.Item;

namespace ZaldeTec.Services.RepositoryService;

public sealed class DashboardManagerService
{
    private readonly IUsersService _usersService;
    private readonly ZaldeTecDatabaseContext _dbContext;
    private readonly IApplicationService _applicationService;
    private readonly DashboardService _dashboardService;
    private readonly IMapper _mapper;
    private readonly IRelatedEntitiesService _relatedEntitiesService;
    private readonly IAdminAccessRelationshipsService _accessService;

    public DashboardManagerService(
        IMapper mapper
        , IUsersService usersService
        , ZaldeTecDatabaseContext dbContext
        , DashboardService dashboardService
        , IApplicationService applicationService
        , IRelatedEntitiesService relatedEntitiesService
        , IAdminAccessRelationshipsService accessService
    )
    {
        _dbContext = dbContext;
        _usersService = usersService;
        _accessService = accessService;
        _dashboardService = dashboardService;
        _applicationService = applicationService;
        _mapper = mapper;
        _relatedEntitiesService = relatedEntitiesService;
    }

    /// <summary>
    /// The owner is checked before the application is fetched, so a missing owner returns NotFound
    /// without any application lookup.
    /// </summary>
    public async Task<IOperationResult<Dashboard>> CreateDashboardByAdminAsync(string ownerId, Guid applicationId, Dashboard dashboard, CancellationToken cancellationToken = default)
    {
        var owner = await _usersService.GetUserByIdAsync(ownerId);
        if (owner == null) return OperationResult.NotFound<Dashboard>();
        var applicationResultOperation = await _applicationService.GetApplicationByIdAsync(applicationId, cancellationToken);
        if (applicationResultOperation.Status == StatusOperation.NotFound)
            return OperationResult.NotFound<Dashboard>();
        if (applicationResultOperation.Status == StatusOperation.Exception)
            return OperationResult.Error<Dashboard>(applicationResultOperation.Exception);

        var application = applicationResultOperation.Result;

        // Only applications in personal folders may get dashboards this way (as in the older
        // DashboardServices copy). Any other folder type gives AccessDenied, not NotFound.
        if (application.Directory.DirectoryType != DirectoryType.Personal)
            return OperationResult.AccessDenied<Dashboard>();

        // Any ApplicationId or OwnerId already on the dashboard is overwritten, so it always
        // belongs to the application and owner checked above.
        dashboard.ApplicationId = application.Id;
        dashboard.OwnerId = ownerId;

        // When Items is null or empty, CreateAsync still gets an empty array rather than null.
        var items = new List<DashboardItemViewModelTyped>();
        if (dashboard.Items != null && dashboard.Items.Count > 0)
        {
            items = _mapper.Map<List<DashboardItemViewModelTyped>>(dashboard.Items);
        }

        return await _dashboardService.CreateAsync(
            dashboard
            , items.ToArray()
            , cancellationToken
            , ownerId
        );
    }

    public async Task<IOperationResult<AdminDashboardRelatedDto>> GetAdminDashboardRelatedAsync(int dashboardId)
    {
        try
        {
            // Ids of zero or below return an Error result before the database is queried.
            if (dashboardId <= 0) return OperationResult.Error<AdminDashboardRelatedDto>(new ArgumentNullException(nameof(dashboardId)));
            // ProjectTo turns the AutoMapper map into the query's select, so only the DTO's
            // columns are read and the Id filter applies to the projected rows.
            var dashboard = await _dbContext.Dashboards
                .ProjectTo<AdminDashboardRelatedDto>(_mapper.ConfigurationProvider)
                .FirstOrDefaultAsync(f => f.Id == dashboardId);

            if (dashboard == null) return OperationResult.NotFound<AdminDashboardRelatedDto>();

            var owner = await _usersService.GetUserByIdAsync(dashboard.OwnerId);

            // If the owner no longer exists, OwnerName stays null and the summary is still
            // returned.
            dashboard.OwnerName = owner?.UserName;

            var connectedResources = await _relatedEntitiesService.GetConnectedResourcesAsync(dashboardId, ResourceType.Dashboard);

            dashboard.ConnectedResources = connectedResources;

            return OperationResult.Success(dashboard);
        }
        catch (Exception ex)
        {
            // Any exception from the query or the user and related-entity services becomes an
            // Error result instead of propagating.
            return OperationResult.Error<AdminDashboardRelatedDto>(ex);
        }
    }
}
