/*
 * Serves the HTTP endpoints for an application's data model: the datasets it links, the
 * relationships between their fields, dataset replacement and the switch to the new query builder.
 * Most actions turn the application's public Guid into its internal int id and check the caller's
 * rights. They then hand the work to ModelService or the relationship service from
 * ModelsApiControllerBase and map the IOperationResult status to a response. Saving linked
 * datasets is done here against the shared DbContext: rows are staged, subscribers are notified in
 * three stages, and one SaveChangesAsync persists everything.
 */
using DbContext = ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Caching;
using ZaldeTec.Core.Interfaces.Common;
using Microsoft.AspNetCore.Mvc;
using ZaldeTec.Infrastructure.Mappers;
using System.Linq.Expressions;
using ZaldeTec.Core.Infrastructure.Extensions;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.DataHandlers;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.ModelDTOs;
using ZaldeTec.DTOs.ModelDTOs.RelationshipsDTOs;
using ModelRelationship = ZaldeTec.DTOs.ModelDTOs.RelationshipsDTOs.ModelRelationship;
using ModelRelationshipType = ZaldeTec.Core.Enums.ModelRelationshipType;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Mediators.Messages;
using ZaldeTec.Mediators.Messages.Enums;
using ZaldeTec.Mediators.Subscribers.ModelRelationships;
using ZaldeTec.Middlewares;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.RepositoryModel.Common;
using ZaldeTec.Repositories.RepositoryModel.SectionAccess;
using ZaldeTec.Services;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.AppModels.Proxy;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.ApplicationServices;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.Model;
using ZaldeTec.ViewModels.Relations;
using ZaldeTec.Core.Responses;
using ZaldeTec.Core.Operations;

