/*
 * Serves HTTP handlers for data connections (listing, paging, reading one, editing and deleting)
 * for derived controllers that route requests to them. Every read or change is checked through the
 * access-checker facade, and edits and deletions are written to the audit service with a reason on
 * failure and on success. Editing checks the type, access, name uniqueness and connectivity before
 * it opens a database transaction that updates parameters and, when needed, reloads data into a
 * temp table. Deletion notifies subscribers through a publisher, clears warehouse storage and
 * application links, then removes the entity inside a transaction from the transaction manager.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.Files;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Services.Interfaces;
using IAuditService = ZaldeTec.Audit.Services.Interfaces.IAuditService;
using ZaldeTec.DataHandlers;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Mediators.Messages;
using ZaldeTec.Mediators.Messages.Enums;
using ZaldeTec.Mediators.Subscribers.ModelRelationships;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Core.Responses;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.DataSource;

#endregion

namespace ZaldeTec.ApiControllers.DataSources;

/// <summary>
/// Abstract base whose primary-constructor parameters are copied into fields, so derived
/// controllers share one set of services and one database context per request.
/// </summary>
public abstract class DataSourcesApiControllerBase(
    ZaldeTecDatabaseContext db,
    IDataSourceService dataSourceService,
    IDataHandlersService dataHandlersService,
    ISubDatasetsService subDatasetsService,
    IStringLocalizer<DataSourcesApiController> localizer,
    IStringLocalizer<SharedResource> localizerShared,
    IAuditService auditService,
    IAccessCheckerFacade accessCheckerFacade,
    ILogger<DataSourcesApiController> logger,
    IPublisherFactory publisherFactory,
    ITransactionManager<ZaldeTecDatabaseContext> transactionManager) : ControllerBase
{
    /// <summary>
    /// Tracked context: entities loaded without AsNoTracking here are saved by later
    /// SaveChangesAsync calls in the same method.
    /// </summary>
    protected readonly ZaldeTecDatabaseContext Db = db;
    protected readonly IDataSourceService DataSourceService = dataSourceService;
    protected readonly ISubDatasetsService SubDatasetsService = subDatasetsService;
    protected readonly IAccessCheckerFacade AccessCheckerFacade = accessCheckerFacade;
    protected readonly IStringLocalizer<SharedResource> LocalizerShared = localizerShared;
    protected readonly IAuditService AuditService = auditService;
    protected readonly IDataHandlersService DataHandlersService = dataHandlersService;
    protected readonly IStringLocalizer<DataSourcesApiController> Localizer = localizer;
    protected readonly ILogger<DataSourcesApiController> Logger = logger;
    protected readonly IPublisherFactory PublisherFactory = publisherFactory;
    /// <summary>
    /// Private, and used only by DeleteDataSource, which may join a transaction that is already
    /// open.
    /// </summary>
    private readonly ITransactionManager<ZaldeTecDatabaseContext> _transactionManager = transactionManager;

    /// <summary>
    /// Returns only the data source types the caller has access to, as decided by the service.
    /// </summary>
    public async Task<IActionResult> GetDataSourceTypesAsync() =>
        ResponseHelper.CreateResponse(await DataSourceService.GetDataSourceTypesByAccessAsync());

    public async Task<IActionResult> GetAllDataSources(CancellationToken cToken)
    {
        // Access filtering is applied to the query before it runs, so only readable rows are
        // loaded. Sorting then happens in memory: File-category sources come first because true
        // sorts above false in descending order, and each group is ordered by name. Example:
        // B(File), A(Database), C(File) becomes B, C, A.
        var dataSources = (await (await AccessCheckerFacade.AddAccessFilterAsync<DataSource, int>(
                    Db.DataSources.AsNoTracking(), AllowOperationType.Read, cToken))
                .ToListAsync(cToken))
            .OrderByDescending(x => x.Category == DataSourceCategory.File)
            .ThenBy(x => x.Name)
            .ToList();

        var dataSourcesList = await GetDataSources(dataSources);

        return Ok(dataSourcesList);
    }

    /// <summary>
    /// Builds view models from the facade's map of entity to access-operations string; each entry's
    /// value becomes the Self access modifier, and the type label is the enum's description or,
    /// failing that, its name.
    /// </summary>
    private async Task<List<DataSourceViewModel>> GetDataSources(List<DataSource> dataSources)
        => (await AccessCheckerFacade.GetAccessOperationsStringAsync<DataSource, int>(dataSources))
            .Select(kvp => new DataSourceViewModel
            {
                Id = kvp.Key.Id,
                Name = kvp.Key.Name,
                Description = kvp.Key.Description,
                Type = kvp.Key.DataSourceType.GetEnumDescriptionOrName(),
                Category = (int)kvp.Key.Category,
                DataSourceTypeId = kvp.Key.DataSourceType,
                AccessModifiers = new ResourceModifierViewModel
                {
                    Self = kvp.Value
                }
            }).ToList();

    public async Task<JsonResult> DeleteDataSource(int datasource_id)
    {
        // Parameters, datasets, their job infos and their transfer logs are loaded with the
        // entity, so the tracked graph passed to Remove later includes them.
        var targetDataSource = await Db.DataSources
            .Include(x => x.Parameters)
            .Include(x => x.DataSets)
            .ThenInclude(x => x.DataTransferJobInfos)
            .ThenInclude(x => x.DataTransferLogs)
            .FirstOrDefaultAsync(f => f.Id == datasource_id);

        // Checks run in a fixed order with their own status codes: missing gives 404, no delete
        // permission gives 403, and a File-category source gives 405. Each failure writes an audit
        // record first.
        if (targetDataSource is null)
        {
            await AuditService.AddEventAuditRecordAsync(LoggableAction.Delete, "dataSource",
                null, datasource_id, "Failed", "Data connection is not found");

            Response.StatusCode = 404;
            return new JsonResult(new { Error = LocalizerShared["DataSourceIsNotFound"].ToString() });
        }

        if (!await AccessCheckerFacade.CheckAsync<DataSource, int>(targetDataSource.Id, AllowOperationType.Delete))
        {
            await AuditService.AddEventAuditRecordAsync(LoggableAction.Delete, "dataSource",
                targetDataSource.Name, targetDataSource.Id, "Failed", "AccessDenied");

            Response.StatusCode = 403;
            return new JsonResult(new { Error = LocalizerShared["AccessDenied"].ToString() });
        }

        if (targetDataSource.Category == DataSourceCategory.File)
        {
            await AuditService.AddEventAuditRecordAsync(LoggableAction.Delete, "dataSource",
                targetDataSource.Name, targetDataSource.Id, "Failed", "Data connection cannot be edited or deleted");

            Response.StatusCode = 405;
            return new JsonResult(new { Error = Localizer["DataSourceCannotBeEditedOrDeleted"].ToString() });
        }

        // The publisher gets a subscriber that cleans shadow tables using the default storable
        // handler, and every notification below reaches it.
        var eventsPublisher = PublisherFactory.CreatePublisher();
        eventsPublisher.AddSubscriber(new ShadowTablesCleanerSubscriber(Db, DataHandlersService.GetDefaultStorableHandler(), Logger));

        await eventsPublisher.NotifySubscribersAsync(new ResourceRemovingMessage(ResourceType.DataSource,
            datasource_id, EventStage.Started));

        // set data source in apps to 0 because application DS is not linked with data sets but with specific table
        foreach (var application in await Db.Applications
                     .Where(w => w.DatasourceId == datasource_id)
                     .ToListAsync())
            application.DatasourceId = 0;

        // Warehouse storage is deleted before the transaction is opened, so this step is not part
        // of the rollback below.
        await DataHandlersService.GetDefaultStorableHandler()
            .DeleteDataWarehouseDataSourceStorageAsync(targetDataSource);

        await AuditService.AddEventAuditRecordAsync(LoggableAction.Delete, "dataSource",
            targetDataSource.Name, targetDataSource.Id, "Success", "Data connection was deleted");

        // One success audit record is added per dataset loaded with the source.
        foreach (var d in targetDataSource.DataSets)
            await AuditService.AddEventAuditRecordAsync(LoggableAction.Delete, "dataSet", d.Name, d.Id,
                "Success", "Dataset was deleted");

        // When null is returned, commit, rollback and dispose are all skipped in this method.
        var transaction = await _transactionManager.BeginTransactionIfNotExistsAsync();
        try
        {
            // Tree nodes tied to the source are removed before the entity itself, inside the same
            // transaction.
            await SubDatasetsService.RemoveTreeNodesAssociatedDataSourceAsync(targetDataSource.Id);

            Db.Remove(targetDataSource);
            // Subscribers hear Started after Remove but before SaveChanges (the rows are still
            // stored), so any changes they track are saved and committed with the removal.
            await eventsPublisher.NotifySubscribersAsync(new ResourceRemovingMessage(ResourceType.DataSource,
                datasource_id, EventStage.Started));

            // This save also stores the application links reset to 0 above and any changes tracked
            // by subscribers.
            await Db.SaveChangesAsync();

            if (transaction is not null)
            {
                await transaction.CommitAsync();
            }
        }
        catch (Exception)
        {
            if (transaction is not null)
            {
                await transaction.RollbackAsync();
            }
            // Rethrows after rollback, so the Completed notification is never sent when the
            // removal fails.
            throw;
        }
        finally
        {
            if (transaction is not null)
            {
                await transaction.DisposeAsync();
            }
        }

        // Completed is sent only after the commit, and outside the transaction.
        await eventsPublisher.NotifySubscribersAsync(new ResourceRemovingMessage(ResourceType.DataSource,
            datasource_id, EventStage.Completed));

        return new JsonResult(new SuccessResponse
        (
            Localizer["DataSourceWasDeletedSuccessfully"].ToString()
        ));
    }

    /// <summary>
    /// Paging, filtering and access handling are all left to the data source service; this method
    /// only wraps its result.
    /// </summary>
    protected async Task<IActionResult> GetAllDataSourcesPaginator([FromBody] DataSourcePageRequest input,
        CancellationToken cToken)
    {
        var paginator = await DataSourceService.GetAllDataSourceAsync(input, cToken);
        return ResponseHelper.CreateResponse(paginator);
    }

    public async Task<IActionResult> GetDataSourceByIdAsync([FromRoute] int id, CancellationToken cToken = default)
    {
        // Loaded without tracking because this method only reads; parameters are included for the
        // handler below.
        var targetDataSource = await Db.DataSources.AsNoTracking()
            .Include(ds => ds.Parameters)
            .FirstOrDefaultAsync(ds => ds.Id == id, cToken);

        if (targetDataSource is null)
        {
            Response.StatusCode = 404;
            return new JsonResult(new { Error = LocalizerShared["DataSourceIsNotFound"].ToString() });
        }

        if (!await AccessCheckerFacade.CheckAsync<DataSource, int>(AllowOperationType.Read, targetDataSource, cToken))
        {
            return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(), 403);
        }

        var returnedParameters = new Dictionary<string, string>();
        var errors = new List<string>();

        IDataSource dataSourceHandler = null;

        // A failure to create the handler or prepare parameters does not fail the request: the
        // message goes into Errors and the response is still 200 with an empty Params map.
        try
        {
            dataSourceHandler = DataHandlersService.GetEtlDatasourceHandler(targetDataSource);
            // The false argument is passed to the handler's parameter preparation; its meaning
            // lies in the handler.
            returnedParameters = dataSourceHandler.PrepareDataSourceFieldParameters(targetDataSource.Parameters, false);
        }
        catch (Exception e)
        {
            errors.Add(e.Message);
        }

        var dataSourceResultViewModel = new ResourceModifierViewModel
        {
            Self = await AccessCheckerFacade.GetAccessOperationsStringAsync<DataSource, int>(targetDataSource, cToken)
        };

        return Ok(new GetDataSourceViewModel
        {
            Id = targetDataSource.Id,
            Name = targetDataSource.Name,
            Description = targetDataSource.Description,
            DataSourceType = targetDataSource.DataSourceType,
            Category = targetDataSource.Category,
            DatasetCreationRestriction = targetDataSource.DatasetCreationRestrictionType,
            Params = returnedParameters,
            QuoteSymbol = (dataSourceHandler as IDatabaseSource)?.ExpressionBuilder.QuoteSymbol,
            AccessModifiers = dataSourceResultViewModel,
            Errors = errors
        });
    }

    protected async Task<IActionResult> ChangeDataSourceAsync([FromBody] ChangeDataSourceRequest dataSourceParameters,
        [FromRoute] int id, CancellationToken cancellationToken)
    {
        // The numeric TypeId is cast straight to the enum, so an undefined value is caught only by
        // the category lookup that follows, giving 400.
        var dataSourceType = (DataSourceType)dataSourceParameters.TypeId;

        if (!DataHandlersService.TryGetDataSourceCategory(dataSourceType, out var category))
        {
            await AuditService.AddEventAuditRecordAsync(LoggableAction.Update, "dataSource",
                dataSourceParameters.Name, id, "Failed", "Unknown Data connection type");

            Response.StatusCode = 400;
            return new JsonResult(new ErrorResponse(Localizer["UnknownDataSourceType"].ToString()));
        }

        // Loaded with tracking, so property changes made later are saved by SaveChangesAsync.
        var sourceDataSource = await Db.DataSources
            .FirstOrDefaultAsync(f => f.Id == id, cancellationToken);

        if (sourceDataSource is null)
        {
            await AuditService.AddEventAuditRecordAsync(LoggableAction.Update, "dataSource",
                dataSourceParameters.Name, id, "Failed", "Data connection is not found");

            Response.StatusCode = 404;
            return new JsonResult(new ErrorResponse(LocalizerShared["DataSourceIsNotFound"].ToString()));
        }

        var sourceDataSourceName = sourceDataSource.Name ?? string.Empty;
        var sourceDataSourceType = sourceDataSource.DataSourceType;

        // The access check is run against the requested new type, and the old type is restored at
        // once, so a denied check leaves the tracked entity unchanged.
        sourceDataSource.DataSourceType = dataSourceType;
        var checkAccess = await AccessCheckerFacade.CheckAsync<DataSource, int>(AllowOperationType.Update, sourceDataSource, cancellationToken);
        sourceDataSource.DataSourceType = sourceDataSourceType;

        if (!checkAccess)
        {
            // Denied access on a File-category source is reported as 405 instead of 403.
            if (sourceDataSource.Category == DataSourceCategory.File)
            {
                await AuditService.AddEventAuditRecordAsync(LoggableAction.Update, "dataSource",
                    sourceDataSourceName, sourceDataSource.Id, "Failed", "Data connection cannot be edited or deleted");

                return ResponseHelper.ErrorResponse(Localizer["DataSourceCannotBeEditedOrDeleted"].ToString(), 405);
            }

            await AuditService.AddEventAuditRecordAsync(LoggableAction.Update, "dataSource",
                sourceDataSourceName, sourceDataSource.Id, "Failed", "AccessDenied");

            return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(), 403);
        }

        // The uniqueness check runs only when the name changes, and it compares against every data
        // source.
        if (sourceDataSource.Name != dataSourceParameters.Name &&
            await Db.DataSources.AnyAsync(x => x.Name == dataSourceParameters.Name, cancellationToken))
        {
            await AuditService.AddEventAuditRecordAsync(LoggableAction.Update, "dataSource",
                dataSourceParameters.Name, id, "Failed", "Data connection with the same name already exists");

            return BadRequest(new ErrorResponse(Localizer["DataSourceWithSameNameAlreadyExists"].ToString()));
        }

        // Stored parameters are loaded tracked, so matching ones are updated in place below.
        var sourceParameters = await Db.DataSourceParameters
            .Where(w => w.DataSourceId == id)
            .ToArrayAsync(cancellationToken);

        var dataSourceHandler = DataHandlersService.GetDataSourceHandler(dataSourceType);

        // Copied into a plain dictionary keyed by parameter name; a repeated key would make
        // ToDictionary throw.
        var fieldParameters = dataSourceParameters.Params.ToArray().ToDictionary(k => k.Key, v => v.Value);

        // Connectivity is checked before any change is made; stored parameters are passed so that
        // encrypted values the client did not resend can be used.
        var connectivityError = await CheckDataSourceConnectivityAsync(dataSourceHandler, fieldParameters,
            sourceParameters, cancellationToken);

        if (!string.IsNullOrEmpty(connectivityError))
        {
            await AuditService.AddEventAuditRecordAsync(LoggableAction.Update, "dataSource",
                sourceDataSourceName, sourceDataSource.Id, "Failed", connectivityError);

            return BadRequest(new ErrorResponse(connectivityError));
        }

        // START edit data source

        var transaction = await Db.Database.BeginTransactionAsync(cancellationToken);

        try
        {
            sourceDataSource.Name = dataSourceParameters.Name;
            sourceDataSource.Description = dataSourceParameters.Description;
            sourceDataSource.DataSourceType = dataSourceType;
            sourceDataSource.Category = category;

            var dataSourceParameterList = dataSourceHandler.PrepareDataSourceDatabaseParameters(fieldParameters, sourceParameters);

            // A reload into the temp table is needed for File sources only when file_name or
            // sheet_name changes, and always for Expression sources. Example: file_name stays
            // a.xlsx while sheet_name goes from S1 to S2, so a reload is required.
            var isLoadIntoTempTableRequired = false;
            if (category == DataSourceCategory.File)
            {
                var oldFileName = sourceParameters.Where(p => p.Name == "file_name").Select(p => p.Value).FirstOrDefault();
                var oldSheetName = sourceParameters.Where(p => p.Name == "sheet_name").Select(p => p.Value).FirstOrDefault();
                var newFileName = dataSourceParameterList.Where(p => p.Name == "file_name").Select(p => p.Value).FirstOrDefault();
                var newSheetName = dataSourceParameterList.Where(p => p.Name == "sheet_name").Select(p => p.Value).FirstOrDefault();
                if (oldFileName != newFileName || oldSheetName != newSheetName)
                {
                    isLoadIntoTempTableRequired = true;
                }
            }
            else if (category == DataSourceCategory.Expression)
            {
                isLoadIntoTempTableRequired = true;
            }

            // Parameters are matched by name: existing rows get the new value, and names not yet
            // stored are added as new rows linked to this source.
            foreach (var parameter in dataSourceParameterList)
            {
                var targetParameter = sourceParameters.FirstOrDefault(f => f.Name == parameter.Name);
                if (targetParameter is not null)
                {
                    targetParameter.Value = parameter.Value;
                }
                else
                {
                    parameter.DataSource = sourceDataSource;
                    Db.DataSourceParameters.Add(parameter);
                }
            }

            // Saved inside the open transaction before the load, so a load failure rolls these
            // changes back too.
            await Db.SaveChangesAsync(cancellationToken);

            // Start of load data in temp table and validate excel file
            if (isLoadIntoTempTableRequired)
            {
                // Each load failure rolls back, writes an audit record and returns its own
                // localized message: missing database, empty Excel sheet, or a general load error
                // with the exception text appended.
                try
                {
                    await LoadDataIntoTempTableAsync(sourceDataSource);
                }
                catch (DatabaseNotExistException ex)
                {
                    await transaction.RollbackAsync(cancellationToken);

                    await AuditService.AddEventAuditRecordAsync(LoggableAction.Update, "dataSource",
                        sourceDataSource.Name, sourceDataSource.Id, "Failed", ex.Message);

                    return ResponseHelper.ErrorResponse((string)Localizer["DatabaseNotExist"]);
                }
                catch (ExcelSheetHasNoRecordsException)
                {
                    await transaction.RollbackAsync(cancellationToken);

                    await AuditService.AddEventAuditRecordAsync(LoggableAction.Update, "dataSource",
                        sourceDataSource.Name, sourceDataSource.Id, "Failed", "Data load error occured");

                    return ResponseHelper.ErrorResponse((string)Localizer["ExcelSheetHasNoRecords"]);
                }
                catch (Exception ex)
                {
                    await transaction.RollbackAsync(cancellationToken);

                    await AuditService.AddEventAuditRecordAsync(LoggableAction.Update, "dataSource",
                        sourceDataSource.Name, sourceDataSource.Id, "Failed", "Data load error occured");

                    return ResponseHelper.ErrorResponse((string)$"{Localizer["DataLoadErrorOccured"]}: {ex.Message}");
                }
            }
            // End of load data in temp table and validate excel file

            await transaction.CommitAsync(cancellationToken);

            // The success audit record is written only after the commit.
            await AuditService.AddEventAuditRecordAsync(LoggableAction.Update, "dataSource",
                sourceDataSource.Name, sourceDataSource.Id, "Success", "Data connection was edited");

            return new JsonResult(new SuccessResponse
            (
                Localizer["DataSourceWasEditedSuccessfully"].ToString(),
                sourceDataSource.Id
            ));
        }
        finally
        {
            // Disposed on every path, including the early returns after rollback.
            if (transaction is not null)
            {
                await transaction.DisposeAsync();
            }
        }
        // END edit data source
    }

    /// <summary>
    /// Exceptions from the handler are not caught here; they reach the catch blocks in
    /// ChangeDataSourceAsync.
    /// </summary>
    private Task LoadDataIntoTempTableAsync(DataSource dataSource) =>
    DataHandlersService.GetDefaultStorableHandler().LoadDataIntoTempTableAsync(dataSource);

    /// <summary>
    /// Returns null or an empty string when the check passes or is skipped, otherwise a message
    /// that callers treat as failure.
    /// </summary>
    protected async Task<string> CheckDataSourceConnectivityAsync(IDataSource dataSourceHandler,
        Dictionary<string, string> fieldParameters,
        IEnumerable<DataSourceParameter> previousDataSourceParameters = null, CancellationToken cToken = default)
    {
        // Only the parameters the handler marks as Required are validated.
        var required = dataSourceHandler.GetDataSourceParameters().Where(w => w.Required);

        if (previousDataSourceParameters is not null)
        {
            // When stored parameters exist (editing), required encrypted parameters are left out,
            // because stored values can stand in for them.
            required = required.Where(w => !w.IsEncrypted); //Skip required encrypted parameters validation on access check in editing
        }

        var requiredArray = required.Select(s => s.Name).ToArray();

        // Fails when a required name is absent or its value is empty. Example: required host and
        // port, given host "a" and port "" returns RequiredFieldsAreNotSpecified.
        if (!requiredArray.All(fieldParameters.ContainsKey) ||
            requiredArray.Any(a => string.IsNullOrEmpty(fieldParameters[a])))
            return Localizer["RequiredFieldsAreNotSpecified"].ToString();

        var (skipped, exception) =
            await dataSourceHandler.CheckConnectivity(fieldParameters, previousDataSourceParameters, cToken);
        if (skipped)
            return null;

        // A blank exception message is replaced by a generic localized connectivity-failure text.
        return string.IsNullOrWhiteSpace(exception.Message)
            ? Localizer["DataSourceConnectivityCheckFailed"].ToString()
            : exception.Message;
    }
}
