/*
 * Manages one section access table per application: a dataset already placed in an application
 * becomes such a table, and the table's rows are then queried per user to find ADMIN rows, hidden
 * fields and row filters. CreateAsync and DuplicateAsync follow the same path. Each creates the
 * table record, rebuilds its relationship with field ids remapped by column alias, copies meta
 * information and the last successful transfer info, then duplicates the warehouse table, all in a
 * transaction committed only after the last step succeeds. Reads go through GetAsync and
 * GetAccessTableDataAsync, whose rows feed CheckOmitAsync and the row-filter builder. Omit
 * patterns may use * as a wildcard, matched by IsMatchOmit.
 */
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Options;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.DataHandlers;
using ZaldeTec.DTOs;
using ZaldeTec.DTOs.AccessTableDTOs;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.Exceptions.AppModels;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Models;
using ZaldeTec.Models.DashboardItems;
using ZaldeTec.Models.Enums;
using ZaldeTec.Repositories.Implementation.Applications;
using ZaldeTec.Repositories.Implementation.DataSet;
using ZaldeTec.Repositories.Implementation.DataSets;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.Interfaces.DataSet;
using ZaldeTec.Repositories.Interfaces.Dataset;
using ZaldeTec.Repositories.RepositoryModel.ApplicationDataset;
using ZaldeTec.Repositories.RepositoryModel.DataSet;
using ZaldeTec.Repositories.RepositoryModel.DataSets;
using ZaldeTec.Repositories.RepositoryModel.SectionAccess;
using ZaldeTec.Services.AppModels;
using ZaldeTec.Services.Etl;
using ZaldeTec.Services.Extensions;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.MetaInformation.Implementation;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.Services.Access.Interfaces;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.Applications;
using ZaldeTec.ViewModels.Etl;
using ZaldeTec.ViewModels.FunctionColumn;
using ZaldeTec.ViewModels.Relations;
using SectionAccessTable = ZaldeTec.Models.SectionAccess.SectionAccessTable;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Services.Interfaces.Users;
using ReductionFieldPosition = ZaldeTec.Models.Enums.ReductionFieldPosition;

namespace ZaldeTec.Services;

/// <summary>
/// Inherits ModelRelationshipsValidator for ValidateAsync, which is used when a relationship is
/// created or updated by hand; the database context is passed to that base in the constructor.
/// </summary>
public sealed class SectionAccessTablesService : ModelRelationshipsValidator, ISectionAccessTablesService
{
    private readonly IUsersService _usersService;
    private readonly IDataSetRepository _dataSetRepository;
    private readonly IDataSetFieldRepository _dataSetFieldRepository;
    private readonly IApplicationDataSetRepository _applicationDataSetRepository;
    private readonly IModelRelationshipRepository _modelRelationshipRepository;
    private readonly ISectionAccessTableRepository _sectionAccessTableRepository;
    private readonly IDataSetParameterRepository _dataSetParameterRepository;
    private readonly IDataSetTransformationRepository _dataSetTransformationRepository;
    private readonly IDataHandlersService _dataHandlersService;
    private readonly IStringLocalizer<SectionAccessTablesService> _localizer;
    private readonly ILogger<SectionAccessTablesService> _logger;
    /// <summary>
    /// The same context is used directly for relationship, user and group lookups and for the
    /// transaction opened in CreateAsync.
    /// </summary>
    private readonly ZaldeTecDatabaseContext _db;
    private readonly ISectionAccessTableRelationshipRepository _relationshipRepository;
    private readonly DatabaseSettings _databaseSettings;
    /// <summary>
    /// Used by DuplicateAsync and ReplaceAsync, which only commit when this manager started the
    /// transaction, so they can join a caller's transaction.
    /// </summary>
    private readonly ITransactionManager<ZaldeTecDatabaseContext> _transactionManager;
    private readonly IEtlService _etlService;
    private readonly IApplicationRepository _applicationRepository;
    private readonly DwhDataSetMetaInformationService _dataSetMetaInformationService;
    private readonly IDataTransferJobsInfosService _dataTransferJobsInfosService;
    private readonly IStringLocalizer<SharedResource> _localizerShared;
    private readonly IAccessCheckerFacade _accessChecker;
    private readonly IDataConfigService _dataConfigService;

    /// <summary>
    /// Column aliases that may not serve as the reduction field of a relationship; CreateAsync and
    /// CreateOrUpdateRelationshipAsync both reject them with the RequiredFieldInRelationship
    /// message.
    /// </summary>
    private readonly string[] _requiredFieldsNames = { "ACCESS", "USERID", "USER.EMAIL", "GROUP", "OMIT" };
    /// <summary>
    /// Dataset parameter names whose values CreateAsync replaces with the section access schema
    /// name, so the copied parameters point at the new table's schema.
    /// </summary>
    private readonly string[] _schemaParameters = { "DwhSchema", "FolderDatasetTempTableSchema" };

    public SectionAccessTablesService(
        IUsersService usersService,
        IDataSetRepository dataSetRepository,
        IDataSetFieldRepository dataSetFieldRepository,
        IApplicationDataSetRepository applicationDataSetRepository,
        IModelRelationshipRepository modelRelationshipRepository,
        ISectionAccessTableRepository sectionAccessTableRepository,
        IDataSetParameterRepository dataSetParameterRepository,
        IDataSetTransformationRepository dataSetTransformationRepository,
        IOptions<DatabaseSettings> databaseSettings, IDataHandlersService dataHandlersService,
        IStringLocalizer<SectionAccessTablesService> localizer,
        ILogger<SectionAccessTablesService> logger,
        ZaldeTecDatabaseContext db,
        ISectionAccessTableRelationshipRepository relationshipRepository,
        ITransactionManager<ZaldeTecDatabaseContext> transactionManager,
        IEtlService etlService,
        IApplicationRepository applicationRepository,
        DwhDataSetMetaInformationService dataSetMetaInformationService,
        IDataTransferJobsInfosService dataTransferJobsInfosService,
        IStringLocalizer<SharedResource> localizerShared,
        IAccessCheckerFacade accessChecker,
        IDataConfigService dataConfigService) : base(db)
    {
        _usersService = usersService;
        _dataSetRepository = dataSetRepository;
        _dataSetFieldRepository = dataSetFieldRepository;
        _applicationDataSetRepository = applicationDataSetRepository;
        _modelRelationshipRepository = modelRelationshipRepository;
        _sectionAccessTableRepository = sectionAccessTableRepository;
        _dataSetParameterRepository = dataSetParameterRepository;
        _dataSetTransformationRepository = dataSetTransformationRepository;
        _dataHandlersService = dataHandlersService;
        _localizer = localizer;
        _logger = logger;
        _db = db;
        _relationshipRepository = relationshipRepository;
        // Options are read once here, so settings changes after construction are not seen by this
        // instance.
        _databaseSettings = databaseSettings.Value;
        _transactionManager = transactionManager;
        _etlService = etlService;
        _applicationRepository = applicationRepository;
        _dataSetMetaInformationService = dataSetMetaInformationService;
        _dataTransferJobsInfosService = dataTransferJobsInfosService;
        _localizerShared = localizerShared;
        _accessChecker = accessChecker;
        _dataConfigService = dataConfigService;
    }

