/*
 * Reads applications from the database context and returns them wrapped in operation results. The
 * directory listing filters by directory and search terms, then narrows the rows through the
 * access checker unless an admin is viewing a personal directory. It maps the rows to DTOs, fills
 * in owner names from the users service, and orders the list in memory. Two lookups fetch one
 * application, by numeric id or by external Guid, with its directory loaded and no change
 * tracking. The admin listing projects, filters, orders and pages inside the query, and turns any
 * exception into an error result.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.ApplicationDTOs;
using ZaldeTec.DTOs.DirectoriesDTOs;
using ZaldeTec.Infrastructure.Mappers;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.ApplicationServices;
using ZaldeTec.ViewModels.Application;


namespace ZaldeTec.Services.ApplicationServices;

public class ApplicationGetter : IApplicationGetter
{
    private readonly ZaldeTecDatabaseContext _db;
    private readonly IUsersService _usersService;

    private readonly IMapper _mapper;
    private readonly IStringLocalizer<SharedResource> _sharedLocalizer;
    private readonly IAccessCheckerFacade _accessCheckerFacade;
    
    public ApplicationGetter(ZaldeTecDatabaseContext db, IUsersService usersService, IMapper mapper,
        IStringLocalizer<SharedResource> sharedLocalizer, IAccessCheckerFacade accessCheckerFacade) {
        _db = db;
        _usersService = usersService;
        _mapper = mapper;
        _sharedLocalizer = sharedLocalizer;
        _accessCheckerFacade = accessCheckerFacade;
    }

    /// <summary>
    /// Application list with filtering and ordering in directory
    /// </summary>
    /// <param name="userId">Current user</param>
    /// <param name="directoryDto">Directory DTO</param>
    /// <param name="request">Request with filtering and ordering parameters</param>
    /// <returns>List of applications</returns>
    public async Task<IOperationResult<List<ApplicationDto>>> GetApplicationsByDirectoryIdAsync(string userId,
        DirectoryDTO directoryDto, DirectoryApplicationsRequest request) {
        
        IQueryable<Application> applicationsQuery = _db.Applications
            .Include(a => a.Directory)
            .Where(x => x.DirectoryId == directoryDto.Id)
            .ApplySearchFilter(request, true);
        
        // Access filtering is skipped only when both parts hold: the directory is personal and the
        // user is an admin. Because of short-circuiting, IsUserAdmin is awaited only for personal
        // directories. A shared directory is therefore always filtered, even for admins.
        if (!directoryDto.IsPersonal || !await _usersService.IsUserAdmin(userId))
        {
            // The query is replaced by what the checker returns for the ids of the matching
            // applications, so the directory and search filters must be applied before this point.
            applicationsQuery = await _accessCheckerFacade.GetAccessibleResourcesAsync<Application, int>(applicationsQuery.Select(a => a.Id), AllowOperationType.Read);
        }
        
        var applications = await applicationsQuery.AsNoTracking().ToListAsync();
            
        // Mapping happens in memory after ToListAsync, so it works on the materialized entities
        // with their Directory loaded.
        var applicationsVms = applications.Select(a => ApplicationMapper.MapToApplicationDto(a)).ToList();
        
        // Изменяем только OwnerName, который в базе хранится вместо Id пользователя
        var userNames = await _usersService.GetUserNamesByIdsDictionary(applicationsVms.Select(x => x.OwnerId));
        
        foreach (var applicationDto in applicationsVms)
        {
            if (applicationDto.OwnerId != null) {
                // GetValueOrDefault gives null when an owner id has no entry in the dictionary.
                // Entries whose OwnerId is null keep the OwnerName the mapper produced.
                applicationDto.OwnerName = userNames.GetValueOrDefault(applicationDto.OwnerId);
            }
        }
        
        // Ordering runs after names are filled in, so any sort on OwnerName uses the resolved
        // names rather than ids.
        applicationsVms = applicationsVms.AsQueryable().ApplyOrdering(request).ToList();
            
        return OperationResult.Success(applicationsVms);
    }
    
    public async Task<IOperationResult<Application>> GetApplicationByIdAsync(int applicationId,
        CancellationToken cToken = default) {
        var application = await _db.Applications
            .Include(a => a.Directory)
            .AsNoTracking()
            .FirstOrDefaultAsync(f => f.Id == applicationId, cancellationToken: cToken);

        return application == null
            ? OperationResult.NotFound<Application>()
            : OperationResult.Success(application);
    }
    
    public async Task<IOperationResult<Application>> GetApplicationByIdAsync(Guid applicationId,
        CancellationToken cToken = default) {
        // Unlike the numeric overload, SingleOrDefaultAsync throws if more than one row shares the
        // same ExternalId.
        var application = await _db.Applications
            .Include(a => a.Directory)
            .AsNoTracking()
            .SingleOrDefaultAsync(a => a.ExternalId == applicationId, cancellationToken: cToken);
        
        return application == null 
            ? OperationResult.NotFound<Application>() 
            : OperationResult.Success(application);
    }

    public async Task<IOperationResult<PagedList<AdminPageApplicationDto>>> GetPagedAllApplicationsAsync(
        ApplicationPageRequest request,
        CancellationToken cancellationToken = default) {
        try
        {
            // The projection comes before the search and filter steps, so they operate on
            // AdminPageApplicationDto fields. The localized "Personal" text is passed into the
            // mapping expression.
            var pagedApplicationsQuery = _db.Applications
                .AsNoTracking()
                .Include(app => app.Owner)
                .Include(app => app.Directory)
                .ThenInclude(dir => dir.Owner)
                .Select(ApplicationMapper.ExpressionMapToAdminPageApplicationDto(_sharedLocalizer["Personal"]))
                .ApplySearchFilter(request, true)
                .ApplyFilter(request)
                .OrderByDescending(x => x.DateCreated, OrderMode.Default)
                .ApplyOrdering(request)
                .ToPagedListAsync(request, cancellationToken);
            
            // The paging task is awaited inside the try block, so failures during query execution
            // are caught too.
            return OperationResult.Success(await pagedApplicationsQuery);
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, is returned as an error result rather than
            // thrown.
            return OperationResult.Error<PagedList<AdminPageApplicationDto>>(ex);
        }
    }
}
