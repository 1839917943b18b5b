/*
 * Serves the application endpoints: listing the applications in a directory, reading one
 * application, returning the data sources and datasets an application can reach, updating and
 * deleting. Most actions hand the work to ApplicationManagerService and turn its StatusOperation
 * into an HTTP reply. NotFound becomes an error response, Forbidden a 403, Success an Ok, and any
 * other status throws. GetApplicationRelatedData works differently: it queries the database
 * context itself, checks access, filters datasets and fields for the current user, and writes
 * security audit records. The only state is the injected services, held in readonly fields.
 */
using System.Security.Claims;
using AutoMapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using ZaldeTec.ApiControllers.Directories;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Exceptions.Validation;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Core.Responses;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Mappers.Interfaces;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.ResourcesAuth;
using ZaldeTec.Services;
using ZaldeTec.Services.ApplicationServices;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.ResourceServices;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.ApiControllers.Applications;

/// <summary>
/// Because it is abstract, these actions run only through a derived controller.
/// </summary>
public abstract class ApplicationsApiControllerBase : ControllerBase
{
    protected readonly ZaldeTecDatabaseContext Db;
    protected readonly ApplicationManagerService ApplicationManagerService;
    protected readonly IMapper Mapper;
    protected readonly UsersService UsersService;
    /// <summary>
    /// Three localizers are used. The application one is for this controller's own messages, the
    /// directory one supplies DirectoryIsNotFound, and the shared one supplies AccessDenied,
    /// ApplicationIsNotFound and ErrorGettingOmits.
    /// </summary>
    protected readonly IStringLocalizer<ApplicationsApiController> Localizer;
    protected readonly IStringLocalizer<DirectoriesApiController> DirectoriesLocalizer;
    protected readonly IStringLocalizer<SharedResource> LocalizerShared;
    protected readonly ResourceServiceProxy ResourceService;
    protected readonly AuditService AuditService;
    protected readonly IApplicationMapper AppMapper;
    protected readonly ISectionAccessTablesService SectionAccessTablesService;

    /// <summary>
    /// Only stores the injected dependencies and performs no checks on them.
    /// </summary>
    protected ApplicationsApiControllerBase(ZaldeTecDatabaseContext db, ApplicationManagerService applicationManagerService,
        IMapper mapper, UsersService usersService, IStringLocalizer<ApplicationsApiController> localizer,
        IStringLocalizer<DirectoriesApiController> directoriesLocalizer, IStringLocalizer<SharedResource> localizerShared,
        ResourceServiceProxy resourceService, AuditService auditService, IApplicationMapper appMapper, ISectionAccessTablesService sectionAccessTablesService)
    {
        Db = db;
        ApplicationManagerService = applicationManagerService;
        Mapper = mapper;
        UsersService = usersService;
        Localizer = localizer;
        DirectoriesLocalizer = directoriesLocalizer;
        LocalizerShared = localizerShared;
        ResourceService = resourceService;
        AuditService = auditService;
        AppMapper = appMapper;
        SectionAccessTablesService = sectionAccessTablesService;
    }