    /// <summary>
    /// Converts the dataset placed in an application into that application's section access table.
    /// The steps are: check access, load related data, copy parameters and transformations, create
    /// the table, convert any dataset relationship into a table relationship, remove the old
    /// placement, copy meta and transfer info, and duplicate the warehouse table. Any failure
    /// returns before CommitAsync, so disposing the transaction rolls back the database changes
    /// made so far.
    /// </summary>
    public async Task<IOperationResult> CreateAsync(int datasetId, int applicationId,
        CancellationToken cToken = default)
    {
        string currentUserId = await _usersService.GetCurrentUserIdAsync(cToken);

        // Fails also when the application already has a section access table, because
        // CheckAccessToTransformAsync turns an existing table into an error.
        var checkAccessToCurrentApp = await CheckAccessToTransformAsync(applicationId, currentUserId, cToken);
        switch (checkAccessToCurrentApp.Status)
        {
            case StatusOperation.Error:
                return OperationResult.Error(checkAccessToCurrentApp.Exception);
            case StatusOperation.NotFound:
                return OperationResult.NotFound(checkAccessToCurrentApp.Exception);
            case StatusOperation.AccessDenied:
                return OperationResult.AccessDenied();
        }

        // Supplies the dataset, its placement in the application (position and size), the required
        // non-function, non-geometry fields and the first relationship that touches the dataset.
        var relatedDataResult = await GetDataSetRelatedDataAsync(applicationId, datasetId, cToken: cToken);
        if (relatedDataResult.Status != StatusOperation.Success)
        {
            return relatedDataResult;
        }

        var relatedDataDto = relatedDataResult.Result;

        var parametersResult = await _dataSetParameterRepository.GetAllWhereAsync(new DataSetParameterRepositoryFilter
        {
            DataSetId = new() { Equal = datasetId }
        }, cToken);
        // NotFound is allowed through here; it leaves parameters null below rather than stopping
        // the creation.
        if (parametersResult.Status == StatusOperation.Error)
        {
            return parametersResult;
        }

        string schemaName = _databaseSettings.DataWarehouse.SectionAccessTablesSchemaName;

        // Example: a DwhSchema parameter with value S becomes a copy with value set to the section
        // access schema name, while any other parameter keeps its value. parametersResult is not
        // changed, so its original DwhSchema value is still used later as the source schema.
        var parameters = parametersResult.Status == StatusOperation.Success
            ? parametersResult.Result.Select(x => new SectionAccessTableParameterRepositoryModel
            {
                Name = x.Name, Value = _schemaParameters.Contains(x.Name) ? schemaName : x.Value
            }).ToList()
            : null;

        var transformationsResult = await _dataSetTransformationRepository.GetAllWhereAsync(
            new DataSetTransformationRepositoryFilter
            {
                DataSetId = new() { Equal = datasetId }
            }, cToken);
        if (transformationsResult.Status == StatusOperation.Error)
        {
            return transformationsResult;
        }

        // Transformations are copied with a fresh UTC timestamp and the current user as owner; a
        // NotFound result gives null instead of an empty list.
        var transformations = transformationsResult.Status == StatusOperation.Success
            ? transformationsResult.Result.Select(x => new SectionAccessTableTransformationRepositoryModel
            {
                HasError = x.HasError,
                SortOrder = x.SortOrder,
                TransformationTyped = x.TransformationTyped,
                TransformType = x.TransformType,
                TimeStamp = DateTime.UtcNow,
                OwnerId = currentUserId
            }).ToList()
            : null;

        // Everything written after this point is undone if the method returns early, since the
        // transaction is disposed without a commit.
        await using var ctx = await _db.Database.BeginTransactionAsync(cToken);

        // Only the listed columns are copied; new field ids are assigned by the repository and
        // matched back to the dataset fields by ColumnAlias further down.
        var fields = relatedDataDto.Fields.Select(x => new SectionAccessTableFieldRepositoryModel
        {
            ColumnAlias = x.ColumnAlias,
            ColumnName = x.ColumnName,
            DataType = x.DataType
        }).ToList();

        // The view settings copy the dataset's placement in the application, so the table takes
        // the same position and size the dataset had.
        var table = new SectionAccessTableRepositoryModel
        {
            DataSourceId = relatedDataDto.DataSet.DataSourceId,
            ApplicationId = applicationId,
            OwnerId = currentUserId,
            Parameters = parameters,
            Fields = fields,
            Transformations = transformations,
            ViewSettings = new SectionAccessTableViewSettingsRepositoryModel
            {
                X = relatedDataDto.ApplicationDataSet.X,
                Y = relatedDataDto.ApplicationDataSet.Y,
                Height = relatedDataDto.ApplicationDataSet.Height,
                Width = relatedDataDto.ApplicationDataSet.Width
            }
        };

        var result = await _sectionAccessTableRepository.CreateAsync(table, cToken);
        if (result.Status != StatusOperation.Success)
        {
            return result;
        }

        var tableEntity = result.Result;

        // A relationship on the dataset is moved onto the new table: the side that belongs to this
        // dataset's fields becomes the reduction field, and the other side stays as the related
        // field.
        if (relatedDataDto.Relationship != null)
        {
            int[] relationshipFieldsIds =
                new[] { relatedDataDto.Relationship.LeftFieldId, relatedDataDto.Relationship.RightFieldId };

            // The first dataset field whose id is either the left or right field id of the
            // relationship is taken as the reduction field.
            var reductionField = relatedDataDto.Fields
                .First(x => relationshipFieldsIds.Contains(x.Id));

            // The remaining id of the pair is the related field. Example: Left=12, Right=30 with
            // field 30 in this dataset gives reduction 30 and related 12.
            int relatedFieldId = relationshipFieldsIds
                .First(x => x != reductionField.Id);

            // Fields named in _requiredFieldsNames are rejected as reduction fields, and the
            // transaction is rolled back on return.
            if (_requiredFieldsNames.Contains(reductionField.ColumnAlias))
            {
                return OperationResult.Error(new Exception(_localizer["RequiredFieldInRelationship"]));
            }

            // The reduction field id must point at the new table's field, found by matching
            // ColumnAlias. The position is the reduction field's side: with Left=12 as the related
            // field, the reduction field is Right.
            var relationshipModel = new SectionAccessTableRelationshipRepositoryModel
            {
                SectionAccessTableId = tableEntity.Id,
                RelatedFieldId = relatedFieldId,
                ReductionFieldId = tableEntity.Fields.First(x => x.ColumnAlias == reductionField.ColumnAlias).Id,
                ReductionFieldPosition = relatedDataDto.Relationship.LeftFieldId == relatedFieldId
                    ? ReductionFieldPosition.Right
                    : ReductionFieldPosition.Left
            };

            var relationshipResult = await _relationshipRepository.CreateAsync(relationshipModel, cToken);
            if (relationshipResult.Status != StatusOperation.Success)
            {
                return relationshipResult;
            }

            // The dataset relationship is deleted once its table counterpart exists, so the link
            // is not kept in both places.
            var deleteRelatedModelResult =
                await _modelRelationshipRepository.DeleteByIdAsync(relatedDataDto.Relationship.Id, cToken);
            if (deleteRelatedModelResult.Status != StatusOperation.Success)
            {
                return deleteRelatedModelResult;
            }
        }

        // Removes the dataset from the application's model; the section access table takes its
        // place.
        var deleteDataSetResult =
            await _applicationDataSetRepository.DeleteByIdAsync(relatedDataDto.ApplicationDataSet.Id, cToken);
        if (deleteDataSetResult.Status != StatusOperation.Success)
        {
            return deleteDataSetResult;
        }

        // Maps each dataset field id to the new table field with the same ColumnAlias. Example:
        // dataset fields 10 "A" and 11 "B" with new fields 50 "A" and 51 "B" give {10→50, 11→51}.
        // Two new fields sharing an alias would give a duplicate key, and ToDictionary throws.
        var destinationFieldIdsBySourceFieldIds = tableEntity.Fields.ToDictionary(
            k => relatedDataDto.Fields.First(x => x.ColumnAlias == k.ColumnAlias).Id, v => v.Id);
        var copyMetaInformationOperationResult = await _dataSetMetaInformationService
            .CopyMetaInformationAsync(datasetId,
                tableEntity.Id,
                destinationFieldIdsBySourceFieldIds,
                cToken);

        // Only an Error status stops the creation; other non-success results from the copy are
        // ignored.
        if (copyMetaInformationOperationResult.Status == StatusOperation.Error)
        {
            return copyMetaInformationOperationResult;
        }

        var copyLastSuccessDataTransferInfoOperationResult = await _dataTransferJobsInfosService
            .CopyLastSuccessDataTransferInfoAsync(datasetId, tableEntity.Id, cToken);

        if (copyLastSuccessDataTransferInfoOperationResult.Status == StatusOperation.Error)
        {
            return copyLastSuccessDataTransferInfoOperationResult;
        }

        try
        {
            // Source and target warehouse table names are both derived from ids, one for the
            // dataset type and one for the section access table type.
            string sourceTableName = DwhTableNameHelper.GetEtlTableName<Models.DataSet>(datasetId);
            string etlTableName = DwhTableNameHelper.GetEtlTableName<SectionAccessTable>(tableEntity.Id);
            // Reads from the dataset's own DwhSchema parameter value, taken from the unmodified
            // parameter list; when there is none, or no parameters were found, the general sources
            // schema is used.
            string schemaToSearchIn = parametersResult.Result?
                                          .Find(x => x.Name == "DwhSchema")?.Value
                                      ?? _databaseSettings.DataWarehouse.Sources.All.SchemaName;
            // Copies into the section access schema under the new table's name; any exception is
            // logged and returned as the localized Transfer error, which rolls back the
            // transaction.
            await _dataHandlersService.GetDefaultStorableHandler()
                .DuplicateTableAsync(schemaToSearchIn, schemaName, sourceTableName, etlTableName, true, cToken);
        }
        catch (Exception e)
        {
            _logger.LogError("An error occured while transferring data: {exception}", e);
            return OperationResult.Error(new Exception(_localizer["Transfer"]));
        }

        // Only reached when every step succeeded; the commit makes the table, relationship and
        // deletions permanent together.
        await ctx.CommitAsync(cToken);

        return OperationResult.Success();
    }

