/*
 * Provides the shared request handling behind the application API endpoints: listing the
 * applications in a directory, reading one application, reading the data sources, datasets and
 * fields tied to an application, updating it and deleting it. Each handler resolves the current
 * user, calls the application manager service, and turns the returned operation status into a
 * response: success returns the data, not found gives 404, access denied gives 403, exception
 * gives 500, and any other status throws NotSupportedException. The related-data handler also does
 * its own database queries, access checks, field omission and security audit logging. Most steps
 * run inside named trace scopes, so timings are recorded per step.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Infrastructure.Converters.Interfaces;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Mappers;
using ZaldeTec.Services;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Access.Checkers.Base.ScopeUserInfo;
using ZaldeTec.Services.ApplicationServices;
using ZaldeTec.Services.Interfaces;
using IAuditService = ZaldeTec.Audit.Services.Interfaces.IAuditService;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.Application.GetApplicationData;
using AutoMapper;
using ZaldeTec.ApiControllers.Directories;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Core.Responses;

namespace ZaldeTec.ApiControllers.Applications
{
    /// <summary>
    /// Abstract base that holds the injected services for concrete application controllers; its
    /// public and protected handlers carry no route attributes here, so derived controllers decide
    /// how they are exposed.
    /// </summary>
    public abstract class ApplicationsApiControllerBase : ControllerBase
    {
        /// <summary>
        /// Database context used directly only for the access-modifier queries and the related-data
        /// lookups; the other reads and writes go through ApplicationManagerService.
        /// </summary>
        protected readonly ZaldeTecDatabaseContext Db;
        protected readonly ApplicationManagerService ApplicationManagerService;
        protected readonly IMapper Mapper;
        protected readonly UsersService UsersService;
        protected readonly IStringLocalizer<ApplicationsApiController> Localizer;
        /// <summary>
        /// Localizer keyed on the directories controller, used only for the directory-not-found
        /// message in the two listing handlers.
        /// </summary>
        protected readonly IStringLocalizer<DirectoriesApiController> DirectoriesLocalizer;
        protected readonly IStringLocalizer<SharedResource> LocalizerShared;
        protected readonly IAuditService AuditService;
        protected readonly IApplicationConverter AppConverter;
        protected readonly ISectionAccessTablesService SectionAccessTablesService;
        protected readonly IAccessCheckerFacade AccessCheckerFacade;
        protected readonly IApplicationDataContainer ApplicationDataContainer;
        /// <summary>
        /// Each DeriveTraceEventsLogScope call returns a disposable scope; the using blocks bound
        /// one named step, and nesting them, as in ChangeApplication, gives child steps under a
        /// parent.
        /// </summary>
        protected readonly ITraceEventsLogger<TraceEventsLog> TraceEventsLogger;

        /// <summary>
        /// Stores each injected dependency as given, with no null checks, so a missing registration
        /// surfaces later as a NullReferenceException in whichever handler first uses it.
        /// </summary>
        protected ApplicationsApiControllerBase(
            ZaldeTecDatabaseContext db, ApplicationManagerService applicationManagerService,
            IMapper mapper, UsersService usersService, IStringLocalizer<ApplicationsApiController> localizer,
            IStringLocalizer<DirectoriesApiController> directoriesLocalizer, IStringLocalizer<SharedResource> localizerShared,
            IAuditService auditService, IApplicationConverter appConverter, ISectionAccessTablesService sectionAccessTablesService,
            IAccessCheckerFacade accessCheckerFacade,
            IApplicationDataContainer applicationDataContainer,
            ITraceEventsLogger<TraceEventsLog> traceEventsLogger)
        {
            Db = db;
            ApplicationManagerService = applicationManagerService;
            Mapper = mapper;
            UsersService = usersService;
            Localizer = localizer;
            DirectoriesLocalizer = directoriesLocalizer;
            LocalizerShared = localizerShared;
            AuditService = auditService;
            AppConverter = appConverter;
            SectionAccessTablesService = sectionAccessTablesService;
            AccessCheckerFacade = accessCheckerFacade;
            ApplicationDataContainer = applicationDataContainer;
            TraceEventsLogger = traceEventsLogger;
        }

        /// <summary>
        /// Lists the applications in a directory the current user may see, filtered and sorted by
        /// the given text and sort options, and attaches each application's allowed-operations
        /// string and owner display name.
        /// </summary>
        public async Task<IActionResult> GetApplicationsInDirectory(int directoryId, string searchText, string sortBy,
            SortDirection sortDirection)
        {
            string userId;
            using (TraceEventsLogger.DeriveTraceEventsLogScope("Load current user"))
            {
                userId = await UsersService.GetCurrentUserIdAsync();
            }

            IOperationResult<List<ApplicationDto>> applicationsResult;
            using (TraceEventsLogger.DeriveTraceEventsLogScope("Load directory applications"))
            {
                // The service applies the directory lookup, access rules, search and sorting; this
                // handler only post-processes a successful result.
                applicationsResult =
                    await ApplicationManagerService.GetApplicationsByDirectoryIdAsync(userId, directoryId,
                        DirectoryApplicationsRequest.FromParameters(sortDirection, sortBy, searchText));
            }
            // NotFound here means the directory, not an application, so the directories localizer
            // supplies the message.
            switch (applicationsResult.Status)
            {
                case StatusOperation.NotFound:
                    return ResponseHelper.ErrorResponse(DirectoriesLocalizer["DirectoryIsNotFound"].ToString(),
                        StatusCodes.Status404NotFound);
                case StatusOperation.AccessDenied:
                    return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(),
                        StatusCodes.Status403Forbidden);
                case StatusOperation.Success:
                {
                    // Materialised to an array so the same ids feed both the database filter and
                    // the converter without re-enumerating the service result.
                    var appIds = applicationsResult.Result.Select(app => app.Id).ToArray();
                    Dictionary<ApplicationDto, string> applicationOperationsRecord;
                    using (TraceEventsLogger.DeriveTraceEventsLogScope("Load application access modifiers"))
                    {
                        // The facade returns operation strings keyed by Application entities; the
                        // keys are remapped to ApplicationDto so the converter can match them with
                        // the listed applications.
                        applicationOperationsRecord = (await AccessCheckerFacade.GetAccessOperationsStringAsync<Application, int>(
                                Db.Applications.AsNoTracking()
                                    .Where(app => appIds.Contains(app.Id)))).ToDictionary(x =>
                            ApplicationMapper.MapToApplicationDto(x.Key), x => x.Value);
                    }

                    List<ApplicationWIthModifiersViewModel> result;
                    using (TraceEventsLogger.DeriveTraceEventsLogScope("Map applications response"))
                    {
                        // The converter receives both the modifier map and the ordered id list, so
                        // the response can follow the service's sort order rather than the
                        // dictionary's.
                        result = await AppConverter
                            .ConvertToApplicationWIthModifiersViewModelListAsync(applicationOperationsRecord, appIds);
                    }

                    Dictionary<string, string> namesPropertiesByIdsDictionary;
                    using (TraceEventsLogger.DeriveTraceEventsLogScope("Resolve application owners"))
                    {
                        // One batched lookup resolves all owner ids at once instead of a query per
                        // application.
                        namesPropertiesByIdsDictionary =
                            await UsersService.GetUserNamesByIdsDictionary(result.Select(x => x.OwnerId));

                        // Applications without an owner keep their OwnerName as the converter
                        // produced it.
                        foreach (var r in result.Where(r => r.OwnerId != null))
                        {
                            // If an owner id is missing from the dictionary, TryGetValue leaves
                            // userPair null, so OwnerName is set to null rather than failing; for
                            // example owner "u7" with no matching user yields a null name.
                            namesPropertiesByIdsDictionary.TryGetValue(r.OwnerId, out var userPair);
                            r.OwnerName = userPair;
                        }
                    }

                    return Ok(result);
                }
                case StatusOperation.Exception:
                    return ResponseHelper.ErrorResponse(applicationsResult.Message, StatusCodes.Status500InternalServerError);
                default:
                    throw new NotSupportedException(
                        $"Operation result with status {applicationsResult.Status} cannot be handled.");
            }
        }

        /// <summary>
        /// Same flow as GetApplicationsInDirectory, without trace scopes, but the converter
        /// produces view models that also carry the application's old identifier.
        /// </summary>
        public async Task<IActionResult> GetApplicationsWithOldIdInDirectoryAsync(int directoryId, string searchText,
            string sortBy, SortDirection sortDirection)
        {
            var userId = await UsersService.GetCurrentUserIdAsync();
            var applicationsResult = await ApplicationManagerService
                .GetApplicationsByDirectoryIdAsync(userId, directoryId,
                    DirectoryApplicationsRequest.FromParameters(sortDirection, sortBy, searchText));

            var statusCode = applicationsResult.Status;

            switch (statusCode)
            {
                case StatusOperation.NotFound:
                    return ResponseHelper.ErrorResponse(DirectoriesLocalizer["DirectoryIsNotFound"].ToString(),
                        StatusCodes.Status404NotFound);
                case StatusOperation.AccessDenied:
                    return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(),
                        StatusCodes.Status403Forbidden);
                case StatusOperation.Success:
                    // Unlike the other listing handler, appIds stays a lazy sequence over the
                    // service result; it is enumerated once in the database filter and again by
                    // the converter.
                    var appIds = applicationsResult.Result.Select(app => app.Id);
                    var applicationOperationsRecord = (await AccessCheckerFacade.GetAccessOperationsStringAsync<Application, int>(
                            Db.Applications.AsNoTracking()
                                .Where(app => appIds.Contains(app.Id)))).ToDictionary(x =>
                        ApplicationMapper.MapToApplicationDto(x.Key), x => x.Value);

                    var result = await AppConverter
                        .ConvertToApplicationWithModifiersWithOldIdViewModelListAsync(applicationOperationsRecord, appIds);

                    var namesPropertiesByIdsDictionary =
                        await UsersService.GetUserNamesByIdsDictionary(result.Select(x => x.OwnerId));

                    foreach (var r in result.Where(r => r.OwnerId != null))
                    {
                        namesPropertiesByIdsDictionary.TryGetValue(r.OwnerId, out var userPair);
                        r.OwnerName = userPair;
                    }

                    return Ok(result);
                case StatusOperation.Exception:
                    return ResponseHelper.ErrorResponse(applicationsResult.Message,
                        StatusCodes.Status500InternalServerError);
                default:
                    throw new NotSupportedException(
                        $"Operation result with status {applicationsResult.Status} cannot be handled.");
            }
        }

        /// <summary>
        /// Returns the export view model of one application by its external Guid; authorization and
        /// lookup happen inside the service, and the cancellation token is passed through.
        /// </summary>
        public async Task<IActionResult> GetApplicationData([FromRoute] Guid id, CancellationToken cToken)
        {
            string currentUserId;
            using (TraceEventsLogger.DeriveTraceEventsLogScope("Load current user"))
            {
                currentUserId = await UsersService.GetCurrentUserIdAsync();
            }

            IOperationResult<ApplicationInfoExportViewModel> applicationResult;
            using (TraceEventsLogger.DeriveTraceEventsLogScope("Load application data"))
            {
                applicationResult = await ApplicationManagerService.GetApplicationByIdAsync(id, currentUserId, cToken);
            }

            // A switch expression maps the four known statuses; an unknown status throws instead
            // of returning a response.
            return applicationResult.Status switch
            {
                StatusOperation.NotFound => ResponseHelper.ErrorResponse(LocalizerShared["ApplicationIsNotFound"].ToString(),
                    StatusCodes.Status404NotFound),
                StatusOperation.AccessDenied => ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(),
                    StatusCodes.Status403Forbidden),
                StatusOperation.Exception => ResponseHelper.ErrorResponse(applicationResult.Message, StatusCodes.Status500InternalServerError),
                StatusOperation.Success => Ok(applicationResult.Result),
                _ => throw new NotSupportedException($"Operation result with status {applicationResult.Status} cannot be handled.")
            };
        }

        /// <summary>
        /// Builds the data sources, datasets and optionally fields an application may use, for the
        /// current user. Checks run in order: empty id gives 400, unknown application gives 404,
        /// failed access gives 403, each first writing a Failed security audit record; a successful
        /// build writes a Success record.
        /// </summary>
        protected async Task<IActionResult> GetApplicationRelatedDataAsync(Guid applicationId, bool includeFields, CancellationToken cToken = default)
        {
            // Guid.Empty is rejected before any database access, so a missing or unparsed route
            // value never reaches the lookup.
            if (applicationId == Guid.Empty)
            {
                await AuditService.AddSecurityAuditRecordAsync(
                    SecurityLoggableAction.GetApplicationRelatedData, ImportanceLevel.Info,
                    nameof(ApplicationDataSet), null, null, null, "Failed", "Id is not specified");
                return BadRequest(new { message = Localizer["IdIsNotSpecifiedError"].ToString() });
            }

            Application application;
            using (TraceEventsLogger.DeriveTraceEventsLogScope("Load application related data context"))
            {
                // Looked up by ExternalId, the public Guid; the integer Id of the found row is
                // what the later access checks and queries use. Directory is included because the
                // access step reads its DirectoryType.
                application = await Db.Applications.Include(a => a.Directory)
                    .FirstOrDefaultAsync(f => f.ExternalId == applicationId, cToken);
                if (application is null)
                {
                    await AuditService.AddSecurityAuditRecordAsync(
                        SecurityLoggableAction.GetApplicationRelatedData, ImportanceLevel.Info,
                        nameof(ApplicationDataSet),
                        null, null, null, "Failed", "Application is not found");
                    // JsonResult without its own status code keeps the status already set on the
                    // response, so the client receives 404 with the JSON body.
                    Response.StatusCode = StatusCodes.Status404NotFound;
                    return new JsonResult(new { message = Localizer["ApplicationIsNotFound"].ToString() });
                }
            }

            UserInfo userIdAndAdmin;
            using (TraceEventsLogger.DeriveTraceEventsLogScope("Check application related data access"))
            {
                // Initialises the per-request application data container for this application
                // before the access checks that follow.
                await ApplicationDataContainer.InitializeAsync(applicationId, cToken);
                // Cached user info supplies both the admin flag for the access decision and the
                // user id later used for field omission.
                userIdAndAdmin = await UsersService.GetCachedCurrentUserInfoAsync();

                var accessCheck = await AccessCheckerFacade.CheckAsync<Application, int>(application.Id, AllowOperationType.Read);
                // The && short-circuits, so IsDirectoryAccessibleAsPersonal is called only when
                // the directory type is Personal.
                var isAppInPersonalDirectory
                    = application.Directory.DirectoryType == DirectoryType.Personal && await AccessCheckerFacade.IsDirectoryAccessibleAsPersonal(application.Directory);

                if ((!accessCheck || !isAppInPersonalDirectory) && !userIdAndAdmin.IsAdmin)
                {
                    await AuditService.AddSecurityAuditRecordAsync(
                        SecurityLoggableAction.GetApplicationRelatedData, ImportanceLevel.Info,
                        nameof(ApplicationDataSet),
                        null, null, null, "Failed", "AccessDenied");
                    Response.StatusCode = StatusCodes.Status403Forbidden;
                    return new JsonResult(new { message = Localizer["AccessDenied"].ToString() });
                }
            }

            List<DataSet> dataSets;
            List<DataSource> dataSources;
            List<int> dataSetsIds;
            using (TraceEventsLogger.DeriveTraceEventsLogScope("Load related data sources and datasets"))
            {
                // Reads the datasets linked to the application through the ApplicationDataSets
                // link rows.
                dataSets = await Db.ApplicationDataSets
                    .Where(aset => aset.ApplicationId == application.Id)
                    .Include(aset => aset.DataSet).ThenInclude(set => set.Fields)
                    .Include(aset => aset.DataSet).ThenInclude(set => set.DataSource)
                    .Select(aset => aset.DataSet).ToListAsync();

                // Collects the data sources of the loaded datasets; each source becomes one entry
                // in the response.
                dataSources = dataSets.Select(set => set.DataSource).Distinct().ToList();

                // Calendar datasets skip the per-dataset Read check. They are added back
                // unchanged after the accessible ones, so they always stay in the list.
                var dss = dataSets.Where(x => x.Type == EtlTableType.Calendar).ToList();

                // Only non-calendar dataset ids go through the Read check, and only those that
                // pass come back.
                var accessibleDataSets = (await AccessCheckerFacade.GetAccessibleResourcesAsync<DataSet, int>(dataSets
                    .Where(x => x.Type != EtlTableType.Calendar).Select(ds => ds.Id), AllowOperationType.Read)).ToList();

                dataSets = accessibleDataSets.Concat(dss).ToList();

                // Finds every dataset id in the database that belongs to one of the collected data
                // sources; the next step keeps only datasets whose id is in that set.
                dataSetsIds = await Db.DataSets.Where(x => dataSources
                            .Select(s => s.Id).Contains(x.DataSourceId))
                    .Select(x => x.Id).ToListAsync();

                dataSets = dataSets.Where(x => dataSetsIds.Contains(x.Id)).ToList();
            }

            IEnumerable<int> omitFieldIds;
            using (TraceEventsLogger.DeriveTraceEventsLogScope("Apply dataset and field access restrictions"))
            {
                // Defaults to omitting nothing, so when no section access table is found every
                // field of the kept datasets is returned.
                omitFieldIds = Array.Empty<int>();
                var sectionAccessTableOperationResult = await SectionAccessTablesService.GetAsync(application.Id);
                // Field restriction applies only when the section access table lookup succeeds;
                // any other status leaves the default of no omitted fields.
                if (sectionAccessTableOperationResult.Status == StatusOperation.Success)
                {
                    var availableFields = dataSets.SelectMany(ds => ds.Fields)
                        .Select(field =>
                            new DataSetFieldDTO { Id = field.Id, ColumnAlias = field.ColumnAlias }).ToList();
                    // The service receives every field of the kept datasets and returns the subset
                    // this user may see.
                    var omitFieldsOperationResult =
                        await SectionAccessTablesService.RemoveOmitFieldsForUserAsync(userIdAndAdmin.UserId,
                            application.Id, availableFields);
                    // A failure while computing omissions ends the request with 500 and no audit
                    // record.
                    if (omitFieldsOperationResult.Status != StatusOperation.Success)
                    {
                        return ResponseHelper.ErrorResponse(LocalizerShared["ErrorGettingOmits"].ToString(),
                            StatusCodes.Status500InternalServerError);
                    }

                    var accessibleFields = omitFieldsOperationResult.Result;
                    // Omitted ids are the available ids minus the accessible ones; for example
                    // available {1, 2, 3} and accessible {1, 3} gives {2}.
                    omitFieldIds = availableFields.Select(field => field.Id).Except(accessibleFields.Select(availableField => availableField.Id)).ToArray();
                }
            }

            List<ApplicationRelatedDataSourceResponse> responseResult = new ();
            // A sorted list of display names and ids, used only for the audit record at the end;
            // sorting is by name, then id to break ties.
            var datasets = dataSets.Select(set => new { id = set.Id, name = NamingHelper.GetDataSetDisplayName(set.Name, set.Type) })
                    .OrderBy(set => set.name).ThenBy(set => set.id).ToList();
            ApplicationRelatedDataResponse response;
            using (TraceEventsLogger.DeriveTraceEventsLogScope("Build application related data response"))
            {
                // Every data source collected earlier gets an entry even if all its datasets were
                // removed by the access checks, in which case its DataSets list is empty.
                foreach (var dataSource in dataSources)
                {
                    // With includeFields, each dataset carries its non-omitted fields,
                    // non-geography ones first and then by alias; for example fields "loc"
                    // (geography), "b" and "a" come out as a, b, loc.
                    if (includeFields)
                    {
                        responseResult.Add(new ApplicationRelatedDataSourceResponse()
                        {
                            Id = dataSource.Id,
                            Name = dataSource.Name,
                            DataSourceType = dataSource.DataSourceType,
                            DataSets = dataSets
                                .Where(set => set.DataSourceId == dataSource.Id)
                                .Select(set => new ApplicationRelatedDataSetResponse
                                {
                                    Id = set.Id,
                                    Name = NamingHelper.GetDataSetDisplayName(set.Name, set.Type),
                                    IsDirect = set.IsDirect,
                                    Fields = set.Fields.Where(field => !omitFieldIds.Contains(field.Id))
                                        .Select(field => new ApplicationDataSetFieldResponse
                                        {
                                            FieldId = field.Id,
                                            FieldType = field.FieldType,
                                            Column = field.ColumnName,
                                            Alias = field.ColumnAlias,
                                            DataType = field.DataType
                                        })
                                        .OrderByDescending(field => field.DataType != DataSetFieldDataType.Geography).ThenBy(field => field.Alias)
                                        .ToList()
                                }).ToList()
                        });
                        // Skips the fieldless variant below, so each data source is added exactly
                        // once.
                        continue;
                    }

                    // Without includeFields the dataset entries carry only id, display name and
                    // the IsDirect flag.
                    responseResult.Add(new ApplicationRelatedDataSourceResponse()
                    {
                        Id = dataSource.Id,
                        Name = dataSource.Name,
                        DataSourceType = dataSource.DataSourceType,
                        DataSets = dataSets
                            .Where(set => set.DataSourceId == dataSource.Id)
                            .Select(set => new ApplicationRelatedDataSetResponse
                            {
                                Id = set.Id,
                                Name = NamingHelper.GetDataSetDisplayName(set.Name, set.Type),
                                IsDirect = set.IsDirect
                            }).ToList()
                    });
                }

                // The response pairs the built data with the user's allowed-operations string for
                // the application itself.
                response = new ApplicationRelatedDataResponse()
                {
                    AccessModifiers = new ResourceModifierViewModel()
                    {
                        Self = await AccessCheckerFacade.GetAccessOperationsStringAsync<Application, int>(application.Id, cToken)
                    },
                    Data = responseResult
                };
            }

            using (TraceEventsLogger.DeriveTraceEventsLogScope("Write application related data audit"))
            {
                // Writes the dataset names and ids as comma-separated lists in the same sorted
                // order; datasets "Sales" (4) and "Orders" (9) are recorded as "Orders, Sales" and
                // "9, 4".
                await AuditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.GetApplicationRelatedData,
                    ImportanceLevel.Info, nameof(ApplicationDataSet), string.Join(", ", datasets.Select(set => set.name)),
                    string.Join(", ", datasets.Select(set => set.id)), null, "Success",
                    "Application related data received");
            }

            return new JsonResult(response);
        }

        /// <summary>
        /// Updates an application from the posted view model. On success it builds a fresh info
        /// view model from the updated entity and returns it with a localized success message and
        /// the entity type name.
        /// </summary>
        protected async Task<IActionResult> ChangeApplication([FromBody] ApplicationViewModel applicationViewModel,
            [FromRoute] Guid id)
        {
            using (TraceEventsLogger.DeriveTraceEventsLogScope(
                       "ApplicationsApiControllerBase.ChangeApplication"))
            {
                string userId;
                using (TraceEventsLogger.DeriveTraceEventsLogScope("Load current user"))
                {
                    userId = await UsersService.GetCurrentUserIdAsync();
                }

                IOperationResult<Application> updatedApplication;
                using (TraceEventsLogger.DeriveTraceEventsLogScope("Update application"))
                {
                    updatedApplication =
                        await ApplicationManagerService.UpdateApplicationAsync(userId, id, applicationViewModel);
                }

                // Statuses map as in the other handlers; the success branch is the only one that
                // does further work.
                switch (updatedApplication.Status)
                {
                    case StatusOperation.NotFound:
                        return ResponseHelper.ErrorResponse(LocalizerShared["ApplicationIsNotFound"].ToString(),
                            StatusCodes.Status404NotFound);
                    case StatusOperation.AccessDenied:
                        return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(),
                            StatusCodes.Status403Forbidden);
                    case StatusOperation.Success:
                    {
                        ApplicationInfoExportViewModel applicationResult;
                        using (TraceEventsLogger.DeriveTraceEventsLogScope("Build updated application response"))
                        {
                            // Built from the entity returned by the update, so the response shows
                            // the saved state rather than the submitted view model.
                            applicationResult =
                                await ApplicationManagerService.CreateApplicationInfoViewModel(userId,
                                    updatedApplication.Result);
                        }

                        return Ok(new SuccessWithDataResponse<ApplicationInfoExportViewModel>(
                            Localizer["ApplicationWasEditedSuccessfully"].ToString(),
                            nameof(Application),
                            applicationResult));
                    }
                    case StatusOperation.Exception:
                        return ResponseHelper.ErrorResponse(updatedApplication.Message,
                            StatusCodes.Status500InternalServerError);
                    default:
                        throw new NotSupportedException(
                            $"Operation result with status {updatedApplication.Status} cannot be handled.");
                }
            }
        }

        /// <summary>
        /// Deletes an application by its external Guid. Unlike the other handlers it does not load
        /// the current user id and passes only the id to the service, which reports not found,
        /// access denied, success or exception.
        /// </summary>
        public async Task<IActionResult> DeleteApplicationAsync([FromRoute] Guid id)
        {
            using (TraceEventsLogger.DeriveTraceEventsLogScope(
                       "ApplicationsApiControllerBase.DeleteApplicationAsync"))
            {
                IOperationResult deleteResult;
                using (TraceEventsLogger.DeriveTraceEventsLogScope("Delete application"))
                {
                    deleteResult = await ApplicationManagerService.DeleteApplicationAsync(id);
                }

                // Success returns a plain localized message with no data, since nothing remains to
                // return after deletion.
                return deleteResult.Status switch
                {
                    StatusOperation.NotFound => ResponseHelper.ErrorResponse(
                        LocalizerShared["ApplicationIsNotFound"].ToString(), StatusCodes.Status404NotFound),
                    StatusOperation.AccessDenied => ResponseHelper.ErrorResponse(
                        LocalizerShared["AccessDenied"].ToString(), StatusCodes.Status403Forbidden),
                    StatusOperation.Success => Ok(new SuccessResponse(
                        Localizer["ApplicationWasDeletedSuccessfully"].ToString())),
                    StatusOperation.Exception => ResponseHelper.ErrorResponse(deleteResult.Message,
                        StatusCodes.Status500InternalServerError),
                    _ => throw new NotSupportedException(
                        $"Operation result with status {deleteResult.Status} cannot be handled.")
                };
            }
        }
    }
}
