/*
 * Coordinates application operations by handing the core work to the application service and then,
 * once a call succeeds, updating the resource registry (marking entries modified or deleting them)
 * and writing audit events. Read and duplicate requests first pass through access-checker facade
 * checks, and a denial can produce its own audit entry. The type holds no mutable state of its
 * own; every method works only through the dependencies injected in the constructor. Failures from
 * the application service are returned as they are or rewrapped into the caller's result type, so
 * nothing is marked or audited for them. Bulk methods mark or delete registry entries only for the
 * applications the service reports as handled.
 */
using ZaldeTec.Database.Models.Enums;
using AutoMapper;
using Microsoft.AspNetCore.Http;
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.DatabaseContext;
using ZaldeTec.DatabaseContext.Extensions;
using ZaldeTec.DTOs.ApplicationDTOs;
using ZaldeTec.DTOs.ExportsDTOs;
using ZaldeTec.DTOs.ExportsDTOs.DataExportDTOs;
using ZaldeTec.Exceptions;
using ZaldeTec.Exceptions.BadRequest;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.ResourcesAuth;
using ZaldeTec.Services.Access.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.ResourceServices;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.Application.AdminPageViewModels;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.Directory;
using System.Security.Claims;
using ZaldeTec.Models.Extensions;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Core.Types;
using System.Text.Json;
using ZaldeTec.DatabaseContext.Utils;
using ZaldeTec.ViewModels.Application.ApplicationImportViewModels;
using ZaldeTec.Resources;
using ZaldeTec.ExternalUserImport;

namespace ZaldeTec.Services.ApplicationServices
{
    public sealed class ApplicationManagerService
    {
        /// <summary>
        /// Does the actual create, read, update, publish, duplicate, import and export work that
        /// most public methods here delegate to.
        /// </summary>
        private readonly IApplicationService _applicationService;
        private readonly IAdminAccessRelationshipsService _adminAccessService;
        /// <summary>
        /// Keeps the resource registry in step with application changes and answers the per-user
        /// access questions used in GetResourceModifierAsync.
        /// </summary>
        private readonly ResourceServiceProxy _resourceService;
        /// <summary>
        /// Receives every success and denial event; most calls here also pass the HTTP context
        /// accessor along with the event.
        /// </summary>
        private readonly IAuditService _auditService;
        /// <summary>
        /// Used only in GetApplicationByIdAsync, to look up a chart dataset row directly.
        /// </summary>
        private readonly ZaldeTecDatabaseContext _db;
        private readonly IUsersService _usersService;
        private readonly IMapper _mapper;
        private readonly IHttpContextAccessor _httpContextAccessor;
        /// <summary>
        /// Runs the permission checks for reading and duplicating; a result whose Success is false
        /// is returned to the caller or answered with a denial audit.
        /// </summary>
        private readonly IAccessCheckerFacade _accessCheckerFacade;
        private readonly DirectoriesService _directoriesService;
        private readonly RestrictionsService _restrictionsService;
        private readonly IAdminAccessRelationshipsService _accessService;
        private readonly IFilesService _filesService;
        private readonly IApplicationRepository _appRepo;
        private readonly IRelatedEntitiesService _relatedEntitiesService;

        /// <summary>
        /// Stores the injected dependencies. The two IAdminAccessRelationshipsService parameters
        /// are kept in separate fields even though they share a type.
        /// </summary>
        public ApplicationManagerService(ZaldeTecDatabaseContext dbContext, 
        IMapper mapper, IApplicationService applicationService,
        IAdminAccessRelationshipsService adminAccessService, 
        ResourceServiceProxy resourceService, IAuditService auditService,
        IUsersService usersService, IHttpContextAccessor httpContextAccessor,
        DirectoriesService directoriesService, RestrictionsService restrictionsService, 
        IAdminAccessRelationshipsService accessService,
        IAccessCheckerFacade accessCheckerFacade,
        IFilesService filesService,
        IApplicationRepository appRepo,
        IRelatedEntitiesService relatedEntitiesService)
        {
            _db = dbContext;
            _mapper = mapper;
            _applicationService = applicationService;
            _adminAccessService = adminAccessService;
            _resourceService = resourceService;
            _auditService = auditService;
            _usersService = usersService;
            _httpContextAccessor = httpContextAccessor;
            _accessCheckerFacade = accessCheckerFacade;
            _filesService = filesService;
            _directoriesService = directoriesService;
            _restrictionsService = restrictionsService;
            _accessService = accessService;
            _appRepo = appRepo;
            _relatedEntitiesService = relatedEntitiesService;
        }

