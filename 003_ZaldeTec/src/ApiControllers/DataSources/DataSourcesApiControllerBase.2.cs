/*
 * Serves the HTTP handlers for data connections: listing, paging, reading one by id, editing and
 * deleting. Each read or write first runs an access check through the access checker facade or the
 * resource service, and edit and delete outcomes are written to the audit service as success or
 * failure. Deleting follows a fixed order: a publisher with a shadow-table cleaner subscriber is
 * told of the Removing, Removed and Completed stages, linked applications are unlinked and
 * warehouse storage is dropped, then the entity removal is saved inside a transaction. Editing
 * saves the new name, category and parameters, then reloads the temp table when the connection's
 * category calls for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

using ZaldeTec.Core;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Responses;
using ZaldeTec.DatabaseContext;
using ZaldeTec.DataHandlers;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Mediators.Messages;
using ZaldeTec.Mediators.Messages.Enums;
using ZaldeTec.Mediators.Subscribers.ModelRelationships;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.ResourcesAuth;
using ZaldeTec.Services.Access.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.DataSource;

namespace ZaldeTec.ApiControllers.DataSources;

/// <summary>
/// Every dependency comes in through the constructor and is kept in a readonly field; derived
/// controllers reach all of them except the transaction manager.
/// </summary>
public abstract class DataSourcesApiControllerBase : ControllerBase
{
    protected readonly ZaldeTecDatabaseContext Db;
    protected readonly IDataSourceService DataSourceService;
    protected readonly ISubDatasetsService SubDatasetsService;
    protected readonly IAccessCheckerFacade AccessCheckerFacade;
    protected readonly IResourceService ResourceService;
    protected readonly IStringLocalizer<SharedResource> LocalizerShared;
    protected readonly IAuditService AuditService;
    protected readonly IDataHandlersService DataHandlersService;
    protected readonly IStringLocalizer<DataSourcesApiController> Localizer;
    protected readonly IResourceMediator ResourceMediator;
    protected readonly ILogger<DataSourcesApiController> Logger;
    protected readonly IPublisherFactory PublisherFactory;
    /// <summary>
    /// Used only by DeleteDataSource, to wrap the final save in a transaction.
    /// </summary>
    private readonly ITransactionManager<ZaldeTecDatabaseContext> _transactionManager;

    protected DataSourcesApiControllerBase(
        ZaldeTecDatabaseContext db,
        IDataSourceService dataSourceService,
        IDataHandlersService dataHandlersService,
        ISubDatasetsService subDatasetsService,
        IStringLocalizer<DataSourcesApiController> localizer,
        IStringLocalizer<SharedResource> localizerShared,
        IResourceService resourceService,
        IAuditService auditService,
        IResourceMediator resourceMediator,
        IAccessCheckerFacade accessCheckerFacade,
        ILogger<DataSourcesApiController> logger,
        IPublisherFactory publisherFactory,
        ITransactionManager<ZaldeTecDatabaseContext> transactionManager)
    {
        Db = db;
        DataSourceService = dataSourceService;
        SubDatasetsService = subDatasetsService;
        AccessCheckerFacade = accessCheckerFacade;
        ResourceService = resourceService;
        LocalizerShared = localizerShared;
        AuditService = auditService;
        DataHandlersService = dataHandlersService;
        Localizer = localizer;
        ResourceMediator = resourceMediator;
        Logger = logger;
        PublisherFactory = publisherFactory;
        _transactionManager = transactionManager;
    }

    /// <summary>
    /// Hands back whatever list the service returns, wrapped by the CreateResponse extension; no
    /// filtering happens here.
    /// </summary>
    public async Task<IActionResult> GetDataSourceTypesAsync()
    {
        IEnumerable<DataSourceTypeViewModel> result = await DataSourceService.GetDataSourceTypesByAccessAsync();
        return result.CreateResponse();
    }

    public async Task<IActionResult> GetAllDataSources(CancellationToken cToken)
    {
        // The access filter is applied to the no-tracking query in the database, but sorting runs
        // in memory after ToListAsync. Connections of the SelectDataSource category come first,
        // because true sorts above false in descending order, and names are alphabetical within
        // each group. For example, a select connection named "Zeta" is listed before another
        // connection named "Alpha".
        List<DataSource> dataSources = (await (await AccessCheckerFacade.AddAccessFilterAsync(Db.DataSources.AsNoTracking(), AllowOperationType.Read, null, cToken))
                .ToListAsync(cToken))
            .OrderByDescending(x => x.Category == DataSourceCategory.SelectDataSource)
            .ThenBy(x => x.Name)
            .ToList();

        // Converts the filtered entities to view models, attaching each connection's access
        // operations string.
        List<DataSourceViewModel> result = await GetDataSources(dataSources, ResourceService, User);

        return Ok(result);
    }

    /// <summary>
    /// Builds one view model per pair from GetAccessOperationsStringAsync, where the key is the
    /// connection and the value is its operations string, stored as Self. Type holds the enum's
    /// description or name for display, while DataSourceTypeId keeps the raw enum value.
    /// </summary>
    private async Task<List<DataSourceViewModel>> GetDataSources(List<DataSource> dataSources, IResourceService resourceService, ClaimsPrincipal user)
    {
        return (await AccessCheckerFacade.GetAccessOperationsStringAsync(dataSources))
            .Select(kvp => new DataSourceViewModel
            {
                Id = kvp.Key.Id,
                Name = kvp.Key.Name,
                Description = kvp.Key.Description,
                Type = kvp.Key.DataSourceType.GetEnumDescriptionOrName(),
                Category = (int)kvp.Key.Category,
                DataSourceTypeId = kvp.Key.DataSourceType,
                AccessModifiers = new ResourceModifierViewModel { Self = kvp.Value }
            })
            .ToList();
    }

    public async Task<JsonResult> DeleteDataSource(int datasource_id)
    {
        // Loaded tracked, with parameters, datasets and their transfer job infos and logs, so the
        // dataset audit loop below has names and ids and the whole graph is in the context when
        // Remove is called.
        DataSource? targetDataSource = await Db.DataSources
            .Include(x => x.Parameters)
            .Include(x => x.DataSets)
            .ThenInclude(x => x.DataTransferJobInfos)
            .ThenInclude(x => x.DataTransferLogs)
            .FirstOrDefaultAsync(f => f.Id == datasource_id);
        if (targetDataSource == null)
        {
            // The audit record has no name here, because no entity was found to take one from.
            await AuditService.AddEventAuditRecordAsync(LoggableAction.Delete, "dataSource", null, datasource_id, "Failed", "Data connection is not found");

            Response.StatusCode = StatusCodes.Status404NotFound;
            return new JsonResult(new aa<string>(LocalizerShared["DataSourceIsNotFound"].ToString()));
        }

        // Checks delete rights through the resource service, using the id as a string, before any
        // category rule applies.
        if (!await ResourceService.IsResourceAccessible(User, ResourceType.DataSource, targetDataSource.Id.ToString(), ZaldeTecOperations.Delete))
        {
            await AuditService.AddEventAuditRecordAsync(LoggableAction.Delete, "dataSource", targetDataSource.Name, targetDataSource.Id, "Failed", "AccessDenied");
            Response.StatusCode = 403;
            return new JsonResult(new aa<string>(LocalizerShared["AccessDenied"].ToString()));
        }

        // Connections of the SelectDataSource category are never deleted, and the response is 405.
        // This check comes after the access check, so a caller without delete rights gets 403 even
        // for such a connection.
        if (targetDataSource.Category == DataSourceCategory.SelectDataSource)
        {
            await AuditService.AddEventAuditRecordAsync(LoggableAction.Delete, "dataSource", targetDataSource.Name, targetDataSource.Id, "Failed", "Data connection cannot be edited or deleted");
            Response.StatusCode = 405;
            return new JsonResult(new aa<string>(Localizer["DataSourceCannotBeEditedOrDeleted"].ToString()));
        }

        // One publisher instance is kept for all three stages, so its cleaner subscriber receives
        // Removing, Removed and Completed in that order.
        var eventsPublisher = PublisherFactory.CreatePublisher();
        eventsPublisher.AddSubscriber(new ShadowTablesCleanerSubscriber(Db, DataHandlersService.GetDefaultStorableHandler(), Logger));
        // The Removing stage is sent before any data is changed, outside the transaction.
        await eventsPublisher.NotifySubscribersAsync(new ResourceRemovingMessage(ResourceType.DataSource, datasource_id, EventStage.Removing));

        // Applications that point at this connection get DatasourceId 0. These tracked changes are
        // written only by the SaveChangesAsync inside the transaction below.
        foreach (Application app in await Db.Applications.Where(w => w.DatasourceId == datasource_id).ToListAsync())
        {
            app.DatasourceId = 0;
        }

        // Warehouse storage is dropped before the transaction starts, so a rollback there does not
        // bring it back.
        await DataHandlersService.GetDefaultStorableHandler().DeleteDataWarehouseDataSourceStorageAsync(targetDataSource);

        // Success audit entries for the connection and each of its loaded datasets are written
        // before the removal is committed.
        await AuditService.AddEventAuditRecordAsync(LoggableAction.Delete, "dataSource", targetDataSource.Name, targetDataSource.Id, "Success", "Data connection was deleted");
        foreach (DataSet dataSet in targetDataSource.DataSets)
        {
            await AuditService.AddEventAuditRecordAsync(LoggableAction.Delete, "dataSet", dataSet.Name, dataSet.Id, "Success", "Dataset was deleted");
        }

        // When the manager yields null instead of a transaction, this method neither commits nor
        // rolls back, and the save runs without a transaction of its own.
        await using (IDbContextTransaction? transaction = await _transactionManager.BeginTransactionIfNotExistsAsync())
        {
            try
            {
                // Tree node cleanup, the entity removal, the mediator notice and the Removed stage
                // all happen before the single SaveChangesAsync, so any changes they stage on the
                // context go into the same save.
                await SubDatasetsService.RemoveTreeNodesAssociatedDataSourceAsync(targetDataSource.Id);
                Db.Remove(targetDataSource);

                await ResourceMediator.Notify(targetDataSource, ChangeType.Removed);
                await eventsPublisher.NotifySubscribersAsync(new ResourceRemovingMessage(ResourceType.DataSource, datasource_id, EventStage.Removed));

                await Db.SaveChangesAsync();
                if (transaction != null)
                {
                    await transaction.CommitAsync();
                }
            }
            catch (Exception)
            {
                if (transaction != null)
                {
                    await transaction.RollbackAsync();
                }
                // The exception is rethrown after rollback, so the Completed stage is never sent
                // for a failed save.
                throw;
            }
        }

        // Completed is sent only after the save, and the commit when there is a transaction, have
        // succeeded.
        await eventsPublisher.NotifySubscribersAsync(new ResourceRemovingMessage(ResourceType.DataSource, datasource_id, EventStage.Completed));

        return new JsonResult(new SuccessResponse(Localizer["DataSourceWasDeletedSuccessfully"].ToString()));
    }

    public async Task<IActionResult> GetAllDataSourcesPaginator([FromBody] DataSourcePageRequest input, CancellationToken cToken)
    {
        // Paging, filtering and access are left to the service.
        PagedList<DataSourceViewModel> response = await DataSourceService.GetAllDataSourceAsync(input, cToken);
        return response.CreateResponse();
    }

    public async Task<IActionResult> GetDataSourceByIdAsync([FromRoute] int id, CancellationToken cToken = default)
    {
        // Read without tracking, because this handler changes nothing.
        DataSource? targetDataSource = await Db.DataSources.Include(ds => ds.Parameters).AsNoTracking().FirstOrDefaultAsync(ds => ds.Id == id, cToken);

        if (targetDataSource == null)
        {
            Response.StatusCode = (int)HttpStatusCode.NotFound;
            return new JsonResult(new aa<string>(LocalizerShared["DataSourceIsNotFound"].ToString()));
        }

        if (!await AccessCheckerFacade.CheckAsync(AllowOperationType.Read, targetDataSource, cToken: cToken))
        {
            return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(), StatusCodes.Status403Forbidden);
        }

        // Handler failures do not fail the request. The exception message goes into Errors, and
        // Params stays empty if preparation did not finish. If GetEtlDatasourceHandler succeeded
        // but PrepareDataSourceFieldParameters threw, the handler is still set, so QuoteSymbol can
        // still be filled.
        Dictionary<string, string> returnedParameters = new();
        List<string> errors = new();
        IDataSource? dataSourceHandler = null;
        try
        {
            dataSourceHandler = DataHandlersService.GetEtlDatasourceHandler(targetDataSource);
            returnedParameters = dataSourceHandler.PrepareDataSourceFieldParameters(targetDataSource.Parameters);
        }
        catch (Exception ex)
        {
            errors.Add(ex.Message);
        }

        // QuoteSymbol is filled only when the handler implements IDatabaseSource; otherwise it is
        // null.
        return Ok(new GetDataSourceViewModel
        {
            Id = targetDataSource.Id,
            Name = targetDataSource.Name,
            Description = targetDataSource.Description,
            DataSourceType = targetDataSource.DataSourceType,
            Category = targetDataSource.Category,
            Params = returnedParameters,
            QuoteSymbol = (dataSourceHandler as IDatabaseSource)?.ExpressionBuilder.QuoteSymbol,
            AccessModifiers = new ResourceModifierViewModel { Self = await AccessCheckerFacade.GetAccessOperationsStringAsync(targetDataSource, cToken: cToken) },
            Errors = errors
        });
    }

    public async Task<IActionResult> ChangeDataSource([FromBody] CreateOrChangeDataSourceViewModel dataSourceParameters, [FromRoute] int id)
    {
        // The type id is checked first, so an unknown type returns 400 before the database is
        // read. The category that belongs to the type is kept for later.
        if (!DataHandlersService.TryGetDataSourceCategory((DataSourceType)dataSourceParameters.TypeId, out DataSourceCategory category))
        {
            await AuditService.AddEventAuditRecordAsync(LoggableAction.Update, "dataSource", dataSourceParameters.Name, id, "Failed", "Unknown Data connection type");

            Response.StatusCode = StatusCodes.Status400BadRequest;
            return new JsonResult(new ErrorResponse(Localizer["UnknownDataSourceType"].ToString()));
        }

        // Loaded with tracking so the field changes below are saved by SaveChangesAsync.
        DataSource? sourceDataSource = await Db.DataSources.FirstOrDefaultAsync(f => f.Id == id);

        if (sourceDataSource == null)
        {
            await AuditService.AddEventAuditRecordAsync(LoggableAction.Update, "dataSource", dataSourceParameters.Name, id, "Failed", "Data connection is not found");

            Response.StatusCode = StatusCodes.Status404NotFound;
            return new JsonResult(new ErrorResponse(LocalizerShared["DataSourceIsNotFound"].ToString()));
        }

        //Для проверки доступа необходимо последовательно указать датасорс
        sourceDataSource.DataSourceType = (DataSourceType)dataSourceParameters.TypeId;
        if (!await AccessCheckerFacade.CheckAsync(AllowOperationType.Update, sourceDataSource))
        {
            // The category tested here is the stored one, not the one derived from the new type. A
            // SelectDataSource connection gets 405, and any other denial gets 403.
            if (sourceDataSource.Category == DataSourceCategory.SelectDataSource)
            {
                await AuditService.AddEventAuditRecordAsync(LoggableAction.Update, "dataSource", sourceDataSource.Name, sourceDataSource.Id, "Failed", "Data connection cannot be edited or deleted");
                return ResponseHelper.ErrorResponse(Localizer["DataSourceCannotBeEditedOrDeleted"].ToString(), 405);
            }

            await AuditService.AddEventAuditRecordAsync(LoggableAction.Update, "dataSource", sourceDataSource.Name, sourceDataSource.Id, "Failed", "AccessDenied");
            return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(), 403);
        }

        // Uniqueness is queried only when the name changes. Renaming "A" to "B" while another "B"
        // exists returns 400, while keeping "A" skips the query.
        if (sourceDataSource.Name != dataSourceParameters.Name && await Db.DataSources.AnyAsync(x => x.Name == dataSourceParameters.Name))
        {
            await AuditService.AddEventAuditRecordAsync(LoggableAction.Update, "dataSource", dataSourceParameters.Name, id, "Failed", "Data connection with the same name already exists");
            return BadRequest(new ErrorResponse(Localizer["DataSourceWithSameNameAlreadyExists"].ToString()));
        }

        sourceDataSource.Name = dataSourceParameters.Name;
        sourceDataSource.Description = dataSourceParameters.Description;
        // The category always follows from the requested type, never from a separate client value.
        sourceDataSource.Category = category;

        Db.Update(sourceDataSource);
        // The mediator is notified before SaveChangesAsync, while the update is only staged.
        await ResourceMediator.Notify(sourceDataSource, ChangeType.Updated);

        //Параметры источника Dashboard
        DataSourceParameter[] oldParameters = await Db.DataSourceParameters
            .Where(w => w.DataSourceId == id)
            .ToArrayAsync();

        // Chooses the handler by the requested type, which may differ from the stored one.
        IDataSource handler = DataHandlersService.GetDataSourceHandler((DataSourceType)dataSourceParameters.TypeId);

        // Duplicate keys in Params would make ToDictionary throw.
        Dictionary<string, string> dictFromUi = dataSourceParameters.Params.ToArray().ToDictionary(k => k.Key, v => v.Value);
        // The handler turns the UI values into parameter entities and receives the stored ones for
        // reference.
        List<DataSourceParameter> parametersFromUi = handler.PrepareDataSourceDatabaseParameters(dictFromUi, oldParameters);

        // Decides whether to reload. For a file connection, it reloads only if the file_name or
        // sheet_name value differs, with a missing entry counting as null; the same file "a.xlsx"
        // with sheet "S2" instead of "S1" reloads. A parameter connection always reloads, and
        // other categories never do.
        bool isLoadIntoTempTableRequired = false;
        if (category == DataSourceCategory.FileDataSource)
        {
            string? prevFileName = oldParameters.Where(p => p.Name == "file_name").Select(p => p.Value).FirstOrDefault();
            string? prevSheetName = oldParameters.Where(p => p.Name == "sheet_name").Select(p => p.Value).FirstOrDefault();
            string? fileName = parametersFromUi.Where(p => p.Name == "file_name").Select(p => p.Value).FirstOrDefault();
            string? sheetName = parametersFromUi.Where(p => p.Name == "sheet_name").Select(p => p.Value).FirstOrDefault();
            if (prevFileName != fileName || prevSheetName != sheetName)
            {
                isLoadIntoTempTableRequired = true;
            }
        }
        else if (category == DataSourceCategory.ParameterDataSource)
        {
            isLoadIntoTempTableRequired = true;
        }

        // Matches parameters by name: stored ones get the new value and unknown ones are added to
        // this connection. Stored parameters absent from the UI are left untouched.
        foreach (DataSourceParameter parameter in parametersFromUi)
        {
            DataSourceParameter? prevParameters = oldParameters.FirstOrDefault(f => f.Name == parameter.Name);
            if (prevParameters != null)
            {
                prevParameters.Value = parameter.Value;
                Db.Update(prevParameters);
            }
            else
            {
                parameter.DataSource = sourceDataSource;
                Db.DataSourceParameters.Add(parameter);
            }
        }

        // One save covers the connection fields and all parameters, so they are stored before the
        // temp-table load reads them.
        await Db.SaveChangesAsync();

        // Load failures return 500 with a failed audit entry, but the saved edits stay saved. A
        // missing database gets its own localized message, and any other error appends the
        // exception message.
        if (isLoadIntoTempTableRequired)
        {
            try
            {
                await LoadDataIntoTempTableAsync(sourceDataSource);
            }
            catch (DatabaseNotExistException ex)
            {
                await AuditService.AddEventAuditRecordAsync(LoggableAction.Update, "dataSource", sourceDataSource.Name, sourceDataSource.Id, "Failed", ex.Message);

                return ResponseHelper.ErrorResponse((string)Localizer["DatabaseNotExist"], StatusCodes.Status500InternalServerError);
            }
            catch (Exception ex)
            {
                await AuditService.AddEventAuditRecordAsync(LoggableAction.Update, "dataSource", sourceDataSource.Name, sourceDataSource.Id, "Failed", "Data load error occured");

                Response.StatusCode = StatusCodes.Status500InternalServerError;
                return new JsonResult(new ErrorResponse($"{Localizer["DataLoadErrorOccured"]}: {ex.Message}"));
            }
        }

        // The success audit is written only when no load was needed or the load finished.
        await AuditService.AddEventAuditRecordAsync(LoggableAction.Update, "dataSource", sourceDataSource.Name, sourceDataSource.Id, "Success", "Data connection was edited");

        return new JsonResult(new SuccessResponse(Localizer["DataSourceWasEditedSuccessfully"].ToString(), sourceDataSource.Id));
    }

    /// <summary>
    /// Uses the default storable handler and passes false and a default token. The task is returned
    /// without awaiting, so any exception surfaces where ChangeDataSource awaits it and is caught
    /// there.
    /// </summary>
    private Task LoadDataIntoTempTableAsync(DataSource dataSource)
    {
        IStorableHandler dataStorableHandler = DataHandlersService.GetDefaultStorableHandler();

        return dataStorableHandler.LoadDataIntoTempTableAsync(dataSource, false, default);
    }
}
