/*
 * Updates one stored dataset from a view model and returns an operation result. It runs a chain of
 * checks: fields present, target data source found, dataset found, update allowed, name free,
 * schema allowed, direct mode allowed, aliases unique. It then re-links the applications that use
 * the dataset to data sources and applies its scalar fields, parameters, fields and
 * transformations. All of this goes through one shared `db` context, which is saved once inside
 * the data-source-change branch and again near the end. Last, it can start an ETL transfer. Most
 * failed checks write a "Failed" audit record before returning.
 */
using AutoMapper;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Operations;
using ZaldeTec.DataHandlers;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.DataHandling;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.PivotExport;
using System.Security.Claims;
using Hangfire.Storage;
using ZaldeTec.Models;
using Microsoft.AspNetCore.Http;
using ZaldeTec.SerializationTypes;
using ZaldeTec.Models.Enums;
using ZaldeTec.Core.Caching;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;

namespace ZaldeTec.Services
{
    public sealed partial class DataSetsService(ApplicationDbContext db,
        IStringLocalizer<DataSetsService> localizer,
        IStringLocalizer<DataSetResources> dataSetLocalizer,
        IAccessCheckerFacade accessCheckerFacade,
        ICacheService cacheService,
        IApplicationDataSetsMediator applicationDataSetsMediator,
        IResourceMediator resourceMediator,
        IUsersService usersService,
        ISectionAccessService sectionAccessService,
        IApplicationProcessingPeriodsService filterVariablesService,
        IApplicationsService applicationsService,
        ICredentialsService credentialsService,
        IDataHandlersService dataHandlersService,
        IQueueService queueService,
        ICurrentApplicationService currentApplicationService,
        IAuditService auditService,
        AccessControlConfiguration accessControlConfiguration,
        AppConfiguration configurationSettings,
        DirectModeModuleConfiguration directModeModuleConfiguration,
        IMapper mapper,
        IDwhService dwhService,
        IExceptionValidation<DirectModeException> directModeValidator,
        IDypMediator dypMediator,
        IClickhouseOperationalService clickhouseOperationalService,
        IClickhouseSectionAccessOperationalService clickhouseSectionAccessOperationalService,
        IOrderService orderService
        ) : IDataSetsService
    {
        /// <summary>
        /// Returns early on the first failed check. Nothing in the checks before the application
        /// re-linking writes to the database, so an early return there leaves the stored dataset
        /// unchanged.
        /// </summary>
        public async Task<IOperationResult> UpdateAsync(DataSetViewModel dataSetInput, int id, ClaimsPrincipal user, CancellationToken cancellationToken)
        {
            // An empty or null field list is rejected before any lookup, so a dataset can never be
            // saved without fields.
            if (dataSetInput.Fields is null || dataSetInput.Fields.Length == 0)
            {
                await auditService.AddEventAuditRecordAsync(LoggableAction.Update, LoggableObject.DataSet,
                    dataSetInput.Name, id, "Failed", "DataSet fields are empty").ConfigureAwait(false);
                return OperationResult.Error<int>(new Exception(localizer["DataSetFieldsAreEmpty"].ToString()));
            }

            // This is the data source the dataset will point to after the update, taken from the
            // input rather than from the stored dataset.
            var targetDataSource = await db.DataSources.FirstOrDefaultAsync(f => f.Id == dataSetInput.DataSourceId, cancellationToken);

            if (targetDataSource == null)
            {
                await auditService.AddEventAuditRecordAsync(LoggableAction.Update, LoggableObject.DataSet,
                    dataSetInput.Name, id, "Failed", "Data connection is not found").ConfigureAwait(false);
                return OperationResult.Error(new Exception(localizer["DataSourceIsNotFound"].ToString()));
            }

            // Assumes an authenticated principal with a name; the resolved id is later stored as
            // `ModifiedBy` and passed to the ETL transfer.
            var userId = await usersService.GetUserIdByName(user.Identity!.Name!);

            // The stored dataset is loaded with its current data source so the old `DataSourceId`
            // is still available when the applications are re-linked below.
            var sourceDataSet = await db.DataSets.Include(i => i.DataSource).FirstOrDefaultAsync(f => f.Id == id, cancellationToken);
            if (sourceDataSet == null)
            {
                await auditService.AddEventAuditRecordAsync(LoggableAction.Update, LoggableObject.DataSet,
                    dataSetInput.Name, id, "Failed", "DataSet is not found").ConfigureAwait(false);
                return OperationResult.Error(new Exception(localizer["DataSetIsNotFound"].ToString()));
            }

            // Access is checked against the stored entity, not the incoming view model, so
            // permissions follow what already exists.
            var checkSourceDataSet = await accessCheckerFacade.CheckAsync<DataSet, int>(AllowOperationType.Update, sourceDataSet,
                              cancellationToken: cancellationToken);

            if (!checkSourceDataSet)
            {
                await auditService.AddEventAuditRecordAsync(LoggableAction.Update, LoggableObject.DataSet,
                    dataSetInput.Name, id, "Failed", "AccessDenied").ConfigureAwait(false);
                return OperationResult.AccessDenied();
            }

            // Uniqueness is checked only on rename, because otherwise the dataset's own row would
            // match its unchanged name.
            if (sourceDataSet.Name != dataSetInput.Name)
            {
                var checkDataSet = await db.DataSets.AnyAsync(x => x.Name == dataSetInput.Name, cancellationToken);
                if (checkDataSet)
                {
                    await auditService.AddEventAuditRecordAsync(LoggableAction.Update, LoggableObject.DataSet,
                     sourceDataSet.Name, id, "Failed", "DataSet with same name already exists").ConfigureAwait(false);
                    return OperationResult.Error(new Exception(dataSetLocalizer["DataSetWithSameNameAlreadyExist"].ToString()));
                }
            }

            // For file-category sources, a `SchemaName` parameter that the schema helper reserves
            // for shadow or section access tables is refused by throwing, not by returning a
            // result, and no audit record is written.
            if (targetDataSource.Category == DataSourceCategory.File &&
                    (dataSetInput.Params.TryGetValue("SchemaName", out var schemaName) &&
                    (DwhSchemaHelper.CheckSchemaNameForStoringShadowTables(schemaName) ||
                    DwhSchemaHelper.CheckSchemaNameForSectionAccessTables(schemaName))))
            {
                throw new InvalidOperationException("Cannot use a scheme with this name.");
            }

            // The audit record here uses 0 instead of the dataset id, and the validator builds the
            // result it returns.
            if (dataSetInput.IsDirect && directModeValidator.IsDirectModeForbidden(targetDataSource.DataSourceType))
            {
                await auditService.AddEventAuditRecordAsync(LoggableAction.Update, LoggableObject.DataSet,
                    dataSetInput.Name, 0, "Failed", "Direct mode is not supported for this data source type").ConfigureAwait(false);
                return directModeValidator.GetExeptionOperationResult(targetDataSource.DataSourceType);
            }

            var fieldsAlias = dataSetInput.Fields.Select(x => x.ColumnAlias).ToArray();
            // Duplicate aliases make the distinct count smaller than the field count; for aliases
            // [a, b, a], 3 differs from 2, so the update is rejected.
            if (dataSetInput.Fields.Length != fieldsAlias.Distinct().Count())
            {
                await auditService.AddEventAuditRecordAsync(LoggableAction.Update, LoggableObject.DataSet,
                    sourceDataSet.Name, id, "Failed", "Fields alias must be unique").ConfigureAwait(false);
                return OperationResult.Error(new Exception(dataSetLocalizer["FieldsAliasMustBeUnique"].ToString()));
            }

            //update datasource for all applications linked to dataset
            if (dataSetInput.ApplicationId is not null)
            {
                // The application is matched by its external id, not its primary key.
                var application = await db.Applications.FirstOrDefaultAsync(x => x.ExternalId == dataSetInput.ApplicationId.Value);
                if (application is null)
                {
                    await auditService.AddEventAuditRecordAsync(LoggableAction.Update, LoggableObject.DataSet,
                        sourceDataSet.Name, id, "Failed", "Application is not found").ConfigureAwait(false);
                    return OperationResult.Error(new Exception(localizer["ApplicationIsNotFound"].ToString()));
                }
                // A `DatasourceId` of 0 means the application has no data source yet. It gets the
                // DWH read/write source when the stored dataset uses DWH, otherwise the target
                // source.
                if (application.DatasourceId == 0)
                {
                    application.DatasourceId = dwhService.UseDwh(sourceDataSet)
                        ? (await dwhService.GetDwhReadAndWriteAsync(cancellationToken)).Id
                        : targetDataSource.Id;
                    db.Applications.Update(application);
                }
                else if (application.DatasourceId != targetDataSource.Id)
                {
                    // When the application points elsewhere and the dataset uses DWH, the
                    // application is moved to the DWH read/write source.
                    if (dwhService.UseDwh(sourceDataSet))
                    {
                        application.DatasourceId = (await dwhService.GetDwhReadAndWriteAsync(cancellationToken)).Id;
                    }
                    else
                    {
                        // This checks whether the application is already linked to this same
                        // dataset. If it is, the method returns an error without writing an audit
                        // record.
                        var appHasAnotherDataSet = await db.ApplicationDataSets
                                                  .AnyAsync(x => x.ApplicationId == application.Id && x.DataSetId == sourceDataSet.Id);
                        if (appHasAnotherDataSet)
                        {
                            return OperationResult.Error(new Exception((string)dataSetLocalizer["AppAlreadyHasDatasetsFromDifferentDataSource"]));
                        }
                        application.DatasourceId = targetDataSource.Id;
                        db.Applications.Update(application);
                    }
                }
                // The link is created only if it is missing, so repeated updates do not add
                // duplicate application-dataset rows.
                var hasTargetLink = await db.ApplicationDataSets
                                          .AnyAsync(x => x.ApplicationId == application.Id && x.DataSetId == sourceDataSet.Id);
                if (!hasTargetLink)
                {
                    var newLink = new ApplicationDataSet
                    {
                        ApplicationId = application.Id,
                        DataSetId = sourceDataSet.Id
                    };
                    await db.ApplicationDataSets.AddAsync(newLink, cancellationToken);
                    // The mediator is notified while the new link is still unsaved.
                    await applicationDataSetsMediator.Notify(newLink, ChangeType.Added);
                }
            }

            // EF queries read the database, so a link added just above and not yet saved is not
            // part of this list.
            var appIdList = await db.ApplicationDataSets
                .AsNoTracking()
                .Where(w => w.DataSetId == id)
                .Select(s => s.ApplicationId)
                .ToListAsync(cancellationToken);

            // The re-linking below runs only when the dataset moves to another data source.
            if (sourceDataSet.DataSourceId != targetDataSource.Id)
            {
                // The DWH read/write id is fetched once and reused for every application in the
                // loop.
                var dwhReadWriteId = (await dwhService.GetDwhReadAndWriteAsync(cancellationToken)).Id;

                var apps = await db.Applications.Where(app => appIdList.Contains(app.Id)).ToListAsync(cancellationToken);
                // This collects applications that already have a link to either the old or the new
                // data source.
                var existingAppIdsWithTargetDataSource = await db.ApplicationDataSources
                .Where(l => appIdList.Contains(l.ApplicationId) &&
                    (l.DataSourceId == sourceDataSet.DataSourceId || l.DataSourceId == targetDataSource.Id))
                   .Select(l => l.ApplicationId)
                   .ToHashSetAsync(cancellationToken);

                // An application lands in this set when any of its datasets, this one included
                // with its stored `IsDirect`, is non-direct or sits on a source that is not file
                // category or not file access type. Only direct datasets on file/file sources are
                // left out.
                var usedAppIdsViaOtherDataSets = (await db.ApplicationDataSets
                    .Include(l => l.DataSet.DataSource)
                    .Where(l => appIdList.Contains(l.ApplicationId)
                                && (
                                !(l.DataSet.IsDirect)
                                || l.DataSet.DataSource.Category != DataSourceCategory.File
                                || l.DataSet.DataSource.AccessDataType != DataSourceAccessDataType.File
                                ))
                    .Select(l => l.ApplicationId)
                    .ToListAsync(cancellationToken))
                    .ToHashSet();

                // Example: with `IsDirect` true and an app whose only dataset is direct on a file
                // source, the app points straight to the target. Otherwise it is moved to the DWH
                // read/write source unless it is already there.
                foreach (var app in apps)
                {
                    var usedViaOtherDataSets = usedAppIdsViaOtherDataSets.Contains(app.Id);

                    if (dataSetInput.IsDirect && !usedViaOtherDataSets)
                    {
                        app.DatasourceId = targetDataSource.Id;
                        app.DateModified = DateTime.UtcNow;
                    }
                    else if (app.DatasourceId != dwhReadWriteId)
                    {
                        app.DatasourceId = dwhReadWriteId;
                        app.DateModified = DateTime.UtcNow;
                    }
                }

                //delete unused links to data sources
                var links = await db.ApplicationDataSources
                    .Where(link => appIdList.Contains(link.ApplicationId)
                                && (link.DataSourceId == sourceDataSet.DataSourceId
                                    || link.DataSourceId == targetDataSource.Id))
                  .ToListAsync(cancellationToken);
                // Applications keep their old or new source links only if they have another
                // dataset whose `IsDirect` is not false. `link.DataSet?.IsDirect != false` is true
                // when the dataset is direct or missing.
                var usedAppIds = (await db.ApplicationDataSets
                    .Where(link => appIdList.Contains(link.ApplicationId)
                                   && link.DataSetId != sourceDataSet.Id)
                    .Include(link => link.DataSet)
                    .ToListAsync(cancellationToken))
              .Where(link => link.DataSet?.IsDirect != false)
              .Select(link => link.ApplicationId)
              .ToHashSet();
                // Links to the old or new source for applications outside that set are removed.
                var linksToRemove = links
                  .Where(l => !usedAppIds.Contains(l.ApplicationId))
                  .ToList();
                if (linksToRemove.Count > 0)
                    db.ApplicationDataSources.RemoveRange(linksToRemove);

                //Add new links
                var missingAppIds = appIdList;
                // For a non-direct update, every linked application gets a new target link. For a
                // direct update, only applications without an old or new source link, or those in
                // the other-datasets set, get one.
                if (dataSetInput.IsDirect)
                {
                    missingAppIds = missingAppIds
                     .Where(i => !existingAppIdsWithTargetDataSource.Contains(i)
                                  || usedAppIdsViaOtherDataSets.Contains(i))
                 .ToList();
                }

                if (missingAppIds.Count > 0)
                {
                    var newlinks = missingAppIds
                        .Select(appId => new ApplicationDataSource
                        {
                            ApplicationId = appId,
                            DataSourceId = targetDataSource.Id
                        })
                    .ToList();
                    // Each new row links an application to the target source.
                    await db.ApplicationDataSources.AddRangeAsync(newlinks, cancellationToken);
                }

                // This save commits the application and link changes on its own, before parameters
                // and fields are validated. A later error return does not undo them.
                await db.SaveChangesAsync(cancellationToken);
            }

            // The old name and the changed-source flag are captured before the overwrite, because
            // the field update below needs both.
            var oldName = sourceDataSet.Name;
            var isChangedDataSourceId = sourceDataSet.DataSourceId != dataSetInput.DataSourceId;
            sourceDataSet.Name = dataSetInput.Name;
            sourceDataSet.Description = dataSetInput.Description;
            sourceDataSet.DataSourceId = dataSetInput.DataSourceId;
            sourceDataSet.ModifiedBy = userId;
            sourceDataSet.IsDirect = dataSetInput.IsDirect;

            db.Update(sourceDataSet);
            // Listeners are notified of the modified dataset before the changes are saved.
            await resourceMediator.Notify(sourceDataSet, ChangeType.Modified, cancellationToken);

            // Parameter definitions come from the handler of the target data source, so keys are
            // checked against the new source type.
            var dataHandler = dataHandlersService.GetDataHandler(targetDataSource);
            var dataSetParameterTypes = dataHandler.GetDataSetParameters();

            // Existing parameters are keyed by `EtlTableId`, which holds the dataset id.
            var existDataSetParams = await db.DataSetParameters.Where(w => w.EtlTableId == id).ToArrayAsync(cancellationToken);
            foreach (var parameter in dataSetInput.Params)
            {
                var parameterType = dataSetParameterTypes
                    .FirstOrDefault(w => w.Key == parameter.Key);
                // Input keys the handler does not define are skipped silently.
                if (parameterType is null) continue;
                // A required parameter with a null or empty value stops the update, and the error
                // message names the key.
                if (parameterType.Required && string.IsNullOrEmpty(parameter.Value))
                {
                    await auditService.AddEventAuditRecordAsync(LoggableAction.Update, LoggableObject.DataSet,
                        sourceDataSet.Name, id, "Failed", "DataSet parameter is required").ConfigureAwait(false);
                    return OperationResult.Error(new Exception(localizer["DataSetParameterIsRequired", parameter.Key].ToString()));
                }

                var parameterValue = parameter.Value;
                // Only non-empty values of encrypted parameters are encrypted; empty values are
                // stored as given.
                if (parameterType.IsEncrypted && !string.IsNullOrEmpty(parameter.Value))
                {
                    parameterValue = credentialsService.EncryptCredential(parameter.Value);
                }

                // The match is by name; if several rows share a name, only the first is updated.
                var existParameter = existDataSetParams.FirstOrDefault(w => w.Name == parameter.Key);
                if (existParameter == null)
                {
                    db.DataSetParameters.Add(new DataSetParameter()
                    {
                        EtlTableId = id,
                        Name = parameter.Key,
                        Value = parameterValue
                    });
                }
                else
                {
                    // For sub-query datasets, the stored `QueryString` is compared with the new
                    // value, and any difference is refused without an audit record.
                    if (sourceDataSet.Type == EtlTableType.SubQuery && 
                        existParameter.Name == "QueryString" && 
                        existParameter.Value != parameterValue)
                    {
                        return OperationResult.Error((Exception)new InvalidOperationException("Changing the sub dataset SQL query is prohibited."));
                    }

                    existParameter.Value = parameterValue;
                    db.Update(existParameter);
                }
            }

            // The field update receives the old name and the changed-source flag. Only an
            // `Exception` status stops the update here.
            var resultUpdateFields = await UpdateDataSetFieldsAsync(sourceDataSet, dataSetInput, isChangedDataSourceId, oldName, cancellationToken);
            if (resultUpdateFields.Status == StatusOperation.Exception)
            {
                return resultUpdateFields;
            }

            if (dataSetInput.Transformations is not null)
            {
                // A non-null list replaces all transformations: an empty list clears them, and
                // null leaves them untouched.
                db.DataSetTransformations.RemoveRange(db.DataSetTransformations.Where(x => x.EtlTableId == id));

                // Mapped records get `Id` 0 so they are inserted as new rows tied to this dataset.
                var dataSetTransformationsToAdd = dataSetInput.Transformations.Select(d => mapper.Map<DataSetTransformation>(d) with { Id = 0, EtlTableId = id }).ToList();
                db.DataSetTransformations.AddRange(dataSetTransformationsToAdd);
            }

            // The success audit is written before the final save, so it is recorded even if that
            // save throws.
            await auditService.AddEventAuditRecordAsync(LoggableAction.Update, LoggableObject.DataSet,
                sourceDataSet.Name, id, "Success", "Dataset was updated").ConfigureAwait(false);

            // This save commits the dataset, its parameters, fields and transformations together.
            await db.SaveChangesAsync(cancellationToken);

            if (dataSetInput.EtlTransferStart)
            {
                try
                {
                    // The transfer starts only after the dataset is saved. An
                    // `InvalidOperationException` becomes a Conflict result, while other
                    // exceptions propagate.
                    await StartEtlTransferAsync(sourceDataSet, userId, user.Identity.Name, dataSetInput.ForceTransferStart, cancellationToken);
                }
                catch (InvalidOperationException)
                {
                    return OperationResult.Conflict<int>();
                }
            }

            // Reached when the update succeeded and either no transfer was requested or it started
            // without error.
            return OperationResult.Success();
        }
    }
}