    /// <summary>
    /// Deletes a section access table after checking that the current user may update the owning
    /// application.
    /// </summary>
    public async Task<IOperationResult> DeleteAsync(int id, CancellationToken cToken = default)
    {
        var existingEntityResult = await _sectionAccessTableRepository.GetByIdAsync(id, cToken);
        if (existingEntityResult.Status != StatusOperation.Success)
        {
            return existingEntityResult;
        }

        var applicationId = existingEntityResult.Result.ApplicationId;
        string currentUserId = await _usersService.GetCurrentUserIdAsync(cToken);

        if (!await _accessChecker.CheckAsync<Application, int>(applicationId,
                AllowOperationType.Update, currentUserId, cToken))
        {
            return OperationResult.AccessDenied();
        }

        // Any exception from dropping the warehouse storage is swallowed, so the table record is
        // still deleted even if its storage is missing or can't be removed.
        try
        {
            await _dataHandlersService.GetDefaultStorableHandler()
                .DeleteDataWarehouseEtlTableStorageAsync(id, cToken);
        }
        catch
        {
        }

        var deleteResult = await _sectionAccessTableRepository.DeleteByIdAsync(id, cToken);

        return deleteResult;
    }

    /// <summary>
    /// Collects what CreateAsync needs to convert a dataset: the dataset itself, its placement in
    /// the application, its eligible fields and a relationship touching it. Each repository failure
    /// is returned as Error or NotFound of the DTO type.
    /// </summary>
    public async Task<IOperationResult<DataSetRelatedDataDto>> GetDataSetRelatedDataAsync(int applicationId,
        int dataSetId, CancellationToken cToken)
    {
        var dataSetResult = await _dataSetRepository.GetByIdAsync(dataSetId, cToken);
        if (dataSetResult.Status != StatusOperation.Success)
        {
            return dataSetResult switch
            {
                { Status: StatusOperation.Error } => OperationResult.Error<DataSetRelatedDataDto>(dataSetResult
                    .Exception),
                { Status: StatusOperation.NotFound } => OperationResult.NotFound<DataSetRelatedDataDto>(null),
            };
        }

        // A dataset that is not placed in the given application yields NotFound, so a dataset can
        // only be converted from an application it belongs to.
        var applicationDataSetResult = await _applicationDataSetRepository.GetAllWhereAsync(
            new ApplicationDataSetRepositoryFilter()
            {
                ApplicationId = new() { Equal = applicationId },
                DataSetId = new() { Equal = dataSetId }
            }, cToken);
        if (applicationDataSetResult.Status != StatusOperation.Success)
        {
            return applicationDataSetResult.Status switch
            {
                StatusOperation.Error => OperationResult.Error<DataSetRelatedDataDto>(applicationDataSetResult
                    .Exception),
                StatusOperation.NotFound => OperationResult.NotFound<DataSetRelatedDataDto>(null),
                _ => OperationResult.Error<DataSetRelatedDataDto>(new NotSupportedException()),
            };
        }

        // Only the first placement is used when the filter returns more than one.
        var appDataSetRepository = applicationDataSetResult.Result[0];

        // Only fields marked Required, not functions and not of Geometry type are taken; these
        // become the table's fields.
        var fieldsResult = await _dataSetFieldRepository.GetAllWhereAsync(
            new DataSetFieldRepositoryFilter
            {
                DataSetId = new() { Equal = dataSetId },
                Required = new() { Equal = true },
                IsFunction = new() { Equal = false },
                NotDataType = new() { Equal = DataSetFieldDataType.Geometry }
            }, cToken);
        if (fieldsResult.Status != StatusOperation.Success)
        {
            return fieldsResult.Status switch
            {
                StatusOperation.Error => OperationResult.Error<DataSetRelatedDataDto>(fieldsResult.Exception),
                StatusOperation.NotFound => OperationResult.NotFound<DataSetRelatedDataDto>(null),
                _ => OperationResult.Error<DataSetRelatedDataDto>(new NotSupportedException())
            };
        }

        var relationshipResult = await _modelRelationshipRepository.GetAllWhereAsync(
            new ModelRelationshipRepositoryFilter
            {
                DataSetId = new() { Equal = dataSetId }
            },
            cToken);
        if (relationshipResult.Status != StatusOperation.Success)
        {
            return relationshipResult.Status switch
            {
                StatusOperation.Error => OperationResult.Error<DataSetRelatedDataDto>(relationshipResult.Exception),
                StatusOperation.NotFound => OperationResult.NotFound<DataSetRelatedDataDto>(null),
                _ => OperationResult.Error<DataSetRelatedDataDto>(new NotSupportedException())
            };
        }

        // Table is an empty new instance. The relationship is the first one whose left or right
        // side belongs to this dataset, and it is null when none are found.
        return OperationResult.Success(new DataSetRelatedDataDto
        {
            Table = new Models.SectionAccess.SectionAccessTable(),
            ApplicationDataSet = appDataSetRepository,
            DataSet = dataSetResult.Result,
            Relationship = relationshipResult.Status == StatusOperation.Success
                ? relationshipResult.Result.FirstOrDefault(x => x.LeftFieldDataSetId == dataSetId || x.RightFieldDataSetId == dataSetId)
                : null,
            Fields = fieldsResult.Result
        });
    }

