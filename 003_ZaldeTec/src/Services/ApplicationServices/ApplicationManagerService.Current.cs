/*
 * Serves the application management endpoints. Most calls pass straight to IApplicationService or
 * to other overloads of this class, and a few add work around that delegation. Listing a directory
 * resolves the directory through DirectoriesService first and only then asks for its applications.
 * Reading one application loads it, computes the caller's permission strings through
 * IAccessCheckerFacade, and hands both to the application service to build the view model.
 * Admin-page duplication is allowed only after IAdminAccessRelationshipsService grants Update on
 * the Applications page. Fields are set once in the constructor and only read afterwards.
 */
using AutoMapper;
using FluentValidation;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Constants;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using Directory = ZaldeTec.Database.Entities.Directory;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs;
using ZaldeTec.DTOs.ApplicationDTOs;
using ZaldeTec.DTOs.ExportsDTOs;
using ZaldeTec.DTOs.ExportsDTOs.DataExportDTOs;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.ApplicationServices;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.Application.AdminPageViewModels;
using ZaldeTec.ViewModels.Application.AppExportModels;
using ZaldeTec.ViewModels.DataSet;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ZaldeTec.ViewModels.Dashboard;

namespace ZaldeTec.Services.ApplicationServices
{
    // The current members of ApplicationManagerService.cs, copied as they stand: its fields, its constructor and the
    // methods whose bodies fit the current model (delegations to the current IApplicationService and to the current
    // pieces .6.cs, .10.cs). ApplicationManagerService.cs itself is kept out: it mixes these with bodies of
    // another code line (results with Succeeded/Data/Code, entity members the current model lacks, older duplication
    // and export view models); the current versions of those members are in the numbered pieces. Its bare delegation
    // DeleteApplicationAsync is not copied: ApplicationManagerService.3.2.cs holds the fuller one (audit, access check).
    public sealed partial class ApplicationManagerService
    {
        /// <summary>
        /// Most delegations here go to this service: creation, single and bulk reads,
        /// visualizations, bulk deletion, the info view model, and each copy in
        /// BulkDuplicateApplicationsAsync.
        /// </summary>
        private readonly IApplicationService _applicationService;
        /// <summary>
        /// Answers whether a user may perform an operation on an admin page. Each admin duplication
        /// member asks it about AdminPageType.Applications with Update.
        /// </summary>
        private readonly IAdminAccessRelationshipsService _adminAccessService;
        private readonly IAuditService _auditService;
        private readonly ZaldeTecDatabaseContext _db;
        private readonly IUsersService _usersService;
        private readonly IMapper _mapper;
        /// <summary>
        /// Runs the per-resource permission checks behind the strings that GetResourceModifierAsync
        /// builds.
        /// </summary>
        private readonly IAccessCheckerFacade _accessCheckerFacade;
        /// <summary>
        /// Turns a directory id into its entity before applications are listed for it.
        /// </summary>
        private readonly DirectoriesService _directoriesService;
        private readonly RestrictionsService _restrictionsService;
        private readonly IAdminAccessRelationshipsService _accessService;
        private readonly IFilesService _filesService;
        private readonly IApplicationRepository _appRepo;
        private readonly IRelatedEntitiesService _relatedEntitiesService;
        private readonly IDataSetsService _dataSetsService;
        /// <summary>
        /// Opens the trace scope used by GetResourceModifierWithTracingAsync.
        /// </summary>
        private readonly ITraceEventsLogger<TraceEventsLog> _traceEventsLogger;

        public ApplicationManagerService(
            ZaldeTecDatabaseContext dbContext,
            IMapper mapper,
            IApplicationService applicationService,
            IAdminAccessRelationshipsService adminAccessService,
            IAuditService auditService,
            IUsersService usersService,
            DirectoriesService directoriesService,
            RestrictionsService restrictionsService,
            IAdminAccessRelationshipsService accessService,
            IAccessCheckerFacade accessCheckerFacade,
            IFilesService filesService,
            IApplicationRepository appRepo,
            IRelatedEntitiesService relatedEntitiesService,
            IDataSetsService dataSetsService,
            ITraceEventsLogger<TraceEventsLog> traceEventsLogger)
        {
            _db = dbContext;
            _mapper = mapper;
            _applicationService = applicationService;
            _adminAccessService = adminAccessService;
            _auditService = auditService;
            _usersService = usersService;
            _accessCheckerFacade = accessCheckerFacade;
            _filesService = filesService;
            _directoriesService = directoriesService;
            _restrictionsService = restrictionsService;
            _accessService = accessService;
            _appRepo = appRepo;
            _relatedEntitiesService = relatedEntitiesService;
            _dataSetsService = dataSetsService;
            _traceEventsLogger = traceEventsLogger;
        }