        /// <summary>
        /// Straight pass-through: unlike the update paths, it records no audit event and does not
        /// touch the resource registry.
        /// </summary>
        public async Task<IOperationResult<Application>> CreateApplicationAsync(ApplicationViewModel applicationModel, string userId, string createdBy)
        {
            return await _applicationService.CreateApplicationAsync(applicationModel, userId, createdBy);
        }
        /// <summary>
        /// A failed update is returned unchanged and unaudited; only a successful update logs a
        /// Change event, with the updated application as its subject.
        /// </summary>
        public async Task<IOperationResult<Application>> UpdateApplicationAsync(string userId, Guid applicationId, ApplicationViewModel applicationViewModel)
        {
            var result = await _applicationService.UpdateApplicationAsync(userId, applicationId, applicationViewModel);

            if (!result.Success)
                return result;

            _auditService.LogEvent(_httpContextAccessor, result.Object, UserAction.Change);

            return result;
        }

        public async Task<IOperationResult<Application>> UpdateApplicationMetadataAsync(string userId, Guid applicationId, ApplicationViewModel applicationViewModel)
        {
            // Same service call as UpdateApplicationAsync, plus a trailing true argument; the rest
            // of the path, including the Change audit, is identical.
            var result = await _applicationService.UpdateApplicationAsync(userId, applicationId, applicationViewModel, true);
            if (!result.Success)
                return result;

            _auditService.LogEvent(_httpContextAccessor, result.Object, UserAction.Change);

            return result;
        }

        /// <summary>
        /// Pass-through; request may be null, and it is forwarded that way.
        /// </summary>
        public async Task<IOperationResult<List<ApplicationDto>>> GetApplicationsByDirectoryIdAsync(ClaimsPrincipal user, int directoryId, DirectoryApplicationsRequest request = null)
        {
            return await _applicationService.GetApplicationsByDirectoryIdAsync(user, directoryId, request);
        }

        public async Task<IEnumerable<Directory>> GetApplicationsTreeAsync(ClaimsPrincipal user)
        {
            return await _applicationService.GetApplicationsTreeAsync(user);
        }
        /// <summary>
        /// Access is checked on the application's containing directory rather than on the
        /// application itself, then on a chart dataset. Both checks run before the View audit and
        /// before the view model is built, so a denied caller leaves a denial audit instead of a
        /// View event.
        /// </summary>
        public async Task<IOperationResult<ApplicationInfoExportViewModel>> GetApplicationByIdAsync(Guid id, string userId, CancellationToken cToken = default)
        {
            var result = await _applicationService.GetApplicationInfoByIdAsync(id, userId);

            if (!result.Success)
                return new OperationResult<ApplicationInfoExportViewModel>(result.Error);

            var app = result.Object;

            // The Directory navigation must be populated by GetApplicationInfoByIdAsync, since its
            // Id is read at once.
            var directory = app.Directory;

            var operationResult = await _accessCheckerFacade.GetOperationResultFromCheckAsync(userId,
                                                               directory.Id, ResourceType.Directory,
                                                               ZaldeTecOperations.Read, cToken);

            if (!operationResult.Success)
            {
                var deniedResult = await GetAccessDeniedOperationResultWithAuditAsync(AuditObjectName.Application, app);
                return new OperationResult<ApplicationInfoExportViewModel>(deniedResult.Error);
            }

            // Runs only when the application has chart datasets. It checks Read on a single
            // dataset: the first row the query returns whose id matches any chart's DatasetId.
            // With charts using datasets 5 and 9, only one of the two is checked.
            if (app.ChartDatasets.Any())
            {
                var ds = _db.Dataset.FirstOrDefault(x => app.ChartDatasets.Any(cd => cd.DatasetId == x.Id)!);

                // The cast reads Id through the IResource<int> interface.
                operationResult = await _accessCheckerFacade.GetOperationResultFromCheckAsync(userId, ((IResource<int>)ds).Id, 
                                                                         ResourceType.Dataset, ZaldeTecOperations.Read, cToken);
                if (!operationResult.Success)
                {
                    // The denied dataset is wrapped in a one-element array so the IEnumerable
                    // overload of the denial helper can audit it.
                    var deniedResult = await GetAccessDeniedOperationResultWithAuditAsync(AuditObjectName.Dataset, new IResource<int>[] { ds });
                    return new OperationResult<ApplicationInfoExportViewModel>(deniedResult.Error);
                }
            }

            // The View event is logged only after both checks pass.
            _auditService.LogEvent(_httpContextAccessor, app, UserAction.View);

            // Builds the permission descriptor and the info model through
            // CreateApplicationInfoViewModel.
            var model = await CreateApplicationInfoViewModel(userId, app);

            return new OperationResult<ApplicationInfoExportViewModel>(model);
        }

