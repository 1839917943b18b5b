/*
 * CreateDataSetAsync is the dataset-creation path of the service. It first checks the target data
 * source, the dataset name and the direct-mode support, and audits each failure. It then builds
 * the dataset's parameter list and saves the dataset in a database transaction. For cloud-storage
 * sources, the folder data is loaded into a temp table before that transaction commits. After the
 * commit it audits the creation, and for file-category sources it infers column types and saves
 * header and change_type transformations. It then optionally starts an ETL transfer, and any
 * exception not handled earlier comes back as an error result.
 */
using System.Linq.Expressions;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Npgsql;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Operations;
using ZaldeTec.DataBase.DbContexts;
using ZaldeTec.DataHandlers;
using ZaldeTec.DataHandlers.Abstracts;
using ZaldeTec.DataHandlers.Interfaces;
using ZaldeTec.DataHandlers.Services.Interfaces;
using ZaldeTec.DataHandlers.Specifications.Concrete;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.Files;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Mediator.Interfaces;
using ZaldeTec.Models;
using ZaldeTec.Models.ETL;
using ZaldeTec.Models.Enums;
using ZaldeTec.Resources;
using ZaldeTec.SerializationTypes;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.Requests.DataSets;
using ZaldeTec.ViewModels.Requests.DataSources;
using ZaldeTec.ViewModels.Responses.DataSets;
using ZaldeTec.ViewModels.Specifications;
using ZaldeTec.ViewModels.UserSettings;

namespace ZaldeTec.Services;

public sealed partial class DataSetsService : IDataSetsService
{
    #region PUBLIC INTERFACE IMPLEMENTATION