    /// <summary>
    /// Sort and search arguments are packed into one request by FromParameters. On success, each
    /// returned application gets its permitted operations, is mapped to a view model, and has its
    /// owner's name filled in.
    /// </summary>
    public async Task<IActionResult> GetApplicationsInDirectory(int directoryId, string searchText, string sortBy, SortDirection sortDirection)
    {
        var applicationsResult = await ApplicationManagerService.GetApplicationsByDirectoryIdAsync(User, directoryId, 
            DirectoryApplicationsRequest.FromParameters(sortDirection, sortBy, searchText));
        switch (applicationsResult.Status)
        {
            case StatusOperation.Success:
                // Attaches to each application the operations the current user may perform on it,
                // before mapping to view models.
                var resourceModifications = await ResourceService.GetAccessOperationsResourcesAsync(User,
                    ResourceType.Application, applicationsResult.Result);
                var applications = await AppMapper.MapToApplicationWIthModifiersViewModelListAsync(resourceModifications);

                // Owner names are fetched in one call for all applications rather than one query
                // per application; null owner ids are also passed in.
                var users = await UsersService.GetUserNamesByIdsDictionary(applications.Select(x => x.OwnerId));
                foreach (var application in applications.Where(r => r.OwnerId != null))
                {
                    // If an owner id is missing from the dictionary, TryGetValue leaves name null,
                    // so OwnerName becomes null instead of throwing.
                    users.TryGetValue(application.OwnerId!, out var name);
                    application.OwnerName = name;
                }
                
                return Ok(applications);
            case StatusOperation.NotFound:
                // The directory message is used because the directory id is what was not found.
                return ResponseHelper.ErrorResponse(DirectoriesLocalizer["DirectoryIsNotFound"].ToString());
            case StatusOperation.Forbidden:
                return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(), 403);
            default:
                // Any status other than the three handled ones surfaces as an exception, not a
                // response.
                throw new ArgumentOutOfRangeException();
        }
    }

    public async Task<IActionResult> GetApplicationData([FromRoute] Guid id, CancellationToken cToken)
    {
        // The user id comes from UsersService and is passed with the cancellation token so the
        // lookup can be cancelled.
        var userId = await UsersService.GetCurrentUserIdAsync();

        var applicationResult = await ApplicationManagerService.GetApplicationByIdAsync(id, userId, cToken);
        switch (applicationResult.Status)
        {
            case StatusOperation.NotFound:
                return ResponseHelper.ErrorResponse(LocalizerShared["ApplicationIsNotFound"].ToString());
            case StatusOperation.Forbidden:
                return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(), 403);
            case StatusOperation.Success:
                return Ok(applicationResult.Result);
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// The steps run in order: validate the id, load the application, check access, gather
    /// datasets, filter them by access and by the section's omitted fields, build the payload, then
    /// write an audit record.
    /// </summary>
    public async Task<IActionResult> GetApplicationRelatedData(Guid application_id, bool include_fields)
    {
        // Every early exit before the omitted-fields step logs a Medium importance record with its
        // reason and no data source names or ids.
        async Task LogApplicationAuditRecordFailed(string message)
        {
            await AuditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.GetApplicationDataSet,
                ImportanceLevel.Medium, "ApplicationDataSet",
                null, null,
                null, "Failed",
                message);
        }

        // An empty Guid is treated as a missing id and answered with 400.
        if (application_id == Guid.Empty)
        {
            await LogApplicationAuditRecordFailed("Id is not specified");
            return BadRequest(new { message = Localizer["IdIsNotSpecifiedError"].ToString() });
        }

        // Directory is loaded eagerly because the personal-directory check below reads
        // application.Directory.
        var application = await Db.Applications.Include(a => a.Directory).FirstOrDefaultAsync(f => f.ExternalId == application_id!);
        if (application == null)
        {
            await LogApplicationAuditRecordFailed("Application is not found");
            // Here the status is set on Response and a JsonResult is returned, rather than using
            // ResponseHelper as the other actions do.
            Response.StatusCode = StatusCodes.Status404NotFound;
            return new JsonResult(new { message = Localizer["ApplicationIsNotFound"].ToString() });
        }
        // This id is reused for the personal-directory check and for removing the user's omitted
        // fields.
        var login = await UsersService.GetUserIdByName(User.Identity!.Name!);
        var readAccessApp = await ResourceService.IsResourceAccessible(User, ResourceType.Application,
            application.Id.ToString(), ZaldeTecOperations.Read);
        // This is true for any directory that is not personal. For a personal directory it is true
        // only if IsAccessibleAsPersonal(login) succeeds.
        var appInPersonal = application.Directory.DirectoryType != DirectoryType.Personal ||
                            application.Directory.IsAccessibleAsPersonal(login);
        // Forbidden for loading custom query result and whole dataset list
        if (!(readAccessApp && appInPersonal || UsersService.IsUserAdmin()))
        {
            // Admins always pass. Other users need both read access and personal access: read
            // access inside someone else's personal directory gives true && false, so the request
            // is denied.
            await LogApplicationAuditRecordFailed("AccessDenied");
            Response.StatusCode = StatusCodes.Status403Forbidden;
            return new JsonResult(new { message = Localizer["AccessDenied"].ToString() });
        }

        // resource DataSets
        var dataSets = await Db.ApplicationDataSets
            .Include(aset => aset.DataSet.Fields)
            .Include(aset => aset.DataSet.DataSource)
            .Where(aset => aset.ApplicationId == application.Id).Select(aset => aset.DataSet)
            .ToListAsync();

        // We select each unique datasource with all datasets related to it
        var relatedDataSources = dataSets.Select((DataSet set) => set.DataSource).Distinct().ToList();
        // related direct datasets. BaseTable 
        var directDataSourceDataSetsList = dataSets.Where((DataSet set) => set.Type == EtlTableType.BaseTable).ToList();

        // related "joint" datasets
        dataSets = (await ResourceService.GetAccessibleResourcesAsync(User, ResourceType.DataSet,
            dataSets.Where(x => x.Type != EtlTableType.BaseTable),
            ZaldeTecOperations.Read)
        ).Concat(directDataSourceDataSetsList).ToList();
        
        // ids of all datasets of the related datasources
        var dataSets_ids = (await Db.DataSets
            .Where(x => relatedDataSources.Select(s => s.Id).Contains(x.DataSourceId))
            .Select(x => x.Id).ToListAsync());
        // Keeps only datasets whose id belongs to a related data source. Base-table datasets skip
        // the resource access check above and are added back before this filter.
        dataSets = dataSets.Where(x => dataSets_ids.Contains(x.Id)).ToList();

        // Stays empty unless the section lookup succeeds and fields are requested, so by default
        // no field is hidden.
        var omitFieldIds = Array.Empty<int>();
        var omitDataFieldsResult = await SectionAccessTablesService.GetAsync(application.Id);
        
        // Any status other than Success, including NotFound, skips omission filtering entirely.
        if (omitDataFieldsResult.Status == StatusOperation.Success)
        {
            // dataset join fields
            var dataJoinFields = dataSets.SelectMany((DataSet ds) => ds.Fields)
                .Select((DataSetField field) => new DataSetFieldDTO
                {
                    Id = field.Id,
                    ColumnAlias = field.ColumnAlias
                }).ToList();
            // Every field of the kept datasets is sent as an id and alias pair. The Result lists
            // the fields this user may see.
            var usersOmittedFieldsResponse = await SectionAccessTablesService.RemoveOmitFieldsForUserAsync(login,
                application.Id, dataJoinFields);
            if (usersOmittedFieldsResponse.Status != StatusOperation.Success)
            {
                // This exit returns 500 without writing an audit record.
                return ResponseHelper.ErrorResponse(LocalizerShared["ErrorGettingOmits"].ToString(), 500);
            }
            var availableResources = usersOmittedFieldsResponse.Result;
            
            // Omitted ids only matter when fields are in the payload.
            if (include_fields)
            {
                // Omitted ids are all field ids minus the available ones. For example, fields 1, 2
                // and 3 with 1 and 3 available give omitFieldIds [2].
                omitFieldIds = dataJoinFields.Select((DataSetFieldDTO field) => field.Id)
                    .Except(availableResources.Select(availableField => availableField.Id)).ToArray();
            }
        }

        // data holds one object per data source, while dataSources and dsids collect names and ids
        // for the success audit record.
        var data = new List<object>();

        var dataSources = new List<string>();
        var dsids = new List<int>();

        foreach (var dataSource in relatedDataSources)
        {
            dataSources.Add(dataSource.Name);
            dsids.Add(dataSource.Id);
            if (include_fields)
            {
                // Each dataset lists its fields without the omitted ones. OrderByDescending on a
                // bool puts true first, so non-JSON fields come before JSON ones, each group
                // sorted by alias: Json "a", Text "b", Json "c" comes out as "b", "a", "c".
                data.Add(new
                {
                    ds_id = dataSource.Id, ds_name = dataSource.Name,
                    sets = dataSets.Where((DataSet set) => set.DataSourceId == dataSource.Id).Select(set =>
                        new
                        {
                            set_id = set.Id, set_name = NamingHelper.GetDataSetDisplayName(set.Name, set.Type),
                            setIsDirect = set.IsDirect,
                            setFields = set.Fields.Where(field => !omitFieldIds.Contains(field.Id)).Select(field =>
                                new
                                {
                                    field = field.Id, fieldType = field.FieldType, name = field.ColumnName, Alias = field.ColumnAlias, Data_type = field.DataType
                                }).OrderByDescending(field => field.Data_type != DataSetFieldDataType.Json).ThenBy(field => field.Alias)
                        })
                });
            }
            else
            {
                // Without fields, each dataset carries only id, isDirect and display name, and the
                // keys differ from the other shape (id versus set_id).
                data.Add(new
                {
                    ds_id = dataSource.Id,
                    ds_name = dataSource.Name,
                    sets = dataSets.Where((DataSet set) => set.DataSourceId == dataSource.Id).Select(set =>
                        new
                        {
                            id = set.Id,
                            isDirect = set.IsDirect,
                            name = NamingHelper.GetDataSetDisplayName(set.Name, set.Type)
                        })
                });
            }
        }

        // Pairs the user's access modifiers on the application itself with the data list.
        var resp = new Dictionary<string, object>
        {
            {
                "accessModifiers", new ResourceModifierViewModel
                {
                    Self = await ResourceService.GetAccessOperationsResourceById(User, ResourceType.Application, application.Id.ToString())
                }
            },
            { "data", data }
        };

        // Names and ids are sorted before joining, so the record does not depend on query order:
        // ids 7 and 3 are stored as "3, 7".
        await AuditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.GetApplicationDataSet,
            ImportanceLevel.Low, "ApplicationDataSet",
            string.Join(", ", dataSources.Order()), string.Join(", ", dsids.Order()),
            null, "Success",
            "Application related data received");
        return new JsonResult(resp);
    }

    /// <summary>
    /// On success the updated application is turned into an info view model and returned with a
    /// success message under the "Application" label.
    /// </summary>
    public async Task<IActionResult> ChangeApplication([FromBody] ApplicationViewModel applicationViewModel, [FromRoute] Guid id)
    {
        var userId = await UsersService.GetCurrentUserIdAsync();
        var applicationResult = await ApplicationManagerService.UpdateApplicationAsync(userId, id, applicationViewModel);

        switch (applicationResult.Status)
        {
            case StatusOperation.NotFound:
                return ResponseHelper.ErrorResponse(LocalizerShared["ApplicationIsNotFound"].ToString());
            case StatusOperation.Forbidden:
                return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(), 403);
            case StatusOperation.Success:
                var response =
                    await ApplicationManagerService.CreateApplicationInfoViewModel(userId, applicationResult.Result);
                return Ok(new SuccessWithDataResponse<ApplicationInfoExportViewModel>(
                    Localizer["ApplicationWasEditedSuccessfully"].ToString(), "Application", response));
            default:
                throw new ArgumentOutOfRangeException();
        }
    }
 
    
    /// <summary>
    /// The service receives only the id. Statuses map as in the other actions, and Success returns
    /// a message without data.
    /// </summary>
    public async Task<IActionResult> DeleteApplicationAsync([FromRoute] Guid id)
    {
        var applicationResult = await ApplicationManagerService.DeleteApplicationAsync(id);

        switch (applicationResult.Status)
        {
            case StatusOperation.NotFound:
                return ResponseHelper.ErrorResponse(LocalizerShared["ApplicationIsNotFound"].ToString());
            case StatusOperation.Forbidden:
                return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(), 403);
            case StatusOperation.Success:
                return Ok(new SuccessResponse( Localizer["ApplicationWasDeletedSuccessfully"].ToString()));
            default:
                throw new ArgumentOutOfRangeException();
        }
    }
}