        /// <summary>
        /// The service returns the deleted application, or null. The registry entry is removed only
        /// when it is non-null, and either way the method returns a plain new OperationResult, so
        /// the caller cannot tell a missing application from a deleted one.
        /// </summary>
        public async Task<IOperationResult> DeleteApplicationAsync(Guid applicationId)
        {
            var app = await _applicationService.DeleteApplicationAsync(applicationId);

            if (app != null)
            {
                await _resourceService.DeleteResourceAsync(ResourceType.Application, app.Id.ToString());
            }

            return new OperationResult();
        }

        /// <summary>
        /// Computes the caller's permission descriptor for the application first, then lets the
        /// application service build the info model from the application and that descriptor.
        /// </summary>
        public async Task<ApplicationInfoExportViewModel> CreateApplicationInfoViewModel(string userId, Models.Application application)
        {
            ResourceModifierViewModel resourceModifier = await GetResourceModifierAsync(userId, application);
            return await _applicationService.CreateApplicationInfoViewModelAsync(application, resourceModifier);
        }

        /// <summary>
        /// The branch tests result.Object, not Success, so any result without an application is
        /// returned as it is. When an application comes back, its registry entry is marked modified
        /// and a Read audit event is logged.
        /// </summary>
        public async Task<IOperationResult> SaveApplicationRelatedDataAsync(ApplicationRelatedDataViewModel applicationParameters, string userId, bool isAdmin, CancellationToken cToken = default)
        {
            var result = await _applicationService.SaveApplicationRelatedDataAsync(applicationParameters, userId, isAdmin);

            if (result.Object == null)
                return result;

            var application = result.Object;

            await _resourceService.MarkResourceAsModifiedAsync(ResourceType.Application, application.Id.ToString(), cToken);

            _auditService.LogEvent(_httpContextAccessor, application, UserAction.Read);

            return result;
        }

        /// <summary>
        /// Duplication proceeds only when CheckAccessToDuplicateApplicationAsync passes. Its
        /// successful result carries no application and is used only as a gate. The copy goes into
        /// model.DestDirectoryId with the given name, description and cache settings.
        /// </summary>
        public async Task<IOperationResult<Models.Application>> DuplicateApplicationAsync(DuplicatingApplicationViewModel model, string userId,
            bool isAdmin, CancellationToken cToken = default)
        {
            var sourceSaveResult = await CheckAccessToDuplicateApplicationAsync(model, userId, isAdmin, cToken);
            if (!sourceSaveResult.Success)
            {
                return sourceSaveResult;
            }

            var result = await _applicationService.DuplicateApplicationAsync(model.SourceApplicationId, model.DestDirectoryId, 
                                                                             model.Name, userId, model.Description, model.CacheSettings);
            

            // AsGenericResult converts the service result into the Application-typed result this
            // method returns.
            if (!result.Success)
                return result.AsGenericResult<Models.Application>();

            var application = result.Object;

            // The new copy is marked modified in the registry and audited as a Duplicate, in that
            // order.
            await _resourceService.MarkResourceAsModifiedAsync(ResourceType.Application, application.Id.ToString(), cToken);
            _auditService.LogEvent(_httpContextAccessor, application, UserAction.Duplicate); 

            return result.AsGenericResult<Models.Application>();
        }

