/*
 * Part of the data set service that loads a data set for an admin view, builds a short preview of
 * its stored rows, and refreshes stored data for one data set or for every data set linked to an
 * application or project. The three replace methods follow the same path. They load the data set
 * with its data source, then ask GetSuitableColumnMappingIdAsync for a column mapping that matches
 * the id, data set type and source type. They then pass a ReplaceDataSetRequest to the
 * ReplaceDataSetDataAsync overload that takes an identifier first. In the batch methods, a failure
 * for one data set becomes a ReplaceDataSetResponse with false and an error code, while an
 * exception ends the whole call as a logged error result.
 */
using ZALDETEC.ExternalUserImport.Exceptions;
using System.Collections.Concurrent;
using System.Data;
using System.Linq.Expressions;
using AutoMapper;
using ClickHouse.Client;
using ClickHouse.Client.Copy;
using ClickHouse.Client.ADO;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Database;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.DataSetDTOs;
using ZaldeTec.Exceptions;
using ZaldeTec.Exceptions.Concrete.DataSet;
using ZaldeTec.Formulas;
using ZaldeTec.Core;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.Admin.ColumnMapping.Application;
using ZaldeTec.SerializationTypes.Admin.Related;
using ZaldeTec.SerializationTypes.Database;
using ZaldeTec.SerializationTypes.ETL;
using ZaldeTec.SerializationTypes.Responses.ETL;
using ZaldeTec.SerializationTypes.Admin.Paginated;
using ZaldeTec.SerializationTypes.Responses.Common;
using ZaldeTec.SerializationTypes.ColumnMapping;
using ZaldeTec.SerializationTypes.Import;
using ZaldeTec.ViewModels.DataSet;
using Constants = ZaldeTec.Formulas.Constants;

namespace ZaldeTec.Services;

public sealed partial class DataSetsService : IDataSetsService
{
    public async Task<IOperationResult<AdminDataSetRelatedDto>> GetAdminDataSetAsync(
        int dataSetId)
    {
        // Zero and negative ids are rejected before any query and reported as an error result, not
        // as not found.
        if (dataSetId <= 0)
            return OperationResult.Error<AdminDataSetRelatedDto>(new ArgumentNullException(nameof(dataSetId)));

        // The entity is only read and mapped, so change tracking is off; DataSource and
        // DataTransferJobInfos are loaded so they are present for the mapping.
        var dto = await _db.DataSets
            .AsNoTracking()
            .Include(p => p.DataSource)
            .Include(p => p.DataTransferJobInfos)
            .FirstOrDefaultAsync(f => f.Id == dataSetId);

        if (dto == null) 
            return OperationResult.NotFound<AdminDataSetRelatedDto>();

        var adminDto = _mapper.Map<AdminDataSetRelatedDto>(dto);

        // If the user lookup returns null, OwnerName stays null instead of throwing.
        adminDto.OwnerName = (await _usersService.GetUserByIdAsync(dto.OwnerId))?.UserName;
        
        // Connected resources are looked up by the same id, tagged as ResourceType.DataSet.
        adminDto.ConnectedResources =
            await _relatedEntitiesService.GetConnectedResourcesAsync(dataSetId, ResourceType.DataSet);

        return OperationResult.Success(adminDto);
    }