    /// <summary>
    /// Runs the same lookups as CreateAsync's data gathering and reports their status without the
    /// data, so a caller can test whether a dataset is convertible.
    /// </summary>
    public async Task<IOperationResult> CheckDataSetAsync(int datasetId, int applicationId,
        CancellationToken cToken = default)
    {
        return await GetDataSetRelatedDataAsync(applicationId, datasetId, cToken);
    }

    /// <summary>
    /// Classifies the user's access rows. No rows gives Slave, any row whose first column is
    /// exactly "ADMIN" gives Master, and a non-empty column 4 equal to "*" also gives Slave.
    /// Otherwise the non-empty column 4 values are returned as omit patterns.
    /// </summary>
    private async Task<CheckOmitOperationResult> CheckOmitAsync(string userId, int applicationId,
        CancellationToken cToken = default)
    {
        var queryResult = await GetAccessTableDataAsync(userId, applicationId, cToken);
        if (queryResult.Status != StatusOperation.Success)
        {
            return CheckOmitOperationResult.Error(queryResult.Exception);
        }

        // Each row is a string array whose columns come from the access query built in
        // GetAccessTableDataAsync.
        var omits = queryResult.Result.QueryData.QueryResult.Values;

        if (omits.Count == 0)
        {
            return CheckOmitOperationResult.Slave();
        }

        // This comparison is ordinal and case-sensitive, unlike the case-insensitive ADMIN check
        // in GetApplicationRlsForUserAsync.
        if (omits.Any(value => string.Equals(value[0], "ADMIN")))
        {
            return CheckOmitOperationResult.Master();
        }

        var sectionOmits = omits.Select(x => x[4]).Where(x => !string.IsNullOrEmpty(x))
            .ToList();
        return sectionOmits.Exists(x => x == "*")
            ? CheckOmitOperationResult.Slave()
            : CheckOmitOperationResult.Success(sectionOmits);
    }

    /// <summary>
    /// Passes only when the application exists, its directory is accessible as personal to the
    /// user, the user has Update permission on it, and the application has no section access table
    /// yet.
    /// </summary>
    public async Task<IOperationResult> CheckAccessToTransformAsync(int applicationId,
        string? currentUserId = null, CancellationToken cToken = default)
    {
        // A null or empty user id is replaced with the current user's id, so callers may omit it.
        if (string.IsNullOrEmpty(currentUserId))
        {
            currentUserId = await _usersService.GetCurrentUserIdAsync(cToken);
        }

        var appResult = await _applicationRepository.GetByIdAsync(applicationId, cToken);
        switch (appResult.Status)
        {
            case StatusOperation.Error:
                return OperationResult.Error(appResult.Exception);
            case StatusOperation.NotFound:
                return OperationResult.NotFound(new Exception(_localizerShared["ApplicationIsNotFound"]));
        }

        var app = appResult.Result;

        if (!app.Directory.IsAccessibleAsPersonal(currentUserId) ||
            !await _accessChecker.CheckAsync<Application, int>(app.Id,
                AllowOperationType.Update, currentUserId, cToken))
        {
            return OperationResult.AccessDenied();
        }

        // A found table means the application was already converted, which is an error here.
        // NotFound means there is nothing yet, which is success.
        var result = await GetAsync(applicationId, cToken);
        return result.Status switch
        {
            StatusOperation.Success => OperationResult.Error(new Exception(_localizer["AlreadyExists", applicationId])),
            StatusOperation.Error => OperationResult.Error(result.Exception),
            _ => OperationResult.Success()
        };
    }

    /// <summary>
    /// Reports whether any of the given fields is hidden for the user. Master rows answer true and
    /// Slave answers false without looking at the fields; otherwise each omit pattern is tested
    /// against every upper-cased ColumnAlias.
    /// </summary>
    public async Task<OperationResult<bool>> UserHasOmitsOnFieldsAsync(
        string userId,
        IEnumerable<DataSetFieldDTO> fieldsDtos,
        int applicationId,
        CancellationToken cToken = default)
    {
        var isOmitResult = await CheckOmitAsync(userId, applicationId, cToken);

        switch (isOmitResult.Status)
        {
            case CheckOmitOperationResultStatus.Error:
                return OperationResult.Error<bool>(isOmitResult.Exception);
            case CheckOmitOperationResultStatus.Master:
                return OperationResult.Success(true);
            case CheckOmitOperationResultStatus.Slave:
                return OperationResult.Success(false);
            case CheckOmitOperationResultStatus.Success:
                var omits = isOmitResult.Result;
                var dashboardFields = fieldsDtos.Select(x => x.ColumnAlias.ToUpper()).ToList();
                // Example: omit "SALES*" and fields "sales_eu" and "id" give true, because
                // "SALES_EU" matches ^SALES.*$.
                return OperationResult.Success(omits.Exists(omit => dashboardFields.Exists(field => IsMatchOmit(field, omit))));
            default:
                return OperationResult.Error<bool>(new NotSupportedException($"{isOmitResult.Status} is not supported by {nameof(UserHasOmitsOnFieldsAsync)}"));
        }
    }

