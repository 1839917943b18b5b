// SectionAccessTablesService.Current.cs: the current members of SectionAccessTablesService.cs and
// SectionAccessTablesService.2.cs, copied as they stand, together with CreateAsync, DeleteAsync,
// GetDataSetRelatedDataAsync, DuplicateAsync and ReplaceAsync taken from the older full copy
// Services/SectionAccessTablesService.cs. The versions of these five methods in .cs and .2.cs (and
// GetDataSetFieldsAndRelationships of .7.cs) belong to another code line (the access table as a data
// set: SectionAccessStatus, DataSetId/DwhSchema on the table), which the current entities and DTOs do
// not have; the older full copy's versions fit them. So .cs, .2.cs and .7.cs are kept out of the build
// and this file holds the class beside .3.cs and .4.cs.
// The five methods are pointed at the current names: the warehouse handler comes from
// _dataConnectionHandlerFactory, the access check goes through _accessCheckerFacade.WithUser, and
// DuplicateAsync's load scheduler needs IEtlService; EtlService depends on this service through
// IDataHandlersService, so it is resolved when DuplicateAsync runs, from the service provider that
// is the constructor's last parameter.
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Caching.Memory;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Models;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.DTOs;
using ZaldeTec.Core.DTOs.DataSets;
using ZaldeTec.Core.DTOs;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.DTOs.ModelRelationships;
using ZaldeTec.Core.DTOs.SectionAccessTables;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.Interfaces.DataSet;
using ZaldeTec.Services.AppModels;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.DataConnectionHandlers.Interfaces;
using ZaldeTec.Services.Etl;
using ZaldeTec.Services.MetaInformation.Implementation;
using ZaldeTec.Services.SectionAccess.OperationResults;
using ZaldeTec.Services.SectionAccess.Snapshots;
using ZaldeTec.QueryBuilders.Interfaces;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.Exceptions.Concrete.SectionAccessTable;
using System.Text;
using System.Data;
using AutoMapper;
using ZaldeTec.Exceptions.Concrete;
using Microsoft.AspNetCore.Identity;
using FluentValidation;
using ZaldeTec.Database.Entities.SectionAccess;
using ZaldeTec.DataWarehouseConnectionHandlers;
using ZaldeTec.Database;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.RepositoryModel.DataSet;
using ZaldeTec.Repositories.RepositoryModel.SectionAccess;
using ZaldeTec.ViewModels.Relations;
using ZaldeTec.SerializationTypes;
using ZaldeTec.DTOs.AccessTableDTOs;
using ZaldeTec.Services.Access;
using ApplicationEntity = ZaldeTec.Database.Entities.Application;
using Microsoft.EntityFrameworkCore.Storage;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.ViewModels.Etl;
using ZaldeTec.Repositories.Implementation.Applications;
using ZaldeTec.Repositories.Implementation.DataSet;
using SectionAccessTable = ZaldeTec.Database.Entities.SectionAccess.SectionAccessTable;
using ReductionFieldPosition = ZaldeTec.Database.Models.Enums.ReductionFieldPosition;
using AllowOperationType = ZaldeTec.Database.Models.Enums.AllowOperationType;

namespace ZaldeTec.Services.SectionAccess
{
    public sealed partial class SectionAccessTablesService : ModelRelationshipsValidator, ISectionAccessTablesService
    {
        private readonly IUsersService _usersService;
        private readonly IDataSetRepository _dataSetRepository;
        private readonly IDataSetFieldRepository _dataSetFieldRepository;
        private readonly IApplicationDataSetRepository _applicationDataSetRepository;
        private readonly IModelRelationshipRepository _modelRelationshipRepository;
        private readonly ISectionAccessTableRepository _sectionAccessTableRepository;
        private readonly IDataSetParameterRepository _dataSetParameterRepository;
        private readonly IDataSetTransformationRepository _dataSetTransformationRepository;
        private readonly IStringLocalizer<SectionAccessTablesService> _localizer;
        private readonly ILogger<SectionAccessTablesService> _logger;
        private readonly ZaldeTecDatabaseContext _db;
        private readonly ISectionAccessTableRelationshipRepository _relationshipRepository;
        private readonly DatabaseSettings _databaseSettings;
        private readonly ITransactionManager<ZaldeTecDatabaseContext> _transactionManager;
        private readonly IApplicationRepository _applicationRepository;
        private readonly DwhDataSetMetaInformationService _dataSetMetaInformationService;
        private readonly IDataTransferJobsInfosService _dataTransferJobsInfosService;
        private readonly IDataConnectionHandlerFactory _dataConnectionHandlerFactory;
        private readonly IApplicationDataContainer _applicationDataContainer;
        private readonly ISectionAccessQueryBuilder _queryBuilder;
        private readonly IMemoryCache _memoryCache;
        private readonly TimeSpan _snapshotCacheTtl;
        private readonly IAccessCheckerFacade _accessCheckerFacade;
        private readonly IServiceProvider _serviceProvider;
        private const string SECTION_ACCESS_SNAPSHOT_CACHE_KEY_PREFIX = "section-access-snapshot";
        /// <summary>
        /// Positions in each access row returned by the section access query. ACCESS and OMIT sit
        /// at the same positions as in _requiredFieldsNames (0 and 4). RLS_INDEX points one past
        /// the required columns, so the row layout and these constants must change together.
        /// </summary>
        private const int ACCESS_INDEX = 0;
        private const int OMIT_INDEX = 4;
        private const int RLS_INDEX = 5;

        /// <summary>
        /// Columns every access table must have, matched case-insensitively.
        /// </summary>
        private readonly string[] _requiredFieldsNames =
            {
                "ACCESS",
                "USERID",
                "USER.EMAIL",
                "GROUP",
                "OMIT"
            };

        private readonly string[] _schemaParameters =
            {
                "DwhSchema",
                "FolderDatasetTempTableSchema"
            };