        /// <summary>
        /// On success the published application is marked modified without a cancellation token and
        /// audited as Publish. On failure the service result is returned untouched.
        /// </summary>
        public async Task<IOperationResult<Models.Application>> PublishApplicationAsync(string userId,
                                                                                         ApplicationPublishViewModel applicationPublishInput,
                                                                                         bool isAdminApi = false)
        {

            IOperationResult<Models.Application> result = await _applicationService.PublishApplicationAsync(userId, applicationPublishInput, isAdminApi);

            if (!result.Success)
                return result;

            Models.Application application = result.Object;

            await _resourceService.MarkResourceAsModifiedAsync(ResourceType.Application, application.Id.ToString());

            _auditService.LogEvent(_httpContextAccessor, application, UserAction.Publish);

            return result;
        }
        /// <summary>
        /// Pass-through to the application service with the cancellation token.
        /// </summary>
        public async Task<IOperationResult<IEnumerable<Visualization>>> GetVisualizationsByApplicationId(Guid applicationId, CancellationToken cancellationToken = default)
        {
            return await _applicationService.GetVisualizationsByApplicationIdAsync(applicationId, cancellationToken);
        }
        /// <summary>
        /// The service publishes the given applications and directories in one call. Then each
        /// returned application is marked modified and audited one at a time, in the order the
        /// service returns them.
        /// </summary>
        public async Task<IOperationResult<List<Models.Application>>> PublishApplicationsAsync(string userId,
                                                                                                List<Guid> applicationIds,
                                                                                                List<int> dirrectoryIds,
                                                                                                bool overrideApplication,
                                                                                                bool isAdminApi = false)
        {
            var result = await _applicationService.PublishApplicationsAsync(userId, applicationIds, dirrectoryIds, overrideApplication, isAdminApi);
            if (!result.Success)
                return new OperationResult<List<Models.Application>>(result.Error);

            foreach (var application in result.Object)
            {
                await _resourceService.MarkResourceAsModifiedAsync(ResourceType.Application, application.Id.ToString());
                _auditService.LogEvent(_httpContextAccessor, application, UserAction.Publish);
            }

            return result;
        }

        /// <summary>
        /// Pass-through to the application service.
        /// </summary>
        public async Task<IOperationResult<AdminApplicationRelatedDto>> GetAdminApplicationRelatedModelAsync(Guid applicationId)
        {
            return await _applicationService.GetAdminApplicationRelatedModelAsync(applicationId);
        }

        /// <summary>
        /// Builds the permission descriptor: Self holds the operations the user may perform on this
        /// application, and Children maps each child kind to a letter string. Dashboard, theme and
        /// visualization get "C" when the user may create that kind, else "". The awaits inside the
        /// initializer run in the order written. application.Directory must be loaded, because its
        /// type, owner and lock flag are read.
        /// </summary>
        private async Task<ResourceModifierViewModel> GetResourceModifierAsync(string userId, Application application, CancellationToken cToken = default)
        {
            // Worked example: in the user's own unlocked personal directory with model Read, model
            // is "CRU" and mapData "RU". In a shared directory with model Read but no Update,
            // model is "R" and mapData "". Without model Read, model is "" whatever the directory.
            ResourceModifierViewModel resourceModifier = new ResourceModifierViewModel
            {
                Self = await _resourceService.GetAccessOperationsResourceById(userId, ResourceType.Application, application.Id.ToString(), cToken),
                Children = new Dictionary<string, string>
                    {
                    { "dashboard", await _resourceService.IsResourceCreationAccessible(userId, ResourceType.Dashboard, cToken) ? "C" : string.Empty },
                    { "model", await _resourceService.IsResourceAccessible(userId, ResourceType.Model, application.Id.ToString(), ZaldeTecOperations.Read, cToken)
                        ? (application.Directory.DirectoryType == DirectoryType.Personal && application.Directory.OwnerId == userId && !application.Directory.Locked ? "CRU" :
                        (await _resourceService.IsResourceAccessible(userId, ResourceType.Model, application.Id.ToString(), ZaldeTecOperations.Update,
                            cToken) ? "RU" : "R")) : string.Empty },
                    { "mapData", application.Directory.DirectoryType == DirectoryType.Personal && application.Directory.OwnerId == userId && !application.Directory.Locked ? "RU" : "" },
                    { "theme", await _resourceService.IsResourceCreationAccessible(userId, ResourceType.Theme, cToken) ? "C" : string.Empty },
                    { "visualization", await _resourceService.IsResourceCreationAccessible(userId, ResourceType.Visualization, cToken)? "C" : string.Empty }
                    }
            };
            return resourceModifier;
        }

        /// <summary>
        /// Registry entries are removed in one bulk call, and only for the applications the service
        /// reports as deleted. A null or empty list skips that call.
        /// </summary>
        public async Task<IOperationResult> BulkDeleteApplicationsAsync(List<Guid> applicationIds)
        {
            var deletedApps = await _applicationService.BulkDeleteApplicationAsync(applicationIds);

            if (deletedApps != null && deletedApps.Any())
            {
                await _resourceService.BulkDeleteResourcesAsync(ResourceType.Application, deletedApps.Select(x => x.Id.ToString()));
            }

            return new OperationResult();
        }