    /// <summary>
    /// Returns the fields the user may see. Master hides all of them, Slave hides none, and in the
    /// Success case every field matching any omit pattern is removed.
    /// </summary>
    public async Task<OperationResult<IEnumerable<DataSetFieldDTO>>> RemoveOmitFieldsForUserAsync(
        string userId,
        int applicationId,
        List<DataSetFieldDTO> fieldsDtos,
        CancellationToken cToken = default)
    {
        var isOmitResult = await CheckOmitAsync(userId, applicationId, cToken);

        switch (isOmitResult.Status)
        {
            case CheckOmitOperationResultStatus.Error:
                return OperationResult.Error<IEnumerable<DataSetFieldDTO>>(isOmitResult.Exception);
            case CheckOmitOperationResultStatus.Master:
                return OperationResult.Success(Array.Empty<DataSetFieldDTO>().AsEnumerable());
            case CheckOmitOperationResultStatus.Slave:
                return OperationResult.Success(fieldsDtos.AsEnumerable());
            case CheckOmitOperationResultStatus.Success:
                var omits = isOmitResult.Result;

                var list = new List<DataSetFieldDTO>();
                foreach (var omit in omits)
                {
                    // A field can be added several times when more than one pattern matches it;
                    // Except below treats the matches as a set, so this does no harm.
                    list.AddRange(fieldsDtos.Where(field => IsMatchOmit(field.ColumnAlias.ToUpper(), omit)));
                }
                // Except also drops duplicate entries from fieldsDtos itself, since it returns
                // distinct elements.
                return OperationResult.Success(fieldsDtos.Except(list));
            default:
                return OperationResult.Error<IEnumerable<DataSetFieldDTO>>(new NotSupportedException($"{isOmitResult.Status} is not supported by {nameof(RemoveOmitFieldsForUserAsync)}"));
        }
    }

    /// <summary>
    /// Builds row-level filters for the user from the application's access table. Each of the
    /// user's rows with a field alias in column 4 adds an IsAnyOf filter on that field with the
    /// value in column 5, all joined into a single And group. An ADMIN row or a "*" field yields an
    /// empty list, meaning no restriction.
    /// </summary>
    public async Task<OperationResult<List<DataFilterGroup>>> GetApplicationRlsForUserAsync(
        string userId,
        int applicationId,
        IEnumerable<int> fieldsIds,
        CancellationToken cToken = default)
    {
        var tableResult = await GetAsync(applicationId, cToken);
        if (!tableResult.IsSuccess)
        {
            return OperationResult.Error<List<DataFilterGroup>>(tableResult.Exception);
        }

        var queryResult = await GetAccessTableDataAsync(userId, tableResult.Result, cToken);
        if (!queryResult.IsSuccess)
        {
            return OperationResult.Error<List<DataFilterGroup>>(queryResult.Exception);
        }

        // No rows means no filters; the field lookup is skipped and an empty list is returned.
        var omits = queryResult.Result.QueryData.QueryResult.Values;

        List<DataFilterGroup> filters = new();

        if (omits.Count != 0)
        {
            // Only the requested field ids are loaded; column 4 aliases are looked up among them
            // to get the property id used in filters.
            var fieldsResult = await _dataSetFieldRepository.GetAllWhereAsync(
                new DataSetFieldRepositoryFilter { Id = new FiltersList<int> { EqualAnyOf = fieldsIds } }, cToken);

            if (!fieldsResult.IsSuccess)
            {
                return fieldsResult.Status == StatusOperation.Error
                    ? OperationResult.Error<List<DataFilterGroup>>(fieldsResult.Exception)
                    : OperationResult.Error<List<DataFilterGroup>>(new NotSupportedException());
            }

            var fields = fieldsResult.Result;

            foreach (var omit in omits)
            {
                // Rows without exactly six columns are ignored.
                if (omit.Length != 6)
                {
                    continue;
                }

                // Case-insensitive here. Filters built from earlier rows are discarded, and the
                // loop stops at the first ADMIN row in any position.
                if (string.Equals(omit[0], "ADMIN", StringComparison.InvariantCultureIgnoreCase))
                {
                    filters = new List<DataFilterGroup>();
                    break;
                }

                // Rows belonging to other users are skipped, so only the requesting user's rows
                // add filters.
                if (omit[0] != userId)
                {
                    continue;
                }

                if (string.IsNullOrEmpty(omit[4]))
                {
                    continue;
                }

                // A wildcard field for this user lifts all restrictions, clearing filters already
                // built.
                if (omit[4] == "*")
                {
                    filters = new List<DataFilterGroup>();
                    break;
                }

                // Example: a row {userId, …, "REGION", "EU"} gives REGION IsAnyOf ["EU"].
                var leftFilterExpression = new PropertyFilterExpression
                {
                    PropertyId = fields.First(x => x.ColumnAlias == omit[4]).Jsonld_PropertyId,
                    Operator = FilterOperators.IsAnyOf,
                    Values = new[] { omit[5] }
                };

                // The first filter starts a non-negated And group; later filters are appended to
                // every existing non-negated And group. Two rows for REGION=EU and COUNTRY=DE
                // therefore end up as REGION IsAnyOf EU AND COUNTRY IsAnyOf DE.
                if (filters.Count == 0)
                {
                    var filter = new DataFilterGroup()
                    {
                        Conjunction = ConjunctionType.And,
                        Negative = false,
                        Filters = new FilterCollection()
                    };

                    filter.Filters.Add(leftFilterExpression);
                    filters.Add(filter);
                }
                else
                {
                    var dataFilterGroupCollection =
                        filters.Where(x => x.Conjunction == ConjunctionType.And && x.Negative == false);
                    foreach (var dataFilterGroup in dataFilterGroupCollection)
                    {
                        dataFilterGroup.Filters.Add(leftFilterExpression);
                    }

                    // The Where query is lazy and re-evaluated here; a new group is added only if
                    // no matching group exists.
                    if (!dataFilterGroupCollection.Any())
                    {
                        filters.Add(new DataFilterGroup()
                        {
                            Conjunction = ConjunctionType.And,
                            Negative = false,
                            Filters = new FilterCollection { leftFilterExpression }
                        });
                    }
                }
            }
        }

        return OperationResult.Success(filters);
    }