        public SectionAccessTablesService(IUsersService usersService,
            IDataSetRepository dataSetRepository,
            IDataSetFieldRepository dataSetFieldRepository,
            IApplicationDataSetRepository applicationDataSetRepository,
            IModelRelationshipRepository modelRelationshipRepository,
            ISectionAccessTableRepository sectionAccessTableRepository,
            IDataSetParameterRepository dataSetParameterRepository,
            IDataSetTransformationRepository dataSetTransformationRepository,
            IOptions<DatabaseSettings> databaseSettings,
            IStringLocalizer<SectionAccessTablesService> localizer,
            ILogger<SectionAccessTablesService> logger,
            ZaldeTecDatabaseContext db,
            ISectionAccessTableRelationshipRepository relationshipRepository,
            ITransactionManager<ZaldeTecDatabaseContext> transactionManager,
            IApplicationRepository applicationRepository,
            DwhDataSetMetaInformationService dataSetMetaInformationService,
            IDataTransferJobsInfosService dataTransferJobsInfosService,
            IDataConnectionHandlerFactory dataConnectionHandlerFactory,
            IApplicationDataContainer applicationDataContainer,
            ISectionAccessQueryBuilder queryBuilder,
            IMemoryCache memoryCache,
            IOptions<SectionAccessSnapshotCacheSettings> sectionAccessSnapshotCacheSettings,
            IAccessCheckerFacade accessCheckerFacade,
            IServiceProvider serviceProvider) : base(db)
        {
            _usersService = usersService;
            _dataSetRepository = dataSetRepository;
            _dataSetFieldRepository = dataSetFieldRepository;
            _applicationDataSetRepository = applicationDataSetRepository;
            _modelRelationshipRepository = modelRelationshipRepository;
            _sectionAccessTableRepository = sectionAccessTableRepository;
            _dataSetParameterRepository = dataSetParameterRepository;
            _dataSetTransformationRepository = dataSetTransformationRepository;
            _localizer = localizer;
            _logger = logger;
            _db = db;
            _relationshipRepository = relationshipRepository;
            _databaseSettings = databaseSettings.Value;
            _transactionManager = transactionManager;
            _applicationRepository = applicationRepository;
            _dataSetMetaInformationService = dataSetMetaInformationService;
            _dataTransferJobsInfosService = dataTransferJobsInfosService;
            _dataConnectionHandlerFactory = dataConnectionHandlerFactory;
            _applicationDataContainer = applicationDataContainer;
            _queryBuilder = queryBuilder;
            _memoryCache = memoryCache;
            // Zero or negative configured minutes fall back to 5. Example: 0 gives 5 minutes, 15
            // gives 15 minutes.
            _snapshotCacheTtl = TimeSpan.FromMinutes(sectionAccessSnapshotCacheSettings.Value.AbsoluteExpirationInMinutes > 0
                ? sectionAccessSnapshotCacheSettings.Value.AbsoluteExpirationInMinutes
                : 5);
            _accessCheckerFacade = accessCheckerFacade;
            _serviceProvider = serviceProvider;
        }

        #region Management

        public async Task<IOperationResult> CreateAsync(int datasetId, int applicationId,
            CancellationToken cToken = default)
        {
            string currentUserId = await _usersService.GetCurrentUserIdAsync(cToken);

            var checkAccessToCurrentApp = await CheckAccessToTransformAsync(applicationId, currentUserId, cToken);
            switch (checkAccessToCurrentApp.Status)
            {
                case StatusOperation.Exception:
                    return OperationResult.Error(checkAccessToCurrentApp.Exception);
                case StatusOperation.NotFound:
                    return OperationResult.NotFound(checkAccessToCurrentApp.Exception);
                case StatusOperation.AccessDenied:
                    return OperationResult.AccessDenied();
            }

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
            if (parametersResult.Status == StatusOperation.Exception)
            {
                return parametersResult;
            }

            string schemaName = _databaseSettings.DataWarehouse.SectionAccessTablesSchemaName;

            // DwhSchema and FolderDatasetTempTableSchema values are replaced by the section-access
            // schema, and other parameters are copied as they are. A NotFound result leaves Parameters
            // null, not empty.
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
            if (transformationsResult.Status == StatusOperation.Exception)
            {
                return transformationsResult;
            }

            // Copied transformations get the current UTC time and the current user as owner instead of
            // the source values.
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

            // The transaction opens only after the read-only lookups. Any return before CommitAsync
            // disposes it uncommitted, and EF Core then rolls back the table, relationship and
            // deletion changes. That includes the required-field check, which runs after the table has
            // been created.
            await using var ctx = await _db.Database.BeginTransactionAsync(cToken);

            var fields = relatedDataDto.Fields.Select(x => new SectionAccessTableFieldRepositoryModel
            {
                ColumnAlias = x.ColumnAlias,
                ColumnName = x.ColumnName,
                DataType = x.DataType
            }).ToList();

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

            if (relatedDataDto.Relationship != null)
            {
                // The dataset's model relationship is turned into an access-table relationship. The
                // reduction field is the end that belongs to this dataset's fields, and the related
                // field is the other end.
                int[] relationshipFieldsIds =
                    new[] { relatedDataDto.Relationship.LeftFieldId, relatedDataDto.Relationship.RightFieldId };

                var reductionField = relatedDataDto.Fields
                    .First(x => relationshipFieldsIds.Contains(x.Id));

                int relatedFieldId = relationshipFieldsIds
                    .First(x => x != reductionField.Id);

                // A column named in _requiredFieldsNames cannot act as the reduction field of a
                // relationship.
                if (_requiredFieldsNames.Contains(reductionField.ColumnAlias))
                {
                    return OperationResult.Error(new Exception(_localizer["RequiredFieldInRelationship"]));
                }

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

                // The model relationship and the application-dataset link are removed, so the dataset
                // leaves the application's model and the access table takes its place.
                var deleteRelatedModelResult =
                    await _modelRelationshipRepository.DeleteByIdAsync(relatedDataDto.Relationship.Id, cToken);
                if (deleteRelatedModelResult.Status != StatusOperation.Success)
                {
                    return deleteRelatedModelResult;
                }
            }

            var deleteDataSetResult =
                await _applicationDataSetRepository.DeleteByIdAsync(relatedDataDto.ApplicationDataSet.Id, cToken);
            if (deleteDataSetResult.Status != StatusOperation.Success)
            {
                return deleteDataSetResult;
            }

            // Maps each source dataset field id to the new table field id with the same alias. For
            // example, dataset field 12 "REGION" and new field 40 "REGION" give {12: 40}. ToDictionary
            // throws if two table fields resolve to the same source id.
            var destinationFieldIdsBySourceFieldIds = tableEntity.Fields.ToDictionary(
                k => relatedDataDto.Fields.First(x => x.ColumnAlias == k.ColumnAlias).Id, v => v.Id);
            var copyMetaInformationOperationResult = await _dataSetMetaInformationService
                .CopyMetaInformationAsync(datasetId,
                    tableEntity.Id,
                    destinationFieldIdsBySourceFieldIds,
                    cToken);

            // Only Error aborts here, so a NotFound result from either copy step lets creation
            // continue.
            if (copyMetaInformationOperationResult.Status == StatusOperation.Exception)
            {
                return copyMetaInformationOperationResult;
            }

            var copyLastSuccessDataTransferInfoOperationResult = await _dataTransferJobsInfosService
                .CopyLastSuccessDataTransferInfoAsync(datasetId, tableEntity.Id, cToken);

            if (copyLastSuccessDataTransferInfoOperationResult.Status == StatusOperation.Exception)
            {
                return copyLastSuccessDataTransferInfoOperationResult;
            }

            // The warehouse copy runs last inside the transaction, so a failed copy also rolls back
            // the metadata written above.
            try
            {
                string sourceTableName = DwhTableNameHelper.GetEtlTableName<ZaldeTec.Database.Entities.DataSet>(datasetId);
                string etlTableName = DwhTableNameHelper.GetEtlTableName<SectionAccessTable>(tableEntity.Id);
                // The source schema comes from the dataset's original DwhSchema parameter and not the
                // rewritten copy, whose value now names the section-access schema. When the parameters
                // came back NotFound, Result is null, and the default sources schema is used.
                string schemaToSearchIn = parametersResult.Result?
                                              .Find(x => x.Name == "DwhSchema")?.Value
                                          ?? _databaseSettings.DataWarehouse.Sources.All.SchemaName;
                await (await _dataConnectionHandlerFactory.CreateDataWarehouseConnectionHandlerAsync())
                    .DuplicateTableAsync(schemaToSearchIn, schemaName, sourceTableName, etlTableName, true, cToken);
            }
            catch (Exception e)
            {
                _logger.LogError("An error occured while transferring data: {exception}", e);
                return OperationResult.Error(new Exception(_localizer["Transfer"]));
            }

            await ctx.CommitAsync(cToken);

            return OperationResult.Success();
        }

