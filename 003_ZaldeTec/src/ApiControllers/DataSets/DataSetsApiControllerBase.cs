/*
 * Serves the dataset endpoints: the list of field data types, the datasets that can replace
 * others, a single dataset with its details, a paged list, and edits passed on to the dataset
 * service. The single-dataset read loads the entity untracked, checks that it exists and can be
 * read, and writes a security audit record on not-found, on denied access and on success. It then
 * builds the view model from the mapper output and adds related datasets, linked applications,
 * access strings, parent and child flags, and the last finished transfer. The paged list starts
 * from the datasets the caller can read, then fills in access modifiers and child flags for each
 * item on the page.
 */
using System.Linq.Expressions;
using AutoMapper;
using Hangfire;
using Hangfire.Storage.Monitoring;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Responses;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ModelRelationships;
using ZaldeTec.Database.Extensions;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.ETL.Services;
using ZaldeTec.Formulas.Models;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Mappers;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Interfaces;
using IAuditService = ZaldeTec.Audit.Services.Interfaces.IAuditService;
using ZaldeTec.Services.SubDatasets;
using ZaldeTec.SerializationTypes.Responses.Common;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.ApiControllers.DataSets;

/// <summary>
/// Endpoint bodies carry binding attributes but no route attributes. Injected services are exposed
/// as protected read-only fields, set once in the constructor and shared by every action.
/// </summary>
public abstract class DataSetsApiControllerBase : ControllerBase
{
    protected readonly IDataSetsService DataSetsService;
    protected readonly IDataHandlersService DataHandlersService;
    protected readonly IQueryDataService QueryDataService;
    protected readonly ZaldeTecDatabaseContext Db;
    protected readonly IStringLocalizer<DataSetsApiController> Localizer;
    protected readonly IStringLocalizer<SharedResource> LocalizerShared;
    protected readonly IAccessCheckerFacade AccessCheckerFacade;
    protected readonly IAuditService AuditService;
    protected readonly IMapper Mapper;
    protected readonly DatabaseSettings DatabaseSettings;
    protected readonly ISubDatasetsService SubDatasetsService;
    protected readonly IUsersService UsersService;
    protected readonly IDwhService DwhService;
    protected readonly IEtlQueryDataService EtlQueryDataService;

    protected DataSetsApiControllerBase(ZaldeTecDatabaseContext db,
                                        IDataSetsService dataSetsService,
                                        IDataHandlersService dataHandlersService,
                                        ISubDatasetsService subDatasetsService,
                                        IQueryDataService queryDataService,
                                        IStringLocalizer<DataSetsApiController> localizer,
                                        IStringLocalizer<SharedResource> localizerShared,
                                        IAccessCheckerFacade accessCheckerFacade,
                                        IAuditService auditService,
                                        IMapper mapper,
                                        IOptions<DatabaseSettings> databaseSettings,
                                        IUsersService usersService,
                                        IZaldeTecContextSequenceService sequenceService,
                                        IDwhService dwhService, 
                                        IEtlQueryDataService etlQueryDataService)
    {
        DataSetsService = dataSetsService;
        DataHandlersService = dataHandlersService;
        QueryDataService = queryDataService;
        Db = db;
        Localizer = localizer;
        LocalizerShared = localizerShared;
        AccessCheckerFacade = accessCheckerFacade;
        AuditService = auditService;
        Mapper = mapper;
        // The options value is read once here and kept as a snapshot, so later reads of the data
        // warehouse source type use this instance.
        DatabaseSettings = databaseSettings.Value;
        SubDatasetsService = subDatasetsService;
        UsersService = usersService;
        DwhService = dwhService;
        EtlQueryDataService = etlQueryDataService;
    }

    #region GET
    /// <summary>
    /// Метод получения типов данных полей набора данных
    /// </summary>
    public Task<IActionResult> GetDataFieldDataTypes()
    {
        // Each enum member becomes an anonymous object pairing its numeric value with its declared
        // name. The order is the one Enum.GetValues returns.
        var result = GetDataFieldDataTypesData().Select(dataType => new { dataType = dataType.Item1, name = dataType.Item2 }).ToArray();
        // No asynchronous work happens here, so the result is wrapped in an already completed task
        // to match the async signature.
        return Task.FromResult<IActionResult>(Ok(result));
    }

    protected static IEnumerable<(int, string)> GetDataFieldDataTypesData()
    {
        // The result is a lazy sequence, rebuilt from the enum each time it is enumerated.
        return Enum.GetValues<DataSetFieldDataType>().Select(dataType => ((int)dataType, dataType.ToString()));
    }
    