    /// <summary>
    /// Finds the application's section access table and returns the first match;
    /// CheckAccessToTransformAsync blocks creating a second one. An empty or missing result is
    /// reported as NotFound.
    /// </summary>
    public async Task<IOperationResult<SectionAccessTableRepositoryModel>> GetAsync(int applicationId,
        CancellationToken cToken = default)
    {
        var result = await _sectionAccessTableRepository.GetAllWhereAsync(
            new SectionAccessTableRepositoryFilter
            {
                ApplicationId = new() { Equal = applicationId }
            }, cToken);

        return result.Status switch
        {
            StatusOperation.Success => OperationResult.Success(result.Result[0]),
            StatusOperation.Error => OperationResult.Error<SectionAccessTableRepositoryModel>(result.Exception),
            StatusOperation.NotFound => OperationResult.NotFound<SectionAccessTableRepositoryModel>(null),
            _ => OperationResult.Error<SectionAccessTableRepositoryModel>(new NotSupportedException())
        };
    }

    /// <summary>
    /// Any non-success result is passed on as is; the updated model is wrapped through the implicit
    /// conversion to OperationResult.
    /// </summary>
    public async Task<OperationResult<SectionAccessTableRepositoryModel>> UpdateAsync(int tableId,
        UpdateSectionAccessTableRepositoryModel model, CancellationToken cToken = default)
    {
        var result = await _sectionAccessTableRepository.UpdateAsync(tableId, model, cToken);
        return result.Status != StatusOperation.Success ? result : result.Result;
    }

    /// <summary>
    /// Resolves the application's table and runs the per-user access query; a missing table is
    /// turned into Error with the NotFound result's exception.
    /// </summary>
    public async Task<OperationResult<QueryResult>> GetAccessTableDataAsync(string userId, int applicationId,
        CancellationToken cToken = default)
    {
        var tableResult = await GetAsync(applicationId, cToken);
        if (tableResult.Status != StatusOperation.Success)
        {
            return OperationResult.Error<QueryResult>(tableResult.Exception);
        }

        return await GetAccessTableDataAsync(userId, tableResult.Result, cToken);
    }

    /// <summary>
    /// Runs the access query for one user against one table. The query is built from the user name,
    /// the reduction field's alias (null when the table has no relationship), the table id, the
    /// section access schema, the user's email and the names of the user's groups.
    /// </summary>
    private async Task<OperationResult<QueryResult>> GetAccessTableDataAsync(string userId,
        SectionAccessTableRepositoryModel sectionTable, CancellationToken cToken = default)
    {
        string userName;
        Models.SectionAccess.SectionAccessTableField? reductionField;

        try
        {
            userName = await _usersService.GetUserName(userId);

            // SingleOrDefault throws when a table has more than one relationship; that exception,
            // like a failed user name lookup, is returned as Error.
            var relationship = await _db.SectionAccessTableRelationships
                .Include(x => x.ReductionField)
                .SingleOrDefaultAsync(x => x.SectionAccessTableId == sectionTable.Id, cToken);

            reductionField = relationship?.ReductionField;
        }
        catch (Exception ex)
        {
            return OperationResult.Error<QueryResult>(ex);
        }

        // subquery for userGroupsNames
        var userEmail = _db.Users.SingleOrDefault(x => x.Id == userId)?.Email;
        // Group ids are loaded first and then turned into names with a Contains filter; the names
        // are what the access query receives.
        List<int> userGroupsIds = await _db.UserGroupRelationships.AsNoTracking()
            .Where(x => x.UserId == userId)
            .Select(x => x.GroupId).ToListAsync(cToken);
        var userGroupNames = await _db.Groups.AsNoTracking().Where(x => userGroupsIds.Contains(x.Id))
            .Select(x => x.Name).ToListAsync(cToken);

        var dataHandler = _dataHandlersService.GetDefaultDataWarehouseHandler();

        var queryDto = new BuildAccessQueryDto(userName, reductionField?.ColumnAlias, sectionTable.Id,
            _databaseSettings.DataWarehouse.SectionAccessTablesSchemaName, userEmail, userGroupNames);

        // The warehouse handler builds the SQL, so the exact row layout comes from its
        // BuildAccessQuery implementation.
        string queryString = dataHandler.BuildAccessQuery(queryDto);

        var query = new QueryBuilder(dataHandler, queryString);

        try
        {
            return await dataHandler.GetDataWarehouseQueryResult(query, null, false, cToken);
        }
        catch (TokenMissingException)
        {
            throw;
        }
        catch (Exception e)
        {
            return OperationResult.Error<QueryResult>(e);
        }
    }

    /// <summary>
    /// Turns an omit pattern into an anchored regex where * matches any run of characters and every
    /// other character is literal. Example: "A.B*" becomes ^A\.B.*$, matching "A.BC" but not
    /// "AXBC". The match is case-sensitive, and both callers pass the alias upper-cased.
    /// </summary>
    private bool IsMatchOmit(string input, string pattern)
    {
        string escapedPattern = Regex.Escape(pattern);
        escapedPattern = escapedPattern.Replace(@"\*", ".*");
        escapedPattern = "^" + escapedPattern + "$";
        return Regex.IsMatch(input, escapedPattern);
    }