    /// <summary>
    /// Получить предпросмотр набора данных.
    /// </summary>
    /// <param name="dataSetId">Идентификатор набора данных.</param>
    /// <param name="cToken">Токен отмены.</param>
    public async Task<IOperationResult<DataSetPreviewResponseModel>> GetDataSetPreviewAsync(
        int dataSetId,
        CancellationToken cToken)
    {
        try
        {
            // AsSplitQuery loads DataSource, Fields and Parameters in separate SQL queries, so the
            // Fields and Parameters collections do not multiply each other's rows in a single
            // join.
            var ds = await _db.DataSets
                .AsSplitQuery()
                .Include(d => d.DataSource)
                .Include(d => d.Fields)
                .Include(d => d.Parameters)
                .FirstOrDefaultAsync(ds => ds.Id == dataSetId, cToken);

            if (ds is null)
                return OperationResult.NotFound<DataSetPreviewResponseModel>();

            // Calendar data sets are refreshed before their preview is read.
            if (ds.Type == DataSetType.Calendar)
                await _calendarDataSetsService.RefreshCalendarAsync(ds.Id, false, cToken);

            var queryData = await _queryDataService.GetModelTablePreviewQueryDataAsync(ds, new(), Array.Empty<string>(),
                cToken);

            var previewColumns = new List<ColumnPreviewResponseModel>();
            // Column order follows FieldData, and the row loop below depends on it: value i of
            // each row is paired with column i.
            previewColumns.AddRange(queryData.FieldData.Select(f => new ColumnPreviewResponseModel((int)f.DataType, f.ColumnAlias)));
            var columns = previewColumns.ToArray();
            var columnCount = columns.Length;
            var columnNames = columns.Select(c => c.Column).ToArray();

            var tableRows = new List<Dictionary<string, string>>();
            
            // At most ten rows are returned. For columns [Id, Name] and a row with values ["1",
            // "A"], the result is {Id: "1", Name: "A"}. Two columns with the same alias make
            // Dictionary.Add throw, which falls into the general catch.
            foreach (var row in queryData.QueryResult.Take(10))
            {
                var dict = new Dictionary<string, string>(columnCount);
                for (var i = 0; i < columnCount; i++)
                    dict.Add(columnNames[i], row.Value[i]);

                tableRows.Add(dict);
            }

            return OperationResult.Success(new DataSetPreviewResponseModel(columns, tableRows));
        }
        catch (ClickHouseServerException ex)
        {
            // A ClickHouse server error is caught before the general handler and returned as
            // DataSetIsNotLoadedException with a localized message, keeping the original as the
            // inner exception.
            _logger.LogError(ex, "Ошибка при получении предпросмотра набора данных с Id {Id}", dataSetId);
            return OperationResult.Error<DataSetPreviewResponseModel>(
                new DataSetIsNotLoadedException(_sharedLocalizer["DataSetIsNotLoadedIntoDataWarehouse"], ex));
        }
        catch (Exception ex)
        {
            // Any other exception is logged and returned unchanged inside the error result.
            _logger.LogError(ex, "Ошибка при получении предпросмотра набора данных с Id {Id}", dataSetId);
            return OperationResult.Error<DataSetPreviewResponseModel>(ex);
        }
    }

    /// <summary>
    /// Обновить данные набора данных.
    /// </summary>
    /// <param name="appId">Id приложения.</param>
    public async Task<IOperationResult<DataBodyResponse<List<ReplaceDataSetResponse>>>> ReplaceAppDataSetDataAsync(Guid appId, CancellationToken cancellationToken)
    {
        try
        {
            // Для обновления всех наборов данных участвующих в приложении необходимо:
            //     Найти все идентификаторы наборов данных
            //     Затем обрабатывать эти идентификаторы по одному

            var app = await _db.Applications.FirstOrDefaultAsync(a => a.Id == appId, cancellationToken: cancellationToken);

            // An unknown application is not found, but an application with no linked data sets
            // gives success with an empty list.
            if (app is null) 
                return OperationResult.NotFound<DataBodyResponse<List<ReplaceDataSetResponse>>>();

            // Each link row comes with its DataSet loaded, so the loop can read its type and
            // owner.
            var appDataSets = await _db.ApplicationsDataSets.Include(x => x.DataSet).Where(x => x.AppId == appId)
                .ToListAsync(cancellationToken);

            // A ConcurrentBag has no defined enumeration order, so the returned responses are
            // matched by the data set id they carry, not by position.
            var resultCollection = new ConcurrentBag<ReplaceDataSetResponse>();
            foreach (var appDataSet in appDataSets)
            {
                // A link with a non-positive data set id gets an UnknownTable response and is
                // skipped.
                if (appDataSet.DataSetId <= 0)
                {
                    resultCollection.Add(new ReplaceDataSetResponse(appDataSet.DataSetId, false, ResponseErrors.UnknownTable));
                    continue;
                }

                var dataSet = appDataSet.DataSet;

                // A missing data set is only logged and gets no response entry, so the result list
                // can be shorter than the number of links.
                if (dataSet is null)
                {
                    _logger.LogError(
                        $"Можно обновить набор данных только если он существует. DataSetId = {appDataSet.DataSetId}.");
                    continue;
                }
                
                // If no column mapping suits this data set, it gets a NotExistColumnMapping
                // response and no replace is attempted.
                var (founded, columnMappingId) = await GetSuitableColumnMappingIdAsync(appDataSet.DataSetId, dataSet.Type, dataSet.DataSource!.SourceType);
                if (!founded)
                {
                    resultCollection.Add(new ReplaceDataSetResponse(appDataSet.DataSetId, false, ResponseErrors.NotExistColumnMapping));
                    continue;
                }
                
                // In this method the replace request is issued under the application id.
                resultCollection.Add(await ReplaceDataSetDataAsync(appId, new ReplaceDataSetRequest(appDataSet.DataSetId, columnMappingId), cancellationToken));
            }

            // The batch counts as a success even if every item failed; the failures are carried in
            // the individual responses.
            return OperationResult.Success(new DataBodyResponse<List<ReplaceDataSetResponse>>(resultCollection.ToList()));
        }
        catch (Exception ex)
        {
            // Any exception abandons the loop, and responses already collected are dropped in
            // favour of the error result.
            _logger.LogError(ex, ex.Message);
            return OperationResult.Error<DataBodyResponse<List<ReplaceDataSetResponse>>>(ex);
        }
    }