        #region CRUD
        /// <summary>
        /// Passes the model, the acting user and the creator name to the application service
        /// unchanged, and returns its result as it comes.
        /// </summary>
        public async Task<IOperationResult<Application>> CreateApplicationAsync(
            ApplicationViewModel applicationModel,
            string userId,
            string createdBy)
            => await _applicationService.CreateApplicationAsync(applicationModel, userId, createdBy);


        /// <summary>
        /// Keeps the user-first parameter order for callers. The call resolves to the overload
        /// taking (Guid, ApplicationViewModel, string), not to this method, because the argument
        /// types come in a different order.
        /// </summary>
        public async Task<IOperationResult<Application>> UpdateApplicationAsync(
            string userId,
            Guid applicationId,
            ApplicationViewModel applicationViewModel)
            => await UpdateApplicationAsync(applicationId, applicationViewModel, userId);

        /// <summary>
        /// Does the same reordering as above, but for the information-only update through
        /// UpdateApplicationInformationAsync.
        /// </summary>
        public async Task<IOperationResult<Application>> UpdateApplicationMetadataAsync(
            string userId, Guid applicationId,
            ApplicationViewModel applicationViewModel) =>
            await UpdateApplicationInformationAsync(applicationId, applicationViewModel, userId);


        /// <summary>
        /// Lists a directory's applications for userId. The request may be null and is forwarded as
        /// given.
        /// </summary>
        public async Task<IOperationResult<List<ApplicationDto>>> GetApplicationsByDirectoryIdAsync(
            string userId,
            int directoryId,
            DirectoryApplicationsRequest request = null)
        {
            var directoryResult = await _directoriesService.GetDirectoryByIdAsync(directoryId);
            // Any status other than Success is carried over, with its exception and message, into
            // a result of the list type. In that case the application service is not called.
            return directoryResult.Status != StatusOperation.Success
                ? new OperationResult<List<ApplicationDto>>(directoryResult.Status, directoryResult.Exception, directoryResult.Message)
                : await _applicationService.GetApplicationsByDirectoryIdAsync(userId, directoryResult.Result, request);
        }


        /// <summary>
        /// Builds the tree from the claims principal, not from a user id.
        /// </summary>
        public async Task<IEnumerable<Directory>> GetApplicationsTreeAsync(ClaimsPrincipal user) =>
            await _applicationService.GetApplicationsTreeAsync(user);


        /// <summary>
        /// Loading uses only id and cToken. userId affects just the permission strings in the
        /// returned view model.
        /// </summary>
        public async Task<IOperationResult<ApplicationInfoExportViewModel>> GetApplicationByIdAsync(
            Guid id,
            string userId,
            CancellationToken cToken = default)
        {
            var result = await _applicationService.GetApplicationByIdAsync(id, cToken);
            // On success the view model is built without the cancellation token. On failure, the
            // status, exception and message are copied into the new result type.
            return result.Status == StatusOperation.Success
                ? new OperationResult<ApplicationInfoExportViewModel>(
                    await CreateApplicationInfoViewModel(userId, result.Result))
                : new OperationResult<ApplicationInfoExportViewModel>(result.Status, result.Exception, result.Message);
        }


        
        /// <summary>
        /// application.Directory must be loaded, because GetResourceModifierAsync reads its type,
        /// owner and lock flag.
        /// </summary>
        public async Task<ApplicationInfoExportViewModel> CreateApplicationInfoViewModel(string userId,
            Application application)
        {

            // Permissions are computed first, and their result is handed to the application
            // service, which builds the view model.
            var resourceModifier = await GetResourceModifierAsync(userId, application);
            return await _applicationService
                .CreateApplicationInfoViewModelAsync(application, resourceModifier);
        }

        #endregion

        public async Task<IOperationResult<IEnumerable<Visualization>>> GetVisualizationsByApplicationId(
            Guid applicationId, CancellationToken cancellationToken = default) =>
            await _applicationService.GetVisualizationsByApplicationIdAsync(applicationId, cancellationToken);