namespace ZaldeTec.ApiControllers.Models
{
    /// <summary>
    /// Every action needs a caller authenticated with a JWT bearer token who passes the
    /// CheckBlockedTokens filter; the routes below are relative to api/v0/, and request and
    /// response bodies are JSON.
    /// </summary>
    [Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme)]
    [CheckBlockedTokens]
    [Route("api/v0/")]
    [Consumes("application/json")]
    [Produces("application/json")]
    [Tags("Models API")]
    [ApiController]
    public sealed class ModelsApiController : ModelsApiControllerBase
    {
        /// <summary>
        /// Supplies the current user's id and admin status, which several actions read before or
        /// alongside their own access checks.
        /// </summary>
        private readonly IUsersService _usersService;
        private readonly IDataHandlersService _dataHandlersService;
        private readonly IAccessCheckerFacade _accessCheckerFacade;
        private readonly ILogger<ModelsApiController> _logger;
        private readonly IApplicationRepository _applicationRepository;
        private readonly IPublisherFactory _publisherFactory;
        private readonly IApplicationModifiedInfoService _applicationModifiedInfoService;
        private readonly ISectionAccessTablesService _sectionAccessTablesService;
        private readonly IAdminAccessRelationshipsService _adminAccessRelationshipsService;
        private readonly IFilterService _filterService;

        /// <summary>
        /// Two named caches taken from the cache provider when the controller is built;
        /// ReplaceDataSetAsync purges the entries tagged with an application's internal id from
        /// both of them after a replacement.
        /// </summary>
        private readonly ICacheService _handledExpressionListCache;
        private readonly ICacheService _handledFormulaConfigCache;
        /// <summary>
        /// Options value read once in the constructor; its Enabled flag decides whether those two
        /// caches are purged.
        /// </summary>
        private readonly MemoryCacheSettings _memoryCacheSettings;

        /// <summary>
        /// Passes shared dependencies to the base class and assigns the remaining fields in one
        /// tuple assignment, so each field is paired by position with the value in the right-hand
        /// tuple; moving an item on one side only would swap fields of the same type, such as the
        /// two caches.
        /// </summary>
        public ModelsApiController(
            DbContext db,
            IUsersService usersService,
            IDataHandlersService dataHandlersService,
            IStringLocalizer<ModelsApiController> localizer,
            IAccessCheckerFacade accessCheckerFacade,
            IStringLocalizer<SharedResource> localizerShared,
            ModelService modelService,
            ILogger<ModelsApiController> logger,
            ICacheProvider cacheProvider,
            IOptions<MemoryCacheSettings> memoryCacheSettings,
            IApplicationRepository appRepo,
            ModelRelationshipsAccessCheckingServiceProxy modelRelationshipsService,
            IPublisherFactory publisherFactory,
            IApplicationModifiedInfoService appModifiedInfoService,
            ISectionAccessTablesService sectionAccessTablesService,
            IAdminAccessRelationshipsService adminAccessRelationshipsService,
            IFilterService filterService,
            ITraceEventsLogger<TraceEventsLog> traceEventsLogger
        ) : base(
            db,
            localizer,
            localizerShared,
            modelService,
            modelRelationshipsService,
            traceEventsLogger
        ) =>
            (
                _usersService,
                _dataHandlersService,
                _accessCheckerFacade,
                _logger,
                _applicationRepository,
                _publisherFactory,
                _applicationModifiedInfoService,
                _sectionAccessTablesService,
                _adminAccessRelationshipsService,
                _filterService,
                _handledExpressionListCache,
                _handledFormulaConfigCache,
                _memoryCacheSettings
            ) = (
                usersService,
                dataHandlersService,
                accessCheckerFacade,
                logger,
                appRepo,
                publisherFactory,
                appModifiedInfoService,
                sectionAccessTablesService,
                adminAccessRelationshipsService,
                filterService,
                cacheProvider.GetCache("HandledExpressionListConfigs"),
                cacheProvider.GetCache("HandledFormulaConfigs"),
                memoryCacheSettings.Value
            );

        /// <summary>
        /// Check access from application.
        /// </summary>
        private async Task<IOperationResult<int>> CheckAccessToNewQueryBuilderAsync(Guid externalApplicationId, CancellationToken cToken = default)
        {
            // Loaded without change tracking because only the Directory and the internal Id are
            // read; the Directory is included since the personal-access check needs it.
            var application =
                await Db.Applications.AsNoTracking().
                    Include(x => x.Directory).
                    FirstOrDefaultAsync(a => a.ExternalId == externalApplicationId, cToken);

            if (application == null)
            {
                // A missing application becomes a NotFound result instead of an exception, so
                // every caller can pass it straight to HandleUnsuccessfulOperationResult.
                return OperationResult.NotFound<int>(new ApplicationNotFoundException(externalApplicationId));
            }

            var userId = await _usersService.GetCurrentUserIdAsync(cToken);

            // The three checks run left to right and stop at the first that passes: a directory
            // personal to the user, then admin status, then the Update right on the Settings admin
            // page. The two later checks are awaited only when the earlier ones fail.
            var accessGranted = application.Directory.IsAccessibleAsPersonal(userId) ||
                                await _usersService.IsUserAdmin(userId) ||
                                await _adminAccessRelationshipsService.IsMethodAccessible(AdminPageType.Settings, AllowOperationType.Update);

            // The internal id is carried in both outcomes, but callers read it only after checking
            // IsSuccess.
            return accessGranted ?
                OperationResult.Success(application.Id) :
                OperationResult.AccessDenied<int>(application.Id);
        }

        [HttpGet("model")]
        [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
        [AccessesDescription(ResourceType.Model, AllowOperationType.Read, AllowOperationType.Update)]
        [AccessesDescription(ResourceType.DataSet, AllowOperationType.Read, AllowOperationType.Update, AllowOperationType.Duplicate)]
        [AccessesDescription(ResourceType.DataSource, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        [TraceEventsCollecting]
        public async Task<IActionResult> GetApplicationDataSets([FromQuery(Name = "application_id")] Guid applicationId, CancellationToken cToken = default)
        {
            try
            {
                int appId;
                using (TraceEventsLogger.DeriveTraceEventsLogScope("Resolve application model request"))
                {
                    // Turns the public Guid into the internal id; an ApplicationNotFoundException
                    // raised anywhere in the try block ends in the 404 response of the catch
                    // below.
                    appId = await _applicationRepository.GetAppInternalIdAsync(applicationId, cToken);
                }

                // The query-builder flag is filled in only when the model loaded. A failed access
                // check just sets it to false and never fails the request. The check loads the
                // application a second time by its external id.
                var operation = await ModelService.GetApplicationModelAsync(appId, cToken);
                if (operation.IsSuccess)
                {
                    using (TraceEventsLogger.DeriveTraceEventsLogScope("Check new query builder access"))
                    {
                        var accessOperation = await CheckAccessToNewQueryBuilderAsync(applicationId, cToken);
                        // Stored on the loaded model, so the flag travels in the 200 response
                        // body.
                        operation.Result.HasAccessToNewQueryBuilder = accessOperation.IsSuccess;
                    }
                }

                // Maps each status to a response. The NotFound case reads
                // operation.Exception.Message, so it relies on the service attaching an exception
                // to that status.
                switch (operation.Status)
                {
                    case StatusOperation.Success:
                        return Ok(operation.Result);

                    case StatusOperation.Exception:
                        return BadRequest(new ErrorResponse(operation.Exception.Message));

                    case StatusOperation.AccessDenied:
                        // Access denied answers with the shared localized message rather than any
                        // exception text.
                        return new JsonResult(new ErrorResponse(LocalizerShared["AccessDenied"].ToString())) { StatusCode = 403 };

                    case StatusOperation.NotFound:
                        return new JsonResult(new ErrorResponse(operation.Exception.Message)) { StatusCode = 404 };

                    default:
                        // Any status not listed here throws out of the action instead of producing
                        // a response.
                        throw new NotSupportedException(operation.Status + " is not supported by GetApplicationDataSets");
                }
            }
            catch (ApplicationNotFoundException)
            {
                return new JsonResult(new ErrorResponse(LocalizerShared["ApplicationIsNotFound"])) { StatusCode = 404 };
            }
        }

        [HttpPost("model")]
        [AccessesDescription(ResourceType.Model, AllowOperationType.Update)]
        [ApiTypeDescription(ApiAccessType.Private)]
        [TraceEventsCollecting]
        public async Task<JsonResult> SaveApplicationDataSets([FromBody] ApplicationDataSetsViewModel applicationDataSets, CancellationToken cToken = default)
        {
            // Ids named in the request, including the section access table when present; ids
            // linked before but absent here become removal candidates.
            List<int> requestDataSetIds;
            int[] removedDataSetIds;

            Application application;

            // Loaded with tracking, with every linked row, its dataset and the dataset's fields.
            // Edits to position and size of existing rows are therefore saved by the later
            // SaveChangesAsync without updating each row, and removed datasets still expose their
            // field ids.
            using (TraceEventsLogger.DeriveTraceEventsLogScope("Load application model state"))
            {
                // Check that there is requested application
                application = await Db.Applications.Include(i => i.Directory)
                                                    .Include(i => i.ApplicationDataSets)
                                                    .ThenInclude(x => x.DataSet)
                                                    .ThenInclude(x => x.Fields)
                                                    .FirstOrDefaultAsync(f => f.ExternalId == applicationDataSets.ApplicationId, cToken);
            }

            if (application == null)
            {
                // The status code is set on Response because this action returns JsonResult; the
                // same is done for the 403 below.
                Response.StatusCode = 404;
                return new JsonResult(new { message = LocalizerShared["ApplicationIsNotFound"].ToString(), });
            }

            string userId;
            using (TraceEventsLogger.DeriveTraceEventsLogScope("Check model update access"))
            {
                // Check access rights
                userId = await _usersService.GetCurrentUserIdAsync(cToken);
                // The model Update check is always awaited, even when the directory check below
                // would grant access on its own; either check is enough to continue.
                bool isModelAccessible =
                    await _accessCheckerFacade.CheckAsync<ModelApplication, int>(application.Id, AllowOperationType.Update, cToken);
                if (!await _accessCheckerFacade.WithUser(userId).IsDirectoryAccessibleAsPersonal(application.Directory) && !isModelAccessible)
                {
                    Response.StatusCode = 403;
                    return new JsonResult(new { message = LocalizerShared["AccessDenied"].ToString(), });
                }
            }

            IPublisher eventsPublisher;
            List<ApplicationDataSet> addedApplicationDataSets;
            int[] addedDataSetIds;
            ApplicationDataSet[] removedApplicationDataSets;

            using (TraceEventsLogger.DeriveTraceEventsLogScope("Prepare model dataset changes"))
            {
                // A publisher is built per request with two subscribers bound to this request's
                // Db; the default storable handler goes to the shadow-table cleaner.
                IStorable storableHandler = _dataHandlersService.GetDefaultStorableHandler();
                eventsPublisher = _publisherFactory.CreatePublisher();
                eventsPublisher.AddSubscriber(new ShadowTablesCleanerSubscriber(Db, storableHandler, _logger));
                eventsPublisher.AddSubscriber(new ModelRelationshipsActualizerSubscriber(Db));
                // Dataset ids linked before the request; the section access table's id joins them
                // when the application has one.
                int[] initialAppDataSetIds = application.ApplicationDataSets.Select(s => s.DataSetId).ToArray();
                // Include section access table to related resources
                SectionAccessTableRepositoryModel sectionAccessTable = null;
                // Any status other than Success leaves sectionAccessTable null, so no request
                // entry is then treated as the section table.
                var sectionAccessTableOperation = await _sectionAccessTablesService.GetAsync(application.Id, cToken);
                if (sectionAccessTableOperation.Status == StatusOperation.Success)
                {
                    sectionAccessTable = sectionAccessTableOperation.Result;
                    initialAppDataSetIds.Add(sectionAccessTable.Id);
                }

                requestDataSetIds = new List<int>();
                addedApplicationDataSets = new List<ApplicationDataSet>();
                foreach (var dataSet in applicationDataSets.DataSets)
                {
                    requestDataSetIds.Add(dataSet.Id);
                    // The section access table has no ApplicationDataSet row here: its position
                    // and size go through the section access service, and the loop skips the row
                    // handling below.
                    if (sectionAccessTable?.Id == dataSet.Id)
                    {
                        var viewSettings = new UpdateSectionAccessTableViewSettingsRepositoryModel
                        {
                            X = new(dataSet.X),
                            Y = new(dataSet.Y),
                            Width = new(dataSet.Width),
                            Height = new(dataSet.Height),
                        };
                        // This update is issued while changes are still being prepared, before the
                        // Started messages and before SaveChangesAsync.
                        await _sectionAccessTablesService.UpdateAsync(sectionAccessTable.Id, new UpdateSectionAccessTableRepositoryModel
                        {
                            ViewSettings = viewSettings,
                        }, cToken);
                        continue;
                    }
                    // Find searches the loaded list. Example: linked ids [1, 2] and request [2,
                    // 4]: row 2 takes the new X, Y, Width and Height, 4 becomes a new row, and 1
                    // becomes a removal candidate.
                    var saveApplicationDataSet = application.ApplicationDataSets.Find(f => f.DataSetId == dataSet.Id);
                    if (saveApplicationDataSet != null)
                    {
                        // Update position and size of the data set in saved app data sets
                        saveApplicationDataSet.X = dataSet.X;
                        saveApplicationDataSet.Y = dataSet.Y;
                        saveApplicationDataSet.Width = dataSet.Width;
                        saveApplicationDataSet.Height = dataSet.Height;
                    }
                    else
                    {
                        // New rows are only collected here; they are staged with AddRange in the
                        // next scope, after the Started messages have gone out.
                        addedApplicationDataSets.Add(new ApplicationDataSet
                        {
                            ApplicationId = application.Id,
                            DataSetId = dataSet.Id,
                            X = dataSet.X,
                            Y = dataSet.Y,
                            Width = dataSet.Width,
                            Height = dataSet.Height,
                        });
                    }
                }

                addedDataSetIds = addedApplicationDataSets.Select(x => x.DataSetId).ToArray();
                // Candidates are the initial ids that the request leaves out; because the section
                // table id is in the initial list, omitting it from the request makes it a
                // candidate too.
                removedDataSetIds = initialAppDataSetIds.Where(w => !requestDataSetIds.Contains(w)).ToArray();
                // Query-built model tables (type Aggregate) are never unlinked here, even when the request
                // leaves them out. Only rows in the loaded collection can be removed, so a
                // candidate id with no ApplicationDataSet row drops out at this step.
                removedApplicationDataSets = application.ApplicationDataSets
                    .Where(w => removedDataSetIds.Contains(w.DataSetId) && w.DataSet.Type != EtlTableType.Aggregate).ToArray();
                // Reassigned so that the Remove messages carry only the ids that are really
                // deleted. For example, if dataset 3 is an Aggregate table, removedDataSetIds
                // becomes [1].
                removedDataSetIds = removedApplicationDataSets.Select(x => x.DataSetId).ToArray();
            }

            using (TraceEventsLogger.DeriveTraceEventsLogScope("Synchronize dependent model data"))
            {
                // Each change is announced in three stages with the same id lists. Started
                // comes before anything is staged, Fixed comes after the rows are staged but
                // before SaveChangesAsync, and Completed comes once the save has finished.
                // Within a stage, Create always goes before Remove, and messages are sent even
                // when an id list is empty. Both subscribers were built with this Db, so whatever
                // they stage in the first two stages is persisted by the same SaveChangesAsync
                // call.
                await eventsPublisher.NotifySubscribersAsync(
                    new DataSetsUpdatingInModelMessage(application.Id, addedDataSetIds, EventChangeType.Added, EventStage.Started),
                    cToken);
                // Removal Started follows the Added Started message and already carries only the
                // ids of rows that will really be deleted.
                await eventsPublisher.NotifySubscribersAsync(
                    new DataSetsUpdatingInModelMessage(application.Id, removedDataSetIds, EventChangeType.Removed,
                        EventStage.Started), cToken);
                // Collects field ids, not dataset ids, of every removed dataset from the included
                // Fields; they go to the filter service further down.
                int[] removedAppDataSetIds = removedApplicationDataSets
                    .Select(x => x.DataSet)
                    .SelectMany(x => x.Fields)
                    .Select(x => x.Id)
                    .ToArray();
                // Added and removed rows are only staged; nothing reaches the database until
                // SaveChangesAsync in the next scope.
                Db.ApplicationDataSets.AddRange(addedApplicationDataSets);
                Db.ApplicationDataSets.RemoveRange(removedApplicationDataSets);
                // Stages links to the data sources of newly added datasets that the application
                // does not reference yet.
                await EnsureDataSetSourcesLinkedToApplicationAsync(application.Id, addedDataSetIds, cToken);
                // When the loaded collection holds as many rows as are being removed, the
                // application's DatasourceId is reset to 0. Example: two linked rows, both
                // removed, gives 2 == 2.
                if (application.ApplicationDataSets.Count == removedApplicationDataSets.Length)
                {
                    application.DatasourceId = 0;
                }
                // Marks the tracked application as modified so a reset DatasourceId is written by
                // the same save.
                Db.Applications.Update(application);
                // Takes the internal application id and the field ids of removed datasets; it is
                // awaited before the Fixed messages and the save.
                await _filterService.RemoveFiltersAsync(application.Id, removedAppDataSetIds);
                // Fixed messages go out after all rows, source links, the DatasourceId change and
                // the filter removal have been staged.
                await eventsPublisher.NotifySubscribersAsync(
                    new DataSetsUpdatingInModelMessage(application.Id, addedDataSetIds, EventChangeType.Added, EventStage.Fixed),
                    cToken);
                await eventsPublisher.NotifySubscribersAsync(
                    new DataSetsUpdatingInModelMessage(application.Id, removedDataSetIds, EventChangeType.Removed, EventStage.Fixed),
                    cToken);
            }

            using (TraceEventsLogger.DeriveTraceEventsLogScope("Persist model dataset changes"))
            {
                // Save in transaction
                await Db.SaveChangesAsync(cToken);
            }

            using (TraceEventsLogger.DeriveTraceEventsLogScope("Finalize model dataset update"))
            {
                // Completed messages follow the save, so subscribers react to rows already
                // persisted.
                await eventsPublisher.NotifySubscribersAsync(
                    new DataSetsUpdatingInModelMessage(application.Id, addedDataSetIds, EventChangeType.Added, EventStage.Completed),
                    cToken);
                await eventsPublisher.NotifySubscribersAsync(
                    new DataSetsUpdatingInModelMessage(application.Id, removedDataSetIds, EventChangeType.Removed, EventStage.Completed),
                    cToken);
                // Records the change against the user id resolved during the access check.
                await _applicationModifiedInfoService.TryUpdateApplicationModifiedInfoAsync(application.Id, userId, cToken);
            }
            // Success is reported with a localized message only; no ids are returned.
            return new JsonResult(new { message = Localizer["RelatedDataSetsWereSavedSuccessfully"].ToString() });
        }
        private async Task EnsureDataSetSourcesLinkedToApplicationAsync(int applicationId, int[] dataSetIds, CancellationToken cToken)
        {
            // An empty list skips the database query and stages nothing.
            if (dataSetIds.Length != 0)
            {
                // Selects, without duplicates, the data source of each requested dataset that has
                // no ApplicationDataSource row for this application. Example: datasets 4 and 5
                // from source 7 and dataset 6 from source 8, with 8 already linked, gives [7]. The
                // Any check reads the database, so links only staged in this context are not seen.
                int[] uniqueDataSourceIds = await Db.DataSets
                .AsNoTracking()
                .Where(dataSet => dataSetIds.Contains(dataSet.Id))
                .Where(dataSet => !Db.ApplicationDataSources.Any(appDataSource =>
                    appDataSource.ApplicationId == applicationId && appDataSource.DataSourceId == dataSet.DataSourceId))
                .Select(dataSet => dataSet.DataSourceId)
                .Distinct()
                .ToArrayAsync(cToken);
                ApplicationDataSource[] missingDataSourceLinks = uniqueDataSourceIds.Select(dataSourceId => new ApplicationDataSource
                {
                    ApplicationId = applicationId,
                    DataSourceId = dataSourceId,
                })
                .ToArray();
                if (missingDataSourceLinks.Length != 0)
                {
                    // Only staged; the caller's SaveChangesAsync persists these links together
                    // with the dataset rows.
                    await Db.ApplicationDataSources.AddRangeAsync(missingDataSourceLinks, cToken);
                }
            }
        }

        /// <summary>
        /// Serves for HTTP GET requests.
        /// NOT COVERED BY UNIT-TESTS, BECAUSE ENUM.GETVALUES WORK WEIRD IN AND OUTSIDE REFLECTION!
        /// </summary>
        /// <returns> Response with JsonResult type </returns>
        [HttpGet("relation-types")]
        [ApiTypeDescription(ApiAccessType.Private)]
        public JsonResult GetDataFieldDataTypes()
        {
            // Returns one entry per ModelRelationshipType member, in the order Enum.GetValues
            // yields them, pairing the numeric value with a name looked up in the localizer by the
            // member's name.
            return new(Enum.GetValues(typeof(ModelRelationshipType)).
                                Cast<ModelRelationshipType>().
                                Select(s => new { valueRelation = (int)s, nameRelation = Localizer[s.ToString()].ToString(), }).
                                ToArray());
        }

        [HttpPost("model-relationship")]
        [TraceEventsCollecting]
        [AccessesDescription(ResourceType.Model, AllowOperationType.Update)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> SaveModelRelationships([FromBody] RelationshipViewModel request, CancellationToken cToken)
        {
            try
            {
                // Resolves the internal application id through the base class; a failed lookup
                // goes back through the shared error mapping.
                var getIdOperation = await GetInternalApplicationIdAsync(request.ApplicationId, cToken);
                if (!getIdOperation.IsSuccess)
                {
                    return HandleUnsuccessfulOperationResult(getIdOperation);
                }
                int internalAppId = getIdOperation.Result;
                ModelRelationshipCreationParams creationParams = new(
                    request.LeftFieldId,
                    request.RightFieldId,
                    internalAppId,
                    Map(request.RelationType)
                );
                // Creation goes through the relationship service proxy; its result status drives
                // both the modified-info update and the response.
                IOperationResult<ModelRelationship> createResult = await ModelRelationshipsService.CreateModelRelationshipAsync(creationParams, cToken);
                if (createResult.Status == StatusOperation.Success)
                {
                    // Updates modified info only on success, with null as user id and the
                    // application id taken from the created relationship.
                    await _applicationModifiedInfoService.TryUpdateApplicationModifiedInfoAsync(createResult.Result.ApplicationId, null, cToken);
                }
                switch (createResult.Status)
                {
                    case StatusOperation.Success:
                        return ResponseHelper.SuccessResponse(Localizer["ModelRelationshipWasCreatedSuccessfully"], createResult.Result.Id);
                    case StatusOperation.Exception:
                        // A TokenMissingException is rethrown so the catch filter below can turn
                        // it into a redirect; when its Action is not Redirect the filter does not
                        // match and the exception leaves the action.
                        if (createResult.Exception is TokenMissingException tokenMissingException)
                        {
                            throw tokenMissingException;
                        }
                        else
                        {
                            return HandleUnsuccessfulOperationResult(createResult);
                        }
                    default:
                        return HandleUnsuccessfulOperationResult(createResult);
                }
            }
            catch (TokenMissingException ex) when (ex.Action == SerializationTypes.Enums.ActionReceiveToken.Redirect)
            {
                _logger.LogTrace("Redirect to get TGS for external service.");
                // Redirects with the HTTP method kept to the token-creation endpoint, giving this
                // route as callbackLink and the exception's MemoryKey.
                return RedirectPreserveMethod("/api/v0/create-token-to-external-resource?callbackLink=/api/v0/model-relationship&memoryKey=" + ex.MemoryKey);
            }
        }

        [HttpPut("model-relationship/{id:int}")]
        [TraceEventsCollecting]
        [AccessesDescription(ResourceType.Model, AllowOperationType.Update)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> UpdateModelRelationships(
            [FromRoute] int id,
            [FromBody] RelationshipViewModel request,
            CancellationToken cToken
        )
        {
            try
            {
                // Only the field ids and the relation type are sent; the relationship is found by
                // its route id, so no application id is resolved here.
                ModelRelationshipChangeParams changeParams = new(request.LeftFieldId, request.RightFieldId, Map(request.RelationType));
                IOperationResult<ModelRelationship> changeResult = await ModelRelationshipsService.ChangeModelRelationshipAsync(id, changeParams, cToken);
                if (changeResult.Status == StatusOperation.Success)
                {
                    // Same modified-info rule as creation: success only, null user id, application
                    // id from the changed relationship.
                    await _applicationModifiedInfoService.TryUpdateApplicationModifiedInfoAsync(changeResult.Result.ApplicationId, null, cToken);
                }
                switch (changeResult.Status)
                {
                    case StatusOperation.Success:
                        return ResponseHelper.SuccessResponse(Localizer["ModelRelationshipWasEditedSuccessfully"], changeResult.Result.Id);
                    case StatusOperation.Exception:
                        // Follows the same rethrow rule as creation, so the catch filter decides
                        // between a redirect and letting the exception leave.
                        if (changeResult.Exception is TokenMissingException tokenMissingException)
                        {
                            throw tokenMissingException;
                        }
                        else
                        {
                            return HandleUnsuccessfulOperationResult(changeResult);
                        }
                    default:
                        return HandleUnsuccessfulOperationResult(changeResult);
                }
            }
            catch (TokenMissingException ex) when (ex.Action == SerializationTypes.Enums.ActionReceiveToken.Redirect)
            {
                _logger.LogTrace("Redirect to get TGS for external service.");
                // The callback link includes the relationship id so the redirect returns to this
                // same route.
                return RedirectPreserveMethod($"/api/v0/create-token-to-external-resource?callbackLink=/api/v0/model-relationship/{id}&memoryKey={ex.MemoryKey}");
            }
        }

        [HttpGet("model-relationships")]
        [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
        [AccessesDescription(ResourceType.Model, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        [TraceEventsCollecting]
        public new Task<IActionResult> GetModelRelationships([FromQuery(Name = "application_id")] Guid applicationId, CancellationToken cToken = default)
        {
            // Declared with new to hide the base method so this controller's route and attributes
            // apply; the work itself is done by the base implementation.
            return base.GetModelRelationships(applicationId, cToken);
        }

        [HttpDelete("model-relationship")]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> DeleteModelRelationshipAsync([FromQuery(Name = "relation_id")] int relationshipId, CancellationToken cToken)
        {
            // Removes by relationship id alone; success gives a localized message, any other
            // result goes through the shared error mapping.
            IOperationResult deletionResult = await ModelRelationshipsService.RemoveModelRelationshipByIdAsync(relationshipId, cToken);
            return deletionResult.IsSuccess ?
                ResponseHelper.SuccessResponse(Localizer["ModelRelationshipWasDeletedSuccessfully"]) :
                HandleUnsuccessfulOperationResult(deletionResult);
        }

        [HttpGet("model-relationship-compatibility")]
        [AccessesDescription(ResourceType.Application, AllowOperationType.Read)]
        [AccessesDescription(ResourceType.Model, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        [TraceEventsCollecting]
        public async Task<IActionResult> GetModelRelationshipCompatibilityIndex(
            [FromQuery(Name = "relationship_id")] int relationshipId,
            [FromQuery(Name = "application_id")] Guid applicationId,
            CancellationToken cToken
        )
        {
            try
            {
                // The current user's id is passed to the compatibility calculation along with both
                // query values.
                string userId = await _usersService.GetCurrentUserIdAsync(cToken);
                return ResponseHelper.CreateResponse(
                    await ModelService.GetModelConnectionCompatibilityIndexAsync(relationshipId, applicationId, userId, cToken)
                );
            }
            catch (TokenMissingException ex) when (ex.Action == SerializationTypes.Enums.ActionReceiveToken.Redirect)
            {
                _logger.LogTrace("Redirect to get TGS for external service.");
                // The callback link repeats both query values so the same compatibility request
                // can be made again.
                return RedirectPreserveMethod($"/api/v0/create-token-to-external-resource?callbackLink=/api/v0/model-relationship-compatibility?relationship_id={relationshipId}&application_id={applicationId}&memoryKey={ex.MemoryKey}");
            }
        }

        [HttpPost("model/{appId:guid}/replace-dataset")]
        [ProducesResponseType(typeof(SuccessResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [AccessesDescription(ResourceType.Model, AllowOperationType.Update)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> ReplaceDataSetAsync(
            [FromBody] ReplaceDataSetInputViewModel input,
            [FromRoute] Guid appId,
            CancellationToken cToken
        )
        {
            // Applies the query-builder access rule: the application must exist and the user needs
            // a personal directory, admin status or the Settings Update right. Its result also
            // supplies the internal id.
            IOperationResult<int> getInternalAppIdOperation = await CheckAccessToNewQueryBuilderAsync(appId, cToken);

            if (!getInternalAppIdOperation.IsSuccess)
            {
                return HandleUnsuccessfulOperationResult(getInternalAppIdOperation);
            }
            int applicationId = getInternalAppIdOperation.Result;

            string userId = await _usersService.GetCurrentUserIdAsync(cToken);
            bool currentUserIsAdmin = await _usersService.IsUserAdmin(userId);
            // Admins skip the model check; everyone else needs modification rights on the
            // Model resource.
            bool accessIsGranted = currentUserIsAdmin ||
                await _accessCheckerFacade.CheckAsync(applicationId, ResourceType.Model, AllowOperationType.Update, cToken);

            // Both checks must pass, the one above and this one; an admin passes both through
            // admin status alone.
            if (!accessIsGranted)
            {
                return HandleUnsuccessfulOperationResult(OperationResult.AccessDenied());
            }

            // The result is not examined before the caches are purged, so whenever caching is
            // enabled the tagged entries are removed whatever the outcome.
            IOperationResult replaceOperation = await ModelService.ReplaceDataSetAsync(applicationId, input.FromId, input.ToId, userId, cToken);
            if (_memoryCacheSettings.Enabled == true)
            {
                // The tag is the internal application id as a string, and both caches are purged
                // with that same tag.
                await _handledExpressionListCache.RemoveByTagAsync(new[] { applicationId.ToString() }, cToken);
                await _handledFormulaConfigCache.RemoveByTagAsync(new[] { applicationId.ToString() }, cToken);
            }

            // The replace result is turned into the response with "Success" as its message.
            return ResponseHelper.CreateResponse(replaceOperation, "Success");
        }

        [HttpPost("model/{appId:guid}/replaced-datasets/list")]
        [ProducesResponseType(typeof(PagedList<ReplaceDataSetResponse>), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [AccessesDescription(ResourceType.DataSource, AllowOperationType.Read)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> GetDataSetsForReplaceAsync(
            [FromRoute] Guid appId,
            [FromBody] ReplacementDataSetsInModelPageRequest request,
            CancellationToken cToken
        )
        {
            // Only the application's existence is checked before candidates are listed.
            IOperationResult<int> getInternalIdOperation = await GetInternalApplicationIdAsync(appId, cToken);
            if (!getInternalIdOperation.IsSuccess)
            {
                return HandleUnsuccessfulOperationResult(getInternalIdOperation);
            }
            // The same request object fills two parameter positions next to the internal id.
            ParamsForGettingDataSetsForReplace parameters = new(getInternalIdOperation.Result, request, request);
            IOperationResult<PagedList<DataSetForReplace>> getListOperation = await ModelService.GetDataSetsForReplaceAsync(parameters, cToken);
            // On success each item of the page is mapped with
            // DataSetMapper.MapToReplaceDataSetResponse before it is returned.
            return getListOperation.Status == StatusOperation.Success ?
                    Ok(getListOperation.Result.Map(DataSetMapper.MapToReplaceDataSetResponse)) :
                    HandleUnsuccessfulOperationResult(getListOperation);
        }

        [HttpGet("model/{id:guid}/info")]
        [ProducesResponseType(typeof(DataResponse<ModelInfoResponse>), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [ApiTypeDescription(ApiAccessType.Private)]
        [TraceEventsCollecting]
        public async Task<IActionResult> GetModelInfo(Guid id, CancellationToken cToken)
        {
            try
            {
                var operation = await ModelService.GetModelInfoAsync(id, cToken);
                // Only IsValid and State are copied into the response.
                switch (operation.Status)
                {
                    case StatusOperation.Success:
                        return Ok(DataResponse.Create<ModelInfoResponse>(new()
                        {
                            IsValid = operation.Result.IsValid,
                            State = operation.Result.State,
                        }));

                    case StatusOperation.NotFound:
                        // A missing application is answered with the shared localized message and
                        // status 404.
                        return ResponseHelper.ErrorResponse(LocalizerShared["ApplicationIsNotFound"].ToString(), 404);

                    default:
                        // Any other status, such as access denied or an exception, still answers
                        // 200 with IsValid false and State left at its default.
                        return Ok(DataResponse.Create<ModelInfoResponse>(new() { IsValid = false, }));
                }
            }
            catch (TokenMissingException ex) when (ex.Action == SerializationTypes.Enums.ActionReceiveToken.Redirect)
            {
                _logger.LogTrace("Redirect to get TGS for external service.");
                return RedirectPreserveMethod($"/api/v0/create-token-to-external-resource?callbackLink=/api/v0/model/{id}/info&memoryKey={ex.MemoryKey}");
            }
        }

        [HttpGet("model/{id:guid}/invalid-relationships")]
        [ProducesResponseType(typeof(DataResponse<IEnumerable<int>>), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [TraceEventsCollecting]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> GetInvalidRelationships(Guid id, CancellationToken cToken)
        {
            try
            {
                // Unlike the info endpoint, the application id is resolved first, and a failed
                // lookup is returned as an error.
                var getInternalIdOperation = await GetInternalApplicationIdAsync(id, cToken);
                if (!getInternalIdOperation.IsSuccess)
                {
                    return HandleUnsuccessfulOperationResult(getInternalIdOperation);
                }
                IOperationResult<IEnumerable<InvalidModelRelationship>> getInvalidRelationsOperation = await
                    ModelRelationshipsService.FindInvalidAppModelRelationshipsAsync(getInternalIdOperation.Result, cToken);
                switch (getInvalidRelationsOperation.Status)
                {
                    case StatusOperation.Success:
                        // Only the ids of the invalid relationships are returned.
                        return Ok(DataResponse.Create(getInvalidRelationsOperation.Result.Select(x => x.Id)));
                    case StatusOperation.Exception:
                        if (getInvalidRelationsOperation.Exception is TokenMissingException tokenMissingException)
                        {
                            throw tokenMissingException;
                        }
                        else
                        {
                            return HandleUnsuccessfulOperationResult(getInvalidRelationsOperation);
                        }
                    default:
                        return HandleUnsuccessfulOperationResult(getInvalidRelationsOperation);
                }
            }
            catch (TokenMissingException ex) when (ex.Action == SerializationTypes.Enums.ActionReceiveToken.Redirect)
            {
                _logger.LogTrace("Redirect to get TGS for external service.");
                return RedirectPreserveMethod($"/api/v0/create-token-to-external-resource?callbackLink=/api/v0/model/{id}/invalid-relationships&memoryKey={ex.MemoryKey}");
            }
        }

        [HttpPatch("model/{appId:guid}/new-qb")]
        [ProducesResponseType(typeof(SuccessResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [ProducesResponseType(typeof(ErrorResponse), 501)]
        [ApiTypeDescription(ApiAccessType.Private)]
        [BlockIfNotSupportedDwhType(DataSourceType.Clickhouse)]
        public async Task<IActionResult> SwitchToNewQueryBuilderAsync([FromRoute] Guid appId, CancellationToken cToken)
        {
            // Uses the query-builder access rule; no separate model check follows before the
            // switch.
            IOperationResult<int> getInternalIdAndAccessCheckOperation = await CheckAccessToNewQueryBuilderAsync(appId, cToken);
            if (!getInternalIdAndAccessCheckOperation.IsSuccess)
            {
                return HandleUnsuccessfulOperationResult(getInternalIdAndAccessCheckOperation);
            }
            int appInternalId = getInternalIdAndAccessCheckOperation.Result;

            IOperationResult switchOperation = await ModelService.SwitchToNewQueryBuilderAsync(appInternalId, cToken);
            // Success answers with the shared localized message; any other status goes through the
            // shared error mapping.
            return switchOperation.Status == StatusOperation.Success ?
                Ok(new SuccessResponse(LocalizerShared["Success"])) :
                HandleUnsuccessfulOperationResult(switchOperation);
        }
    }
}
