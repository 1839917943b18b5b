/*
 * Serves the HTTP endpoints behind an application's model: the list of datasets placed on the
 * schema diagram, the relationships between their fields, dataset replacement, validity checks and
 * the switch to the new query builder. Each action resolves the public application Guid to an
 * internal id, either through the base class or by querying the database context directly. It then
 * checks access, delegates to the model or relationship services, and maps the service's operation
 * status to an HTTP result. Saving the dataset list publishes Before, Intermediate and After
 * events around the database commit. Several relationship actions turn a redirect-type
 * TokenMissingException into a method-preserving redirect to the external token endpoint, with a
 * callback to the same route.
 */
using ZaldeTec.Database.Models.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZaldeTec.ApiControllers.Models;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Infrastructure.Helpers.Collections;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Responses;
using ZaldeTec.DatabaseContext;
using ZaldeTec.DataHandlers;
using ZaldeTec.DTOs.ModelDTOs;
using ZaldeTec.DTOs.ModelDTOs.RelationshipsDTOs;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Mappers;
using ZaldeTec.Mediators;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Mediators.Messages;
using ZaldeTec.Mediators.Messages.Enums;
using ZaldeTec.Mediators.Subscribers.ModelRelationships;
using ZaldeTec.Middlewares;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.RepositoryModel.Common;
using ZaldeTec.Repositories.RepositoryModel.SectionAccess;
using ZaldeTec.ResourcesAuth;
using ZaldeTec.Services;
using ZaldeTec.Services.AppModels.Proxy;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.Model;
using ZaldeTec.ViewModels.Relations;
using ZiggyCreatures.Caching.Fusion;
using static ZaldeTec.Infrastructure.Mappers.BasicDataSetMapper;
using static ZaldeTec.Infrastructure.Mappers.ModelRelationshipsMapper;
using static ZaldeTec.Infrastructure.Mappers.SectionAccessTableMapper;
using static ZaldeTec.UserAuth.BlockIfNotSupportedDwhTypeAttribute;
using static ZaldeTec.UserAuth.ClaimsPrincipalExtension;
using Directory = ZaldeTec.Models.Directory;

namespace ZaldeTec.ApiControllers.Models
{
    /// <summary>
    /// Methods for working with ZALDETEC application (models) and its schema (database diagram)
    /// </summary>
    [Authorize(AuthenticationSchemes = "Bearer")]
    [CheckBlockedTokens]
    [Route("api/v0/")]
    [ApiController]
    [Tags("Models API")]
    [Consumes("application/json")]
    [Produces("application/json")]
    public sealed class ModelsApiController : ModelsApiControllerBase
    {
        /// <summary>
        /// Used to resolve the caller's numeric user id, either from the identity name or from the
        /// current request.
        /// </summary>
        private readonly UsersService _usersService;
        private readonly IDataHandlersService _dataHandlersService;
        private readonly ResourceService _resourceService;
        private readonly ILogger<ModelsApiController> _logger;
        /// <summary>
        /// Resolves an application's public Guid to its internal id; only GetApplicationDataSets
        /// uses it.
        /// </summary>
        private readonly IApplicationRepository _appRepo;
        /// <summary>
        /// A new publisher is created for every save so that the subscribers added there do not
        /// leak into other requests.
        /// </summary>
        private readonly IPublisherFactory _publisherFactory;
        private readonly IApplicationModifiedInfoService _appModifiedInfoService;
        private readonly ISectionAccessTablesService _sectionAccessTablesService;
        private readonly IAdminAccessRelationshipsService _adminAccessRelationshipsService;
        private readonly IFilterService _filterService;
        /// <summary>
        /// Named caches obtained from the cache provider in the constructor; they are cleared by
        /// the application's tag only after a dataset replacement, and only when memory caching is
        /// enabled.
        /// </summary>
        private readonly IFusionCache _handledExpressionListCache;
        private readonly IFusionCache _handledFormulaConfigCache;
        /// <summary>
        /// Holds the configuration snapshot read once in the constructor; only its Enabled flag is
        /// consulted in this controller.
        /// </summary>
        private readonly MemoryCacheSettings _memoryCacheSettings;


