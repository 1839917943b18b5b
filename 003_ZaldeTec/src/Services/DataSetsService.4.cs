/*
 * Updates a stored data set from a view model and keeps its application and data-source links
 * consistent. Each validation failure writes a "Failed" audit record, except the direct-mode
 * compatibility checks, and returns an error result. The one exception is a reserved schema name,
 * which throws. If an application is given, it is linked to the data set. When the data set moves
 * to another data source, the affected applications are re-pointed and their source links rebuilt
 * and saved at once. The method then copies the new values, merges parameters and delegates fields
 * to UpdateDataSetFieldsAsync. It replaces transformations, saves, and may start an ETL transfer.
 */
using System.Security.Principal;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DataHandlers;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.Etl;
using ZaldeTec.Services.Interfaces.Users;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.ETL;
using Microsoft.Extensions.Localization;
using Constants = ZALDETEC.Constants.Constants;
using ZaldeTec.Models.Enums;

namespace ZaldeTec.Services
{
    public sealed partial class DataSetsService : IDataSetsService
    {
        public async Task<IOperationResult> UpdateDataSetAsync(DataSetViewModel dataSetInput, int id, DateTimeOffset clientTime, IPrincipal user, CancellationToken cancellationToken)
        {
            if (dataSetInput.Fields == null || !dataSetInput.Fields.Any())
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Update, "dataSet", dataSetInput.Name, id, "Failed", "DataSet fields are empty");
                return OperationResult.Error<int>(new Exception(_localizer["DataSetFieldsAreEmpty"].ToString()));
            }
            var dataSource = await _db.DataSources.FirstOrDefaultAsync(f => f.Id == dataSetInput.DataSourceId, cancellationToken);