        public async Task<IOperationResult> DeleteAsync(int id, CancellationToken cToken = default)
        {
            var existingEntityResult = await _sectionAccessTableRepository.GetByIdAsync(id, cToken);
            if (existingEntityResult.Status != StatusOperation.Success)
            {
                return existingEntityResult;
            }

            var applicationId = existingEntityResult.Result.ApplicationId;
            string currentUserId = await _usersService.GetCurrentUserIdAsync(cToken);

            if (!await _accessCheckerFacade.WithUser(currentUserId).CheckAsync<Application, int>(applicationId,
                    AllowOperationType.Update, cToken))
            {
                return OperationResult.AccessDenied();
            }

            // A failure to drop the warehouse storage is ignored, so the table record is still
            // deleted.
            try
            {
                await (await _dataConnectionHandlerFactory.CreateDataWarehouseConnectionHandlerAsync())
                    .DeleteDataWarehouseEtlTableStorageAsync(id, cToken);
            }
            catch
            {
            }

            var deleteResult = await _sectionAccessTableRepository.DeleteByIdAsync(id, cToken);

            return deleteResult;
        }

        public async Task<IOperationResult<DataSetRelatedDataDto>> GetDataSetRelatedDataAsync(int applicationId,
            int dataSetId, CancellationToken cToken)
        {
            var dataSetResult = await _dataSetRepository.GetByIdAsync(dataSetId, cToken);
            if (dataSetResult.Status != StatusOperation.Success)
            {
                return dataSetResult switch
                {
                    { Status: StatusOperation.Exception } => OperationResult.Error<DataSetRelatedDataDto>(dataSetResult
                        .Exception),
                    { Status: StatusOperation.NotFound } => OperationResult.NotFound<DataSetRelatedDataDto>(),
                };
            }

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
                    StatusOperation.Exception => OperationResult.Error<DataSetRelatedDataDto>(applicationDataSetResult
                        .Exception),
                    StatusOperation.NotFound => OperationResult.NotFound<DataSetRelatedDataDto>(),
                    _ => OperationResult.Error<DataSetRelatedDataDto>(new NotSupportedException()),
                };
            }

            // Only the first link between the application and the dataset is used.
            var appDataSetRepository = applicationDataSetResult.Result[0];

            // Only column (non-function) fields are carried into the access table (the current fields
            // have no required flag and no geometry type).
            var fieldsResult = await _dataSetFieldRepository.GetAllWhereAsync(
                new DataSetFieldRepositoryFilter
                {
                    DataSetId = new() { Equal = dataSetId },
                    FieldType = new() { Equal = DataSetFieldType.Column }
                }, cToken);
            if (fieldsResult.Status != StatusOperation.Success)
            {
                return fieldsResult.Status switch
                {
                    StatusOperation.Exception => OperationResult.Error<DataSetRelatedDataDto>(fieldsResult.Exception),
                    StatusOperation.NotFound => OperationResult.NotFound<DataSetRelatedDataDto>(),
                    _ => OperationResult.Error<DataSetRelatedDataDto>(new NotSupportedException())
                };
            }

            var relationshipResult = await _modelRelationshipRepository.GetAllWhereAsync(
                new ModelRelationshipRepositoryFilter
                {
                    ApplicationId = new() { Equal = applicationId }
                },
                cToken);
            if (relationshipResult.Status is not (StatusOperation.Success or StatusOperation.NotFound))
            {
                return relationshipResult.Status switch
                {
                    StatusOperation.Exception => OperationResult.Error<DataSetRelatedDataDto>(relationshipResult.Exception),
                    StatusOperation.NotFound => OperationResult.NotFound<DataSetRelatedDataDto>(),
                    _ => OperationResult.Error<DataSetRelatedDataDto>(new NotSupportedException())
                };
            }