    /// <summary>
    /// Returns Success with the new Id and an optional message, Conflict when starting the ETL
    /// transfer throws InvalidOperationException, and Error for failed checks or any other
    /// exception caught by the outer handler.
    /// </summary>
    public async Task<IOperationResult<CreateDataSetResponse>> CreateDataSetAsync(
        int ownerId,
        DataSet dataSet,
        Dictionary<string, string> dataSetParams,
        List<DataSetField> dataSetFields,
        List<DataSetTransformation> transformations,
        bool etlTransferStart,
        bool forceTransferStart,
        int userId,
        CancellationToken cancellationToken)
    {
        DataSource? targetDataSource = await _db.DataSources.FirstOrDefaultAsync(f => f.Id == dataSet.DataSourceId, cancellationToken);

        // The source is assigned before the null check because the direct-mode check below reads
        // dataSet.DataSource.DataSourceType.
        dataSet.DataSource = targetDataSource;

        if (targetDataSource == null)
        {
            await _auditService.AddEventAuditRecordAsync(
                LoggableActions.LoggableAction.Add,
                $"dataSet",
                dataSet.Name,
                0,
                LoggableActions.LoggableResult.Failed,
                "Data connection is not found");
            // Failure audits pass 0 as the record id because the dataset has not been saved yet
            // and has no Id.
            return OperationResult.Error<CreateDataSetResponse>(new Exception($"{_localizer["DataSourceIsNotFound"]}"));
        }
        
        // The name match is exact and covers all datasets. A concurrent insert that passes this
        // check is caught later as a Postgres unique violation.
        var dataSetNameExist = await _db.DataSets.AnyAsync(x => x.Name == dataSet.Name, cancellationToken);
        if (dataSetNameExist)
        {
            await _auditService.AddEventAuditRecordAsync(
                LoggableActions.LoggableAction.Add,
                $"dataSet",
                dataSet.Name,
                0,
                LoggableActions.LoggableResult.Failed,
                "DataSet with same name already exists");
            return OperationResult.Error<CreateDataSetResponse>(new Exception(_dataSetLocalizer["DataSetWithSameNameAlreadyExist"]));
        }

        if (dataSet.IsDirect && _directModeValidator.IsDirectModeForbidden(dataSet.DataSource.DataSourceType))
        {
            await _auditService.AddEventAuditRecordAsync(
                LoggableActions.LoggableAction.Add,
                $"dataSet",
                dataSet.Name,
                0,
                LoggableActions.LoggableResult.Failed,
                "Direct mode is not supported for this data source type");
            return _directModeValidator.GetExeptionOperationResult<CreateDataSetResponse>(dataSet.DataSource.DataSourceType);
        }

        try
        {
            // Parse dataset parameters
            var initialParameters = _dataHandlersService.GetDataHandler(targetDataSource).GetDataSetParameters();
            if (dataSet.Parameters == null) dataSet.Parameters = new List<DataSetParameter>();

            // Each supplied key is matched against the parameter definitions from the data
            // source's handler. A key with no definition gives null here and is stored as a plain
            // value.
            foreach ((var key, var value) in dataSetParams)
            {
                var initialParameter = initialParameters.FirstOrDefault(p => p.Name == key);
                
                // Only keys present in dataSetParams are checked. A required parameter that is
                // absent from the dictionary does not trigger this error.
                if (initialParameter is { Required: true } && string.IsNullOrEmpty(value))
                {
                    await _auditService.AddEventAuditRecordAsync(
                        LoggableActions.LoggableAction.Add,
                        "dataSet",
                        dataSet.Name,
                        0,
                        LoggableActions.LoggableResult.Failed,
                        "DataSet parameter is required");
                    return OperationResult.Error<CreateDataSetResponse>(new Exception(_dataSetLocalizer["DataSetParameterIsRequired"]));
                }
                
                // An encrypted parameter with an empty value is not stored at all. A non-empty one
                // is encrypted and added without the name check used for plain values.
                if (initialParameter != null && initialParameter.IsEncrypted)
                {
                    if (!string.IsNullOrEmpty(value))
                    {
                        var encryptedValue = _credentialsService.EncryptCredential(value);
                        dataSet.Parameters.Add(new DataSetParameter
                        {
                            Name = key,
                            Value = encryptedValue
                        });
                    }
                }
                else if (dataSet.Parameters.All(p => p.Name != key))
                {
                    // A plain value is added only when no parameter with that name exists yet, so
                    // entries already on dataSet.Parameters take precedence over supplied ones.
                    dataSet.Parameters.Add(new DataSetParameter
                    {
                        Name = key,
                        Value = value
                    });
                }
            }

            // Для шары - мы добавляем параметр is_shared
            if (targetDataSource.Category == DataSourceCategory.CloudStorage)
            {
                // The comparison is ordinal. An existing is_shared entry is overwritten with
                // "True" (bool.ToString), so cloud-storage datasets always carry it.
                var isSharedParameter = dataSet.Parameters.Find(f => string.Equals(f.Name, "is_shared"));
                
                if (isSharedParameter != null)
                {
                    isSharedParameter.Value = true.ToString();
                }
                else
                {
                    dataSet.Parameters.Add(new DataSetParameter
                    {
                        Name = "is_shared",
                        Value = true.ToString()
                    });
                }
            }

            // For the generic File type, the concrete format comes from the file_type parameter.
            // For other source types this stays null, so only the direct type is tested below.
            DataSourceType? fileDataSourceType = (targetDataSource.DataSourceType == DataSourceType.File)
                ? dataSet.Parameters.GetValue<DataSourceType>("file_type")
                : null;

            if (targetDataSource.DataSourceType == DataSourceType.XMLFile || fileDataSourceType is DataSourceType.XMLFile)
            {
                DataSetHelper.TryAddHashedTitlesParameter(dataSet.Parameters);
            }
            
            dataSet.Fields ??= new List<DataSetField>();
            // Supplied fields are appended to any fields already on the dataset rather than
            // replacing them.
            dataSet.Fields.AddRange(dataSetFields);
            dataSet.DataSource = targetDataSource;

            // DWH parameters are added after the user parameters are built, so the saved dataset
            // carries both sets.
            dataSet.AddDwhParameters(_databaseSettings);

            // The transaction covers the insert, the resource notification and, for cloud storage,
            // the temp-table load. A failed load therefore rolls back the new dataset row.
            await using (var transaction = await _db.Database.BeginTransactionAsync(cancellationToken))
            {
                try
                {
                    _db.Add(dataSet);
                    // SaveChangesAsync assigns dataSet.Id, which the audit record and the
                    // generated transformations use afterwards.
                    await _db.SaveChangesAsync(cancellationToken);
                    await _resourceMediator.Notify(dataSet, ChangeType.Add, cancellationToken);
                }
                catch (DbUpdateException ex)
                {
                    await transaction.RollbackAsync(cancellationToken);

                    // A unique violation is reported with the same name-taken message as the
                    // earlier check.
                    if ((ex.InnerException as PostgresException)?.SqlState == PostgresErrorCodes.UniqueViolation)
                    {
                        return OperationResult.Error<CreateDataSetResponse>(new Exception(_dataSetLocalizer["DataSetWithSameNameAlreadyExist"]));
                    }
                }

                if (targetDataSource.Category == DataSourceCategory.CloudStorage)
                {
                    try
                    {
                        // The folder data is loaded while the transaction is still open, so the
                        // commit happens only after the load succeeds.
                        await _dataHandlersService.GetDefaultStorableHandler().LoadFolderDataIntoTempTableAsync(dataSet, cancellationToken);
                    }
                    catch (DatabaseNotExistException ex)
                    {
                        // Each known load failure rolls back and maps to its own localized
                        // message. The last handler logs any other exception and appends its
                        // message to a generic load error.
                        await transaction.RollbackAsync(cancellationToken);
                        return OperationResult.Error<CreateDataSetResponse>(new Exception($"{_dataSourcesLocalizer["DatabaseNotExist"]}"));
                    }
                    catch (FileNotFoundException ex)
                    {
                        await transaction.RollbackAsync(cancellationToken);
                        return OperationResult.Error<CreateDataSetResponse>(new Exception($"{_dataSourcesLocalizer["FileNotFound"]}"));
                    }
                    catch (DirectoryNotFoundException ex)
                    {
                        await transaction.RollbackAsync(cancellationToken);
                        return OperationResult.Error<CreateDataSetResponse>(new Exception($"{_dataSourcesLocalizer["DirectoryNotFound"]}"));
                    }
                    catch (FileHasNoRecordsException ex)
                    {
                        await transaction.RollbackAsync(cancellationToken);
                        return OperationResult.Error<CreateDataSetResponse>(new Exception($"{_dataSourcesLocalizer["FileHasNoRecords"]}"));
                    }
                    catch (Exception ex)
                    {
                        await transaction.RollbackAsync(cancellationToken);
                        _logger.LogError(ex, "An error occured while loading data into data warehouse");
                        return OperationResult.Error<CreateDataSetResponse>(new Exception($"{_dataSourcesLocalizer["DataLoadErrorOccured"]}: {ex.Message}"));
                    }
                }

                // Reached for non-cloud sources directly, and for cloud sources only after a
                // successful folder load.
                await transaction.CommitAsync(cancellationToken);
            }

            // Log successful dataset creation
            await _auditService.AddEventAuditRecordAsync(
                LoggableActions.LoggableAction.Add,
                $"dataSet",
                dataSet.Name,
                dataSet.Id,
                LoggableActions.LoggableResult.Success,
                "Dataset was created");

            // This list is filled only when a default header step is added. It is passed to the
            // transformed-data query so type inference sees the header applied.
            var transformationViewModels = new List<DataSetTransformationViewModel>();
            
            // When no transformations are supplied for CSV, Excel or XML (given directly or
            // through file_type), a header step with SortOrder 1 is added to both the entity list
            // and the view-model list.
            if (transformations.Count == 0 && 
                (targetDataSource.DataSourceType is DataSourceType.CSVFile or DataSourceType.ExcelFile or DataSourceType.XMLFile || 
                fileDataSourceType is DataSourceType.CSVFile or DataSourceType.ExcelFile or DataSourceType.XMLFile))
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
                
                transformationViewModels.Add(new DataSetTransformationViewModel
                {
                    TransformationType = DataSetTransformationType.header,
                    HasError = false,
                    SortOrder = 1,
                    TransformationParams = new TransformParameters()
                });
            }
            
            // The message stays empty unless the header check reports that prohibited symbols were
            // fixed.
            var message = string.Empty;
            
            try
            {
                // Type inference runs only for File-category sources. Others keep just the
                // supplied or default transformations.
                if (targetDataSource.Category == DataSourceCategory.File)
                {
                    var isResharpedCharsetsExist = await CheckTransformationHeadersAsync(targetDataSource.Id, cancellationToken);
                    message = isResharpedCharsetsExist ? _localizer["ProhibitedSymbolsWereFixed"].ToString() : string.Empty;
                    
                    var dataWarehouse = _dataHandlersService.GetDefaultDataWarehouse();
                    var queryBuilder = await dataWarehouse.GetTempTableQuery(targetDataSource.Id, null, true, false, cancellationToken);
                    
                    // Queries the temp table with the third argument true and a limit of 1. The
                    // first result set is enumerated into a list that is then discarded.
                    var tempTableresult = await dataWarehouse.GetDataWarehouseQueryResult(queryBuilder, 1, true, cancellationToken);
                    _ = tempTableresult.QueryData.QueryResult[0].ToList();
                    var databaseSource = _dataHandlersService.GetDefaultDataWarehouseHandler();
                    // The same query is rebuilt with the third argument false. Its FieldData
                    // supplies the raw column names used by the change_type steps.
                    queryBuilder = await dataWarehouse.GetTempTableQuery(targetDataSource.Id, null, false, false, cancellationToken);
                    var connectionString = dataWarehouse.GetDataWarehouseConnectionString();
                    var result = await dataWarehouse.GetDataWarehouseQueryResult(queryBuilder, 1, true, cancellationToken);
                    var queryData = result.QueryData;
                    
                    var dataWarehouseQueryResult = await _queryDataService.GetTransformedFileSourceQueryData(dataSet, 
                        transformationViewModels, cancellationToken);
                    // Infers a data type per column from the transformed rows. String columns need
                    // no transformation and are skipped below.
                    var queryFields = dataWarehouseQueryResult.DetermineDataTypesByQueryData();
                    // Sort orders continue after the existing steps. With one header step at 1,
                    // the index starts at 2, so three non-string columns get 2, 3 and 4.
                    var transformationScopeIndex = transformations.Count + 1;
                    foreach (var queryField in queryFields.Where(w => w.DataType != DataSetFieldDataType.String))
                    {
                        // The position in queryFields picks the matching entry in FieldData, so
                        // both lists are expected to share column order.
                        var queryFieldIndex = queryFields.IndexOf(queryField);
                        var columnName = queryData.FieldData[queryFieldIndex].ColumnName;
                        var columnAlias = queryField.ColumnAlias;
                        
                        // Each non-string column gets a change_type step carrying the inferred
                        // type, culture and pattern.
                        transformations.Add(new DataSetTransformation
                        {
                            EtlTableId = dataSet.Id,
                            OwnerId = ownerId,
                            SortOrder = transformationScopeIndex,
                            HasError = false,
                            TransformType = DataSetTransformationType.change_type.ToString(),
                            TimeStamp = DateTime.UtcNow,
                            TransformationTyped = new TransformParameters
                            {
                                ColumnName = columnName,
                                ColumnAlias = columnAlias,
                                NewType = queryField.DataType,
                                Culture = queryField.Culture,
                                Pattern = queryField.Pattern
                            }
                        });
                        
                        transformationScopeIndex++;
                    }
                }
            }
            catch (Exception ex)
            {
                // The new dataset is already committed and counts as one reference, so a count
                // above 1 means another dataset also uses this source.
                var isDataSourceShared = await _db.DataSets
                        .Where(w => w.DataSourceId == targetDataSource.Id)
                        .CountAsync(cancellationToken) > 1;
                
                if (!isDataSourceShared)
                {
                    // The notification is sent before SaveChangesAsync runs the delete.
                    _db.Remove(targetDataSource);
                    await _resourceMediator.Notify(targetDataSource, ChangeType.Delete, cancellationToken);
                    await _db.SaveChangesAsync(cancellationToken);
                }
                
                // Rethrowing sends the exception to the outer handler, which returns it as an
                // Error result.
                throw;
            }
            
            // Transformations are saved outside the transaction, after the dataset commit, so an
            // error here leaves the dataset in place without them.
            _db.DataSetTransformations.AddRange(transformations);
            await _db.SaveChangesAsync(cancellationToken);

            if (etlTransferStart)
                try
                {
                    var userName = await _usersService.GetUserName(userId);
                    // The transfer starts only after the dataset and its transformations are
                    // saved, and uses the caller's user id and name.
                    await StartEtlTransferAsync(dataSet, userId, userName, forceTransferStart, cancellationToken);
                }
                catch (InvalidOperationException ex)
                {
                    // Conflict is returned with a default response, while the dataset and its
                    // transformations stay saved.
                    return OperationResult.Conflict(default(CreateDataSetResponse));
                }
            
            return OperationResult.Success(new CreateDataSetResponse
            {
                Id = dataSet.Id,
                Message = message
            });
        }
        catch (Exception ex)
        {
            // Any exception that escapes, including the rethrown inference failure, becomes an
            // Error result. Work committed before the failure is not undone here.
            return OperationResult.Error<CreateDataSetResponse>(ex);
        }
    }

    #endregion
}