        /// <summary>
        /// Any() is called on the service result directly, so the service must return a non-null
        /// sequence. Only the moved applications are marked modified, in one bulk call.
        /// </summary>
        public async Task<IOperationResult> BulkMoveApplicationsAsync(IEnumerable<Guid> applicationIds, int destDirectoryId)
        {
            var movedApps = await _applicationService.BulkMoveApplicationsAsync(applicationIds, destDirectoryId);

            if (movedApps.Any())
            {
                await _resourceService.BulkMarkResourceAsModifiedAsync(ResourceType.Application, movedApps.Select(x => x.Id.ToString()));
            }

            return new OperationResult();
        }
        /// <summary>
        /// Each user's default application directory is fetched and keyed by OwnerId, so the
        /// service can pick a destination for each user. ToDictionary throws if two directories
        /// share an owner.
        /// </summary>
        public async Task<IOperationResult> BulkDuplicateApplicationsAsync(List<Guid> applicationIds, List<string> userIds, bool isAdminApi)
        {
            var dirRes = await _directoriesService.BulkGetDefaultApplicationDirectoriesAsync(userIds, CancellationToken.None);
            var results = await _applicationService.BulkDuplicateApplicationAsync(applicationIds, userIds, dirRes.ToDictionary(x => x.OwnerId));

            // Failed entries are skipped without notice. The method returns a plain new
            // OperationResult whether or not any duplicate succeeded.
            var duplicatedApps = results.Where(x => x.Value.Success);

            foreach(var dupApp in duplicatedApps)
            {
                // Each successful copy is marked modified and audited as a Duplicate.
                await _resourceService.MarkResourceAsModifiedAsync(ResourceType.Application, dupApp.Value.Object.Id.ToString());
                _auditService.LogEvent(_httpContextAccessor, dupApp.Value.Object, UserAction.Duplicate);
            }

            return new OperationResult();
        }

        /// <summary>
        /// Fetches the export data using the owner ids, application ids, admin flag, page type and
        /// operation type from the options DTO. The Export audit includes dto.MetadataFileName.
        /// Each exported application is then wrapped in an ExportedApplicationDataDto for the
        /// result.
        /// </summary>
        public async Task<IOperationResult<IEnumerable<ExportedApplicationDataDto>>> GetApplicationsExportDataAsync(ApplicationsDataExportOptionsDto dto, ExportEnvironmentDto environmentDto = null, CancellationToken cToken = default)
        {
            var result = await _applicationService.GetApplicationsExportDataAsync(dto.OwnerIds, dto.ApplicationIds, dto.IsAdminApi, dto.AdminPageType, dto.OperationType);

            if (!result.Success)
                return new OperationResult<IEnumerable<ExportedApplicationDataDto>>(result.Error);

            var exportViewModel = result.Object;

            _auditService.LogEvent(_httpContextAccessor, exportViewModel.Applications, UserAction.Export, null, dto.MetadataFileName);

            return new OperationResult<IEnumerable<ExportedApplicationDataDto>>(exportViewModel.Applications.Select(x => new ExportedApplicationDataDto(x)));
        }

        /// <summary>
        /// Older overload, kept by the Obsolete attribute, whose message names the DTO-based
        /// GetApplicationsExportDataAsync as its replacement.
        /// </summary>
        [Obsolete("Метод пока что используется для спец апи. Вместо него использовать новый метод: GetApplicationsExportDataAsync")]
        public async Task<IOperationResult<(ApplicationsExportViewModel, List<string>)>> GetApplicationsExportDataAsync(string userId, IEnumerable<Guid> applicationIds, bool needDataSourceExport, bool needSecurityRulesExport, bool isAdminApi, AdminPageType pageType, AllowOperationType operationType)
        {
            // The service returns a pair: the export view model and a list of strings. The pair is
            // passed back unchanged, and only the applications in its first item are audited.
            var result = await _applicationService.GetApplicationsExportDataAsync(userId, applicationIds, needDataSourceExport, needSecurityRulesExport, isAdminApi, pageType, operationType);

            if (!result.Success)
                return result.AsGenericResult<(ApplicationsExportViewModel, List<string>)>();

            var exportViewModel = result.Object.Item1;

            _auditService.LogEvent(_httpContextAccessor, exportViewModel.Applications, UserAction.Export);

            return new OperationResult<(ApplicationsExportViewModel, List<string>)>(result.Object);
        }