    /// <summary>
    /// Обновить данные набора данных.
    /// </summary>
    /// <param name="dataSetId">Id набора данных.</param>
    public async Task<IOperationResult<DataBodyResponse<List<ReplaceDataSetResponse>>>> ReplaceDataSetDataAsync(long dataSetId, CancellationToken cancellationToken)
    {
        try
        {
            // A non-positive id is treated as not found without touching the database.
            if (dataSetId <= 0)
                return OperationResult.NotFound<DataBodyResponse<List<ReplaceDataSetResponse>>>();

            var dataSet = await _db.DataSets.Include(ds => ds.DataSource).FirstOrDefaultAsync(ds => ds.Id == dataSetId, cancellationToken: cancellationToken);

            if (dataSet is null) 
                return OperationResult.NotFound<DataBodyResponse<List<ReplaceDataSetResponse>>>();

            // Unlike the batch methods, a missing column mapping here fails the whole call with a
            // localized error.
            var (founded, columnMappingId) = await GetSuitableColumnMappingIdAsync(dataSet.Id, dataSet.Type, dataSet.DataSource!.SourceType);
            if (!founded)
                return OperationResult.Error<DataBodyResponse<List<ReplaceDataSetResponse>>>(new Exception(_sharedLocalizer["NotExistColumnMapping"]));
            
            // The single replace is issued under the data set's OwnerId and wrapped in a
            // one-element list.
            var replaceResult = await ReplaceDataSetDataAsync(dataSet.OwnerId, new ReplaceDataSetRequest(dataSetId, columnMappingId), cancellationToken);
            return OperationResult.Success(new DataBodyResponse<List<ReplaceDataSetResponse>>([replaceResult]));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return OperationResult.Error<DataBodyResponse<List<ReplaceDataSetResponse>>>(ex);
        }
    }

    public async Task<IOperationResult<DataBodyResponse<List<ReplaceDataSetResponse>>>> ReplaceProjectDataSetsDataAsync(long projectId, CancellationToken cancellationToken)
    {
        try
        {
            // Project link rows are projected to their data sets together with data sources; the
            // null-forgiving operator only silences the compiler.
            var dataSets = await _db.ProjectsDataSets.Where(ds => ds.ProjectId == projectId)
                .Select(x => x.DataSet!)
                .Include(ds => ds.DataSource)
                .ToListAsync(cancellationToken: cancellationToken);
            
            // A project with no linked data sets is reported as not found rather than as an empty
            // success.
            if (!dataSets.Any()) 
                return OperationResult.NotFound<DataBodyResponse<List<ReplaceDataSetResponse>>>();

            var resultCollection = new ConcurrentBag<ReplaceDataSetResponse>();
            
            foreach (var dataSet in dataSets)
            {
                // Same per-item rules as the application batch: non-positive ids get UnknownTable,
                // and data sets without a suitable mapping get NotExistColumnMapping.
                if (dataSet.Id <= 0)
                {
                    resultCollection.Add(new ReplaceDataSetResponse(dataSet.Id, false, ResponseErrors.UnknownTable));
                    continue;
                }
                
                var (founded, columnMappingId) = await GetSuitableColumnMappingIdAsync(dataSet.Id, dataSet.Type, dataSet.DataSource!.SourceType);
                if (!founded)
                {
                    resultCollection.Add(new ReplaceDataSetResponse(dataSet.Id, false, ResponseErrors.NotExistColumnMapping));
                    continue;
                }

                // Each data set is replaced under its own OwnerId, one after another.
                var replaceResult = await ReplaceDataSetDataAsync(dataSet.OwnerId, new ReplaceDataSetRequest(dataSet.Id, columnMappingId), cancellationToken);
                resultCollection.Add(replaceResult);
            }

            return OperationResult.Success(new DataBodyResponse<List<ReplaceDataSetResponse>>(resultCollection.ToList()));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return OperationResult.Error<DataBodyResponse<List<ReplaceDataSetResponse>>>(ex);
        }
    }
}