    /// <summary>
    /// Copies the source application's section access table to the target application. The copy
    /// keeps the settings carried by the record, gets fresh fields, a remapped relationship, copied
    /// meta and transfer info and a duplicated warehouse table. fieldsMapping translates source
    /// related-field ids to the target's ids; ids not in it are kept.
    /// </summary>
    public async Task<IOperationResult<SectionAccessTableRepositoryModel>> DuplicateAsync(int sourceApplicationId,
        int targetApplicationId, IReadOnlyDictionary<int, int> fieldsMapping, CancellationToken cToken = default)
    {
        var sourceTableResult = await GetAsync(sourceApplicationId, cToken);
        switch (sourceTableResult.Status)
        {
            case StatusOperation.Error:
                return OperationResult.Error<SectionAccessTableRepositoryModel>(sourceTableResult.Exception);
            case StatusOperation.NotFound:
                return OperationResult.NotFound<SectionAccessTableRepositoryModel>(null);
        }

        var sourceTable = sourceTableResult.Result;
        SectionAccessTableRepositoryModel createdTable;

        // The transaction is null when a caller's transaction is already open; then the caller
        // commits, and this method only commits a transaction it started itself.
        await using (IDbContextTransaction? transaction = await _transactionManager.BeginTransactionIfNotExistsAsync(cToken))
        {
            // The with-copy keeps every other property of the source table. Id 0 makes the
            // repository insert a new row, fields are rebuilt without ids, and the relationship is
            // cleared so it can be recreated against the new ids.
            var newTable = sourceTable with
            {
                // create
                Id = 0,
                ApplicationId = targetApplicationId,
                Fields = sourceTable.Fields.Select(x => new SectionAccessTableFieldRepositoryModel
                {
                    ColumnAlias = x.ColumnAlias,
                    ColumnName = x.ColumnName,
                    DataType = x.DataType
                }).ToList(),
                Relationship = null
            };

            var createResult = await _sectionAccessTableRepository.CreateAsync(newTable, cToken);
            if (createResult.Status != StatusOperation.Success)
            {
                return createResult;
            }

            createdTable = createResult.Result;

            if (sourceTable.Relationship != null)
            {
                // The source reduction field is found by id, then the new table's field with the
                // same ColumnAlias takes its place.
                var reductionField =
                    sourceTable.Fields.First(x => x.Id == sourceTable.Relationship.ReductionFieldId);

                var newRelationship = new SectionAccessTableRelationshipRepositoryModel
                {
                    ReductionFieldPosition = sourceTable.Relationship.ReductionFieldPosition,
                    RelatedFieldId =
                        fieldsMapping.GetValueOrDefault(sourceTable.Relationship.RelatedFieldId,
                            sourceTable.Relationship.RelatedFieldId),
                    SectionAccessTableId = createdTable.Id,
                    ReductionFieldId =
                        createdTable.Fields.First(x => x.ColumnAlias == reductionField.ColumnAlias).Id
                };

                var createRelationshipResult = await _relationshipRepository.CreateAsync(newRelationship, cToken);
                if (createRelationshipResult.Status != StatusOperation.Success)
                {
                    return OperationResult.Error<SectionAccessTableRepositoryModel>(createRelationshipResult
                        .Exception);
                }
            }

            // Same alias-based id mapping as in CreateAsync, here from source table fields to the
            // copy's fields.
            var destinationFieldIdsBySourceFieldIds = createdTable.Fields.ToDictionary(
                k => sourceTable.Fields.First(x => x.ColumnAlias == k.ColumnAlias).Id, v => v.Id);
            var copyMetaInformationOperationResult = await _dataSetMetaInformationService
                .CopyMetaInformationAsync(sourceTable.Id,
                    createdTable.Id,
                    destinationFieldIdsBySourceFieldIds,
                    cToken);

            if (copyMetaInformationOperationResult.Status == StatusOperation.Error)
            {
                return OperationResult.Error<SectionAccessTableRepositoryModel>(
                    copyMetaInformationOperationResult.Exception);
            }

            var copyLastSuccessDataTransferInfoOperationResult = await _dataTransferJobsInfosService
                .CopyLastSuccessDataTransferInfoAsync(sourceTable.Id, createdTable.Id, cToken);

            if (copyLastSuccessDataTransferInfoOperationResult.Status == StatusOperation.Error)
            {
                return OperationResult.Error<SectionAccessTableRepositoryModel>(
                    copyLastSuccessDataTransferInfoOperationResult.Exception);
            }

            try
            {
                string sourceTableName = DwhTableNameHelper.GetEtlTableName<SectionAccessTable>(sourceTable.Id);
                string etlTableName = DwhTableNameHelper.GetEtlTableName<SectionAccessTable>(createdTable.Id);
                string schemaName = _databaseSettings.DataWarehouse.SectionAccessTablesSchemaName;

                // Both tables live in the section access schema, so the overload with a single
                // schema name is used.
                await _dataHandlersService.GetDefaultStorableHandler()
                    .DuplicateTableAsync(schemaName, sourceTableName, etlTableName, true, cToken);
            }
            catch (Exception e)
            {
                _logger.LogError("An error occured while transferring data: {exception}", e);
                return OperationResult.Error<SectionAccessTableRepositoryModel>(
                    new Exception(_localizer["Transfer"]));
            }

            if (transaction != null)
            {
                await transaction.CommitAsync(cToken);
            }
        }

        // The scheduler is set up after the transaction is closed, and its failure is only logged;
        // the duplicate is still returned as a success.
        if (createdTable.LoadScheduler is not null)
        {
            var schedulerResult = await _etlService.CreateOrChangeEtlSchedulerAsync(new DataSetSchedulerViewModel
            {
                EtlTableId = createdTable.Id,
                CronExpression = createdTable.LoadScheduler.CronExpression,
                Enabled = createdTable.LoadScheduler.IsEnabled,
                TimeZone = createdTable.LoadScheduler.TimeZone
            }, cToken);
            if (schedulerResult.Status != StatusOperation.Success)
            {
                _logger.LogError(schedulerResult?.Exception?.Message);
            }
        }

        return OperationResult.Success(createdTable);
    }

    /// <summary>
    /// Makes the source application's section access table belong to the target application. Any
    /// table the target already had is deleted first, storage included, then the source table is
    /// re-pointed by changing its ApplicationId. Example: source app 1 with table 7 and target app
    /// 2 with table 9 leave table 7 owned by app 2 and table 9 gone.
    /// </summary>
    public async Task<IOperationResult> ReplaceAsync(int sourceApplicationId, int targetApplicationId,
        CancellationToken cToken = default)
    {
        await using IDbContextTransaction? transaction = await _transactionManager.BeginTransactionIfNotExistsAsync(cToken);

        var targetTableResult = await GetAsync(targetApplicationId, cToken);
        if (targetTableResult.Status == StatusOperation.Error)
        {
            return OperationResult.Error(targetTableResult.Exception);
        }

        // A target without a table is fine; only an Error status stops the replacement.
        if (targetTableResult.Status == StatusOperation.Success)
        {
            int tableId = targetTableResult.Result.Id;

            // Storage deletion errors are ignored, as in DeleteAsync, so the record can still be
            // removed.
            try
            {
                await _dataHandlersService.GetDefaultStorableHandler()
                    .DeleteDataWarehouseEtlTableStorageAsync(tableId, cToken);
            }
            catch
            {
            }

            var deleteTableResult = await _sectionAccessTableRepository.DeleteByIdAsync(tableId, cToken);
            if (deleteTableResult.Status == StatusOperation.Error)
            {
                return OperationResult.Error(deleteTableResult.Exception);
            }
        }

        var sourceTableResult = await GetAsync(sourceApplicationId, cToken);
        if (sourceTableResult.Status == StatusOperation.Error)
        {
            return OperationResult.Error(sourceTableResult.Exception);
        }

        // When the source has no table, the target simply ends up without one.
        if (sourceTableResult.Status == StatusOperation.Success)
        {
            var updateResult = await _sectionAccessTableRepository.UpdateAsync(sourceTableResult.Result.Id,
                new UpdateSectionAccessTableRepositoryModel
                {
                    ApplicationId = targetApplicationId
                }, cToken);

            if (updateResult.Status == StatusOperation.Error)
            {
                return OperationResult.Error(updateResult.Exception);
            }
        }

        // Committed only when this method opened the transaction; otherwise the caller's
        // transaction decides.
        if (transaction != null)
        {
            await transaction.CommitAsync(cToken);
        }

        return OperationResult.Success();
    }