        /// <summary>
        /// The database context, both localizers, the model service and the relationship proxy go
        /// to the base class, which exposes them as Db, Localizer, LocalizerShared, ModelService
        /// and ModelRelationshipsService.
        /// </summary>
        public ModelsApiController(
            ZaldeTecDatabaseContext db,
            UsersService usersService,
            IDataHandlersService dataHandlersService,
            IStringLocalizer<ModelsApiController> localizer,
            ResourceService resourceService,
            IStringLocalizer<SharedResource> localizerShared,
            ModelService modelService,
            ILogger<ModelsApiController> logger,
            IFusionCacheProvider cacheProvider,
            IOptions<MemoryCacheSettings> memoryCacheSettings,
            IApplicationRepository appRepo,
            ModelRelationshipsAccessCheckingServiceProxy modelRelationshipsService,
            IPublisherFactory publisherFactory,
            IApplicationModifiedInfoService appModifiedInfoService,
            ISectionAccessTablesService sectionAccessTablesService,
            IAdminAccessRelationshipsService adminAccessRelationshipsService,
            IFilterService filterService) : base(db, localizer, localizerShared, modelService, modelRelationshipsService)
        {
            _usersService = usersService;
            _dataHandlersService = dataHandlersService;
            _resourceService = resourceService;
            _logger = logger;
            _appRepo = appRepo;
            _publisherFactory = publisherFactory;
            _appModifiedInfoService = appModifiedInfoService;
            _sectionAccessTablesService = sectionAccessTablesService;
            _adminAccessRelationshipsService = adminAccessRelationshipsService;
            _filterService = filterService;
            // The string names select which named cache instance the provider returns, so they
            // must match the names under which those caches were registered.
            _handledExpressionListCache = cacheProvider.GetCache("HandledExpressionListConfigs");
            _handledFormulaConfigCache = cacheProvider.GetCache("HandledFormulaConfigs");
            _memoryCacheSettings = memoryCacheSettings.Value;
        }

        /// <summary>
        /// Decides whether the caller may use the new query builder for an application and returns
        /// its internal id. A missing application gives NotFound with id 0. The caller passes if
        /// the application's directory is personal to them, or if they may Create on the
        /// ExperimentalFeatures admin page. On denial the AccessDenied result still carries the
        /// real internal id.
        /// </summary>
        private async Task<IOperationResult<int>> CheckAccessToNewQueryBuilderAsync(Guid externalApplicationId, CancellationToken cToken = default)
        {
            // AsNoTracking is used because the application is only read here; Directory is
            // included because the personal-ownership test below reads it.
            var app = await Db.Applications.AsNoTracking()
                .Include(x => x.Directory)
                .FirstOrDefaultAsync(a => a.ExternalId == externalApplicationId, cToken);

            if (app is null)
            {
                return OperationResult.NotFound(new ApplicationNotFoundException(externalApplicationId), 0);
            }

            // The user id is looked up by the identity name, so this relies on an authenticated
            // principal with a name.
            var userId = await _usersService.GetUserIdByName(User.Identity.Name);

            var isPersonal = app.Directory.IsPersonalToUser(userId);
            // The admin permission check is skipped when the directory is already personal,
            // because of short-circuit evaluation.
            var hasAccess = isPersonal || await _adminAccessRelationshipsService.IsMethodAccessible(AdminPageType.ExperimentalFeatures, AllowOperationType.Create);

            return hasAccess ? OperationResult.Success(app.Id) : OperationResult.AccessDenied(app.Id);
        }

