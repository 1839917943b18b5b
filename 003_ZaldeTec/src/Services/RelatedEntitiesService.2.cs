/*
 * Loads a resource of a given kind by id, together with its related entities, and maps it through
 * AutoMapper into a ConnectedResources result. Each kind has its own query, read without change
 * tracking. A missing row raises ResourceNotFoundException, and a kind without a branch raises
 * NotSupportedException. Application results may have their directory renamed using the users
 * service and the localizer. Dataset results get their applications from the join table and a
 * parent dataset from the sub-dataset service. Rules linked to a resource come from the access
 * auditor through one private helper.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.OpenApi.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.DTOs.RulesDTOs;
using ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Resources;
using ZaldeTec.SerializationTypes.Admin.Related;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.SubDatasets;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Infrastructure.Extensions;

namespace ZaldeTec.Services;

public sealed class RelatedEntitiesService : IRelatedEntitiesService
{
    private readonly IMapper _mapper;
    private readonly ZaldeTecDatabaseContext _db;
    private readonly IUsersService _usersService;
    private readonly IAccessAuditor _accessAuditor;
    private readonly ISubDatasetsService _subDatasetsService;
    private readonly IStringLocalizer<SharedResource> _sharedLocalizer ;
    public RelatedEntitiesService(
        IMapper                        mapper,
        ZaldeTecDatabaseContext                  db,
        IUsersService                  usersService,
        IAccessAuditor                 accessAuditor,
        IStringLocalizer<SharedResource> sharedLocalizer
    )
    {
        _db        =  db;
        _mapper    =  mapper;
        _sharedLocalizer = sharedLocalizer;
        _usersService = usersService;
        _accessAuditor = accessAuditor;
        // The sub-dataset service is built here on the same database context rather than injected;
        // below, only its GetParentAsync is called.
        _subDatasetsService = new SubDatasetsService(db, null, null, null);
    }
    
    public async Task<ConnectedResources> GetConnectedResourcesAsync(int resourceId, ResourceType resourceType)
    {
        switch (resourceType)
        {
            case ResourceType.Directory:

                // AsNoTracking fits because the loaded graph is only read and mapped. Include
                // loads the navigation the mapper reads, here the directory's applications.
                var directory = await _db
                    .Directories
                    .AsNoTracking()
                    .Include(p => p.Applications)
                    .FirstOrDefaultAsync(p => p.Id == resourceId);

                if (directory == null)
                {
                    throw new ResourceNotFoundException($"Connected resources for directory {resourceId} not found");
                }

                return _mapper.Map<ConnectedResources>(directory);

            case ResourceType.Application:

                // ThenInclude reaches through the ApplicationDataSets join rows to each DataSet,
                // so the mapper can read dataset names and not just link rows.
                var application = await _db
                    .Applications                  
                    .AsNoTracking()
                    .Include(p => p.Directory)
                    .Include(p => p.ApplicationDataSets)
                    .ThenInclude(p => p.DataSet)
                    .Include(p => p.Dashboards)
                    .Include(p => p.Visualizations)
                    .FirstOrDefaultAsync(p => p.Id == resourceId);

                if (application == null)
                {
                    throw new ResourceNotFoundException($"Connected resources for application {resourceId} not found");
                }

                var connectedResources = _mapper.Map<ConnectedResources>(application);
                
                // The name is replaced only when both the mapped and the loaded directory exist
                // and the directory is personal. For example, owner name "Ana" and localized
                // "Personal" give "Ana (Personal)".
                if (connectedResources.Directory != null && application.Directory != null && application.Directory.IsPersonal())
                {
                    string userName = await _usersService.GetUserName(application.Directory.OwnerId);
                    connectedResources.Directory.Name = $"{userName} ({_sharedLocalizer["Personal"]})".Trim();
                }
                
                return connectedResources;

            case ResourceType.Dashboard:

                var dashboard = await _db
                    .Dashboards
                    .AsNoTracking()
                    .Include(p => p.Application)
                    .FirstOrDefaultAsync(p => p.Id == resourceId);

                if (dashboard == null)
                {
                    throw new ResourceNotFoundException($"Connected resources for dashboard {resourceId} not found");
                }

                return _mapper.Map<ConnectedResources>(dashboard);
            
            case ResourceType.DataSource:

                var dataSource = await _db
                    .DataSources
                    .AsNoTracking()
                    .Include(p=>p.DataSets)
                    .FirstOrDefaultAsync(p => p.Id == resourceId);

                if (dataSource == null)
                {
                    throw new ResourceNotFoundException($"Connected resources for datasource {resourceId} not found");
                }

                return _mapper.Map<ConnectedResources>(dataSource);
            
            case ResourceType.DataSet:

                var dataSet = await _db
                    .DataSets
                    .AsNoTracking()
                    .Include(p => p.DataSetTransformations)
                    .Include(p=>p.DataSource)
                    .FirstOrDefaultAsync(p => p.Id == resourceId);

                if (dataSet == null)
                {
                    throw new ResourceNotFoundException($"Connected resources for dataset {resourceId} not found");
                }

                var result = _mapper.Map<ConnectedResources>(dataSet);
                
                // Applications that use this dataset are found through the ApplicationDataSets
                // join rows in a second query. Including Application supplies the Name for each
                // reference.
                var applicationDatasets = await _db.ApplicationDataSets
                    .AsNoTracking()
                    .Include(p=>p.Application)
                    .Where(p => p.DataSetId == resourceId)
                    .ToListAsync();
                
                // When no join rows exist, result.Applications keeps whatever the mapper produced
                // from the dataset.
                if (applicationDatasets != null && applicationDatasets.Count > 0)
                {
                    result.Applications =
                        applicationDatasets
                            .Select(p => new EntityReference { Id = p.ApplicationId, Name = p.Application.Name }).ToList();
                }

                // The parent is looked up by the dataset id, and whatever GetParentAsync returns
                // is mapped into an EntityReference.
                result.ParentDataset = _mapper.Map<EntityReference>(await _subDatasetsService.GetParentAsync(dataSet.Id));
                
                return result;

            default:
                // GetDisplayName puts the enum's display name into the message, so only kinds
                // handled above are accepted.
                throw new NotSupportedException($"{resourceType.GetDisplayName()} not supported");
        }
    }

    /// <summary>
    /// Rules is null when the auditor reports NotFound. ModelRules is filled only for applications,
    /// by querying the same id again under ResourceType.Model; every other kind gets null.
    /// </summary>
    public async Task<ConnectedRules> GetConnectedRulesAsync(int resourceId, ResourceType resourceType)
    {
        var connectedRules = new ConnectedRules
        {
            Rules = (await GetRulesEntityReferencesAsync(resourceId, resourceType))?.ToList()
        };
        
        connectedRules.ModelRules = resourceType == ResourceType.Application 
            ? (await GetRulesEntityReferencesAsync(resourceId, ResourceType.Model))?.ToList()
            : null;

        return connectedRules;
    }
    
    /// <summary>
    /// Converts the auditor's status into a result. Success returns the mapped references and
    /// NotFound returns null. Exception rethrows the exception carried by the result, and any other
    /// status throws ArgumentOutOfRangeException. The id is passed to the search parameters as a
    /// string.
    /// </summary>
    private async Task<IReadOnlyList<EntityReference>?> GetRulesEntityReferencesAsync(int resourceId, ResourceType resourceType)
    {
        var rulesAssociatedResult = await _accessAuditor.FindAssociatedRulesForResourceAsync(
            new ParamsSearchingAssociatedRulesForResourceDto(resourceType, resourceId.ToString()));

        IReadOnlyList<EntityReference>? rulesEntityReferences;

        switch (rulesAssociatedResult.Status)
        {
            case StatusOperation.Success:
                rulesEntityReferences = _mapper.Map<IReadOnlyList<EntityReference>>(rulesAssociatedResult.Result);
                break;
            case StatusOperation.NotFound:
                rulesEntityReferences = null;
                break;
            case StatusOperation.Exception:
                throw rulesAssociatedResult.Exception;
            default:
                throw new ArgumentOutOfRangeException();
        }

        return rulesEntityReferences;
    }
}
