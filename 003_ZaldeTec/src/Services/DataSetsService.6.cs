/*
 * Creates a data set for a data source as one long pipeline. It checks the target source, the name
 * and direct mode, turns the caller's parameter dictionary into stored DataSetParameter rows, and
 * inserts the data set inside a database transaction. For folder sources, the folder's data is
 * loaded into a temp table before that transaction commits, so a failed load leaves no data set
 * row. File and folder sources then get generated transformations: a header step, plus change_type
 * steps for columns whose detected type is not text. These are saved after the data set, and an
 * ETL transfer can be started last.
 */
using FluentValidation;
using Hangfire;
using Hangfire.Common;
using Hangfire.States;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Npgsql;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.DataHandlers;
using ZaldeTec.ETL;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.ViewModels.Connection;
using ZaldeTec.ViewModels.DataSet;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using ZaldeTec.Database.Models;
using System.Threading;
using System.Threading.Tasks;
using CachingGraphData = ZaldeTec.Caching.Models.GraphData;
using LoggableAction = ZaldeTec.Core.Enums.LoggableActions.LoggableAction;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.Files;
using ZaldeTec.ViewModels.NonRelational;
using Microsoft.Extensions.Options;
using ZaldeTec.Formulas;
using ZaldeTec.SerializationTypes.Models;
using ZaldeTec.ViewModels.DataSet.Import;

namespace ZaldeTec.Services;

