/*
 * Provides admin-side dashboard operations: creating a dashboard for a given owner, and building a
 * read model of one dashboard with its owner name and its connected resources and rules. Creation
 * checks the directory type of the target application, maps the dashboard's items to typed view
 * models and hands saving to DashboardService. The read path projects the dashboard row straight
 * into the DTO, then fills the remaining fields through the users and related-entities services.
 * The fields are assigned only in the constructor.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.DTOs.DashboardDTOs;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.Dashboard.Item;

namespace ZaldeTec.Services.RepositoryService;

public sealed class DashboardManagerService
{
    private readonly IUsersService _usersService;
    private readonly ZaldeTecDatabaseContext _dbContext;
    private readonly DashboardService _dashboardService;
    private readonly IApplicationService _applicationService;
    private readonly IAdminAccessRelationshipsService _accessService;
    private readonly IMapper _mapper;
    private readonly IRelatedEntitiesService _relatedEntitiesService;

    public DashboardManagerService(
        IMapper mapper,
        IUsersService usersService,
        ZaldeTecDatabaseContext dbContext,
        DashboardService dashboardService,
        IApplicationService applicationService,
        IRelatedEntitiesService relatedEntitiesService,
        IAdminAccessRelationshipsService accessService)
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
    /// Only applications in a Personal directory pass; any other directory type returns
    /// AccessDenied before the dashboard is touched. OwnerId is then overwritten with ownerId,
    /// whatever it held before.
    /// </summary>
    public async Task<IOperationResult<Dashboard>> CreateDashboardByAdminAsync(
        string ownerId,
        Dashboard dashboard,
        CancellationToken cancellationToken = default)
    {
        var application = (await _applicationService.GetApplicationByIdAsync(dashboard.ApplicationId))?.Result;
        if (application.Directory.DirectoryType != DirectoryType.Personal) return OperationResult.AccessDenied<Dashboard>();

        dashboard.OwnerId = ownerId;
        var dashboardItems = new List<DashboardItemViewModelTyped>();
        // Null or empty Items skip the mapper, so CreateAsync receives an empty array.
        if (dashboard.Items is { Count: > 0 }) dashboardItems = _mapper.Map<List<DashboardItemViewModelTyped>>(dashboard.Items);

        return await _dashboardService.CreateAsync(dashboard, dashboardItems.ToArray(), cancellationToken);
    }

    public async Task<IOperationResult<AdminDashboardRelatedDto>> GetAdminDashboardRelatedAsync(int dashboardId)
    {
        // Ids of zero or below return an error result without querying.
        if (dashboardId <= 0) return OperationResult.Error<AdminDashboardRelatedDto>(new ArgumentNullException(nameof(dashboardId)));

        // ProjectTo turns the mapping into the query's select, so only the DTO's columns are
        // loaded.
        var dashboardDto = await _dbContext.Dashboards
            .ProjectTo<AdminDashboardRelatedDto>(_mapper.ConfigurationProvider)
            .FirstOrDefaultAsync(f => f.Id == dashboardId);
        if (dashboardDto == null) return OperationResult.NotFound<AdminDashboardRelatedDto>();

        var owner = await _usersService.GetUserByIdAsync(dashboardDto.OwnerId);
        // An unknown owner leaves OwnerName null instead of failing.
        dashboardDto.OwnerName = owner?.UserName;

        // Both lookups use the dashboard id with ResourceType.Dashboard and run one after the
        // other.
        dashboardDto.ConnectedResources = await _relatedEntitiesService.GetConnectedResourcesAsync(dashboardId, ResourceType.Dashboard);
        dashboardDto.ConnectedRules = await _relatedEntitiesService.GetConnectedRulesAsync(dashboardId, ResourceType.Dashboard);

        return OperationResult.Success(dashboardDto);
    }
}
