/*
 * Creates dataset records, either for the calling user or for an administrator acting on behalf of
 * a named owner, and sends both paths through one shared inner routine. The public methods check
 * access or user existence and map the input to entity, field and transformation models. When a
 * parent dataset is given, the sub-dataset service builds the entity and supplies its parameters
 * and fields. The inner routine rejects unchecked user-defined data sources and, for HTTP sources,
 * runs the transformations as a ClickHouse query. It then saves the dataset and its children
 * inside a transaction, commits, and builds the response with CreateDataSetCommand. Most failures
 * come back as error operation results.
 */
using System.Security.Claims;
using Contexts.Extensions;
using Hangfire;
using Hangfire.Storage;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Common.Models;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Operations;
using ZaldeTec.DataHandlers;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Infrastructure.Constants;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.SerializationTypes;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.SubDatasets;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.WarehouseHandlers;

namespace ZaldeTec.Services;

/// <summary>
/// Сервис источников данных
/// </summary>
public sealed partial class DataSetsService : IDataSetsService
{
    /// <summary>
    /// Создание источника данных
    /// </summary>
    public async Task<IOperationResult<CreateDataSetResponse>> CreateDataSetAsync(DataSetViewModel dataSetInput, ClaimsPrincipal user, CancellationToken cToken)
    {
        // Both identifiers are null, so the check asks whether a DataSet may be created at all
        // rather than checking any existing record.
        var access = await _accessCheckerFacade.CheckAsync<DataSet, int>(AllowOperationType.Create, null, null, cToken);
        if (!access)
        {
            // The denial is audited with id 0 because no dataset row exists yet.
            await _auditService.AddEventAuditRecordAsync(LoggableAction.LogCreate,
                                                         "dataSet",
                                                         dataSetInput.Name,
                                                         0,
                                                         "Failed",
                                                         "AccessDenied");
            return OperationResult.AccessDenied<CreateDataSetResponse>();
        }
        // The same user id is passed below as both the acting user and the owner.
        var userId = await _usersService.GetUserIdByName(user.Identity.Name);
        // A parent id makes this a sub-dataset. Its Parameters and Fields replace the input's
        // Params and Fields, and only the transformations and transfer flags still come from the
        // input.
        if (dataSetInput.ParentDatasetId is not null)
        {
            var createSubDatasetArgs = new CreateSubDatasetArgs()
            {
                Name = dataSetInput.Name,
                Description = dataSetInput.Description,
                OwnerId = userId,
                ParentId = dataSetInput.ParentDatasetId.Value,
            };
            DataSet createSubDataset;
            try
            {
                createSubDataset = await _subDatasetsService.CreateSubDatasetAsync(createSubDatasetArgs, cToken);
            }
            catch (SubDatasetParentIsDirectException ex)
            {
                // The parent-is-direct case gets a localized message and keeps the original as the
                // inner exception; any other exception is returned unchanged.
                var message = _dataSetLocalizer["SubDatasetParentIsDirect"].ToString();
                return OperationResult.Error<CreateDataSetResponse>(new Exception(message, ex));
            }
            catch (Exception ex)
            {
                return OperationResult.Error<CreateDataSetResponse>(ex);
            }
            // Parameters are turned into a name-to-value map, so their names must be unique.
            return await CreateDataSetInnerAsync(userId,
                                                 userId,
                                                 dataSet: createSubDataset,
                                                 createSubDataset.Parameters.ToDictionary(p => p.Name, p => p.Value),
                                                 createSubDataset.Fields,
                                                 transformations: _mapper.Map<List<DataSetTransformation>>(dataSetInput.Transformations),
                                                 dataSetInput.EtlTransferStart,
                                                 dataSetInput.ForceTransferStart,
                                                 cToken);
        }
        // CreateDate and OwnerId are set here and set again by the inner routine after the entity
        // is added to the context.
        var dataset = _mapper.Map<DataSet>(dataSetInput);
        dataset.CreateDate = DateTime.UtcNow;
        dataset.OwnerId = userId;
        return await CreateDataSetInnerAsync(userId,
                                             userId,
                                             dataset,
                                             dataSetInput.Params,
                                             _mapper.Map<List<DataSetField>>(dataSetInput.Fields),
                                             _mapper.Map<List<DataSetTransformation>>(dataSetInput.Transformations),
                                             dataSetInput.EtlTransferStart,
                                             dataSetInput.ForceTransferStart,
                                             cToken);
    }
    /// <summary>
    /// Ручное создание источника данных (доступно только администратору)
    /// </summary>
    public async Task<IOperationResult<CreateDataSetResponse>> CreateDataSetByAdminAsync(string userId, CreateDataSetByAdminRequest dataSetInput, CancellationToken cancellationToken)
    {
        // userId identifies the acting user and ownerId in the request identifies the owner; both
        // must exist. Both failures are audited with the same reason text and differ only in the
        // argument name.
        var user = await _usersService.GetUserByIdAsync(userId);
        if (user == null)
        {
            await _auditService.AddEventAuditRecordAsync(LoggableAction.LogCreate,
                                                         "dataSet",
                                                         dataSetInput.Name,
                                                         0,
                                                         "Failed",
                                                         "User is not found");
            return OperationResult.Error<CreateDataSetResponse>(new ArgumentException(_localizer["UserIsNotFound"].ToString(), nameof(userId)));
        }
        var ownerId = dataSetInput.OwnerId;
        var owner = await _usersService.GetUserByIdAsync(ownerId);
        if (owner == null)
        {
            await _auditService.AddEventAuditRecordAsync(LoggableAction.LogCreate,
                                                         "dataSet",
                                                         dataSetInput.Name,
                                                         0,
                                                         "Failed",
                                                         "User is not found");
            return OperationResult.Error<CreateDataSetResponse>(new ArgumentException(_localizer["UserIsNotFound"].ToString(), nameof(ownerId)));
        }
        var dataSet = _mapper.Map<DataSet>(dataSetInput);
        dataSet.CreateDate = DateTime.UtcNow;
        dataSet.OwnerId = ownerId;
        var datasetFields = dataSetInput.Fields.Select(f => _mapper.Map<DataSetField>(f)).ToList();
        var datasetTransformations = dataSetInput.Transformations.Select(t => _mapper.Map<DataSetTransformation>(t)).ToList();
        // userId goes to CreateDataSetCommand as the acting user, while ownerId becomes the
        // dataset's owner.
        return await CreateDataSetInnerAsync(userId, ownerId, dataSet, dataSetInput.Params, datasetFields, datasetTransformations, dataSetInput.EtlTransferStart, dataSetInput.ForceTransferStart, cancellationToken);
    }
    /// <summary>
    /// Создание источника данных
    /// </summary>
    private async Task<IOperationResult<CreateDataSetResponse>> CreateDataSetInnerAsync(string userId, string ownerId, DataSet dataSet, Dictionary<string, string> dataSetParams
                                                                                 , List<DataSetField> dataSetFields, List<DataSetTransformation> transformations
                                                                                 , bool etlTransferStart, bool forceTransferStart, CancellationToken cancellationToken)
    {
        // The data source may be null. In that case the connection check, the HTTP query and field
        // registration are all skipped.
        var datasource = await _dataSourcesService.GetDataSourceAsync(dataSet.DatasourceId);
        // A user-defined source whose connection status is still UnChecked blocks creation before
        // anything is written.
        if (datasource is not null && (datasource.IsUserDefined == true && datasource.DataSourceConnectionStatus == DataSourceConnectionStatusValue.UnChecked))
        {
            return OperationResult.Error<CreateDataSetResponse>(new Exception(_localizer["ConnectionDataSourceErrorOnCheckTextId"].ToString()));
        }
        DataSourceType? targetType = datasource?.Type;
        // The transformations are serialized as view-model JSON. This JSON is handed to
        // CreateDataSetCommand unless the HTTP branch replaces it.
        var viewModelList = transformations.Select(m => m.ToDataSetTransformationViewModel()).ToList();
        var json = viewModelList.ToJson();
        var returnedValue = json;
        if (targetType.HasValue && targetType == DataSourceType.Http)
        {
            // The handler is not used afterwards; a null result only signals that the ClickHouse
            // warehouse type is unavailable.
            var dataHandler = new DataHandlersFactory(_clickhouseConnectionSettings.Value.ClickhouseConnection, _socketsMessenger)
                .GetDataHandler(DataSourceType.ClickHouse);
            if (dataHandler is null)
            {
                var error = _localizer["UnknownDataWarehouseType"];
                return OperationResult.Error<CreateDataSetResponse>(new Exception(error));
            }
            // The cast requires the warehouse of an HTTP data source to implement
            // IClickhouseWarehouse.
            var clickhouseWarehouse = (IClickhouseWarehouse)datasource.DataWarehouse;
            // The first available extract format is used, and an empty or null list ends creation
            // with an error.
            var extractToFormats = await clickhouseWarehouse.GetExtractPossibleFormats();
            if (extractToFormats.IsNullOrEmpty())
            {
                var message = _localizer["Http_NoExtractFormats"];
                return OperationResult.Error<CreateDataSetResponse>(new Exception(message));
            }
            // The query has no filters or fields; it applies only the transformations, against the
            // warehouse's metadata table.
            var qb = new QueryBuilder(_logger, clickhouseWarehouse.GetMetadataTable());
            var queryData = new QueryData()
            {
                QueryType = QueryType.Query,
                QueryParameters = new QueryParameters()
                {
                    Filters = [],
                    Fields = [],
                    Transformations = viewModelList,
                    ExtractToFormat = extractToFormats.First(),
                },
            };
            var queryResult = await qb.BuildAndExecuteQueryAsync(queryData);
            if (queryResult.HasErrors)
            {
                // Only the first error's text goes into the returned message.
                return OperationResult.Error<CreateDataSetResponse>(new Exception(String.Join(", ", queryResult.Errors!.First().Text)));
            }
            // The query result, cast to string, replaces the transformations JSON as the value
            // passed on.
            returnedValue = (string)queryResult.Result;

        }
        // Field registration and all three saves happen after the transaction starts. Commit is
        // the last database step in the try.
        using var trans = _dbAccessor.BeginTransaction();
        if (datasource is not null)
        {
            // Fields are registered on the data source only for user-defined sources with manual
            // field generation, or automatic generation whose auto-update flag is explicitly
            // false. A null flag does not qualify.
            if (datasource.IsUserDefined && (datasource.FieldsGeneratingAlgorithm == FieldsGeneratingAlgorithm.Manual || (datasource.FieldsGeneratingAlgorithm == FieldsGeneratingAlgorithm.Automatic && (datasource.IsAutoUpdateFieldsGeneratingType is not null && (bool)datasource.IsAutoUpdateFieldsGeneratingType == false))))
            {
                foreach (var newDataSetField in dataSetFields)
                {
                    // These same DataSetField instances are later linked to the new dataset.
                    await _dataSourcesService.AddFieldAsync(datasource.Id, newDataSetField);
                }
            }
        }
        // The entity must be tracked and saved first so that dataSet.Id is generated before the
        // child rows reference it.
        await _context.DataSets!.AddAsync(dataSet);
        dataSet.CreateDate = DateTime.UtcNow;
        dataSet.OwnerId = ownerId;
        try
        {
            // The first save assigns dataSet.Id. The fields are saved next, and the parameters and
            // transformations last, each stamped with that id.
            await _context.SaveChangesAsync(cancellationToken);
            foreach (var field in dataSetFields)
            {
                field.DataSetId = dataSet.Id;
                _context.DataSetFields!.Add(field);
            }
            await _context.SaveChangesAsync(cancellationToken);
            foreach (var param in dataSetParams)
            {
                // Each key/value pair becomes one DataSetParameter row for this dataset.
                _context.DataSetParameters!.Add(new DataSetParameter() { DataSetId = dataSet.Id, Name = param.Key, Value = param.Value });
            }
            foreach (var transformation in transformations)
            {
                transformation.DataSetId = dataSet.Id;
                _context.DataSetTransformations!.Add(transformation);
            }
            await _context.SaveChangesAsync(cancellationToken);
            // Commit runs only after all three saves succeed.
            trans.Commit();
            // json now holds either the HTTP query result or the original transformations JSON.
            json = returnedValue;
            var createDataSetCommand = CreateDataSetCommand(userId, dataSet, etlTransferStart, json, forceTransferStart);
            return OperationResult.Success(createDataSetCommand);
        }
        catch (DbUpdateException ex)
        {
            // The exceptions service turns the database error into a readable message. If it
            // returns null, the generic localized creation error is used instead.
            var cleanedUpMessage = _dataSetsExceptionService.ProcessDbUpdateException(ex) ?? _localizer["DataSetCreateError"];
            return OperationResult.Error<CreateDataSetResponse>(new Exception(cleanedUpMessage, ex));
        }
        catch (Exception ex)
        {
            // Any other failure is wrapped in the generic creation error, with the original kept
            // as the inner exception.
            return OperationResult.Error<CreateDataSetResponse>(new Exception(_localizer["DataSetCreateError"], ex));
        }
    }
}