        /// <summary>
        /// Gets model including a list of sections (datasets)
        /// </summary>
        /// <param name="applicationId">The unique application's identifier</param>
        /// <response code="200">Model of the application</response>
        [HttpGet("model")]
        [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
        [AccessesDescription(ResourceType.Model, AllowOperationType.Read, AllowOperationType.Update)]
        [AccessesDescription(ResourceType.DataSet, AllowOperationType.Read, AllowOperationType.Update, AllowOperationType.Duplicate)]
        [AccessesDescription(ResourceType.DataSource, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> GetApplicationDataSets([FromQuery(Name = "application_id")] Guid applicationId, CancellationToken cToken = default)
        {
            // An ApplicationNotFoundException thrown while resolving or loading the application is
            // caught below and answered with a localized 404, separately from the NotFound status
            // returned by the service.
            try
            {
                var appResult = await _appRepo.GetAppInternalIdAsync(applicationId, cToken);

                // The internal-id result is handed to the model service as is, so its success or
                // failure is judged there and shows up in operation.Status.
                var operation = await ModelService.GetApplicationModelAsync(appResult, cToken);
                if (operation.IsSuccess)
                {
                    // The query builder check runs only for a loaded model and makes a second
                    // database query for the same application. Its outcome only sets a flag on the
                    // response and never changes the status code.
                    var newQbCheckResult = await CheckAccessToNewQueryBuilderAsync(applicationId, cToken);

                    operation.Result.HasAccessToNewQueryBuilder = newQbCheckResult.IsSuccess;
                }

                // Success gives 200 with the model, Failure gives 400 with the exception message,
                // AccessDenied gives 403 with a localized message, and NotFound gives 404. Any
                // other status throws.
                return operation.Status switch
                {
                    StatusOperation.Success => Ok(operation.Result),
                    StatusOperation.Failure => BadRequest(
                        new ErrorResponse(operation.Exception.Message)),
                    StatusOperation.AccessDenied => new JsonResult(
                        new ErrorResponse(LocalizerShared["AccessDenied"].ToString()))
                    { StatusCode = StatusCodes.Status403Forbidden },
                    StatusOperation.NotFound => new JsonResult(
                        new ErrorResponse(operation.Exception.Message))
                    { StatusCode = StatusCodes.Status404NotFound },
                    _ => throw new NotSupportedException(
                        $"{operation.Status} is not supported by {nameof(GetApplicationDataSets)}")
                };
            }
            catch (ApplicationNotFoundException)
            {
                return new JsonResult(new ErrorResponse(LocalizerShared["ApplicationIsNotFound"]))
                {
                    StatusCode = StatusCodes.Status404NotFound
                };
            }
        }

        /// <summary>
        /// Saves model
        /// </summary>
        /// <response code="200">The model of the application has been successfully saved</response>
        [HttpPost("model")]
        [AccessesDescription(ResourceType.Model, AllowOperationType.Update)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<JsonResult> SaveApplicationDataSets([FromBody] ApplicationDataSetsViewModel applicationDataSets, CancellationToken cToken = default)
        {
            // Loads the application with its directory and every linked dataset, including the
            // datasets' fields. Tracking stays on, because the layout values are edited in place
            // and the removed rows' field ids are needed later.
            var application = await Db.Applications.Include(i => i.Directory)
                                                    .Include(i => i.ApplicationDataSets)
                                                    .ThenInclude(x => x.DataSet)
                                                    .ThenInclude(x => x.Fields)
                                                    .FirstOrDefaultAsync(f => f.ExternalId == applicationDataSets.ApplicationId, cToken);
            if (application == null)
            {
                // Only the status code is set on Response here; the JSON body carries the error
                // text.
                Response.StatusCode = StatusCodes.Status404NotFound;
                return new JsonResult(new { Error = LocalizerShared["ApplicationIsNotFound"].ToString() });
            }

            // Both the user id and the resource check are awaited before the directory test, so
            // the resource check always runs. Access is granted if either the personal-directory
            // test or the Update permission on the application resource passes.
            var userId = await _usersService.GetCurrentUserIdAsync(cToken);
            var isResourceAccessible = await _resourceService.IsResourceAccessible(User, ResourceType.Application, application.Id.ToString(), ZaldeTecOperations.Update, cToken: cToken);
            var isAccessible = application.Directory.IsAccessibleAsPersonal(userId)
                    || isResourceAccessible;
            if (!isAccessible)
            {
                Response.StatusCode = StatusCodes.Status403Forbidden;
                return new JsonResult(new { Error = LocalizerShared["AccessDenied"].ToString() });
            }

            // The default storable handler is handed to the shadow-table subscriber built below.
            var storableHandler = _dataHandlersService.GetDefaultStorableHandler();

            var eventsPublisher = _publisherFactory.CreatePublisher();

            // Both subscribers receive every staged message sent below: Before, then Intermediate,
            // then After, each for additions and then removals.
            eventsPublisher.AddSubscriber(new ShadowTablesCleanerSubscriber(Db, storableHandler, _logger));
            eventsPublisher.AddSubscriber(new ModelRelationshipsActualizerSubscriber(Db));


            // Snapshot of the dataset ids linked before this save; it is the left side of the
            // removal diff.
            var initialAppDataSetIds = application.ApplicationDataSets
                    .Select(s => s.DataSetId)
                    .ToArray();

            // Also need to remove section access table id if it exists in request
            SectionAccessTableRepositoryModel sectionAccessTable = null;
            // The section access table is linked through its own service rather than through
            // ApplicationDataSets. Its id is added to the initial set so that the same removal
            // diff covers it.
            var sectionAccessTableResult = await _sectionAccessTablesService.GetAsync(application.Id, cToken);
            if (sectionAccessTableResult.Status == StatusOperation.Success)
            {
                sectionAccessTable = sectionAccessTableResult.Result;
                initialAppDataSetIds.Add(sectionAccessTable.Id);
            }

            var requestDataSetIds = new List<int>();
            var addedApplicationDataSets = new List<ApplicationDataSet>();
            
            // Walks the requested datasets in order. The section access table only gets its
            // position and size updated through its service. A dataset already linked has its
            // tracked row's X, Y, Width and Height overwritten. Any other id becomes a new
            // ApplicationDataSet row. Every requested id, the section access table included, is
            // recorded so that it is not treated as removed.
            foreach (var dataSet in applicationDataSets.DataSets)
            {
                requestDataSetIds.Add(dataSet.Id);

                // The null-conditional makes this false when the application has no section access
                // table, because a null int? never equals a dataset id.
                if (sectionAccessTable?.Id == dataSet.Id)
                {
                    // Update section access table params if it exists in request
                    var updateSectionAccessViewSettings = new UpdateSectionAccessTableViewSettingsRepositoryModel
                    {
                        X = new NullableUpdateValue<int>(dataSet.X),
                        Y = new NullableUpdateValue<int>(dataSet.Y),
                        Width = new NullableUpdateValue<int>(dataSet.Width),
                        Height = new NullableUpdateValue<int>(dataSet.Height)
                    };
                    // This update goes through the section access service right away, so it is not
                    // part of the SaveChangesAsync transaction further down.
                    await _sectionAccessTablesService.UpdateAsync(sectionAccessTable.Id, new UpdateSectionAccessTableRepositoryModel
                    {
                        ViewSettings = updateSectionAccessViewSettings
                    }, cToken);
                    continue;
                }

                // Find does a linear search over the loaded list. If the request repeats an id
                // that is not yet linked, each repeat adds another new row, because only the
                // existing rows are searched.
                var existedApplicationDataSet = application.ApplicationDataSets.Find(f => f.DataSetId == dataSet.Id);
                if (existedApplicationDataSet != null)
                {
                    existedApplicationDataSet.X = dataSet.X;
                    existedApplicationDataSet.Y = dataSet.Y;
                    existedApplicationDataSet.Width = dataSet.Width;
                    existedApplicationDataSet.Height = dataSet.Height;
                }
                else
                {
                    addedApplicationDataSets.Add(new ApplicationDataSet
                    {
                        ApplicationId = application.Id,
                        DataSetId = dataSet.Id,
                        X = dataSet.X,
                        Y = dataSet.Y,
                        Width = dataSet.Width,
                        Height = dataSet.Height
                    });
                }
            }

            var addedDataSetIds = addedApplicationDataSets.Select(x => x.DataSetId).ToArray();

            // Any id linked before but absent from the request is a removal candidate. For
            // example, initial [1, 2] and request [1, 3] give candidates [2], while 3 was added in
            // the loop.
            var removedDataSetIds = initialAppDataSetIds
                .Where(w => !requestDataSetIds.Contains(w))
                .ToArray();
            
            // Datasets of type AnalyticsUnit are never unlinked here, even when the request leaves
            // them out.
            var removedApplicationDataSets = application.ApplicationDataSets.Where(w =>
                    removedDataSetIds.Contains(w.DataSetId)
                    && w.DataSet.Type != EtlTableType.AnalyticsUnit)
                .ToArray();

            // The removed ids are rebuilt from the selected rows. Only ids with a loaded
            // non-AnalyticsUnit ApplicationDataSet row remain, so subscribers are told only about
            // links that are actually deleted.
            removedDataSetIds = removedApplicationDataSets.Select(x => x.DataSetId).ToArray();

            // Before-stage messages go out before any entity change is staged, so subscribers
            // still see the model as it was.
            var updatingBeforeStageDataSetsMessage = new DataSetsUpdatingInModelMessage(
                appId: application.Id, 
                dataSetIds: addedDataSetIds, 
                changeType: EventChangeType.Add, 
                stage: EventStage.Before);

            var removingBeforeStageDataSetsMessage = new DataSetsUpdatingInModelMessage(
                appId: application.Id, 
                dataSetIds: removedDataSetIds, 
                changeType: EventChangeType.Remove, 
                stage: EventStage.Before);

            await eventsPublisher.NotifySubscribersAsync(updatingBeforeStageDataSetsMessage, cToken);
            await eventsPublisher.NotifySubscribersAsync(removingBeforeStageDataSetsMessage, cToken);

            // Field ids of every unlinked dataset, collected while the navigation properties are
            // still loaded; filters that use these fields are removed below.
            var removedFieldsId = removedApplicationDataSets
                    .Select(x => x.DataSet)
                    .SelectMany(x => x.Fields)
                    .Select(x => x.Id)
                    .ToArray();

            // Additions and removals are only staged in the change tracker here and reach the
            // database at SaveChangesAsync.
            Db.ApplicationDataSets.AddRange(addedApplicationDataSets);
            Db.ApplicationDataSets.RemoveRange(removedApplicationDataSets);

            // When every linked row is being removed, for example 2 linked and 2 removed, the
            // application's data source id is reset to 0. AnalyticsUnit rows left in place keep
            // the counts unequal.
            if (application.ApplicationDataSets.Count == removedApplicationDataSets.Length)
            {
                application.DatasourceId = 0;
            }

            Db.Applications.Update(application);
            // Filter removal goes through its own service with no cancellation token, and it is
            // not tied to the SaveChangesAsync call below.
            await _filterService.RemoveFiltersAsync(application.Id, removedFieldsId);

            // Intermediate-stage messages come after the entity changes are staged but before the
            // commit, so subscribers can add their own changes to the same SaveChangesAsync.
            var updatingIntermediateStageDataSetsMessage = new DataSetsUpdatingInModelMessage(
                appId: application.Id,
                dataSetIds: addedDataSetIds,
                changeType: EventChangeType.Add,
                stage: EventStage.Intermediate);

            var removingIntermediateStageDataSetsMessage = new DataSetsUpdatingInModelMessage(
                appId: application.Id, 
                dataSetIds: removedDataSetIds, 
                changeType: EventChangeType.Remove, 
                stage: EventStage.Intermediate);

            await eventsPublisher.NotifySubscribersAsync(updatingIntermediateStageDataSetsMessage, cToken);
            await eventsPublisher.NotifySubscribersAsync(removingIntermediateStageDataSetsMessage, cToken);

            await Db.SaveChangesAsync(cToken);

            // After-stage messages follow the commit, so subscribers see the saved model; a
            // failure in SaveChangesAsync means they are never sent.
            var updatingAfterStageDataSetsMessage = new DataSetsUpdatingInModelMessage(
                appId: application.Id, 
                dataSetIds: addedDataSetIds, 
                changeType: EventChangeType.Add, 
                stage: EventStage.After);

            var removingAfterStageDataSetsMessage = new DataSetsUpdatingInModelMessage(
                appId: application.Id, 
                dataSetIds: removedDataSetIds, 
                changeType: EventChangeType.Remove, 
                stage: EventStage.After);

            await eventsPublisher.NotifySubscribersAsync(updatingAfterStageDataSetsMessage, cToken);
            await eventsPublisher.NotifySubscribersAsync(removingAfterStageDataSetsMessage, cToken);

            // The modified info is attributed to the calling user and is updated only after
            // everything above has succeeded.
            await _appModifiedInfoService.TryUpdateApplicationModifiedInfoAsync(application.Id, userId, cToken);

            return new JsonResult(new { Message = Localizer["RelatedDataSetsWereSavedSuccessfully"].ToString() });
        }

        /// <summary>
        /// Gets array of model relationship types.
        /// </summary>
        [HttpGet("relation-types")]
        [ApiTypeDescription(ApiAccessType.Private)]
        public JsonResult GetDataFieldDataTypes()
        {
            // Lists every ModelRelationshipType value in declaration order as its integer value
            // and a localized name. The name is looked up using the enum member's name as the
            // resource key.
            var result = Enum.GetValues(typeof(ModelRelationshipType))
                .Cast<ModelRelationshipType>()
                .Select(s => new
                {
                    Id = (int)s,
                    Name = Localizer[s.ToString()].ToString()
                })
                .ToArray();

            return new JsonResult(result);
        }

        /// <summary>
        /// Creates new relationship between datasets in the model
        /// </summary>
        [HttpPost("model-relationship")]
        [TraceEventsCollecting]
        [AccessesDescription(ResourceType.Model, AllowOperationType.Update)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> SaveModelRelationships(RelationshipViewModel request, CancellationToken cToken)
        {
            try
            {
                // The base helper resolves the public application id; any unsuccessful result is
                // returned at once through the shared error mapping.
                var internalAppIdOperation = await GetInternalApplicationIdAsync(request.ApplicationId, cToken);

                if (!internalAppIdOperation.IsSuccess)
                {
                    return HandleUnsuccessfulOperationResult(internalAppIdOperation);
                }

                // The request's relation type is converted to the service's relationship type
                // through the statically imported Map overload.
                var createRelationshipParams = new ModelRelationshipCreationParams(leftFieldId: request.LeftFieldId, rightFieldId: request.RightFieldId, appId: internalAppIdOperation.Result, type: Map(request.RelationType));

                var operation = await ModelRelationshipsService.CreateModelRelationshipAsync(createRelationshipParams, cToken);

                if (operation.Status == StatusOperation.Success)
                {
                    // Modified info is updated with a null user for the application id reported by
                    // the created relationship.
                    await _appModifiedInfoService.TryUpdateApplicationModifiedInfoAsync(operation.Result.ApplicationId, null, cToken);
                }

                // A Failure that wraps a TokenMissingException is rethrown so that the catch below
                // can turn it into a redirect. If its Action is not Redirect, the filter does not
                // match and the exception leaves the action.
                return operation.Status switch
                {
                    StatusOperation.Success => ResponseHelper.SuccessResponse(Localizer["ModelRelationshipWasCreatedSuccessfully"], operation.Result.Id),
                    StatusOperation.Failure when operation.Exception is TokenMissingException loginEx => throw loginEx,
                    _ => HandleUnsuccessfulOperationResult(operation)
                };
            }
            catch (TokenMissingException loginEx) when (loginEx.Action == ActionReceiveToken.Redirect)
            {
                _logger.LogTrace("Redirect to get TGS for external service.");
                // RedirectPreserveMethod answers with 307, so the client repeats the POST with its
                // body against the token endpoint. The callback link and memory key let the token
                // flow return to this route.
                return RedirectPreserveMethod("/api/v0/create-token-to-external-resource?callbackLink=/api/v0/model-relationship&memoryKey=" + loginEx.MemoryKey);
            }
        }

        /// <summary>
        /// Removes relationship between datasets in the model
        /// </summary>
        [HttpDelete("model-relationship")]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> DeleteModelRelationshipAsync([FromQuery(Name = "relation_id")] int relationshipId, CancellationToken cToken)
        {
            // The relationship service alone removes the relationship by id. Nothing here checks
            // the application or updates its modified info.
            var operation = await ModelRelationshipsService.RemoveModelRelationshipByIdAsync(relationshipId, cToken);

            return operation.IsSuccess
                ? ResponseHelper.SuccessResponse(Localizer["ModelRelationshipWasDeletedSuccessfully"], null)
                : HandleUnsuccessfulOperationResult(operation);
        }

        /// <summary>
        /// Gets model of DB structure
        /// </summary>
        [HttpGet("model-relationships")]
        [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
        [AccessesDescription(ResourceType.Model, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public Task<IActionResult> GetModelRelationships([FromQuery(Name = "application_id")] Guid applicationId, CancellationToken cToken = default)
        {
            // Delegates to the base implementation; this override adds the route, access
            // descriptions and query-parameter names for the base logic.
            return base.GetModelRelationships(applicationId, cToken);
        }

        /// <summary>
        /// Gets compatibility index of model connection
        /// </summary>
        [HttpGet("model-relationship-compatibility")]
        [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
        [AccessesDescription(ResourceType.Model, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        [TraceEventsCollecting]
        public async Task<IActionResult> GetModelRelationshipCompatibilityIndex([FromQuery(Name = "relationship_id")] int relationshipId, [FromQuery(Name = "application_id")] Guid applicationId, CancellationToken cToken)
        {
            try
            {
                // The current user's id is passed to the model service, which computes the index
                // and returns an operation result. ResponseHelper turns that result into the HTTP
                // response.
                var userId = await _usersService.GetCurrentUserIdAsync(cToken);

                return ResponseHelper.CreateResponse(await ModelService.GetModelConnectionCompatibilityIndexAsync(relationshipId, applicationId, userId, cToken));
            }
            catch (TokenMissingException loginEx) when (loginEx.Action == ActionReceiveToken.Redirect)
            {
                _logger.LogTrace("Redirect to get TGS for external service.");
                return RedirectPreserveMethod($"/api/v0/create-token-to-external-resource?callbackLink=/api/v0/model-relationship-compatibility?relationship_id={relationshipId}&application_id={applicationId}&memoryKey={loginEx.MemoryKey}");
            }
        }

        /// <summary>
        /// Updates model relationship.
        /// </summary>
        [HttpPut("model-relationship/{id:int}")]
        [TraceEventsCollecting]
        [AccessesDescription(ResourceType.Model, AllowOperationType.Update)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> UpdateModelRelationships([FromRoute] int id, RelationshipViewModel request, CancellationToken cToken)
        {
            try
            {
                // Unlike creation, a change carries no application id; the service locates the
                // relationship by the route id.
                var changeRelationshipParams = new ModelRelationshipChangeParams(leftFieldId: request.LeftFieldId, rightFieldId: request.RightFieldId, type: Map(request.RelationType));

                var operation = await ModelRelationshipsService.ChangeModelRelationshipAsync(id, changeRelationshipParams, cToken);
                if (operation.Status == StatusOperation.Success)
                {
                    // Uses the application id from the changed relationship that the service
                    // returned, with a null user, as in creation.
                    await _appModifiedInfoService.TryUpdateApplicationModifiedInfoAsync(operation.Result.ApplicationId, null, cToken);
                }

                // Same mapping as in creation: token-missing failures are rethrown for the
                // redirect catch, and other non-success statuses go to the shared handler.
                return operation.Status switch
                {
                    StatusOperation.Success => ResponseHelper.SuccessResponse(Localizer["ModelRelationshipWasEditedSuccessfully"], operation.Result.Id),
                    StatusOperation.Failure when operation.Exception is TokenMissingException loginEx => throw loginEx,
                    _ => HandleUnsuccessfulOperationResult(operation)
                };
            }
            catch (TokenMissingException loginEx) when (loginEx.Action == ActionReceiveToken.Redirect)
            {
                _logger.LogTrace("Redirect to get TGS for external service.");
                // The callback link carries the relationship id, so the PUT is replayed on the
                // same route once the token is obtained.
                return RedirectPreserveMethod($"/api/v0/create-token-to-external-resource?callbackLink=/api/v0/model-relationship/{id}&memoryKey={loginEx.MemoryKey}");
            }
        }

        /// <summary>
        /// Replace DataSet
        /// </summary>
        [HttpPost("model/{appId:guid}/replace-dataset")]
        [ProducesResponseType(typeof(SuccessResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [AccessesDescription(ResourceType.Model, AllowOperationType.Update)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> ReplaceDataSetAsync(ReplaceDataSetInputViewModel input, [FromRoute] Guid appId, CancellationToken cToken)
        {
            // Resolves the route Guid to the internal id used for the access check, the
            // replacement and the cache tags.
            var getAppResult = await GetInternalApplicationIdAsync(appId, cToken);

            if (!getAppResult.IsSuccess)
            {
                return HandleUnsuccessfulOperationResult(getAppResult);
            }

            var id = getAppResult.Result;

            // The null-forgiving operators assume an authenticated principal with a name.
            var userId = await _usersService.GetUserIdByName(User.Identity!.Name!);

            // Administrators skip the resource check; everyone else needs Update on the Model
            // resource keyed by the internal id, or gets 403.
            if (!User.IsAdmin())
            {
                var accessResult = await _resourceService.IsResourceAccessible(
                    userId, ResourceType.Model, id.ToString(), ZaldeTecOperations.Update, cToken: cToken);

                if (!accessResult)
                {
                    return HandleUnsuccessfulOperationResult(OperationResult.AccessDenied());
                }
            }

            // Swaps dataset FromId for ToId in the model on behalf of the user. Whatever the
            // outcome, it is turned into a response only after the caches are cleared.
            var result = await ModelService.ReplaceDataSetAsync(id, input.FromId, input.ToId, userId, cToken);

            // Cached expression-list and formula configs for this application are dropped by the
            // internal-id tag, so later reads are rebuilt against the replaced dataset. This runs
            // even when the replacement failed.
            if (_memoryCacheSettings.Enabled)
            {
                await _handledExpressionListCache.RemoveByTagAsync(id.ToString(), token: cToken);
                await _handledFormulaConfigCache.RemoveByTagAsync(id.ToString(), token: cToken);
            }

            return ResponseHelper.CreateResponse(result, "Success");
        }


        /// <summary>
        /// Returns a paged list of datasets that can replace ones in the model, using the internal
        /// application id and the posted page request.
        /// </summary>
        [HttpPost("model/{appId:guid}/replaced-datasets/list")]
        [ProducesResponseType(typeof(PagedList<ReplaceDataSetResponse>), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
        [AccessesDescription(ResourceType.DataSet, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> GetDataSetsForReplaceAsync([FromRoute] Guid appId, [FromBody] ReplacementDataSetsInModelPageRequest request, CancellationToken cToken)
        {
            var getAppResult = await GetInternalApplicationIdAsync(appId, cToken);

            if (!getAppResult.IsSuccess)
            {
                return HandleUnsuccessfulOperationResult(getAppResult);
            }

            // The same request object is passed for two constructor arguments, as the page request
            // and as the second request parameter.
            var parameters = new ParamsForGettingDataSetsForReplace(getAppResult.Result, request, request);

            var result = await ModelService.GetDataSetsForReplaceAsync(parameters, cToken);

            // Only the page's items are converted with MapToReplaceDataSetResponse, through the
            // statically imported mapper, and the paging data is kept. Any other status goes to
            // the shared handler.
            return result.Status == StatusOperation.Success ? Ok(result.Result.Map(MapToReplaceDataSetResponse)) : HandleUnsuccessfulOperationResult(result);
        }

        /// <summary>
        /// Gets a model validity.
        /// </summary>
        [HttpGet("model/{id:guid}/info")]
        [ProducesResponseType(typeof(DataResponse<ModelInfoResponse>), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
        [ApiTypeDescription(ApiAccessType.Private)]
        [TraceEventsCollecting]
        public async Task<IActionResult> GetModelInfo(Guid id, CancellationToken cToken)
        {
            try
            {
                // The model service takes the public Guid directly, so no internal-id lookup is
                // done here.
                var modelInfoOperation = await ModelService.GetModelInfoAsync(id, cToken);
                
                // The `when` guard applies to the whole `or` pattern, so only NotFound matches
                // that arm and gives a localized 404. Failure, AccessDenied and any other
                // non-success status fall to the default arm, which answers 200 with IsValid false
                // and no State.
                return modelInfoOperation.Status switch
                {
                    StatusOperation.Success => Ok(DataResponse.Create(new ModelInfoResponse
                    {
                        IsValid = modelInfoOperation.Result.IsValid,
                        State = modelInfoOperation.Result.State
                    })),
                    StatusOperation.Failure or StatusOperation.AccessDenied or StatusOperation.NotFound when modelInfoOperation.Status == StatusOperation.NotFound => ResponseHelper.ErrorResponse(LocalizerShared["ApplicationIsNotFound"].ToString(), StatusCodes.Status404NotFound),
                    _ => Ok(DataResponse.Create(new ModelInfoResponse
                    {
                        IsValid = false
                    }))
                };
            }
            catch (TokenMissingException loginEx) when (loginEx.Action == ActionReceiveToken.Redirect)
            {
                _logger.LogTrace("Redirect to get TGS for external service.");
                return RedirectPreserveMethod($"/api/v0/create-token-to-external-resource?callbackLink=/api/v0/model/{id}/info&memoryKey={loginEx.MemoryKey}");
            }
        }

        /// <summary>
        /// Gets a list invalid model relationships
        /// </summary>
        [HttpGet("model/{id:guid}/invalid-relationships")]
        [ProducesResponseType(typeof(DataResponse<IEnumerable<int>>), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
        [TraceEventsCollecting]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> GetInvalidRelationships(Guid id, CancellationToken cToken)
        {
            try
            {
                // The public id is resolved first, so an unknown application ends in the shared
                // error response before the relationship service is called.
                var appIdOperation = await GetInternalApplicationIdAsync(id, cToken);
                if (!appIdOperation.IsSuccess)
                {
                    return HandleUnsuccessfulOperationResult(appIdOperation);
                }
                
                var invalidRelationshipOperation = await ModelRelationshipsService.FindInvalidAppModelRelationshipsAsync(appIdOperation.Result, cToken);
                // A token-missing failure is rethrown to reach the redirect catch, as in the
                // create and update actions.
                if (invalidRelationshipOperation.Status == StatusOperation.Failure && invalidRelationshipOperation.Exception is TokenMissingException loginEx)
                {
                    throw loginEx;
                }

                return invalidRelationshipOperation.Status switch
                {
                    StatusOperation.Success => Ok(DataResponse.Create(invalidRelationshipOperation.Result.Select(x => x.Id))),
                    _ => HandleUnsuccessfulOperationResult(invalidRelationshipOperation)
                };
            }
            catch (TokenMissingException loginEx) when (loginEx.Action == ActionReceiveToken.Redirect)
            {
                _logger.LogTrace("Redirect to get TGS for external service.");
                return RedirectPreserveMethod($"/api/v0/create-token-to-external-resource?callbackLink=/api/v0/model/{id}/invalid-relationships&memoryKey={loginEx.MemoryKey}");
            }
        }

        /// <summary>
        /// Switch to new query builder
        /// </summary>
        [HttpPatch("model/{appId:guid}/new-qb")]
        [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status501NotImplemented)]
        [BlockIfNotSupportedDwhType(DataSourceType.CompassDatabase)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> SwitchToNewQueryBuilderAsync([FromRoute] Guid appId, CancellationToken cToken)
        {
            // Uses the same personal-directory or ExperimentalFeatures check that sets the flag in
            // GetApplicationDataSets, so that flag matches what this endpoint allows.
            var checkAccessResult = await CheckAccessToNewQueryBuilderAsync(appId, cToken);

            if (!checkAccessResult.IsSuccess)
            {
                return HandleUnsuccessfulOperationResult(checkAccessResult);
            }

            // On success the check's result is the application's internal id, so no second lookup
            // is needed.
            var internalId = checkAccessResult.Result;

            // The switch itself happens in the model service; its non-success statuses go through
            // the shared handler like every other action here.
            var result = await ModelService.SwitchToNewQueryBuilderAsync(internalId, cToken);

            return result.Status == StatusOperation.Success
                ? Ok(new SuccessResponse(LocalizerShared["Success"]))
                : HandleUnsuccessfulOperationResult(result);
        }
    }
}