    /// <summary>
    /// Deletes the table's relationship after an Update access check on its application. A table
    /// without a relationship counts as success, and no access check is made in that case.
    /// </summary>
    public async Task<IOperationResult> RemoveRelationshipAsync(int tableId, CancellationToken cToken = default)
    {
        var tableResult = await _sectionAccessTableRepository.GetByIdAsync(tableId, cToken);

        var table = tableResult.Result;
        switch (tableResult.Status)
        {
            case StatusOperation.Error:
                return OperationResult.Error(tableResult.Exception);
            case StatusOperation.NotFound:
                return OperationResult.NotFound();
            default:
                if (table.Relationship == null)
                {
                    return OperationResult.Success();
                }

                // No user id is passed here, unlike DeleteAsync, which resolves the current user
                // first.
                var checkAccessResult =
                    await _accessChecker.CheckAsync<Application, int>(table.ApplicationId,
                        AllowOperationType.Update, null, cToken);
                if (!checkAccessResult)
                {
                    return OperationResult.AccessDenied();
                }

                var deleteRelationshipResult =
                    await _relationshipRepository.DeleteByIdAsync(table.Relationship.Id, cToken);
                switch (deleteRelationshipResult.Status)
                {
                    case StatusOperation.Error:
                        return OperationResult.Error(deleteRelationshipResult.Exception);
                    case StatusOperation.NotFound:
                        return OperationResult.NotFound();
                    case StatusOperation.Success:
                        return OperationResult.Success();
                    default:
                        return OperationResult.Error(
                            new NotSupportedException($"{nameof(UpdateAsync)} {deleteRelationshipResult.Status} handling is not implemented"));
                }
        }
    }

    /// <summary>
    /// Creates the table's relationship or replaces the existing one. The input side whose id is
    /// one of this table's fields becomes the reduction field, with the left side checked first;
    /// the other side becomes the related field.
    /// </summary>
    public async Task<IOperationResult> CreateOrUpdateRelationshipAsync(int tableId,
        SectionAccessTableRelationshipViewModel input, CancellationToken cToken = default)
    {
        var tableResult = await _sectionAccessTableRepository.GetByIdAsync(tableId, cToken);

        switch (tableResult.Status)
        {
            case StatusOperation.Error:
                return OperationResult.Error(tableResult.Exception);
            case StatusOperation.NotFound:
                return OperationResult.NotFound();
        }

        var table = tableResult.Result;

        var checkAccessResult =
            await _accessChecker.CheckAsync<Application, int>(table.ApplicationId,
                AllowOperationType.Update, null, cToken);
        if (!checkAccessResult)
        {
            return OperationResult.AccessDenied();
        }

        // Example: table fields {5, 6} with Left=6 and Right=42 give reduction 6. If neither side
        // belongs to the table, the right id is chosen.
        int reductionFieldId = table.Fields.Select(x => x.Id).Contains(input.LeftFieldId)
            ? input.LeftFieldId
            : input.RightFieldId;

        // A field type mismatch from the base validator is shown as a localized message; any other
        // validation failure is returned unchanged.
        var validationResult = await ValidateAsync(input.LeftFieldId, input.RightFieldId, table.ApplicationId, cToken);
        if (!validationResult.IsSuccess && validationResult.Exception is ModelRelationshipFieldTypeValidationException)
        {
            return OperationResult.Error(new Exception(_localizer["ModelRelationshipFieldTypeValidationError"].ToString()));
        }

        if (!validationResult.IsSuccess)
        {
            return validationResult;
        }

        // The chosen reduction field may not be one of the required access columns.
        if (_requiredFieldsNames.Contains(table.Fields.First(x => x.Id == reductionFieldId)
                .ColumnAlias))
        {
            return OperationResult.Error(
                new Exception(_localizer["RequiredFieldInRelationship"]));
        }
        
        // The position records which input side held the reduction field, matching the rule used
        // in CreateAsync.
        var relationship = new SectionAccessTableRelationshipRepositoryModel
        {
            SectionAccessTableId = tableId,
            ReductionFieldId = reductionFieldId,
            RelatedFieldId = reductionFieldId == input.LeftFieldId ? input.RightFieldId : input.LeftFieldId,
            ReductionFieldPosition = reductionFieldId == input.LeftFieldId
                ? ReductionFieldPosition.Left
                : ReductionFieldPosition.Right
        };

        string stage;
        OperationResult<SectionAccessTableRelationshipRepositoryModel> result;
        
        // A table holds at most one relationship, so an existing one is updated in place rather
        // than a second being created.
        if (table.Relationship == null)
        {
            stage = nameof(CreateAsync);
            result = await _relationshipRepository.CreateAsync(relationship, cToken);
        }
        else
        {
            stage = nameof(UpdateAsync);
            result = await _relationshipRepository.UpdateAsync(table.Relationship.Id, relationship, cToken);
        }

        // stage names the attempted operation only for the message of an unexpected status.
        var createResult = result.Status switch
        {
            StatusOperation.Error => OperationResult.Error(result.Exception),
            StatusOperation.NotFound => OperationResult.NotFound(),
            StatusOperation.Success => OperationResult.Success(),
            _ => OperationResult.Error(new NotSupportedException($"{stage} {result.Status} handling is not implemented"))
        };

        return createResult;
    }

    /// <summary>
    /// Grants meta information access when the application's directory is accessible as personal to
    /// the current user, or when the user's access rows include an ADMIN row. Otherwise access is
    /// denied. A table may be passed in to skip the lookup by application.
    /// </summary>
    public async Task<IOperationResult> CurrentUserHasAccessToMetaInformationAsync(Guid appId,
        SectionAccessTableRepositoryModel? sectionAccessTable = null, CancellationToken cToken = default)
    {
        var application = await _applicationRepository.GetAppAsync(appId, cToken);

        if (sectionAccessTable == null)
        {
            // Without a table for the application, that lookup's result is returned as is, so
            // NotFound or Error reaches the caller.
            var getSectionAccessTableById = await GetAsync(application.Id, cToken);
            if (!getSectionAccessTableById.IsSuccess)
            {
                return getSectionAccessTableById;
            }

            sectionAccessTable = getSectionAccessTableById.Result;
        }

        string currentUserId = await _usersService.GetCurrentUserIdAsync(cToken);

        if (application.Directory.IsAccessibleAsPersonal(currentUserId))
        {
            return OperationResult.Success();
        }

        var queryResult = await GetAccessTableDataAsync(currentUserId, sectionAccessTable, cToken);
        if (!queryResult.IsSuccess)
        {
            return OperationResult.Error(queryResult.Exception);
        }

        // The ordinal ADMIN check matches CheckOmitAsync; rows naming only fields give no meta
        // information access.
        if (queryResult.Result.QueryData.QueryResult.Values
            .Any(value => string.Equals(value[0], "ADMIN")))
        {
            return OperationResult.Success();
        }

        return OperationResult.AccessDenied();
    }
}