        /// <summary>
        /// Forwards the id list unchanged. Duplicates and empty lists are left to the application
        /// service.
        /// </summary>
        public async Task<IOperationResult> BulkDeleteApplicationsAsync(List<Guid> applicationIds) =>
            await _applicationService.BulkDeleteApplicationsAsync(applicationIds);


        /// <summary>
        /// Performs the same operation as MoveApplicationsByIdAsync under the bulk name.
        /// </summary>
        public async Task<IOperationResult> BulkMoveApplicationsAsync(IEnumerable<Guid> applicationIds, int destDirectoryId) =>
            await MoveApplicationsByIdAsync(applicationIds, destDirectoryId);


        /// <summary>
        /// Reorders the arguments for the overload that takes the token before the environment.
        /// environmentDto may be null.
        /// </summary>
        public async Task<IOperationResult<IEnumerable<ExportedApplicationDataDto>>> GetApplicationsExportDataAsync(
            ApplicationsDataExportOptionsDto dto, ExportEnvironmentDto environmentDto = null,
            CancellationToken cToken = default) =>
            await GetApplicationsExportDataAsync(dto, cToken, environmentDto);

        /// <summary>
        /// Returns Self, the access operations string of the application, and Children, one string
        /// per child resource kind. The awaits in the initializer run in the order written, so up
        /// to six access checks run one after another. For the model entry: a user who may read
        /// models, whose directory is not personally accessible and who lacks Update gets "R". With
        /// Update the result is "RU". With a personally accessible directory it is "CRU", and the
        /// Update check is skipped.
        /// </summary>
        private async Task<ResourceModifierViewModel> GetResourceModifierAsync(string userId, Application application,
            CancellationToken cToken = default)
        {
            // The dashboard check uses a new dashboard bound to this application. The theme and
            // visualization checks use empty new instances, so those two entries do not depend on
            // the application. The mapData entry makes no access check: it is "RU" only for an
            // unlocked personal directory owned by userId.
            var resourceModifiers = new ResourceModifierViewModel
            {
                Self = await _accessCheckerFacade.GetAccessOperationsStringAsync<Application, int>(application.Id,
                    cToken: cToken),
                Children = new Dictionary<string, string>
                {
                    {
                        "dashboard",
                        await _accessCheckerFacade.CheckCreateAsync<Dashboard, int>(new Dashboard {ApplicationId = application.Id},
                            cToken) ? "C" : string.Empty
                    },
                    {
                        "model",
                        await _accessCheckerFacade.CheckAsync<ModelApplication, int>(application.Id,
                            AllowOperationType.Read, cToken)
                            ? application.Directory.IsAccessibleAsPersonal(userId)
                                ? "CRU"
                                : await _accessCheckerFacade.CheckAsync<ModelApplication, int>(
                                    application.Id,
                                    AllowOperationType.Update, cToken)
                                    ? "RU"
                                    : "R"
                            : string.Empty
                    },
                    {
                        "mapData",
                        application.Directory.DirectoryType == DirectoryType.Personal &&
                        application.Directory.OwnerId == userId && !application.Directory.Locked
                            ? "RU"
                            : ""
                    },
                    {
                        "theme",
                        await _accessCheckerFacade.CheckCreateAsync<Theme, int>(new Theme(), cToken)
                            ? "C"
                            : string.Empty
                    },
                    {
                        "visualization",
                        await _accessCheckerFacade.CheckCreateAsync<Visualization, int>(new Visualization(), cToken)
                            ? "C"
                            : string.Empty
                    }
                }
            };

            return resourceModifiers;
        }

        /// <summary>
        /// Gives the same result as GetResourceModifierAsync, recorded inside a named trace scope.
        /// </summary>
        private async Task<ResourceModifierViewModel> GetResourceModifierWithTracingAsync(string userId, Application application, CancellationToken cToken = default)
        {
            // The discard still holds the scope until the method ends, so the awaited call below
            // runs inside it.
            using var _ = _traceEventsLogger.DeriveTraceEventsLogScope("Get application resource modifiers");
            return await GetResourceModifierAsync(userId, application, cToken);
        }

