/*
 * Builds a ConnectedResources view of the entities linked to one resource, picking the query by
 * its ResourceType. Each case loads the resource and its related navigations without change
 * tracking. It throws ResourceNotFoundException when no row has that id, and otherwise hands the
 * entity to AutoMapper. Applications in a personal directory get that directory's display name
 * from the users service and the shared localizer. Data sets get their linked applications from a
 * second query and a parent data set from the sub-dataset service. Any other resource type raises
 * NotSupportedException.
 */
using System.Linq.Expressions;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.OpenApi.Extensions;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.SerializationTypes.Admin.Related;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.SubDatasets;

namespace ZaldeTec.Services;

public sealed class RelatedEntitiesService : IRelatedEntitiesService
{
    private readonly IMapper _mapper;

    private readonly ZaldeTecDatabaseContext _db;
    private readonly IUsersService _usersService;
    private readonly IStringLocalizer<SharedResource> _sharedLocalizer;

    /// <summary>
    /// Created in the constructor over the same database context instead of being injected; this
    /// class uses it only to look up a data set's parent.
    /// </summary>
    private readonly ISubDatasetsService _subDatasetsService;

    public RelatedEntitiesService(IMapper mapper, ZaldeTecDatabaseContext db, IUsersService usersService, IStringLocalizer<SharedResource> sharedLocalizer)
    {
        _db = db;
        _mapper = mapper;
        _sharedLocalizer = sharedLocalizer;
        _usersService = usersService;
        // Shares this service's context instance, so the parent lookup reads from the same
        // database context as the queries below.
        _subDatasetsService = new SubDatasetsService(db,null,null,null);
    }


    /// <summary>
    /// resourceId is looked up only in the table of the given type, so the same number can name
    /// unrelated rows under different types.
    /// </summary>
    public async Task<ConnectedResources> GetConnectedResourcesAsync(int resourceId, ResourceType resourceType)
    {
        switch (resourceType)
        {
            case ResourceType.Directory:
            {
                // The Include loads the navigation the mapper reads, and AsNoTracking is used
                // because the entity is only read and mapped, never saved.
                Directory? directory = await _db.Directories
                                         .Include(p => p.Applications)
                                         .AsNoTracking()
                                         .FirstOrDefaultAsync(p => p.Id == resourceId);
                if (directory == null)
                {
                    throw new ResourceNotFoundException($"Connected resources for directory {resourceId} not found");
                }

                return _mapper.Map<ConnectedResources>(directory);

            }
            case ResourceType.Application:
            {
                Application? application = await _db.Applications
                                            .Include(p => p.Directory)
                                            .Include(p => p.ApplicationDataSets)
                                            .ThenInclude(p => p.DataSet)
                                            .Include(p => p.Dashboards)
                                            .Include(p => p.Visualizations)
                                            .AsNoTracking()
                                            .FirstOrDefaultAsync(p => p.Id == resourceId);
                if (application == null)
                {
                    throw new ResourceNotFoundException($"Connected resources for application {resourceId} not found");
                }

                var result = _mapper.Map<ConnectedResources>(application);
                // Both checks are needed: the mapped Directory must exist to be renamed, and the
                // loaded directory must exist to test IsPersonal and read OwnerId.
                if (result.Directory != null && application.Directory != null && application.Directory.IsPersonal())
                {

                    string creatorName = await _usersService.GetUserName(application.Directory.OwnerId);
                    
                    // With a user name U and a localized word Personal, the name becomes "U
                    // (Personal)"; Trim removes any space left at either end.
                    result.Directory.Name = $"{creatorName} ({_sharedLocalizer["Personal"]})".Trim();

                }

                return result;

            }
            case ResourceType.Dashboard:
            {
                Dashboard? dashboard = await _db.Dashboards
                                        .Include(p => p.Application)
                                        .AsNoTracking()
                                        .FirstOrDefaultAsync(p => p.Id == resourceId);
                if (dashboard == null)
                {
                    throw new ResourceNotFoundException($"Connected resources for dashboard {resourceId} not found");
                }

                return _mapper.Map<ConnectedResources>(dashboard);

            }
            case ResourceType.DataSource:
            {
                DataSource? dataSource = await _db.DataSources
                                              .Include(p => p.DataSets)
                                              .AsNoTracking()
                                              .FirstOrDefaultAsync(p => p.Id == resourceId);
                if (dataSource == null)
                {
                    throw new ResourceNotFoundException($"Connected resources for datasource {resourceId} not found");
                }

                return _mapper.Map<ConnectedResources>(dataSource);

            }
            case ResourceType.DataSet:
            {
                DataSet? dataSet = await _db.DataSets
                                        .Include(p => p.DataSetTransformations)
                                        .Include(p => p.DataSource)
                                        .AsNoTracking()
                                        .FirstOrDefaultAsync(p => p.Id == resourceId);
                if (dataSet == null)
                {
                    throw new ResourceNotFoundException($"Connected resources for dataset {resourceId} not found");
                }
                var result = _mapper.Map<ConnectedResources>(dataSet);
                // Application links come from a separate query on the join table, filtered by the
                // data set id, with Application included so each link's name can be read.
                List<ApplicationDataSet>? applications = await _db.ApplicationDataSets
                                                              .Include(p => p.Application)
                                                              .Where(p => p.DataSetId == resourceId)
                                                              .AsNoTracking()
                                                              .ToListAsync();
                // result.Applications is replaced only when at least one link exists; with no
                // links, whatever the mapper set is kept.
                if (applications is {Count: > 0 })
                {
                    result.Applications = applications.Select(p => new EntityReference()
                    {
                        Id = p.ApplicationId,
                        Name = p.Application.Name
                    }).ToList();

                }

                // The parent is looked up by the loaded data set's id and mapped to an
                // EntityReference.
                result.ParentDataset = _mapper.Map<EntityReference>(await _subDatasetsService.GetParentAsync(dataSet.Id));
                
                return result;

            }
            default:
                // The error message names the unsupported type by its enum display name.
                throw new NotSupportedException($"{resourceType.GetDisplayName()} not supported");
        }


    }
}