    /// <summary>
    /// Методы: dataset_replaceset_get
    /// Метод получения доступных наборов данных для замены
    /// </summary>
    public async Task<IActionResult> GetReplaceDataSets(Guid applicationId, CancellationToken cToken)
    {
        // The current user's claims principal is passed along with the application id.
        var list = await DataSetsService.GetReplaceDataSetsAsync(applicationId, User, cToken);
        return ResponseHelper.CreateResponse(list);
    }
    
    /// <summary>
    /// Метод: dataset_get
    /// Метод получения информации о наборе данных
    /// </summary>
    /// <param name="id">Идентификатор набора данных</param>
    public async Task<IActionResult> GetDataSetByIdAsync([FromRoute] int id, CancellationToken cToken = default)
    {
        // Split query runs each Include as its own SQL statement, so the Parameters, Fields and
        // transfer-job collections are not joined into one row product. No tracking because the
        // entity is only read. SingleOrDefaultAsync throws if more than one row matches.
        var targetDataSet = await Db.DataSets.AsSplitQuery()
                                    .Include(set => set.DataSource)
                                    .Include(set => set.Parameters)
                                    .Include(set => set.Fields)
                                    .Include(set => set.DataTransferJobInfos)
                                    .AsNoTracking()
                                    .SingleOrDefaultAsync(set => set.Id == id, cToken);

        // Nothing was loaded, so the failure audit record has null name and id before the 404 is
        // returned.
        if (targetDataSet is null)
        {
            await AuditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.DataSetReceived,
                                                           ImportanceLevel.Error,
                                                           "DataSet",
                                                           null,
                                                           null,
                                                           changedParametersData: null,
                                                           "Failed",
                                                           "DataSet is not found");
            return ResponseHelper.ErrorResponse(LocalizerShared["DataSetIsNotFound"], 404);
        }