            return OperationResult.Success(new DataSetRelatedDataDto
            {
                ApplicationDataSet = appDataSetRepository,
                DataSet = dataSetResult.Result,
                Relationship = relationshipResult.Status == StatusOperation.Success
                    ? relationshipResult.Result.FirstOrDefault(x => x.LeftFieldDataSetId == dataSetId || x.RightFieldDataSetId == dataSetId)
                    : null,
                Fields = fieldsResult.Result
            });
        }

        public async Task<IOperationResult<SectionAccessTableRepositoryModel>> DuplicateAsync(int sourceApplicationId,
            int targetApplicationId, IReadOnlyDictionary<int, int> fieldsMapping, CancellationToken cToken = default)
        {
            var sourceTableResult = await GetAsync(sourceApplicationId, cToken);
            switch (sourceTableResult.Status)
            {
                case StatusOperation.Exception:
                    return OperationResult.Error<SectionAccessTableRepositoryModel>(sourceTableResult.Exception);
                case StatusOperation.NotFound:
                    return OperationResult.NotFound<SectionAccessTableRepositoryModel>();
            }

            var sourceTable = sourceTableResult.Result;
            SectionAccessTableRepositoryModel createdTable;

            // A transaction starts only when none is open. Otherwise transaction is null, and
            // committing is left to the owner of the outer one.
            await using (IDbContextTransaction? transaction = await _transactionManager.BeginTransactionIfNotExistsAsync(cToken))
            {
                // The record copy gives the new table Id 0, the target application and field models
                // without ids. The relationship is cleared so it can be rebuilt against the new field
                // ids. Other members come from the source record as they are.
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

                var destinationFieldIdsBySourceFieldIds = createdTable.Fields.ToDictionary(
                    k => sourceTable.Fields.First(x => x.ColumnAlias == k.ColumnAlias).Id, v => v.Id);
                var copyMetaInformationOperationResult = await _dataSetMetaInformationService
                    .CopyMetaInformationAsync(sourceTable.Id,
                        createdTable.Id,
                        destinationFieldIdsBySourceFieldIds,
                        cToken);

                if (copyMetaInformationOperationResult.Status == StatusOperation.Exception)
                {
                    return OperationResult.Error<SectionAccessTableRepositoryModel>(
                        copyMetaInformationOperationResult.Exception);
                }

                var copyLastSuccessDataTransferInfoOperationResult = await _dataTransferJobsInfosService
                    .CopyLastSuccessDataTransferInfoAsync(sourceTable.Id, createdTable.Id, cToken);

                if (copyLastSuccessDataTransferInfoOperationResult.Status == StatusOperation.Exception)
                {
                    return OperationResult.Error<SectionAccessTableRepositoryModel>(
                        copyLastSuccessDataTransferInfoOperationResult.Exception);
                }

                try
                {
                    string sourceTableName = DwhTableNameHelper.GetEtlTableName<SectionAccessTable>(sourceTable.Id);
                    string etlTableName = DwhTableNameHelper.GetEtlTableName<SectionAccessTable>(createdTable.Id);
                    string schemaName = _databaseSettings.DataWarehouse.SectionAccessTablesSchemaName;

                    // Source and copy live in the same section-access schema, and only the table
                    // names, which come from the table ids, differ.
                    await (await _dataConnectionHandlerFactory.CreateDataWarehouseConnectionHandlerAsync())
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

            // The scheduler is created after the transaction ends. Its failure is only logged, and the
            // duplicate is still returned as Success.
            if (createdTable.LoadScheduler is not null)
            {
                var schedulerResult = await _serviceProvider.GetRequiredService<IEtlService>().CreateOrChangeEtlSchedulerAsync(new DataSetSchedulerViewModel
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
        /// Moves the source application's table to the target application after deleting any table the
        /// target already has, which keeps one table per application. Because warehouse table names
        /// come from the table id, the moved table keeps its warehouse data.
        /// </summary>
        public async Task<IOperationResult> ReplaceAsync(int sourceApplicationId, int targetApplicationId,
            CancellationToken cToken = default)
        {
            await using IDbContextTransaction? transaction = await _transactionManager.BeginTransactionIfNotExistsAsync(cToken);

            var targetTableResult = await GetAsync(targetApplicationId, cToken);
            if (targetTableResult.Status == StatusOperation.Exception)
            {
                return OperationResult.Error(targetTableResult.Exception);
            }

            // A missing target table is not an error, and its warehouse storage is dropped with
            // failures ignored.
            if (targetTableResult.Status == StatusOperation.Success)
            {
                int tableId = targetTableResult.Result.Id;

                try
                {
                    await (await _dataConnectionHandlerFactory.CreateDataWarehouseConnectionHandlerAsync())
                        .DeleteDataWarehouseEtlTableStorageAsync(tableId, cToken);
                }
                catch
                {
                }

                var deleteTableResult = await _sectionAccessTableRepository.DeleteByIdAsync(tableId, cToken);
                if (deleteTableResult.Status == StatusOperation.Exception)
                {
                    return OperationResult.Error(deleteTableResult.Exception);
                }
            }

            var sourceTableResult = await GetAsync(sourceApplicationId, cToken);
            if (sourceTableResult.Status == StatusOperation.Exception)
            {
                return OperationResult.Error(sourceTableResult.Exception);
            }

            // A missing source table is not an error either; the target then ends up with no table.
            if (sourceTableResult.Status == StatusOperation.Success)
            {
                var updateResult = await _sectionAccessTableRepository.UpdateAsync(sourceTableResult.Result.Id,
                    new UpdateSectionAccessTableRepositoryModel
                    {
                        ApplicationId = targetApplicationId
                    }, cToken);

                if (updateResult.Status == StatusOperation.Exception)
                {
                    return OperationResult.Error(updateResult.Exception);
                }
            }

            if (transaction != null)
            {
                await transaction.CommitAsync(cToken);
            }

            return OperationResult.Success();
        }

        public async Task<IOperationResult> CheckDataSetAsync(int datasetId, int applicationId, CancellationToken cToken = default)
        {
            return await GetDataSetRelatedDataAsync(applicationId, datasetId, cToken);
        }

        /// <summary>
        /// Falls back to the current user when userId is null or empty. The application is read
        /// from the container when it is already initialised for this id, and from the repository
        /// otherwise. An application that cannot be loaded counts as not personal, so section
        /// access rules still apply.
        /// </summary>
        private async Task<bool> IsApplicationPersonalAsync(
            int applicationId,
            string userId = null,
            CancellationToken cToken = default)
        {
            if (string.IsNullOrEmpty(userId))
            {
                userId = await _usersService.GetCurrentUserIdAsync(cToken);
            }

            IDirectoryInfoForCheckPersonal applicationDirectory;
            if (_applicationDataContainer.CheckInitialization(applicationId))
            {
                applicationDirectory = _applicationDataContainer.Directory;
            }
            else
            {
                var applicationResult = await _applicationRepository.GetByIdAsync(applicationId, cToken);
                if (applicationResult.Status != StatusOperation.Success)
                {
                    return false;
                }

                applicationDirectory = applicationResult.Result.Directory;
            }

            return _accessCheckerFacade.IsDirectoryAccessibleAsPersonal(applicationDirectory, userId);
        }

        #endregion

        #region Support of DatasetPage/DataModelPage

        public async Task<IOperationResult> CheckAccessToTransformAsync(
            int applicationId,
            string currentUserId = null, CancellationToken cToken = default)
        {
            if (await IsApplicationPersonalAsync(applicationId, currentUserId, cToken))
            {
                return OperationResult.Success();
            }

            if (string.IsNullOrEmpty(currentUserId))
            {
                currentUserId = await _usersService.GetCurrentUserIdAsync(cToken);
            }

            // The rows are read for this user, as the snapshot reads them.
            SectionAccessUserContext userContext;
            try
            {
                userContext = await GetSectionAccessUserContextAsync(currentUserId, cToken);
            }
            catch (Exception ex)
            {
                return OperationResult.Error(ex);
            }

            var sectionAccessTableData = await GetAccessTableDataAsync(applicationId, userContext, cToken);
            if (sectionAccessTableData.Status != StatusOperation.Success)
            {
                return OperationResult.Error(sectionAccessTableData.Exception);
            }
            //if we can not get QueryResult data then we return Error - insufficient rights to view Transformation
            if (sectionAccessTableData.Result.QueryData?.QueryResult?.Values == null)
            {
                return OperationResult.Error(new UnauthorizedAccessException("Insufficient rights to view the transformation."));
            }
            return OperationResult.Success();
        }

        /// <summary>
        /// Decides what a user may see on a dashboard. The result is full access, access denied,
        /// omit-only, or RLS filters on the related field. An RLS filter needs relatedFieldId.
        /// </summary>
        public async Task<SectionAccessResult<DashboardRestrictionsSnapshot>> GetDashboardRestrictionsForUserAsync(
            string userId,
            int applicationId,
            IEnumerable<DataSetFieldDTO> fieldsDtos,
            bool shouldApplyRls,
            int? relatedFieldId,
            CancellationToken cToken = default)
        {
            var snapshotResult = await GetSectionAccessSnapshotForUserAsync(userId, applicationId, cToken);
            if (snapshotResult.Status != SectionAccessResultStatus.Success)
            {
                return SectionAccessResult<DashboardRestrictionsSnapshot>.Error(snapshotResult.Exception, snapshotResult.Message);
            }

            var snapshot = snapshotResult.Result;
            // Order matters: full access wins before any omit is looked at, then no matched rules
            // or a wildcard omit denies outright.
            if (snapshot.IsFullAccess)
            {
                return SectionAccessResult<DashboardRestrictionsSnapshot>.Success(DashboardRestrictionsSnapshot.FullAccess());
            }

            if (!snapshot.HasMatchedRules || SectionAccessOmitHelper.HasWildcardOmit(snapshot.Omits))
            {
                return SectionAccessResult<DashboardRestrictionsSnapshot>.AccessDenied();
            }

            // Aliases are upper-cased to match the omit patterns, and null or empty aliases are
            // skipped so they can never match.
            var dashboardFields = fieldsDtos
                .Select(field => field.ColumnAlias?.ToUpper())
                .Where(alias => !string.IsNullOrEmpty(alias))
                .Cast<string>()
                .ToList();
            // One omitted field anywhere on the dashboard denies the whole dashboard; fields are
            // not removed one by one here.
            if (snapshot.Omits.Exists(omit =>
                dashboardFields.Exists(field => SectionAccessOmitHelper.IsMatchOmit(field, omit))))
            {
                return SectionAccessResult<DashboardRestrictionsSnapshot>.AccessDenied();
            }

            // Omits have already been checked at this point, so returning omit-only here still
            // honours them.
            if (!shouldApplyRls)
            {
                return SectionAccessResult<DashboardRestrictionsSnapshot>.Success(DashboardRestrictionsSnapshot.OmitOnly());
            }

            if (!relatedFieldId.HasValue)
            {
                return SectionAccessResult<DashboardRestrictionsSnapshot>.Error(
                    new InvalidOperationException("Related field id is required when RLS should be applied."));
            }

            DataSetField relatedDataSetField;
            try
            {
                // SingleAsync throws when no field or more than one field has this id; that
                // becomes an Error result. The lookup runs before the empty-RLS check, so a bad id
                // yields an error even when the outcome would be a denial.
                relatedDataSetField = await _db.DataSetFields.SingleAsync(x => x.Id == relatedFieldId, cToken);
            }
            catch (Exception ex)
            {
                return SectionAccessResult<DashboardRestrictionsSnapshot>.Error(ex);
            }

            // A user whose matched rows carry only "*" or empty RLS values ends up with an empty
            // list and is denied here.
            if (snapshot.RlsValues.Count == 0)
            {
                return SectionAccessResult<DashboardRestrictionsSnapshot>.AccessDenied();
            }

            var filterGroups = BuildRlsFilterGroups(
                relatedFieldId.Value,
                relatedDataSetField.ColumnAlias,
                snapshot.RlsValues);
            return SectionAccessResult<DashboardRestrictionsSnapshot>.Success(
                DashboardRestrictionsSnapshot.WithRls(filterGroups));
        }

        public async Task<OperationResult<IEnumerable<DataSetFieldDTO>>> RemoveOmitFieldsForUserAsync(
            string userId,
            int applicationId,
            List<DataSetFieldDTO> fieldsDtos,
            CancellationToken cToken = default)
        {
            var snapshotResult = await GetSectionAccessSnapshotForUserAsync(userId, applicationId, cToken);
            if (snapshotResult.Status != SectionAccessResultStatus.Success)
            {
                return OperationResult.Error<IEnumerable<DataSetFieldDTO>>(snapshotResult.Exception);
            }

            var snapshot = snapshotResult.Result;
            if (snapshot.IsFullAccess)
            {
                return OperationResult.Success<IEnumerable<DataSetFieldDTO>>(fieldsDtos);
            }

            if (!snapshot.HasMatchedRules || SectionAccessOmitHelper.HasWildcardOmit(snapshot.Omits))
            {
                // No matched rules or a wildcard omit hides every field, not just some.
                return OperationResult.Success<IEnumerable<DataSetFieldDTO>>(Array.Empty<DataSetFieldDTO>());
            }

            var omitDtos = new List<DataSetFieldDTO>();
            foreach (var omit in snapshot.Omits)
            {
                omitDtos.AddRange(fieldsDtos
                    .Where(field => SectionAccessOmitHelper.IsMatchOmit((field.ColumnAlias ?? string.Empty).ToUpper(), omit)));
            }

            // Except is a set operation: duplicate entries in fieldsDtos come back once, and
            // matching uses the DTO's equality.
            return OperationResult.Success<IEnumerable<DataSetFieldDTO>>(fieldsDtos.Except(omitDtos));
        }

        public async Task<OperationResult<List<ModelRelationshipDTO>>> RemoveOmitFieldRelationshipsForUserAsync(string userId,
            int applicationId,
            List<DataSetFieldDTO> fieldDtos,
            List<ModelRelationshipDTO> modelRelationshipDtos,
            CancellationToken cToken = default)
        {
            var snapshotResult = await GetSectionAccessSnapshotForUserAsync(userId, applicationId, cToken);
            if (snapshotResult.Status != SectionAccessResultStatus.Success)
            {
                return OperationResult.Error<List<ModelRelationshipDTO>>(snapshotResult.Exception);
            }

            var snapshot = snapshotResult.Result;
            if (snapshot.IsFullAccess)
            {
                return OperationResult.Success(modelRelationshipDtos);
            }

            if (!snapshot.HasMatchedRules || SectionAccessOmitHelper.HasWildcardOmit(snapshot.Omits))
            {
                // Same rule as for fields: with no matched rules or a wildcard omit, no
                // relationships are returned.
                return OperationResult.Success(new List<ModelRelationshipDTO>());
            }

            // Works on a copy because removing from modelRelationshipDtos while it is being
            // enumerated would throw. Removing a relationship that an earlier omit already removed
            // just returns false.
            var relationshipDtos = modelRelationshipDtos
                .Select(s => s).ToList();
            foreach (var omit in snapshot.Omits)
            {
                foreach (var rel in modelRelationshipDtos)
                {
                    // First throws when a relationship names a field id that is not in fieldDtos;
                    // nothing here catches it.
                    var leftFieldAlias = (fieldDtos.First(field => field.Id == rel.LeftFieldId).ColumnAlias ?? string.Empty)
                        .ToUpper();
                    var rightFieldAlias = (fieldDtos.First(field => field.Id == rel.RightFieldId).ColumnAlias ?? string.Empty)
                        .ToUpper();
                    if (!SectionAccessOmitHelper.IsMatchOmit(leftFieldAlias, omit) && !SectionAccessOmitHelper.IsMatchOmit(rightFieldAlias, omit))
                    {
                        continue;
                    }

                    relationshipDtos.Remove(rel);
                }
            }

            return OperationResult.Success(relationshipDtos);
        }

        /// <summary>
        /// Returns the specific user's policy snapshot:
        /// full access, restricted permissions (OMIT and RLS) or no matched rules.
        /// </summary>
        /// <param name="userId">User Id</param>
        public async Task<SectionAccessResult<SectionAccessAccessSnapshot>> GetSectionAccessSnapshotForUserAsync(
            string userId,
            int applicationId,
            CancellationToken cToken = default)
        {
            // Personal applications return full access before any table lookup and are never
            // cached.
            if (await IsApplicationPersonalAsync(applicationId, userId, cToken))
            {
                return SectionAccessResult<SectionAccessAccessSnapshot>.Success(SectionAccessAccessSnapshot.FullAccess());
            }

            SectionAccessUserContext userContext;
            string tableVersionToken;
            try
            {
                userContext = await GetSectionAccessUserContextAsync(userId, cToken);
                // The table version token and the user's signature hash are both part of the cache
                // key. A changed access table or changed user attributes therefore miss the cache,
                // and stale entries simply expire.
                tableVersionToken = await GetSectionAccessTableVersionTokenAsync(applicationId, cToken);
            }
            catch (Exception ex)
            {
                return SectionAccessResult<SectionAccessAccessSnapshot>.Error(ex);
            }

            var cacheKey = BuildSectionAccessSnapshotCacheKey(
                applicationId,
                userId,
                userContext.SignatureHash,
                tableVersionToken);
            // A cached null is treated as a miss and the snapshot is rebuilt.
            if (_memoryCache.TryGetValue(cacheKey, out SectionAccessAccessSnapshot cachedSnapshot) &&
                cachedSnapshot != null)
            {
                return SectionAccessResult<SectionAccessAccessSnapshot>.Success(cachedSnapshot);
            }

            var sectionAccessTableData = await GetAccessTableDataAsync(applicationId, userContext, cToken);
            if (sectionAccessTableData.Status != StatusOperation.Success)
            {
                return SectionAccessResult<SectionAccessAccessSnapshot>.Error(sectionAccessTableData.Exception,
                    sectionAccessTableData.Message);
            }

            var snapshot = BuildSectionAccessSnapshot(sectionAccessTableData.Result.QueryData.QueryResult.Values);
            // Absolute expiration: the entry lives for the configured TTL however often it is
            // read.
            _memoryCache.Set(
                cacheKey,
                snapshot,
                new MemoryCacheEntryOptions().SetAbsoluteExpiration(_snapshotCacheTtl));
            return SectionAccessResult<SectionAccessAccessSnapshot>.Success(snapshot);
        }

        /// <summary>
        /// No rows means the user matched no rule, which callers treat as no access rather than
        /// full access.
        /// </summary>
        private static SectionAccessAccessSnapshot BuildSectionAccessSnapshot(IEnumerable<string[]> accessRows)
        {
            var accessValues = accessRows.ToList();
            if (accessValues.Count == 0)
            {
                return SectionAccessAccessSnapshot.WithoutMatchedRules();
            }

            // A single row whose ACCESS value is exactly "ADMIN" (ordinal, so "admin" does not
            // count) grants full access. Omits and RLS values on the user's other rows are then
            // ignored.
            if (accessValues.Any(value =>
                    string.Equals(GetAccessRowValue(value, ACCESS_INDEX), "ADMIN",
                        StringComparison.Ordinal)))
            {
                return SectionAccessAccessSnapshot.FullAccess();
            }

            // Empty or null OMIT cells are dropped, so a row with no OMIT value adds no
            // restriction. Example: "SALARY", "", "BONUS" give ["SALARY", "BONUS"].
            var omits = accessValues
                .Select(value => GetAccessRowValue(value, OMIT_INDEX))
                .Where(value => !string.IsNullOrEmpty(value))
                .ToList();
            // Only "*" and "" are dropped here; a null value passes the pattern and stays in the
            // list. Example: RLS values "North", "*", "North" give ["North", "North"], which
            // BuildRlsFilterGroups later reduces to one value.
            var rlsValues = accessValues
                .Select(value => GetAccessRowValue(value, RLS_INDEX))
                .Where(value => value is not ("*" or ""))
                .ToList();

            return SectionAccessAccessSnapshot.Restricted(omits, rlsValues);
        }

        /// <summary>
        /// Builds one filter group holding a single list filter on the related field. Duplicate
        /// values are removed first. Example: ["North", "North", "South"] becomes ["North",
        /// "South"].
        /// </summary>
        private static List<DataFilterGroup> BuildRlsFilterGroups(
            int relatedFieldId,
            string relatedFieldAlias,
            IEnumerable<string> rlsValues)
        {
            return new List<DataFilterGroup>
            {
                new DataFilterGroup
                {
                    DataFilters = new List<DataConfigItem>
                    {
                        new DataConfigItem(ConfigValueType.filter, new()
                        {
                            Values = rlsValues.Distinct().ToList(),
                            FilterType = FilterType.@in,
                            Id = relatedFieldId,
                            Title = relatedFieldAlias
                        })
                    }
                }
            };
        }

        #endregion

        public Task<IOperationResult<SectionAccessTableRepositoryModel>> GetAsync(
            int applicationId,
            CancellationToken cToken = default)
        {
            return _sectionAccessTableRepository.GetAsync(applicationId, cToken);
        }

        /// <summary>
        /// Loads the rows this user may see from the data warehouse. Failures come back as an error
        /// result, except TokenMissingException.
        /// </summary>
        private async Task<OperationResult<QueryResult>> GetAccessTableDataAsync(
            int applicationId,
            SectionAccessUserContext userContext,
            CancellationToken cToken = default)
        {
            SectionAccessTableField? reductionField;

            try
            {
                // SingleOrDefaultAsync throws when more than one relationship matches. The catch
                // turns that into an error result.
                var relationship = await _db.SectionAccessTableRelationships
                                            .Include(x => x.ReductionField)
                                            .SingleOrDefaultAsync(x => x.SectionAccessTableId == applicationId, cToken);

                // With no relationship or no reduction field, the query model gets a null column
                // alias.
                reductionField = relationship?.ReductionField;
            }
            catch (Exception e)
            {
                return OperationResult.Error<QueryResult>(e);
            }

            var connectionHandler = await _dataConnectionHandlerFactory.CreateDataWarehouseConnectionHandlerAsync();

            var queryModel = new BuildAccessQueryDto(userContext.UserName,
                reductionField?.ColumnAlias,
                applicationId,
                _databaseSettings.DataWarehouse.SectionAccessTablesSchemaName,
                userContext.UserEmail,
                userContext.UserGroupsNames);

            var query = _queryBuilder.Build(queryModel);

            try
            {
                var result = await connectionHandler.GetDataWarehouseQueryResultAsync(query, null, cToken);

                return result;
            }
            catch (TokenMissingException)
            {
                // A missing token is rethrown so it reaches the caller instead of being folded
                // into an error result.
                throw;
            }
            catch (Exception e)
            {
                return OperationResult.Error<QueryResult>(e);
            }
        }

        /// <summary>
        /// Same as the overload above, but looks up the relationship and builds the query by the
        /// table's own Id.
        /// </summary>
        private async Task<OperationResult<QueryResult>> GetAccessTableDataAsync(
            SectionAccessTableDTO sectionTable,
            SectionAccessUserContext userContext,
            CancellationToken cToken = default)
        {
            SectionAccessTableField? reductionField;

            try
            {
                var relationship = await _db.SectionAccessTableRelationships
                                            .Include(x => x.ReductionField)
                                            .SingleOrDefaultAsync(x => x.SectionAccessTableId == sectionTable.Id, cToken);

                reductionField = relationship?.ReductionField;
            }
            catch (Exception e)
            {
                return OperationResult.Error<QueryResult>(e);
            }

            var connectionHandler = await _dataConnectionHandlerFactory.CreateDataWarehouseConnectionHandlerAsync();

            var queryModel = new BuildAccessQueryDto(userContext.UserName,
                reductionField?.ColumnAlias,
                sectionTable.Id,
                _databaseSettings.DataWarehouse.SectionAccessTablesSchemaName,
                userContext.UserEmail,
                userContext.UserGroupsNames);

            var query = _queryBuilder.Build(queryModel);

            try
            {
                var result = await connectionHandler.GetDataWarehouseQueryResultAsync(query, null, cToken);

                return result;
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
        /// Throws rather than returning an error result when the cached user or its User is
        /// missing.
        /// </summary>
        private async Task<SectionAccessUserContext> GetSectionAccessUserContextAsync(
            string userId,
            CancellationToken cToken)
        {
            var userInfo = await _usersService.GetCachedUserInfoAsync(userId);

            if (userInfo?.User is null)
            {
                throw new InvalidOperationException(
                    $"Cannot build section access user context for user '{userId}'.");
            }

            var userName = userInfo.User.UserName;
            var userEmail = userInfo.User.Email;
            // Blank names are dropped and the rest deduplicated and sorted, so the same group set
            // always gives the same hash whatever order the groups come in.
            var userGroupsNames = userInfo.User.UserGroups
                                         .Select(group => group.Name)
                                         .Where(groupName => !string.IsNullOrEmpty(groupName))
                                         .Distinct()
                                         .Order()
                                         .ToList();

            // Empty name or e-mail become empty segments, so the source stays well-formed. For
            // name "u1", no e-mail and groups ["b", "a", "b"] it is "u1||a;b".
            var hashSource = $"{userName ?? string.Empty}|{userEmail ?? string.Empty}|{string.Join(';', userGroupsNames)}";
            // Any change to name, e-mail or group membership changes this hash and so the snapshot
            // cache key.
            var signatureHash = ComputeSha256Hash(hashSource);

            return new SectionAccessUserContext(userName ?? string.Empty,
                userEmail,
                userGroupsNames,
                signatureHash);
        }

        private async Task<string> GetSectionAccessTableVersionTokenAsync(int applicationId, CancellationToken cToken)
        {
            var lastUpdateUtc = await _db.SectionAccessTables.AsNoTracking()
                                         .Where(x => x.ApplicationId == applicationId)
                                         .Select(x => (DateTime?)(x.DateModified ?? x.CreateDate))
                                         .FirstOrDefaultAsync(cToken);

            // Gives "none" when the application has no section access table. Otherwise the last
            // modification (the creation while never modified) gives the ticks, so an update
            // changes the cache key.
            return lastUpdateUtc?.Ticks.ToString() ?? "none";
        }

        /// <summary>
        /// The key changes when the user, their signature or the table version changes, e.g.
        /// "{prefix}:5:{userId}:{64 hex chars}:638000000000000000".
        /// </summary>
        private static string BuildSectionAccessSnapshotCacheKey(int applicationId,
            string userId,
            string userSignatureHash,
            string tableVersionToken)
        {
            return
                $"{SECTION_ACCESS_SNAPSHOT_CACHE_KEY_PREFIX}:{applicationId}:{userId}:{userSignatureHash}:{tableVersionToken}";
        }

        private static string ComputeSha256Hash(string value)
        {
            // SHA-256 gives 32 bytes, so ToHexString returns 64 uppercase hex characters.
            var hashBytes = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(value));
            return Convert.ToHexString(hashBytes);
        }

        private static string GetAccessRowValue(string[] row, int index)
        {
            // A row shorter than index + 1 gives an empty string instead of throwing.
            if (row.Length <= index)
                return string.Empty;

            return row[index];
        }

        public Task<IOperationResult> RemoveRelationshipAsync(int tableId, CancellationToken cToken = default)
        {
            return _sectionAccessTableRepository.RemoveRelationshipAsync(tableId, cToken);
        }

        public async Task<IOperationResult> CreateOrUpdateRelationshipAsync(int tableId,
                                                                            SectionAccessTableRelationshipViewModel input,
                                                                            CancellationToken cToken = default)
        {
            var result = await _sectionAccessTableRepository.CreateOrUpdateRelationshipAsync(tableId, input, cToken: cToken);

            return result;
        }

        public Task<OperationResult<SectionAccessTableRepositoryModel>> UpdateAsync(int tableId, UpdateSectionAccessTableRepositoryModel model, CancellationToken cToken = default)
        {
            return _sectionAccessTableRepository.UpdateAsync(tableId, model, cToken);
        }

        public async Task<IOperationResult> CurrentUserHasAccessToMetaInformationAsync(Guid appId,
                                                                   SectionAccessTableRepositoryModel? sectionAccessTable = null,
                                                                   CancellationToken cToken = default
        )
        {
            return await CurrentUserHasAccessToMetaInformationAsync(sectionAccessTable, appId, cToken);
        }

        /// <summary>
        /// Without a passed-in table the application's table is looked up by appId (none gives
        /// that lookup's result). The current user then needs full access: a personal application
        /// or an access row whose ACCESS value is exactly "ADMIN".
        /// </summary>
        private async Task<IOperationResult> CurrentUserHasAccessToMetaInformationAsync(
            SectionAccessTableRepositoryModel? sectionAccessTable,
            Guid appId,
            CancellationToken cToken)
        {
            if (sectionAccessTable == null)
            {
                var application = await _applicationRepository.GetAppAsync(appId, cToken);
                var tableResult = await GetAsync(application.Id, cToken);
                if (!tableResult.IsSuccess)
                {
                    return tableResult;
                }

                sectionAccessTable = tableResult.Result;
            }

            var currentUserId = await _usersService.GetCurrentUserIdAsync(cToken);
            var snapshotResult = await GetSectionAccessSnapshotForUserAsync(currentUserId, sectionAccessTable.ApplicationId, cToken);
            if (snapshotResult.Status != SectionAccessResultStatus.Success)
            {
                return OperationResult.Error(snapshotResult.Exception);
            }

            return snapshotResult.Result!.IsFullAccess
                ? OperationResult.Success()
                : OperationResult.AccessDenied();
        }

        /// <summary>
        /// SignatureHash is derived from the other three values and is part of the snapshot cache
        /// key.
        /// </summary>
        private sealed record SectionAccessUserContext(string UserName,
            string? UserEmail,
            List<string> UserGroupsNames,
            string SignatureHash);
    }
}
