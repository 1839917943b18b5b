/*
 * Manages per-application section access tables and turns their rows into per-user restrictions on
 * dataset fields, dashboards and model relationships. Creating or deleting a table validates the
 * dataset, saves or drops the table, sets the dataset's section access status and rebuilds the
 * application's relationships; failures come back as operation results instead of exceptions.
 * Reads go through GetSectionAccessSnapshotForUserAsync, which resolves the user's context and the
 * table's version token, reads that user's rows and reduces them to full access, no matched rules,
 * or OMIT patterns plus RLS values, and caches the result in memory. The dashboard, field and
 * relationship filters all start from that snapshot and check in the same order: full access
 * first, then denial on no rules or a wildcard omit, then per-field omit matching. Applications
 * the user can reach as personal skip section access and are treated as full access.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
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
        /// <summary>
        /// Absolute lifetime of each cached snapshot, fixed at construction; entries are never
        /// refreshed in place, only replaced after expiry or bypassed by a new cache key.
        /// </summary>
        private readonly TimeSpan _snapshotCacheTtl;
        private readonly IAccessCheckerFacade _accessCheckerFacade;
        private const string SECTION_ACCESS_SNAPSHOT_CACHE_KEY_PREFIX = "section-access-snapshot";
        /// <summary>
        /// Column positions inside each access row returned by GetAccessTableDataAsync, read
        /// through GetAccessRowValue when building a snapshot: the ADMIN check reads ACCESS_INDEX,
        /// omit patterns come from OMIT_INDEX and row-level values from RLS_INDEX.
        /// </summary>
        private const int ACCESS_INDEX = 0;
        private const int OMIT_INDEX = 4;
        private const int RLS_INDEX = 5;

        /// <summary>
        /// Columns a non-empty section access dataset must contain. GetDataSetRelatedDataAsync
        /// matches them against field aliases ignoring case, and every missing name is reported in
        /// one error.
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

        /// <summary>
        /// Only stores dependencies and derives the snapshot lifetime; the database context is also
        /// handed to the base relationship validator.
        /// </summary>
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
            IAccessCheckerFacade accessCheckerFacade) : base(db)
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
            // A positive configured value is used as is, and anything else falls back to five
            // minutes: 10 gives 10 minutes, while 0 or -3 gives 5.
            _snapshotCacheTtl = TimeSpan.FromMinutes(sectionAccessSnapshotCacheSettings.Value.AbsoluteExpirationInMinutes > 0
                ? sectionAccessSnapshotCacheSettings.Value.AbsoluteExpirationInMinutes
                : 5);
            _accessCheckerFacade = accessCheckerFacade;
        }

        #region Management

        /// <summary>
        /// Validates the dataset as a section access table, saves it, rebuilds the application's
        /// relationships and marks the dataset as successful. Each outcome is returned as an
        /// operation result; nothing is thrown to the caller.
        /// </summary>
        public async Task<IOperationResult> CreateAsync(
            int datasetId,
            int applicationId,
            CancellationToken cToken = default)
        {
            // Personal applications have no section access, so creation succeeds without touching
            // the table or the dataset's status.
            if (await IsApplicationPersonalAsync(applicationId, cToken: cToken))
            {
                return OperationResult.Success();
            }

            // Validation and data loading happen in one call; any non-success result is translated
            // below into the matching operation result, and the method stops before anything is
            // saved.
            var checkingTablesResult = await GetDataSetRelatedDataAsync(applicationId, datasetId, cToken);
            if (checkingTablesResult.Status != StatusOperation.Success)
            {
                switch (checkingTablesResult.Status)
                {
                    case StatusOperation.NotFound:
                        return OperationResult.NotFound(checkingTablesResult.Message);
                    // The returned exception is a new instance built from the deconstructed
                    // values, so it carries the same columns and alias but not the caught instance
                    // itself.
                    case StatusOperation.Exception when checkingTablesResult.Exception is TableIsMissingColumnsException exception:
                        {
                            var (missingColumns, dataSetAlias) = exception;
                            return OperationResult.Error(new TableIsMissingColumnsException(missingColumns, dataSetAlias));
                        }
                    case StatusOperation.Exception when checkingTablesResult.Exception is CompositeColumnValuesException compositeColumnValuesException:
                        return OperationResult.Error(compositeColumnValuesException);
                    case StatusOperation.Exception when checkingTablesResult.Exception is MissingValueColumnsException missingValueColumnsException:
                        return OperationResult.Error(missingValueColumnsException);
                    case StatusOperation.Exception when checkingTablesResult.Exception is IsNotValidApplicationForSectionAccessException exception:
                        {
                            var (missingColumns, dataSetAlias) = exception;
                            return OperationResult.Error(new IsNotValidApplicationForSectionAccessException(missingColumns, dataSetAlias));
                        }
                    // A started import is passed through with its message, so the caller sees that
                    // the work continues elsewhere instead of an error.
                    case StatusOperation.ImportOperationStarted:
                        return OperationResult.ImportOperationStart(checkingTablesResult.Message);
                    // Any other non-success status, including failures from the repositories,
                    // becomes an error carrying only its exception; its message is dropped.
                    default:
                        return OperationResult.Error(checkingTablesResult.Exception);
                }
            }

            // Kept before saving so its status can be updated after the relationships are rebuilt.
            var dataSetModel = checkingTablesResult.Result.DataSet;
            // Any failure while saving is reported as an error with its exception; its status and
            // message are not passed on.
            var savingResult = await CreateOrUpdateSectionAccessAsync(checkingTablesResult.Result);
            if (savingResult.Status != StatusOperation.Success)
            {
                return OperationResult.Error(savingResult.Exception);
            }

            try
            {
                // The relationships are rebuilt before the status is set. If rebuilding throws,
                // the table stays saved but the dataset's status is not set to Success, and the
                // exception is returned as an error.
                await RecreateRelationshipsAsync(applicationId, cToken);
                dataSetModel.SectionAccessStatus =
                    new SectionAccessStatusValue<SectionAccessStatus>(SectionAccessStatus.Success);
                await _applicationDataSetRepository.UpdateAsync(dataSetModel, cToken);
            }
            catch (CyclesDetectedException ex)
            {
                return OperationResult.Error(ex);
            }
            catch (ColumnHasAmbiguousRelationshipsException ex)
            {
                return OperationResult.Error(ex);
            }
            catch (Exception ex)
            {
                return OperationResult.Error(ex);
            }
            return OperationResult.Success();
        }

        /// <summary>
        /// Drops the section access table of an application dataset, resets its status to None and
        /// rebuilds the application's relationships. A dataset that cannot be found gives NotFound;
        /// a personal application gives Success without any change.
        /// </summary>
        public async Task<IOperationResult> DeleteAsync(
            int id,
            CancellationToken cToken = default)
        {
            var dataSet = await GetApplicationDataSetAsync(id, cToken);
            if (dataSet == null)
            {
                return OperationResult.NotFound();
            }

            if (await IsApplicationPersonalAsync(dataSet.Application.Id, cToken: cToken))
            {
                return OperationResult.Success();
            }

            string errorMessage;
            try
            {
                // The table is dropped before the status is written. If the update or the rebuild
                // then fails, the table is already gone while the status may still show the
                // earlier value.
                DropSectionAccessTable(dataSet);
                dataSet.SectionAccessStatus =
                    new SectionAccessStatusValue<SectionAccessStatus>(SectionAccessStatus.None);
                await _applicationDataSetRepository.UpdateAsync(dataSet, cToken);
                await RecreateRelationshipsAsync(dataSet.Application.Id, cToken);
                return OperationResult.Success();
            }
            catch (CyclesDetectedException ex)
            {
                return OperationResult.Error(ex);
            }
            catch (ColumnHasAmbiguousRelationshipsException ex)
            {
                return OperationResult.Error(ex);
            }
            catch (Exception ex)
            {
                // Only this generic path is logged. The caller gets a new exception that holds
                // only the message, so the original type and stack trace stay in the log; cycle
                // and ambiguity exceptions above are returned unchanged and not logged.
                _logger.LogError(ex, "Error while deleting Section Access");
                errorMessage = ex.Message;
            }
            return OperationResult.Error(new Exception(errorMessage));
        }

        #endregion

        #region Service

        /// <summary>
        /// Loads everything needed to build or check a section access table: the application
        /// dataset, its fields, the application's model relationships, the table data and, for Pbi
        /// applications, whether its alias is unique. Repository failures come back as errors
        /// carrying the repository's exception.
        /// </summary>
        public async Task<IOperationResult<DataSetRelatedDataDto>> GetDataSetRelatedDataAsync(int applicationId, int dataSetId, CancellationToken cToken)
        {
            // This lookup serves only as an existence and status check; the data used afterwards
            // comes from the application dataset repository, queried with the same id.
            var dataSetOperationResult = await _dataSetRepository.GetByIdAsync(dataSetId, cToken);
            if (dataSetOperationResult.Status != StatusOperation.Success)
            {
                return OperationResult.Error<DataSetRelatedDataDto>(dataSetOperationResult.Exception);
            }
            var dataSetInApplicationOperationResult =
                await _applicationDataSetRepository.GetByIdAsync(dataSetId, cToken);
            if (dataSetInApplicationOperationResult.Status != StatusOperation.Success)
            {
                return OperationResult.Error<DataSetRelatedDataDto>(dataSetInApplicationOperationResult.Exception);
            }
            var datasetModel = dataSetInApplicationOperationResult.Result;

            // A missing or empty table is accepted as valid. The result then holds only DataSet,
            // with fields, relationships, Data and UniqueFieldAlias left unset, and the
            // required-column check is skipped.
            var referenceDataTable = await GetSectionAccessDataSetAsync(datasetModel.File.DatabaseTableName,
                    cToken);
            if (referenceDataTable is null || referenceDataTable.NumberOfRows == 0)
            {
                return OperationResult.Success<DataSetRelatedDataDto>(
                    new DataSetRelatedDataDto()
                    {
                        DataSet = dataSetInApplicationOperationResult.Result
                    });
            }

            //checking columns' presence
            var dataSetFields = (await _dataSetFieldRepository.GetByDataSetIdAsync(dataSetId, cToken)).ToList();
            var missingFields = new List<string>();
            // A required name counts as missing when no field alias equals it ignoring case. With
            // aliases ACCESS, UserId and GROUP, the missing list is USER.EMAIL and OMIT, reported
            // as "USER.EMAIL, OMIT". With no fields at all, every required name is missing.
            for (var i = 0; i < _requiredFieldsNames.Length; i++)
            {
                var isMissedField = dataSetFields.All(x => x.ColumnAlias.ToLower() != _requiredFieldsNames[i].ToLower());
                if (!isMissedField) continue;

                missingFields.Add(_requiredFieldsNames[i]);
            }
            if (0 < missingFields.Count)
            {
                return OperationResult.Error<DataSetRelatedDataDto>(new TableIsMissingColumnsException(string.Join(", ", missingFields),
                    dataSetInApplicationOperationResult.Result.DataSet.Name));
            }

            // Stays null for every application type other than Pbi, so consumers can tell "not
            // checked" from "checked and not unique".
            bool? hasUniqueInAlias = null;
            if (datasetModel.Application.Type == ApplicationType.Pbi)
            {
                hasUniqueInAlias = await _applicationDataSetRepository.HasUniqueWithinApplicationModelAlias(datasetModel
                    .File.WorkspaceId, datasetModel.File.Entity.Id, datasetModel.Application.Alias, cToken);
            }

            // Relationships are fetched by the application id, not the dataset id, so they cover
            // the whole application model.
            return OperationResult.Success<DataSetRelatedDataDto>(
                new DataSetRelatedDataDto()
                {
                    DataSet = datasetModel,
                    DataSetFields = dataSetFields,
                    ModelRelationships = await _modelRelationshipRepository.GetByApplicationIdAsync(applicationId, cToken),
                    Data = referenceDataTable,
                    UniqueFieldAlias = hasUniqueInAlias
                });
        }

        /// <summary>
        /// Runs the same validation as CreateAsync without saving anything, returning the typed
        /// result through its non-generic interface.
        /// </summary>
        public async Task<IOperationResult> CheckDataSetAsync(int datasetId, int applicationId, CancellationToken cToken = default)
        {
            return await GetDataSetRelatedDataAsync(applicationId, datasetId, cToken);
        }

        /// <summary>
        /// Decides whether the user can reach the application's directory as personal. When no user
        /// id is given, the current user is used.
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
            // An application already loaded into the shared container for this id is read from
            // there; otherwise it is loaded from the repository.
            if (_applicationDataContainer.CheckInitialization(applicationId))
            {
                applicationDirectory = _applicationDataContainer.Directory;
            }
            else
            {
                var applicationResult = await _applicationRepository.GetByIdAsync(applicationId, cToken);
                if (applicationResult.Status != StatusOperation.Success)
                {
                    // A failed lookup reports "not personal", so callers continue with normal
                    // section access handling instead of skipping it.
                    return false;
                }

                applicationDirectory = applicationResult.Result.Directory;
            }

            return _accessCheckerFacade.IsDirectoryAccessibleAsPersonal(applicationDirectory, userId);
        }

        #endregion

        #region Support of DatasetPage/DataModelPage

        /// <summary>
        /// Lets a user view transformations only when the section access table yields rows for
        /// them. Personal applications always pass.
        /// </summary>
        public async Task<IOperationResult> CheckAccessToTransformAsync(
            int applicationId,
            string currentUserId = null, CancellationToken cToken = default)
        {
            if (await IsApplicationPersonalAsync(applicationId, currentUserId, cToken))
            {
                return OperationResult.Success();
            }

            // The personal check does not hand back the user id it resolved, so it is resolved
            // again here for the row query.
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
        /// Turns the user's snapshot into dashboard restrictions: full access, denial, omit-only,
        /// or an RLS "in" filter on the related field. Snapshot failures keep both exception and
        /// message.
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
            if (snapshot.IsFullAccess)
            {
                return SectionAccessResult<DashboardRestrictionsSnapshot>.Success(DashboardRestrictionsSnapshot.FullAccess());
            }

            // No matched rows means the user has no entry in the table, and a wildcard omit hides
            // every field; both deny the whole dashboard.
            if (!snapshot.HasMatchedRules || SectionAccessOmitHelper.HasWildcardOmit(snapshot.Omits))
            {
                return SectionAccessResult<DashboardRestrictionsSnapshot>.AccessDenied();
            }

            // Aliases are upper-cased to match the omit patterns, and empty aliases are dropped so
            // they can never match.
            var dashboardFields = fieldsDtos
                .Select(field => field.ColumnAlias?.ToUpper())
                .Where(alias => !string.IsNullOrEmpty(alias))
                .Cast<string>()
                .ToList();
            // One omitted field is enough to deny the whole dashboard; fields are not filtered out
            // one by one here.
            if (snapshot.Omits.Exists(omit =>
                dashboardFields.Exists(field => SectionAccessOmitHelper.IsMatchOmit(field, omit))))
            {
                return SectionAccessResult<DashboardRestrictionsSnapshot>.AccessDenied();
            }

            // Without RLS the omit checks above are the only restriction, and no related field is
            // needed.
            if (!shouldApplyRls)
            {
                return SectionAccessResult<DashboardRestrictionsSnapshot>.Success(DashboardRestrictionsSnapshot.OmitOnly());
            }

            // A missing field id is returned as an error rather than a denial, since it reflects
            // how the method was called, not the user's rights.
            if (!relatedFieldId.HasValue)
            {
                return SectionAccessResult<DashboardRestrictionsSnapshot>.Error(
                    new InvalidOperationException("Related field id is required when RLS should be applied."));
            }

            DataSetField relatedDataSetField;
            try
            {
                // SingleAsync throws when no field or more than one field has this id; either case
                // becomes an error result. The field is loaded before the RLS values are checked.
                relatedDataSetField = await _db.DataSetFields.SingleAsync(x => x.Id == relatedFieldId, cToken);
            }
            catch (Exception ex)
            {
                return SectionAccessResult<DashboardRestrictionsSnapshot>.Error(ex);
            }

            // When every row's RLS value was "*" or empty, no values remain to filter by, so the
            // dashboard is denied.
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

        /// <summary>
        /// Returns the given fields minus those matched by any of the user's omit patterns. Full
        /// access keeps every field, while no matched rules or a wildcard omit leave none.
        /// </summary>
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
                return OperationResult.Success<IEnumerable<DataSetFieldDTO>>(Array.Empty<DataSetFieldDTO>());
            }

            // One field can match several patterns and be added more than once; the Except below
            // handles that.
            var omitDtos = new List<DataSetFieldDTO>();
            foreach (var omit in snapshot.Omits)
            {
                omitDtos.AddRange(fieldsDtos
                    .Where(field => SectionAccessOmitHelper.IsMatchOmit((field.ColumnAlias ?? string.Empty).ToUpper(), omit)));
            }

            // Except yields each remaining element once, by the DTO's equality, so duplicates in
            // the input collapse. The sequence is built lazily and is evaluated when the caller
            // enumerates it.
            return OperationResult.Success<IEnumerable<DataSetFieldDTO>>(fieldsDtos.Except(omitDtos));
        }

        /// <summary>
        /// Removes every relationship with at least one side on a field hidden by an omit pattern,
        /// using the same full-access and denial rules as the field filter.
        /// </summary>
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
                return OperationResult.Success(new List<ModelRelationshipDTO>());
            }

            // A copy is edited so the original list can be iterated safely while items are
            // removed.
            var relationshipDtos = modelRelationshipDtos
                .Select(s => s).ToList();
            foreach (var omit in snapshot.Omits)
            {
                foreach (var rel in modelRelationshipDtos)
                {
                    // First throws when a relationship points to a field that is not in fieldDtos;
                    // that exception is not caught here.
                    var leftFieldAlias = (fieldDtos.First(field => field.Id == rel.LeftFieldId).ColumnAlias ?? string.Empty)
                        .ToUpper();
                    var rightFieldAlias = (fieldDtos.First(field => field.Id == rel.RightFieldId).ColumnAlias ?? string.Empty)
                        .ToUpper();
                    if (!SectionAccessOmitHelper.IsMatchOmit(leftFieldAlias, omit) && !SectionAccessOmitHelper.IsMatchOmit(rightFieldAlias, omit))
                    {
                        continue;
                    }

                    // A relationship already removed for an earlier omit is simply not found
                    // again, so matching several patterns is harmless.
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
            // Personal applications get full access directly; this result is neither looked up in
            // nor stored to the cache.
            if (await IsApplicationPersonalAsync(applicationId, userId, cToken))
            {
                return SectionAccessResult<SectionAccessAccessSnapshot>.Success(SectionAccessAccessSnapshot.FullAccess());
            }

            SectionAccessUserContext userContext;
            string tableVersionToken;
            try
            {
                // Any failure while resolving the user's context or the table's version token
                // becomes an error result before the cache is consulted.
                userContext = await GetSectionAccessUserContextAsync(userId, cToken);
                tableVersionToken = await GetSectionAccessTableVersionTokenAsync(applicationId, cToken);
            }
            catch (Exception ex)
            {
                return SectionAccessResult<SectionAccessAccessSnapshot>.Error(ex);
            }

            // The key holds both the user's context signature and the table version token, so a
            // change to either makes a new key, and the older entry is no longer read and simply
            // expires.
            var cacheKey = BuildSectionAccessSnapshotCacheKey(
                applicationId,
                userId,
                userContext.SignatureHash,
                tableVersionToken);
            // A null stored under the key is treated as a miss, and the snapshot is built again.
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

            // The rows are the ones GetAccessTableDataAsync returns for this user context; they
            // are reduced here to full access, no matched rules, or omits plus RLS values.
            var snapshot = BuildSectionAccessSnapshot(sectionAccessTableData.Result.QueryData.QueryResult.Values);
            // Each result is cached for the configured lifetime, from the moment it is built.
            _memoryCache.Set(
                cacheKey,
                snapshot,
                new MemoryCacheEntryOptions().SetAbsoluteExpiration(_snapshotCacheTtl));
            return SectionAccessResult<SectionAccessAccessSnapshot>.Success(snapshot);
        }

        /// <summary>
        /// Reduces the user's access rows to one snapshot. Column positions come from the index
        /// constants, and each row is read through GetAccessRowValue.
        /// </summary>
        private static SectionAccessAccessSnapshot BuildSectionAccessSnapshot(IEnumerable<string[]> accessRows)
        {
            var accessValues = accessRows.ToList();
            // No rows means no rule matched the user; callers treat this as denial.
            if (accessValues.Count == 0)
            {
                return SectionAccessAccessSnapshot.WithoutMatchedRules();
            }

            // The ADMIN comparison is ordinal and case-sensitive, so "admin" does not grant full
            // access. One ADMIN row is enough, whatever the other rows say.
            if (accessValues.Any(value =>
                    string.Equals(GetAccessRowValue(value, ACCESS_INDEX), "ADMIN",
                        StringComparison.Ordinal)))
            {
                return SectionAccessAccessSnapshot.FullAccess();
            }

            // Every non-empty omit value is kept, duplicates included. For example, rows with
            // omits "SALES" and "" give the list ["SALES"].
            var omits = accessValues
                .Select(value => GetAccessRowValue(value, OMIT_INDEX))
                .Where(value => !string.IsNullOrEmpty(value))
                .ToList();
            // "*" and empty RLS values add nothing: rows with "DE", "*" and "FR" give ["DE",
            // "FR"]. Rows holding only "*" leave the list empty, which denies RLS dashboards.
            var rlsValues = accessValues
                .Select(value => GetAccessRowValue(value, RLS_INDEX))
                .Where(value => value is not ("*" or ""))
                .ToList();

            return SectionAccessAccessSnapshot.Restricted(omits, rlsValues);
        }

        /// <summary>
        /// Builds a single filter group with one "in" filter on the related field. Duplicate values
        /// are removed in their first-seen order, so ["DE", "FR", "DE"] gives ["DE", "FR"].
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
    }
}