public sealed partial class DataSetsService : IDataSetsService
{
    /// <summary>
    /// Failure audit records written before the insert use 0 as entityOwnerId, since no data set id
    /// exists yet. The transformations argument is mutated: generated steps are appended to the
    /// caller's list before it is saved.
    /// </summary>
    public async Task<IOperationResult<CreateDataSetResponse>> CreateDataSet(
        Database.Entities.DataSet dataSet,
        List<DataSetField> dataSetFields,
        List<DataSetTransformation> transformations,
        int ownerId,
        bool etlTransferStart,
        int userId,
        Dictionary<string, string> dataSetParams,
        bool forceTransferStart,
        CancellationToken cancellationToken)
    {
        var targetDataSource = await _db.DataSources.FirstOrDefaultAsync(f => f.Id == dataSet.DataSourceId, cancellationToken);

        // The navigation is assigned before the null check so the direct-mode check below can read
        // DataSource.DataSourceType; it is assigned again once the source is known to exist.
        dataSet.DataSource = targetDataSource!;

        if (targetDataSource is null)
        {
            await _auditService.AddEventAuditRecordAsync(
                action: LoggableAction.Create,
                entity: "dataSet",
                entityId: dataSet.Name,
                entityOwnerId: 0,
                status: "Failed",
                description: "Data connection is not found");

            return OperationResult.Error<CreateDataSetResponse>(new Exception(_localizer["DataSourceIsNotFound"].ToString()));
        }

        // Names are checked against all data sets, not just those of this data source; a unique
        // violation at insert time is reported with the same message.
        bool isDataSetNameExist = await _db.DataSets.AnyAsync(x => x.Name == dataSet.Name, cancellationToken);
        if (isDataSetNameExist)
        {
            await _auditService.AddEventAuditRecordAsync(
                action: LoggableAction.Create,
                entity: "dataSet",
                entityId: dataSet.Name,
                entityOwnerId: 0,
                status: "Failed",
                description: "DataSet with same name already exists");

            return OperationResult.Error<CreateDataSetResponse>(new Exception(_dataSetLocalizer["DataSetWithSameNameAlreadyExist"].ToString()));
        }

        if (dataSet.IsDirect && _directModeValidator.IsDirectModeForbidden(dataSet.DataSource.DataSourceType))
        {
            await _auditService.AddEventAuditRecordAsync(
                action: LoggableAction.Create,
                entity: "dataSet",
                entityId: dataSet.Name,
                entityOwnerId: 0,
                status: "Failed",
                description: "Direct mode is not supported for this data source type");

            return _directModeValidator.GetExeptionOperationResult<CreateDataSetResponse>(dataSet.DataSource.DataSourceType);
        }

        try
        {
            // The handler for this source declares the parameters it supports; dictionary keys it
            // does not declare are still stored, as plain values.
            var supportedParameters = _dataHandlersService.GetDataHandler(targetDataSource).GetDataSetParameters();

            dataSet.Parameters ??= new List<DataSetParameter>();

            foreach (var parameter in dataSetParams)
            {
                var supportedParameter = supportedParameters.FirstOrDefault(p => p.Name == parameter.Key);

                // Example: a required parameter sent as "" stops creation here. A required
                // parameter missing from the dictionary is never checked, because the loop only
                // visits supplied keys.
                if (supportedParameter is not null && supportedParameter.Required && string.IsNullOrEmpty(parameter.Value))
                {
                    await _auditService.AddEventAuditRecordAsync(
                        action: LoggableAction.Create,
                        entity: "dataSet",
                        entityId: dataSet.Name,
                        entityOwnerId: 0,
                        status: "Failed",
                        description: "DataSet parameter is required");

                    return OperationResult.Error<CreateDataSetResponse>(new Exception(_dataSetLocalizer["DataSetParameterIsRequired"].ToString()));
                }

                // An encrypted parameter with an empty value is skipped rather than stored; a
                // non-empty one is encrypted and added without checking for an existing entry of
                // that name.
                if (supportedParameter is not null && supportedParameter.IsEncrypted)
                {
                    if (!string.IsNullOrEmpty(parameter.Value))
                    {
                        var encryptedValue = _credentialsService.EncryptCredential(parameter.Value);
                        dataSet.Parameters.Add(new DataSetParameter { Name = parameter.Key, Value = encryptedValue });
                    }
                }
                else if (!dataSet.Parameters.Any(p => p.Name == parameter.Key))
                {
                    // Plain values are added only when no parameter of that name is already on the
                    // entity, so parameters already present on the incoming data set win over the
                    // dictionary.
                    dataSet.Parameters.Add(new DataSetParameter { Name = parameter.Key, Value = parameter.Value });
                }
            }

            // Folder data sets are always marked shared, overwriting any supplied is_shared value;
            // true.ToString() yields "True".
            if (targetDataSource.Category == DataSourceCategory.Folder)
            {
                // The name match is ordinal and case-sensitive, so an entry named "IS_SHARED"
                // would be left alongside a new one.
                var isSharedParameter = dataSet.Parameters.Find(f => string.Equals(f.Name, "is_shared"));
                if (isSharedParameter is not null)
                {
                    isSharedParameter.Value = true.ToString();
                }
                else
                {
                    dataSet.Parameters.Add(new DataSetParameter { Name = "is_shared", Value = true.ToString() });
                }
            }

            // file_type is read only when the source type itself is Folder; for any other source
            // fileType stays null, and the file-type checks below depend on DataSourceType alone.
            DataSourceType? fileType = targetDataSource.DataSourceType == DataSourceType.Folder
                ? dataSet.Parameters.GetValue<DataSourceType>("file_type")
                : null;

            // Text sources, whether direct or as the files of a folder, get the hashed-titles
            // parameter through the helper.
            if (targetDataSource.DataSourceType == DataSourceType.TXT || fileType == DataSourceType.TXT)
            {
                DataSetHelper.TryAddHashedTitlesParameter(dataSet.Parameters);
            }

            dataSet.Fields ??= new List<DataSetField>();
            // Caller-supplied fields are appended to any fields already on the entity rather than
            // replacing them.
            dataSet.Fields.AddRange(dataSetFields);
            dataSet.DataSource = targetDataSource;
            // Warehouse parameters come from the database settings and are added after the
            // caller's parameters.
            dataSet.AddDwhParameters(_databaseSettings);

            // The transaction spans the insert and, for folders, the temp-table load, so the
            // commit is reached only once both have succeeded.
            await using (var transactionDataLoad = await _db.Database.BeginTransactionAsync(cancellationToken))
            {
                try
                {
                    _db.Add(dataSet);
                    // SaveChanges assigns dataSet.Id, which the folder load, the success audit
                    // record and the generated transformations all use.
                    await _db.SaveChangesAsync(cancellationToken);
                }
                catch (DbUpdateException ex)
                {
                    await transactionDataLoad.RollbackAsync(cancellationToken);

                    // A PostgreSQL unique violation means the name was taken after the earlier
                    // check, so it gets the same message as that check.
                    if (ex.InnerException is PostgresException pgEx && pgEx.SqlState == PostgresErrorCodes.UniqueViolation)
                    {
                        return OperationResult.Error<CreateDataSetResponse>(new Exception(_dataSetLocalizer["DataSetWithSameNameAlreadyExist"]!));
                    }
                }

                if (targetDataSource.Category == DataSourceCategory.Folder)
                {
                    try
                    {
                        // Loads the folder's files into a temp table for this data set. Each known
                        // failure below rolls back the insert and returns its own localized
                        // message.
                        await _dataHandlersService
                            .GetDefaultStorableHandler()
                            .LoadFolderDataIntoTempTableAsync(dataSet, cancellationToken);
                    }
                    catch (DatabaseNotExistException)
                    {
                        await transactionDataLoad.RollbackAsync(cancellationToken);
                        return OperationResult.Error<CreateDataSetResponse>(new Exception($"{_dataSourcesLocalizer["DatabaseNotExist"]}"));
                    }
                    catch (FileNotFoundException)
                    {
                        await transactionDataLoad.RollbackAsync(cancellationToken);
                        return OperationResult.Error<CreateDataSetResponse>(new Exception($"{_dataSourcesLocalizer["FileNotFound"]}"));
                    }
                    catch (DirectoryNotFoundException ex)
                    {
                        // Only the missing-directory case is logged, with the data set and data
                        // source ids.
                        _logger.LogError(ex, "Directory not found while loading folder dataset {DataSetId} from data source {DataSourceId}", dataSet.Id, targetDataSource.Id);
                        await transactionDataLoad.RollbackAsync(cancellationToken);
                        return OperationResult.Error<CreateDataSetResponse>(new Exception($"{_dataSourcesLocalizer["DirectoryNotFound"]}"));
                    }
                    catch (ExcelSheetHasNoRecordsException)
                    {
                        await transactionDataLoad.RollbackAsync(cancellationToken);
                        return OperationResult.Error<CreateDataSetResponse>(new Exception($"{_dataSourcesLocalizer["ExcelSheetHasNoRecords"]}"));
                    }
                    catch (FileHasNoRecordsException)
                    {
                        await transactionDataLoad.RollbackAsync(cancellationToken);
                        return OperationResult.Error<CreateDataSetResponse>(new Exception($"{_dataSourcesLocalizer["FileHasNoRecords"]}"));
                    }
                    catch (Exception ex)
                    {
                        await transactionDataLoad.RollbackAsync(cancellationToken);

                        _logger.LogError(ex, "An error occured while loading data into data warehouse");

                        // The catch-all appends the raw exception message to the localized text.
                        return OperationResult.Error<CreateDataSetResponse>(new Exception($"{_dataSourcesLocalizer["DataLoadErrorOccured"]}: {ex.Message}"));
                    }
                }

                await transactionDataLoad.CommitAsync(cancellationToken);
            }

            // Written only after the commit, with the new id as entityOwnerId.
            await _auditService.AddEventAuditRecordAsync(
                LoggableAction.Create,
                entity: "dataSet",
                entityId: dataSet.Name,
                entityOwnerId: dataSet.Id,
                status: "Success",
                description: "Dataset was created");

            // View-model copies of the default steps. They are passed to the query data service so
            // that type detection sees the data as it looks after those steps.
            var defaultTransformations = new List<DataSetTransformationViewModel>();

            // A header step is added only when the caller sent no transformations and the source,
            // or the folder's file type, is CSV, Excel or TXT; a null fileType matches none of
            // these.
            if (transformations.Count == 0 && (
                targetDataSource.DataSourceType is DataSourceType.CSV or DataSourceType.Excel or DataSourceType.TXT ||
                fileType is DataSourceType.CSV or DataSourceType.Excel or DataSourceType.TXT))
            {
                transformations.Add(new DataSetTransformation
                {
                    EtlTableId = dataSet.Id,
                    OwnerId = ownerId,
                    SortOrder = 1,
                    HasError = false,
                    TransformType = DataSetTransformationType.header.ToString(),
                    TimeStamp = DateTime.UtcNow,
                    TransformationTyped = new TransformParameters()
                });

                // Mirrors the header entity above with sort order 1, but carries no data set id or
                // owner.
                defaultTransformations.Add(new DataSetTransformationViewModel
                {
                    TransformationType = DataSetTransformationType.header,
                    HasError = false,
                    SortOrder = 1,
                    TransformationParams = new TransformParameters()
                });
            }

            // if column names are modified, add message
            var modifiedColumnsMessage = string.Empty;
            try
            {
                // Header fixing and type detection run only for the file and folder categories;
                // other sources keep the transformations as passed.
                if (targetDataSource.Category is DataSourceCategory.File or DataSourceCategory.Folder)
                {
                    // Temp tables are identified by the data source id, plus the data set id for
                    // folder sources; GetTempTableQuery below uses the same pairing.
                    var requiredFixHeaders = await CheckTransformationHeadersAsync(
                        targetDataSource.Id,
                        targetDataSource.Category == DataSourceCategory.Folder ? dataSet.Id : null,
                        cancellationToken);

                    // The message lists every prohibited symbol, separated by spaces, and is
                    // returned in the success response; it stays empty when no header needed
                    // fixing.
                    modifiedColumnsMessage = requiredFixHeaders ?
                        string.Format(_localizer["ProhibitedSymbolsWereFixed"].ToString(),
                        string.Join(" ", Constants.ProhibitedDatasetFieldNamesSymbols)) : string.Empty;

                    IDataWarehouse dataWarehouse = _dataHandlersService.GetDefaultDataWarehouse();
                    var tempTableQuery = await dataWarehouse.GetTempTableQuery(
                        targetDataSource.Id,
                        targetDataSource.Category == DataSourceCategory.Folder ? dataSet.Id : null,
                        false,
                        false,
                        cancellationToken);

                    // The raw warehouse result supplies the original column names by position,
                    // while the transformed data supplies the detected types and aliases.
                    var whQueryResult = await dataWarehouse.GetDataWarehouseQueryResult(tempTableQuery, 1, true, cancellationToken);
                    var innerQueryData = whQueryResult.QueryData;

                    var queryDataWithDetermineDataTypes = (await _queryDataService.GetTransformedFileSourceQueryData(dataSet, defaultTransformations, cancellationToken)).DetermineDataTypesByQueryData();

                    // Example: with the default header step at sort order 1, Count is 1, so the
                    // first change_type step gets 2 and the next gets 3.
                    var sortOrder = transformations.Count + 1;

                    // Text columns need no step. Every other detected type becomes a change_type
                    // transformation carrying the column's culture and pattern.
                    foreach (var column in queryDataWithDetermineDataTypes.Where(w => w.DataType != DataSetFieldDataType.text))
                    {
                        // The position in the detected list is taken to match the position in the
                        // raw FieldData, pairing each original column name with its alias.
                        var index = queryDataWithDetermineDataTypes.IndexOf(column);
                        var columnName = innerQueryData.FieldData[index].ColumnName;
                        var columnAlias = column.ColumnAlias!;

                        transformations.Add(new DataSetTransformation
                        {
                            EtlTableId = dataSet.Id,
                            OwnerId = ownerId,
                            SortOrder = sortOrder,
                            HasError = false,
                            TransformType = DataSetTransformationType.change_type.ToString(),
                            TimeStamp = DateTime.UtcNow,
                            TransformationTyped = new TransformParameters
                            {
                                ColumnName = columnName,
                                ColumnAlias = columnAlias,
                                NewType = column.DataType,
                                Culture = column.Culture,
                                Pattern = column.Pattern
                            }
                        });

                        sortOrder += 1;
                    }
                }
            }
            catch (Exception)
            {
                // Counts all data sets on this data source, including the one just committed.
                var datasetWithSameNameExist = await _db.DataSets.CountAsync(w => w.DataSourceId == targetDataSource.Id, cancellationToken);

                // When this data set is the only one on the source, the data source is deleted;
                // the data set row committed above is not removed explicitly here.
                if (datasetWithSameNameExist <= 1)
                {
                    _db.Remove(targetDataSource);
                    await _db.SaveChangesAsync(cancellationToken);
                }

                // Rethrowing reaches the outer catch, which returns the exception as an error
                // result.
                throw;
            }

            // Transformations are saved outside the transaction, after the data set has been
            // committed.
            _db.DataSetTransformations.AddRange(transformations);
            await _db.SaveChangesAsync(cancellationToken);

            if (etlTransferStart)
            {
                try
                {
                    var userName = await _usersService.GetUserName(userId);
                    await StartEtlTransferAsync(
                        dataSet: dataSet,
                        userId: userId,
                        userName: userName,
                        forceTransferStart: forceTransferStart,
                        cancellationToken: cancellationToken);
                }
                catch (InvalidOperationException)
                {
                    // An InvalidOperationException from the transfer start becomes a Conflict with
                    // the data-is-loading message. The data set and its transformations are
                    // already saved at this point, yet the response carries no id.
                    return OperationResult.Conflict(new CreateDataSetResponse()
                    {
                        Message = _localizer["DataIsLoading"].ToString()
                    });
                }
            }

            // Message is empty unless headers were fixed.
            return OperationResult.Success(new CreateDataSetResponse()
            {
                Id = dataSet.Id,
                Message = modifiedColumnsMessage
            });
        }
        catch (Exception ex)
        {
            // Any other exception from the parameter handling, the insert, type detection or the
            // ETL start becomes an error result carrying that exception.
            return OperationResult.Error<CreateDataSetResponse>(ex);
        }
    }
}