        /// <summary>
        /// A failed page response is returned unaudited. On success only the rows on the current
        /// page are audited as viewed.
        /// </summary>
        public async Task<IOperationResult<PagedList<AdminPageApplicationDto>>> GetPagedApplicationsAsync(ApplicationPageRequest request, CancellationToken cancellationToken = default)
        {
            var pageResponse = await _applicationService.GetPagedApplicationsAsync(request, cancellationToken);

            if (!pageResponse.Success)
            {
                return pageResponse;
            }

            _auditService.LogEvent(_httpContextAccessor, pageResponse.Object.List.Data, UserAction.View);

            return pageResponse;
        }

        /// <summary>
        /// Import work happens entirely in the application service. On success the imported object
        /// is audited as Import, with the source file name attached.
        /// </summary>
        public async Task<IOperationResult> ImportApplicationsAsync(List<AppImportInfo> applications, ApplicationsExportViewModel applicationsExportView, bool needDataSourceExport, bool exportSecurityRules, string fileName, AdminPageType pageType, AllowOperationType operationType, CancellationToken cToken)
        {
            var result = await _applicationService.ImportApplicationsAsync(applications, applicationsExportView, needDataSourceExport, exportSecurityRules, pageType, operationType, cToken);

            if (!result.Success)
                return result;

            _auditService.LogEvent(_httpContextAccessor, result.Object, UserAction.Import, null, fileName);

            return result;
        }

        /// <summary>
        /// Admin path: it skips CheckAccessToDuplicateApplicationAsync and duplicates straight
        /// away, recording the admin's id as the creating user. Marking and auditing match the user
        /// path.
        /// </summary>
        public async Task<IOperationResult<Models.Application>> AdminPageDuplicateApplicationAsync(AdminDuplicatingApplicationViewModel model, 
            string adminUserId, CancellationToken cToken = default)
        {

            var result = await _applicationService.DuplicateApplicationAsync(model.SourceApplicationId, model.DestDirectoryId, 
                                                                             model.Name, adminUserId, model.Description, model.CacheSettings);

            if (!result.Success)
                return result.AsGenericResult<Models.Application>();

            var application = result.Object;
            await _resourceService.MarkResourceAsModifiedAsync(ResourceType.Application, application.Id.ToString(), cToken);
            _auditService.LogEvent(_httpContextAccessor, application, UserAction.Duplicate);

            return result.AsGenericResult<Models.Application>();
        }

        /// <summary>
        /// Always passes true as the admin flag, and passes the user id from the model rather than
        /// adminUserId.
        /// </summary>
        public async Task<IOperationResult<DuplicateApplicationOptionsDTO>> GetAdminPageDuplicateApplicationsOptionsAsync(AdminDuplicatingApplicationViewModel model, 
            string adminUserId, CancellationToken cToken = default)
        {
            return await _applicationService.GetDuplicateApplicationOptionsAsync(model.SourceApplicationId, model.UserId, true);
        }

        /// <summary>
        /// Passes the caller's isAdmin flag, but the user id comes from model.UserId, not from the
        /// userId parameter.
        /// </summary>
        public async Task<IOperationResult<DuplicateApplicationOptionsDTO>> GetDuplicateApplicationOptionsAsync(DuplicatingApplicationViewModel model,
            string userId, bool isAdmin, CancellationToken cToken = default)
        {
            return await _applicationService.GetDuplicateApplicationOptionsAsync(model.SourceApplicationId, model.UserId, isAdmin);
        }