        // Access is checked only after loading, so a denial can be audited with the dataset's name
        // and id before the 403.
        if (!await AccessCheckerFacade.CheckAsync<DataSet, int>(AllowOperationType.Read, targetDataSet, cToken))
        {
            await AuditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.DataSetReceived,
                                                           ImportanceLevel.Error,
                                                           "DataSet",
                                                           targetDataSet.Name,
                                                           targetDataSet.Id.ToString(),
                                                           changedParametersData: null,
                                                           "Failed",
                                                           "AccessDenied");
            return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(), 403);
        }

        // A failure while preparing parameters does not fail the request. Its message goes into
        // Errors and an empty parameter dictionary is returned instead.
        var errors = new List<string>();
        Dictionary<string, string> returnedParameters;
        try
        {
            returnedParameters = targetDataSet.Parameters.PrepareParametersForResponse(DataHandlersService, targetDataSet.DataSource.DataSourceType);
        }
        catch (Exception e)
        {
            errors.Add(e.Message);
            returnedParameters = new();
        }

        var relatedSets        = await GetRelatedSets(targetDataSet);
        var relatedApplications = await GetRelatedApplications(targetDataSet.Id);
        // Only Self is filled here. The paged list also fills Parent.
        var accessModifiers = new ResourceModifierViewModel
        {
            Self = await AccessCheckerFacade.GetAccessOperationsStringAsync<DataSet, int>(targetDataSet.Id, cToken)
        };

        // The mapped model is a starting point. The assignments below overwrite or add every
        // computed property.
        var dataSetData = Mapper.Map<GetDataSetByIdViewModel>(targetDataSet);
        // The user-name lookup runs only when the dataset has an owner. Otherwise OwnerName stays
        // null.
        dataSetData.OwnerName = targetDataSet.OwnerId != null
            ? await UsersService.GetUserName(targetDataSet.OwnerId)
            : null;
        dataSetData.RelatedSets = relatedSets;
        dataSetData.RelatedApplications = relatedApplications;
        dataSetData.Params = returnedParameters;
        // Fields are re-sorted by ColumnAlias. The null-conditional keeps Fields null when the
        // mapper produced none.
        dataSetData.Fields = dataSetData.Fields?.OrderBy(x => x.ColumnAlias);
        dataSetData.AccessModifiers = accessModifiers;
        dataSetData.Errors = errors;
        dataSetData.ParentDatasetId = await SubDatasetsService.GetParentDatasetIdOrDefaultAsync(targetDataSet.Id, cToken);
        // A Type of Dataset is treated as a child dataset, the same test the paged list uses to
        // look up a parent.
        dataSetData.IsChild = targetDataSet.Type == EtlTableType.Dataset;
        dataSetData.HasChildren = await Db.SubDatasetTreeNodes.CheckHasDatasetChildrenAsync(targetDataSet.Id, cToken);
        // Takes the latest DateEnd among finished jobs only. Example: finished jobs ending at t1
        // and t3 and a failed job ending at t4 (t1 < t3 < t4) give t3. With no finished job the
        // default is returned.
        dataSetData.LastSuccessDataTransfer = targetDataSet.DataTransferJobInfos?.Where(dt => dt.Status == DataTransferJobStatus.Finished).OrderByDescending(dt => dt.DateEnd).Select(dt => dt.DateEnd).FirstOrDefault();

        // The warehouse source type is set only when IsDirect is exactly false. Otherwise
        // DwhSourceTypeId keeps its mapped value.
        if(targetDataSet.IsDirect is false)
        {
            dataSetData.DwhSourceTypeId = DatabaseSettings.GetDataWarehouseSourceType();    
        }
        
        // The success record takes its name and id from the view model, after mapping.
        await AuditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.DataSetReceived,
                                                       ImportanceLevel.Info,
                                                       "DataSet",
                                                       dataSetData.Name,
                                                       dataSetData.Id.ToString(),
                                                       changedParametersData: null,
                                                       "Success",
                                                       "Dataset was received");
        
        return Ok(dataSetData);
    }

    /// <summary>
    /// A relationship is a pair of left and right field ids. Fields on the other side of any pair
    /// that touches this dataset's fields are collected in both directions, and their owning
    /// datasets are listed. There is one entry per matched field, not per dataset.
    /// </summary>
    private async Task<List<RelatedDataSetViewModel>> GetRelatedSets(DataSet targetDataSet)
    {
        var relatedSets = new List<RelatedDataSetViewModel>();
        // The lazy id sequence is translated by EF into an IN list in each of the two relationship
        // queries.
        var allFieldsIds = targetDataSet.Fields.Select(x => x.Id);

        var relatedIds = new List<int>();
        var rightIds = await Db.ModelRelationshipsRaw.AsNoTracking().Where(x => allFieldsIds.Contains(x.LeftFieldId)).Select(x => x.RightFieldId)
                          .ToListAsync();
        var leftIds = await Db.ModelRelationshipsRaw.AsNoTracking().Where(x => allFieldsIds.Contains(x.RightFieldId)).Select(x => x.LeftFieldId)
                         .ToListAsync();
        if (rightIds.Any())
        {
            relatedIds.AddRange(rightIds);
        }

        if (leftIds.Any())
        {
            relatedIds.AddRange(leftIds);
        }

        // Duplicates are removed. Example: this dataset has fields 1 and 2, and the relationships
        // are (1,7), (2,7) and (9,2). rightIds is [7,7] and leftIds is [9], which gives [7,9].
        relatedIds = relatedIds.Distinct().ToList();

        // Model tables (Aggregate) are never listed as related.
        var fields = await Db.DataSetFields.Include(x => x.DataSet)
                             .Where(x => relatedIds.Contains(x.Id) && x.DataSet.Type != EtlTableType.Aggregate).AsNoTracking().ToListAsync();


        relatedSets = fields.Select(x => new RelatedDataSetViewModel { Id = x.DataSet.Id, Name = x.DataSet.Name }).ToList();

        return relatedSets;
    }
    
    /// <summary>
    /// Finds the applications linked to the dataset through ApplicationDataSets rows.
    /// </summary>
    private async Task<List<RelatedApplicationViewModel>> GetRelatedApplications(int id)
    {
        var result = new List<RelatedApplicationViewModel>();
        
        var relatedApps = await Db.ApplicationDataSets.AsNoTracking()
                                  .Include(x => x.Application)
                                  .Where(x => x.DataSetId == id)
                                  .ToListAsync();
        // Id is the application's ExternalId, not its database key. The icon bytes are
        // Base64-encoded, and a missing icon becomes an empty string.
        relatedApps.ForEach(x => result.Add(new RelatedApplicationViewModel()
        {
            Id   = x.Application.ExternalId,
            Name = x.Application.Name,
            Icon = x.Application.Icon != null ? Convert.ToBase64String(x.Application.Icon) : ""
        }));

        return result;
    }
    
    protected async Task<IActionResult> GetAllDataSetsPaginatorAsync([FromBody] DataSetPageRequest input, CancellationToken cToken)
    {
        // The starting query already holds only the datasets the caller may read, so everything
        // that follows works within that set.
        var query = await AccessCheckerFacade.GetAccessibleResourcesAsync<DataSet, int>(AllowOperationType.Read, cToken);

        // Aggregate (model) tables are left out, as in the related-set lookup.
        query = query. Include(d => d.DataSource)
                      .Include(d => d.DataTransferJobInfos)
                      .Include(d => d.Owner)
                      .AsNoTracking()
                      .Where(d => d.Type != EtlTableType.Aggregate);
        
        // Filtering and search run on the projected view models before paging. A newest-first
        // order by CreateDate is set before the request's own ordering is applied.
        var result = await query.Select(DataSetMapper.ExpressionMapToDataSetViewModel())
                                .ApplyFilter(input)
                                .ApplySearchFilter(input)
                                .OrderByDescending(x => x.CreateDate, OrderMode.Default)
                                .ApplyOrdering(input)
                                .ToPagedListAsync(input, cToken);

        // The unprojected entity query is passed because access modifiers are computed from
        // DataSet entities, not from view models.
        await SetAccessModifiersToPagedDataSetViewAsync(query, result, cToken);

        // The flags are matched to page items by position, so the check must return one flag per
        // id, in the order the ids were given.
        var hasChildrenList = Db.SubDatasetTreeNodes.CheckHasDatasetChildren(result.Data.Select(rs => rs.Id));
        foreach (var (rs, hasChildren) in result.Data.Zip(hasChildrenList))
        {
            rs.HasChildren = hasChildren;
        }

        return Ok(result);
    }
    
    private async Task SetAccessModifiersToPagedDataSetViewAsync(IQueryable<DataSet> dataSetQuery, PagedList<DataSetViewModel> pagedData, CancellationToken cToken = default)
    {
        // NOTE Смущает количество запросов к базе. Возможно есть лучший метод
        dataSetQuery = dataSetQuery.Where(d => pagedData.Data.Select(x => x.Id).Contains(d.Id));

        // The query is narrowed to the current page's ids just above, so modifiers are computed
        // only for the datasets shown.
        var datasetModifiers = await AccessCheckerFacade.WithModifiers<DataSet, int>(dataSetQuery, cToken);
        var dataSetsDict = datasetModifiers.SelectEntityId<DataSet, int>().ToDictionary(x => x.Entity, b => b.GetAllowedOperationsString());


        // Modifiers for the distinct data sources of those datasets are loaded once. They serve as
        // the parent modifiers of datasets that are not children.
        var dataSourceQuery = await AccessCheckerFacade.WithModifiers<DataSource, int>(dataSetQuery.Select(x => x.DataSource).Distinct(), cToken);
        var dataSourceDict = dataSourceQuery.SelectEntityId<DataSource, int>().ToDictionary(x => x.Entity, b => b.GetAllowedOperationsString());
        
        // Only datasets that got a modifier entry are updated. Page items without one keep
        // AccessModifiers unset.
        foreach (var dataSetId in dataSetsDict.Keys) 
        {
            // The key comes from the page-restricted query, so a matching page item is expected to
            // exist.
            var dataSetView = pagedData.Data.First(d => d.Id == dataSetId);
            string parentAccessModifiers;
            // A child dataset takes its parent dataset's access string as Parent. When no parent
            // is found, it falls back to its own string. This step issues one or two extra calls
            // per child dataset.
            if (dataSetView.Type == EtlTableType.Dataset)
            {
                var parent = await SubDatasetsService.GetParentAsync(dataSetView.Id, cToken);
                parentAccessModifiers = parent is null ? dataSetsDict[dataSetId]  : await AccessCheckerFacade.GetAccessOperationsStringAsync<DataSet, int>(parent, cToken);
            }
            else
            {
                // For other datasets the parent is the data source. TryGetValue leaves Parent null
                // when that source has no entry.
                dataSourceDict.TryGetValue(dataSetView.DataSourceId, out parentAccessModifiers);            
            }

            dataSetView.AccessModifiers = new ResourceModifierViewModel
            {
                Self = dataSetsDict[dataSetId],
                Parent = parentAccessModifiers
            };
        }
    }

    #endregion // End of region GET
    
    /// <summary>
    /// Validation and saving happen in the dataset service. This method only turns the returned
    /// status into an HTTP result.
    /// </summary>
    protected async Task<IActionResult> ChangeDataSet([FromBody] DataSetViewModel dataSetInput,
                                                      [FromRoute] int            id,
                                                      CancellationToken          cancellationToken)
    {
        var response = await DataSetsService.ChangeDataSetAsync(dataSetInput, id, User, cancellationToken);

        // Success gives 200, Exception gives 400 with the exception message, AccessDenied gives
        // 403, Conflict gives 409 with the data-loading message, and NotFound gives 404. Any other
        // status gives 500 and names the status.
        return response.Status switch
        {
            StatusOperation.Success => Ok(new SuccessResponse(Localizer["DataSetWasEditedSuccessfully"].ToString(), null, null)),
            StatusOperation.Exception  => BadRequest(new ErrorResponse(response.Exception.Message, null, null, null)),
            StatusOperation.AccessDenied  => new JsonResult(new ErrorResponse(LocalizerShared["AccessDenied"].ToString(), null, null, null)) { StatusCode = 403 },
            StatusOperation.Conflict => new JsonResult(new ErrorResponse(LocalizerShared["DataIsLoading"].ToString(), null, null, null)) { StatusCode = 409 },
            StatusOperation.NotFound => NotFound(new ErrorResponse(Localizer["NotFound"], null, null, null)),
            var _ => StatusCode(500, new ErrorResponse($"Unexpected operation status: {response.Status}", null, null, null)),
        };
    }
}