        // The admin page's duplication members, copied as they stand from pieces kept out under repeats (they
        // mix these with members of another code line or repeats of the current pieces, and use fields no
        // piece declares), under the names the admin page controller calls, mended onto the current members:
        // from .4.2.cs GetDuplicateAdminApplicationOptionsAsync, from .BulkActions.cs the admin
        // DuplicateApplicationAsync, from .2.cs BulkDuplicateAsync (there AllowOperationType.Edit, which the
        // current enum lacks: Update, as the other two checks; StatusOperation.Error/Abort: Exception/Aborted).
        public async Task<IOperationResult<DuplicateApplicationOptionsDTO>> GetAdminPageDuplicateApplicationsOptionsAsync(
            AdminDuplicatingApplicationViewModel model, string adminUserId, CancellationToken cToken)
        {
            // Duplicate options for administrators require Update permission on the Applications admin
            // page.
            var accessable = await _adminAccessService.IsMethodAccessible(AdminPageType.Applications, AllowOperationType.Update, adminUserId);
            // Denial is returned before any application is looked up.
            if (!accessable) return OperationResult.AccessDenied<DuplicateApplicationOptionsDTO>();

            // true marks the call as coming from the admin page.
            return await GetDuplicateApplicationOptionsAsync(model, adminUserId, true, cToken);
        }

        public async Task<IOperationResult<Application>> AdminPageDuplicateApplicationAsync(AdminDuplicatingApplicationViewModel model, string adminUserId, CancellationToken cToken)
        {
            // The cast gives both branches of the conditional the same type.
            return await _adminAccessService.IsMethodAccessible(AdminPageType.Applications, AllowOperationType.Update, adminUserId)
                    ? await DuplicateApplicationAsync(model, adminUserId, true, cToken)
                    : (IOperationResult<Application>)OperationResult.AccessDenied<Application>();
        }

        /// <summary>
        /// Copies each listed application for each listed user. isAdminApi defaults to false, so
        /// callers must pass true explicitly.
        /// </summary>
        public async Task<IOperationResult> BulkDuplicateApplicationsAsync(List<Guid> applicationIds, List<string> userIds,
            bool isAdminApi = false, CancellationToken cToken = default)
        {
            // Bulk copying is only available through the admin route.
            if (!isAdminApi)
            {
                return OperationResult.AccessDenied();
            }

            // The acting admin is the current user, not a parameter. The id may be null and is
            // passed to the access check and to each copy as given.
            string? adminUserId = await _usersService.GetCurrentUserIdAsync(cToken);

            if (!await _adminAccessService.IsMethodAccessible(AdminPageType.Applications,
                    AllowOperationType.Update, adminUserId, cToken: cToken))
            {
                return OperationResult.AccessDenied();
            }

            List<Task<IOperationResult<Application>>> duplicateTasks = new List<Task<IOperationResult<Application>>>();
            // Distinct on both lists makes one copy per application and user pair, e.g. 2 applications
            // and 3 users give 6 copies. If either list is empty, nothing is copied and Success is
            // returned.
            foreach (var applicationId in applicationIds.Distinct())
            {
                foreach (var userId in userIds.Distinct())
                {
                    // Only Id and UserId are set, so every other option of the copy keeps its
                    // default.
                    var model = new DuplicatingApplicationViewModel
                    {
                        Id = applicationId,
                        UserId = userId
                    };

                    // Calling the method starts the copy. The task is kept so its result can be
                    // read after the loops.
                    Task<IOperationResult<Application>> duplicateTask =
                        _applicationService.DuplicateApplicationAsync(model, adminUserId, isAdminApi, cToken);
                    duplicateTasks.Add(duplicateTask);
                    
                    // Each copy is awaited before the next one starts, so copies run one at a time.
                    // The list only keeps the finished tasks so their results can be read afterwards
                    // without blocking.
                    await duplicateTask;
                }
            }
            
            // Every pair is tried even after a failure, and copies already made stay. Only the first
            // failure, in application-then-user order, decides the result.
            var notAllowedTask =
                duplicateTasks.FirstOrDefault(t => t?.Result.Status != StatusOperation.Success);
            if (notAllowedTask != null)
            {
                // Exception carries the copy's own exception. Any status not listed here throws
                // ArgumentException instead of returning a result.
                return notAllowedTask.Result.Status switch
                {
                    StatusOperation.AccessDenied => OperationResult.AccessDenied(),
                    StatusOperation.NotFound => OperationResult.NotFound(),
                    StatusOperation.Exception => OperationResult.Error(notAllowedTask?.Result.Exception),
                    StatusOperation.Aborted => OperationResult.Abort(),
                    _ => throw new ArgumentException()
                };
            }
            return OperationResult.Success();
        }
    }
}