            if (dataSource == null)
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Update, "dataSet", dataSetInput.Name, id, "Failed", "Data connection is not found");
                return OperationResult.Error(new Exception(_localizer["DataSourceIsNotFound"].ToString()));
            }

            // The id is used further down as ModifiedBy on the data set and on every new
            // transformation.
            var userId = await _usersService.GetCurrentUserIdAsync(default);

            // DataSource is included because the compatibility check below reads the current
            // source's restriction from it.
            var dataSet = await _db.DataSets.Include(i => i.DataSource).FirstOrDefaultAsync(f => f.Id == id, cancellationToken);
            if (dataSet == null)
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Update, "dataSet", dataSetInput.Name, id, "Failed", "DataSet is not found");
                return OperationResult.Error(new Exception(_localizer["DataSetIsNotFound"].ToString()));
            }

            if (!await _accessCheckerFacade.CheckAsync<DataSet, int>(AllowOperationType.Update, dataSet, cancellationToken))
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Update, "dataSet", dataSetInput.Name, id, "Failed", "AccessDenied");
                return OperationResult.AccessDenied();
            }

            // Uniqueness is only checked when the name actually changes, so saving under the
            // unchanged name never conflicts with the data set's own row.
            if (dataSet.Name != dataSetInput.Name && await _db.DataSets.AnyAsync(x => x.Name == dataSetInput.Name, cancellationToken))
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Update, "dataSet", dataSet.Name, id, "Failed", "DataSet with same name already exists");
                return OperationResult.Error(new Exception(_dataSetLocalizer["DataSetWithSameNameAlreadyExist"].ToString()));
            }

            // This applies only to Registry sources whose Params carry a SchemaName. A name
            // reserved for shadow tables or section-access tables throws instead of returning an
            // error result, and no audit record is written.
            if (dataSource.Category == DataSourceCategory.Registry && dataSetInput.Params.TryGetValue("SchemaName", out string? schemaName) &&
                (DwhSchemaHelper.CheckSchemaNameForStoringShadowTables(schemaName) || DwhSchemaHelper.CheckSchemaNameForSectionAccessTables(schemaName)))
            {
                throw new InvalidOperationException($"Cannot use a scheme with this name.");
            }

            if (dataSetInput.IsDirect && _directModeValidator.IsDirectModeForbidden(dataSource.DataSourceType))
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Update, "dataSet", dataSetInput.Name, 0, "Failed", "Direct mode is not supported for this data source type");
                return _directModeValidator.GetExeptionOperationResult(dataSource.DataSourceType);
            }

            // This checks the requested mode against the current source's restriction. When the
            // data set moves, the target source's restriction is checked separately inside the
            // move branch.
            if (!_directModeValidator.IsDataSetModeCompatible(dataSet.DataSource.DatasetCreationRestrictionType, dataSetInput.IsDirect))
            {
                return OperationResult.Error(new Exception(_dataSetLocalizer["DataSourceRestrictionAndValueIsDirectInonsistent"]));
            }
            var fieldsNames = dataSetInput.Fields.Select(x => x.ColumnAlias).ToArray();
            // For example, aliases "a", "b", "a" give Length 3 against 2 distinct values, so the
            // update is rejected. Distinct uses the default string comparer, so "A" and "a" count
            // as different.
            if (dataSetInput.Fields.Length != fieldsNames.Distinct().Count())
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Update, "dataSet", dataSet.Name, id, "Failed", "Fields alias must be unique");
                return OperationResult.Error(new Exception(_dataSetLocalizer["FieldsAliasMustBeUnique"].ToString()));
            }

            // This holds the internal Id of the application matched by ExternalId. It is added to
            // the affected-application list further down.
            int? applicationId = null;
            if (dataSetInput.ApplicationId != null)
            {
                // A single query returns the application together with flags saying whether it is
                // already linked to this data set and to the input data source.
                var existingApplicationInputWithDataConnections = await _db.Applications
                    .Where(application => application.ExternalId == dataSetInput.ApplicationId.Value)
                    .Select(application => new
                    {
                        Application = application,
                        HasDataSet = application.ApplicationDataSets.Any(link => link.DataSetId == dataSet.Id),
                        HasDataSource = application.ApplicationDataSources.Any(link => link.DataSourceId == dataSource.Id)
                    })
                    .FirstOrDefaultAsync(cancellationToken);
                if (existingApplicationInputWithDataConnections == null)
                {
                    await _auditService.AddEventAuditRecordAsync(LoggableAction.Update, "dataSet", dataSet.Name, id, "Failed", "Application is not found");
                    return OperationResult.Error(new Exception(_localizer["ApplicationIsNotFound"].ToString()));
                }
                var application = existingApplicationInputWithDataConnections.Application;
                applicationId = application.Id;

                // A DatasourceId of 0 means no source is assigned yet. UseDwh is judged on the
                // stored data set, because the input values are only copied onto it further down.
                if (application.DatasourceId == 0)
                {
                    // The application points at the DWH read/write source when the data set uses
                    // the DWH, and otherwise at the input data source.
                    application.DatasourceId = _dwhService.UseDwh(dataSet) ? (await _dwhService.GetDwhReadAndWriteAsync(cancellationToken)).Id : dataSource.Id;
                    _db.Applications.Update(application);
                }
                else if (application.DatasourceId != dataSource.Id)
                {
                    if (_dwhService.UseDwh(dataSet))
                        application.DatasourceId = (await _dwhService.GetDwhReadAndWriteAsync(cancellationToken)).Id;
                    else
                    {
                        application.DatasourceId = dataSource.Id;
                        _db.Applications.Update(application);
                    }
                }

                // The new link row is only added to the context here. It is saved by the next
                // SaveChangesAsync.
                if (!existingApplicationInputWithDataConnections.HasDataSet)
                {
                    var applicationDataSet = new ApplicationDataSet()
                    {
                        ApplicationId = application.Id,
                        DataSetId = dataSet.Id
                    };
                    await _db.AddAsync(applicationDataSet, cancellationToken);
                }

                // The source link is added here only when the data set stays on the same source.
                // When it moves, the move branch adds target links for every affected application,
                // so this condition keeps the two from adding the same link twice.
                if (!existingApplicationInputWithDataConnections.HasDataSource && dataSet.DataSourceId == dataSource.Id)
                {
                    await _db.ApplicationDataSources.AddAsync(new ApplicationDataSource() { ApplicationId = application.Id, DataSourceId = dataSource.Id }, cancellationToken);
                }
            }

            // This reads the application links stored in the database, so it cannot contain the
            // link added above before it is saved. That is why the matched application is appended
            // next.
            var appIdList = await _db.ApplicationDataSets.AsNoTracking().Where(applicationDataSet => applicationDataSet.DataSetId == id).Select(applicationDataSet => applicationDataSet.ApplicationId).ToListAsync(cancellationToken);

            if (applicationId.HasValue && !appIdList.Contains(applicationId.Value)) appIdList.Add(applicationId.Value);
            
            // This branch runs only when the data set is moving to a different data source.
            if (dataSet.DataSourceId != dataSource.Id)
            {
                if (!_directModeValidator.IsDataSetModeCompatible(dataSource.DatasetCreationRestrictionType, dataSetInput.IsDirect))
                {
                    return OperationResult.Error(new Exception(_dataSetLocalizer["TargetDataSourceRestrictionAndDataSetTypeInonsistent"]));
                }

                var dwhDataSourceId = (await _dwhService.GetDwhReadAndWriteAsync(cancellationToken)).Id;
                var applications = await _db.Applications.Where(app => appIdList.Contains(app.Id)).ToListAsync(cancellationToken);

                // It collects the applications that need the DWH because of some other data set.
                // That data set is either not direct, or direct on a Registry source with DWH
                // access. This data set is excluded because its mode comes from the input.
                var appIdsUsingDwh = await _db.ApplicationDataSets
                    .Include(l => l.DataSet.DataSource)
                    .Where(l => appIdList.Contains(l.ApplicationId)
                                && l.DataSetId != dataSet.Id
                                && (!l.DataSet.IsDirect
                                    || (l.DataSet.DataSource.Category == DataSourceCategory.Registry
                                        && l.DataSet.DataSource.AccessDataType == AccessDataType.Dwh)))
                    .Select(l => l.ApplicationId)
                    .Distinct()
                    .ToListAsync(cancellationToken);
                // The ids are copied into a set so each per-application lookup in the loop below
                // is constant time.
                var appIdsUsingDwhSet = new HashSet<int>();
                foreach (var appId in appIdsUsingDwh)
                {
                    appIdsUsingDwhSet.Add(appId);
                }

                foreach (var app in applications)
                {
                    var usesDwh = appIdsUsingDwhSet.Contains(app.Id);
                    // For example, if the input is direct and the application's only other data
                    // set is direct on an ordinary source, the application now points at the
                    // target source. If the input is not direct, or any other data set needs the
                    // DWH, the application is moved to the DWH, and DateModified is touched only
                    // when that changes the value.
                    if (dataSetInput.IsDirect && !usesDwh)
                    {
                        // No other dataset of the application needs the DWH, so it can point at the target source
                        app.DatasourceId = dataSource.Id;
                        app.DateModified = DateTime.UtcNow;
                    }
                    else if (app.DatasourceId != dwhDataSourceId)
                    {
                        app.DatasourceId = dwhDataSourceId;
                        app.DateModified = DateTime.UtcNow;
                    }
                }
                // One query loads the affected applications' links to both the old source and the
                // new source. The two are told apart below.
                var existingLinks = await _db.ApplicationDataSources
                                                            .Where(link => appIdList.Contains(link.ApplicationId)
                                                            && (link.DataSourceId == dataSet.DataSourceId
                                                                || link.DataSourceId == dataSource.Id)).ToListAsync(cancellationToken);

                var existingAppIdsWithTargetDataSource = existingLinks
                                                    .Where(l => l.DataSourceId == dataSource.Id)
                                                    .Select(l => l.ApplicationId)
                                                    .ToHashSet();

                // Every affected application without a link to the target source gets one.
                var newLinks = appIdList
                        .Where(appId => !existingAppIdsWithTargetDataSource.Contains(appId))
                        .Select(appId => new ApplicationDataSource
                        {
                            ApplicationId = appId,
                            DataSourceId = dataSource.Id
                        })
                        .ToList();
                if (newLinks.Count > 0)
                {
                    await _db.ApplicationDataSources.AddRangeAsync(newLinks, cancellationToken);
                }

                var otherDataSetLinks = await _db.ApplicationDataSets
                    .Where(link => link.DataSetId != dataSet.Id
                                   && appIdList.Contains(link.ApplicationId))
                    .Include(link => link.DataSet)
                    .ToListAsync(cancellationToken);

                // Applications that still reach the old source through another data set must keep
                // their old-source link.
                var usedAppIdsViaOtherDataSets = otherDataSetLinks
                    .Where(link => link.DataSet.DataSourceId == dataSet.DataSourceId)
                    .Select(link => link.ApplicationId)
                    .ToHashSet();

                // For example, if application 5 is linked to old source 3 and has no other data
                // set on source 3, its link is removed. Application 6, which has another data set
                // on source 3, keeps its link.
                var linksToDelete = existingLinks
                    .Where(l =>
                        l.DataSourceId == dataSet.DataSourceId
                        && !usedAppIdsViaOtherDataSets.Contains(l.ApplicationId)
                    )
                    .ToList();

                if (linksToDelete.Count > 0)
                {
                    _db.ApplicationDataSources.RemoveRange(linksToDelete);
                }
                // This save commits the application re-pointing, link changes and any links added
                // in the application block. Those changes stay saved even if a later step returns
                // an error.
                await _db.SaveChangesAsync(cancellationToken);
            }

            // The old name and the moved flag are captured before the overwrite, because
            // UpdateDataSetFieldsAsync needs both.
            var originalDataSetName = dataSet.Name;
            var dataSourceChanged = dataSet.DataSourceId != dataSetInput.DataSourceId;

            dataSet.Name = dataSetInput.Name;
            dataSet.Description = dataSetInput.Description;
            dataSet.DataSourceId = dataSetInput.DataSourceId;
            dataSet.ModifiedBy = userId;
            dataSet.IsDirect = dataSetInput.IsDirect;

            _db.Update(dataSet);

            // The handler for the input data source defines which parameters exist. Input
            // parameters it does not define are silently ignored.
            var dataHandler = _dataHandlersService.GetDataHandler(dataSource);
            var dataSetParameters = dataHandler.GetDataSetParameters();

            // These are the stored parameters of this data set. They are matched to input
            // parameters by name.
            var parameters = await _db.DataSetParameters.Where(w => w.EtlTableId == id).ToArrayAsync(cancellationToken);

            foreach (var parameter in dataSetInput.Params)
            {
                var parameterInDataHandler = dataSetParameters.FirstOrDefault(w => w.Name == parameter.Key);

                if (parameterInDataHandler != null)
                {
                    // A required parameter with an empty value aborts the update before the final
                    // save. Changes saved in the move branch remain.
                    if (parameterInDataHandler.Required && string.IsNullOrEmpty(parameter.Value))
                    {
                        await _auditService.AddEventAuditRecordAsync(LoggableAction.Update, "dataSet", dataSet.Name, id, "Failed", "DataSet parameter is required");
                        return OperationResult.Error(new Exception(_localizer["DataSetParameterIsRequired", parameter.Key].ToString()));
                    }

                    var value = parameter.Value;
                    // Values of encrypted parameters are encrypted before storage. Empty values
                    // are stored as they are.
                    if (parameterInDataHandler.IsEncrypted && !string.IsNullOrEmpty(parameter.Value))
                    {
                        value = _credentialsService.EncryptCredential(parameter.Value);
                    }

                    var dbParameter = parameters.FirstOrDefault(f => f.Name == parameter.Key);
                    if (dbParameter == null)
                    {
                        _db.DataSetParameters.Add(new DataSetParameter()
                        {
                            EtlTableId = id,
                            Name = parameter.Key,
                            Value = value
                        });
                    }
                    else
                    {
                        // For a sub-dataset, an existing QueryString may only be re-sent
                        // unchanged. A new QueryString parameter goes through the add path above
                        // instead.
                        if (dataSet.Type == EtlTableType.SubDataset && dbParameter.Name == "QueryString" && dbParameter.Value != value) // Prohibit SQL code changes
                            return OperationResult.Error(new InvalidOperationException("Changing the sub dataset SQL query is prohibited."));

                        dbParameter.Value = value;
                        _db.Update(dbParameter);
                    }
                }
            }

            var fieldsUpdateOperationResult = await UpdateDataSetFieldsAsync(dataSet, dataSetInput, dataSourceChanged,
                originalDataSetName, cancellationToken);

            // Only the Exception status stops the update; any other status from the field update
            // carries on.
            if (fieldsUpdateOperationResult.Status == StatusOperation.Exception)
            {
                return fieldsUpdateOperationResult;
            }

            // A null list leaves the stored transformations untouched. A non-null list, even an
            // empty one, replaces all of them.
            if (dataSetInput.Transformations != null)
            {
                _db.DataSetTransformations.RemoveRange(_db.DataSetTransformations.Where(x => x.EtlTableId == id));

                var transformations = dataSetInput.Transformations.Select
                    (x => new DataSetTransformation()
                    {
                        EtlTableId = id,
                        Description = x.Description,
                        Type = x.Type,
                        Name = x.Name,
                        DataSetId = id,
                        Value = x.Value,
                        Order = x.Order,
                        Alias = x.Alias,
                        ModifiedBy = userId
                    }).ToList();

                _db.DataSetTransformations.AddRange(transformations);
            }

            // The success audit is written before SaveChangesAsync, so it exists even if the save
            // then throws.
            await _auditService.AddEventAuditRecordAsync(LoggableAction.Update, "dataSet", dataSet.Name, id, "Success", "Dataset was updated");
            await _db.SaveChangesAsync(cancellationToken);
            // The transfer starts only after the update is saved. An InvalidOperationException
            // from it becomes a Conflict result while the update stays committed.
            if (dataSetInput.EtlTransferStart)
            {
                try
                {
                    // The principal's identity name is passed along with the user id resolved
                    // earlier.
                    await StartEtlTransferAsync(dataSet, userId, user.Identity.Name, dataSetInput.ForceTransferStart, cancellationToken);
                }
                catch (InvalidOperationException)
                {
                    return OperationResult.Conflict<int>(0);
                }
            }

            return OperationResult.Success();
        }
    }
}