        /// <summary>
        /// Runs the checks in a fixed order and returns on the first failure: Create on the
        /// destination directory, the source application's existence, Read on the source,
        /// customization Create, the ownership rule, then dataset customization. Passing all of
        /// them yields an empty result with no application.
        /// </summary>
        public async Task<IOperationResult<Models.Application>> CheckAccessToDuplicateApplicationAsync(DuplicatingApplicationViewModel model , 
            string userId, bool isAdmin, CancellationToken cToken = default)
        {
            var destDirResult = await _accessCheckerFacade.GetOperationResultFromCheckAsync(userId,
                                                                destinationDirId: model.DestDirectoryId,
                                                                destResourceType: ResourceType.Directory,
                                                                destOperation: ZaldeTecOperations.Create, cToken);

            // The destination directory result is kept, because its Directory.OwnerId feeds the
            // ownership check further down.
            if (!destDirResult.Success)
                return new OperationResult<Models.Application>(destDirResult.Error);

            var sourceAppResult = await _applicationService.GetApplicationByIdAsync(model.SourceApplicationId, userId);

            // A missing source application returns a fixed localization key instead of the
            // service's own error.
            if (!sourceAppResult.Success)
                return new OperationResult<Models.Application>($"country_page.app_not_found_by_id");

            var sourceApp = sourceAppResult.Object;

            var operationResult = await _accessCheckerFacade.GetOperationResultFromCheckAsync(userId, 
                                                               objectId: sourceApp.Id.ToString(),
                                                               objectResourceType: ResourceType.Application,
                                                               objectOperation: ZaldeTecOperations.Read, cToken);
            if (!operationResult.Success)
                return new OperationResult<Models.Application>(operationResult.Error);

            var customRestriction = await  _relatedEntitiesService.GetCustomarizedObjectAsync(model.SourceApplicationId, 
                                                                     RelatedEntitiesType.Application);

            var metadataRestriction = await _relatedEntitiesService.GetMetadataObjectAsync(model.SourceApplicationId, 
                                                                     RelatedEntitiesType.Application);

            // The customization Create check applies only when the application has customized
            // appenders and its metadata does not set GlobalRestrict. metadataRestriction.Data is
            // dereferenced whenever appenders exist, so the metadata object must exist in that
            // case.
            if (customRestriction is not null && customRestriction.CustomizedAppenders.Any() && !metadataRestriction.Data.GlobalRestrict)
            {
              
                operationResult = await _accessCheckerFacade.GetOperationResultFromCheckAsync(userId, 
                                                                objectId: customRestriction.AppenderId.ToString(),
                                                                objectResourceType: ResourceType.Customization,
                                                                objectOperation: ZaldeTecOperations.Create, cToken);
                if (!operationResult.Success)
                    return new OperationResult<Models.Application>(operationResult.Error);
            }

            // CheckOwner takes the user, the admin flag, a literal true, the source directory's
            // type and owner, and the destination directory's owner; a false result means the
            // ownership rule failed.
            var checkResult = ResourceHelper.CheckOwner(userId,isAdmin, true, sourceApp.Directory!.DirectoryType,
                                          sourceApp.Directory.OwnerId, destDirResult.Object.Directory.OwnerId);

            // Among the failures in this method, only the ownership failure writes a denial audit;
            // the others return without one.
            if (!checkResult)
            {
                return await GetAccessDeniedOperationResultWithAuditAsync(AuditObjectName.Application, sourceApp);
            }

            // Dataset customization is looked up with the source application's id and the Dataset
            // entity type. It uses the same appenders and GlobalRestrict rule as the application
            // check above.
            if (sourceApp.ChartDatasets.Any())
            {
                var datasetCustomRestriction = await _relatedEntitiesService.GetCustomarizedObjectAsync(model.SourceApplicationId, 
                                                                         RelatedEntitiesType.Dataset);

                var datasetMetadataRestriction = await _relatedEntitiesService.GetMetadataObjectAsync(model.SourceApplicationId,
                                                                         RelatedEntitiesType.Dataset);

                if (datasetCustomRestriction is not null && datasetCustomRestriction.CustomizedAppenders.Any() && !datasetMetadataRestriction.Data.GlobalRestrict)
                {
                    var saveResult = await _accessCheckerFacade.GetOperationResultFromCheckAsync(userId,
                                                                    objectId: datasetCustomRestriction.AppenderId.ToString(),
                                                                    objectResourceType: ResourceType.Customization,
                                                                    objectOperation: ZaldeTecOperations.Create, cToken);

                    if(!saveResult.Success)
                    {
                        // The facade result is converted into the Application-typed result this
                        // method returns.
                        return saveResult.AsGenericResult<Models.Application>();

                    }
                }
            }
            return new OperationResult<Models.Application>();
        }

        /// <summary>
        /// Applies the dataset customization rule for the user in model.UserId. When the rule
        /// applies, the facade's result is returned as it is; otherwise an empty result is
        /// returned.
        /// </summary>
        private async Task<IOperationResult> CheckAccessToDuplicateDatasetAsync(DuplicatingApplicationViewModel model, Models.Application sourceApplication, CancellationToken cToken)
        {
            var customRestriction = await _relatedEntitiesService.GetCustomarizedObjectAsync(model.SourceApplicationId, 
                                                                     RelatedEntitiesType.Dataset);

            var metadataRestriction = await _relatedEntitiesService.GetMetadataObjectAsync(model.SourceApplicationId,
                                                                     RelatedEntitiesType.Dataset);

            if (customRestriction is not null && customRestriction.CustomizedAppenders.Any() && !metadataRestriction.Data.GlobalRestrict)
            {
                var operationResult = await _accessCheckerFacade.GetOperationResultFromCheckAsync(model.UserId,
                                                                objectId: customRestriction.AppenderId.ToString(),
                                                                objectResourceType: ResourceType.Customization,
                                                                objectOperation: ZaldeTecOperations.Create, cToken);

                return operationResult;
            }

            return new OperationResult();
        }
        /// <summary>
        /// Builds an AccessDenied result and logs two events: the denial against the object name,
        /// then a View event for the application. No await occurs, so the returned task is already
        /// complete.
        /// </summary>
        private async Task<IOperationResult<Models.Application>> GetAccessDeniedOperationResultWithAuditAsync(string objectName, Models.Application app)
        {
            var operationResult = new OperationResult<Models.Application>(AuditErrorMessage.AccessDenied);

            _auditService.LogEvent(_httpContextAccessor, objectName, operationResult.Error);
            _auditService.LogEvent(_httpContextAccessor, app, UserAction.View);

            return operationResult;
        }
        /// <summary>
        /// Overload for integer-keyed resources such as datasets. The result is still
        /// Application-typed, so callers copy its Error into their own result type.
        /// </summary>
        private async Task<IOperationResult<Models.Application>> GetAccessDeniedOperationResultWithAuditAsync(string objectName, IEnumerable<IResource<int>> objectsToAudit)
        {
            var operationResult = new OperationResult<Models.Application>(AuditErrorMessage.AccessDenied);

            _auditService.LogEvent(_httpContextAccessor, objectName, operationResult.Error);
            _auditService.LogEvent(_httpContextAccessor, objectsToAudit, UserAction.View);

            return operationResult;
        }
        /// <summary>
        /// The request JSON is deserialized with default System.Text.Json options, which match
        /// property names case-sensitively. After a successful preview, one Import event is logged
        /// for each exported application, without the HTTP context accessor.
        /// </summary>
        public async Task<IOperationResult<ApplicationImportPreviewResponseModel>> ImportPreviewAsync(string importPreviewModel, ApplicationsExportViewModel formFile, CancellationToken cToken)
        {
            var application = JsonSerializer.Deserialize<ApplicationImportPreviewRequestModel>(importPreviewModel);

            var result = await _applicationService.ImportPreviewAsync(application, formFile, cToken);
            if (!result.Success)
            {
                return result;
            }

            foreach (var app in result.Object.ExportApplications)
            {
                _auditService.LogEvent(app, UserAction.Import);
            }

            return result;
        }

        /// <summary>
        /// On success a single Import event is logged for the imported object, without the HTTP
        /// context accessor; a failed import is returned unaudited.
        /// </summary>
        public async Task<IOperationResult> ImportApplicationAsync(ApplicationImportRequestModel importModel, CancellationToken cToken)
        {
            var result = await _applicationService.ImportApplicationAsync(importModel, cToken);
            if (!result.Success)
            {
                return result;
            }

            _auditService.LogEvent(result.Object, UserAction.Import);

            return result;
        }


        /// <summary>
        /// The service returns a pair: the dataset and its preview model. The dataset is audited as
        /// Import, and only the model is returned to the caller.
        /// </summary>
        public async Task<IOperationResult<DataSetPreviewResponseModel>> GetDataSetImportPreviewAsync(int dataSetId, CancellationToken cToken = default)
        {
            var result = await _applicationService.GetDataSetImportPreviewAsync(dataSetId, cToken);

            // The service error is rewrapped into the preview result type.
            if (!result.Success)
                return new OperationResult<DataSetPreviewResponseModel>(result.Error);

            (var dataset, var model) = result.Object;

            _auditService.LogEvent(_httpContextAccessor, dataset, UserAction.Import);

            return new OperationResult<DataSetPreviewResponseModel>(model);
        }
    }
}
