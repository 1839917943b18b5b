// ModelService.Current.cs: the current members of ModelService gathered in one file.
// ModelService.cs, .2.cs and .3.cs mix the current constructor/members with methods of another code line
// (shapes, DbSets and helpers that exist nowhere), so they are kept out (see ZaldeTec.csproj); their current
// members are copied here as they stand: the fields, constructor, model-state and model-table helpers
// (ModelService.cs), GetApplicationModelAsync (.3.cs), CheckIfAnyDataSetReadableAsync and
// BindDuplicatedDataSetToApplicationAsync (.2.cs); GetSectionAccessTableRelationshipAsync and
// GetModelConnectionCompatibilityIndexAsync come from the older full copy ModelService.8.cs.
// Mends to today's shapes: table fields are ApplicationModelTableField FiledId/ColumnName/ColumnAlias (no Sum/IsDimension),
// the section access table is read by its Id and Fields, a DWH data set is told by IDwhService.UseDwh, the rights checks of
// the compatibility index go through IAccessCheckerFacade (.8.cs used the older IResourceService), and its many-to-many
// mode is a null ModelRelationshipType (the enum has no such member).

#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Hangfire;
using Hangfire.Server;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZaldeTec.ApiControllers.DataSets;
using ZaldeTec.ApiControllers.Models;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.DataHandlers;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using Directory = ZaldeTec.Database.Entities.Directory;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Models;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs;
using ZaldeTec.DTOs.ModelDTOs;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.AppModels;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Mediators;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.QueryBuilders;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.RepositoryModel.SectionAccess;
using ZaldeTec.SelectionStrategies;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Etl;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.AppModels;
using ZaldeTec.Services.Interfaces.AppModels.DataSetReplacers;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.Model;
using ZaldeTec.ViewModels.Relations;
using ZaldeTec.Database.Entities.ModelRelationships;
using ZaldeTec.Core.Enums.LoggableActions;

#endregion

namespace ZaldeTec.Services {
  public sealed partial class ModelService {
    private readonly ZaldeTecDatabaseContext _db;
    private readonly ILogger<ModelService> _logger;
    private readonly IDataHandlersService _dataHandlersService;
    private readonly IQueryDataService _queryDataService;
    private readonly IStringLocalizer<ModelsApiController> _modelsLocalizer;
    private readonly IStringLocalizer<SharedResource> _localizer;
    private readonly IApplicationRepository _appRepo;
    private readonly IRestrictionsService _restrictionsService;
    private readonly ISectionAccessTablesService _sectionAccessTablesService;
    private readonly IDeterminableRelationshipTypeInModel _definableRelationshipTypeInModel;
    private readonly IAuditService _auditService;
    private readonly IAccessCheckerFacade _accessCheckerFacade;
    private readonly IDwhService _dwhService;
    private readonly ITransactionManager<ZaldeTecDatabaseContext> _transactionManager;
    private readonly DatabaseSettings _databaseSettings;
    private readonly IEtlTransformationsService _etlTransformationsService;
    private readonly IStringLocalizer<DataSetsApiController> _dataSetLocalizer;
    private readonly IPublisherFactory _publisherFactory;
    private readonly IDataSetReplacerFactory _dataSetReplacersFactory;
    private readonly IUsersService _usersService;
    private readonly IApplicationDataContainer _applicationDataContainer;
    private readonly ISelectionStrategy<IInvalidRelationshipSearchable, RelationshipTypeUsedInModel> _invalidRelationshipsFindersSelector;
    private readonly ITraceEventsLogger<TraceEventsLog> _traceEventsLogger;

    public ModelService(ZaldeTecDatabaseContext db, ILogger<ModelService> logger,
      IDataSetsService dataSetsService, IDataHandlersService dataHandlersService, IQueryDataService queryDataService,
      IStringLocalizer<ModelsApiController> modelsLocalizer,
      IStringLocalizer<SharedResource> localizer,
      IApplicationRepository appRepo, IRestrictionsService restrictionsService, ISectionAccessTablesService sectionAccessTablesService,
      IDeterminableRelationshipTypeInModel definableRelationshipTypeInModel,
      IAuditService auditService,
      IAccessCheckerFacade accessCheckerFacade, ITransactionManager<ZaldeTecDatabaseContext> transactionManager,
      IOptions<DatabaseSettings> databaseSettings, IDwhService dwhService, IEtlTransformationsService etlTransformationsService,
      IStringLocalizer<DataSetsApiController> dataSetLocalizer, IPublisherFactory publisherFactory, IDataSetReplacerFactory dataSetReplacersFactory,
      IUsersService usersService, IApplicationDataContainer applicationDataContainer,
      ISelectionStrategy<IInvalidRelationshipSearchable, RelationshipTypeUsedInModel> invalidRelationshipsFindersSelector,
      ITraceEventsLogger<TraceEventsLog> traceEventsLogger) {
      _db = db;
      _logger = logger;
      _dataHandlersService = dataHandlersService;
      _queryDataService = queryDataService;
      _modelsLocalizer = modelsLocalizer;
      _localizer = localizer;
      _appRepo = appRepo;
      _restrictionsService = restrictionsService;
      _sectionAccessTablesService = sectionAccessTablesService;
      _definableRelationshipTypeInModel = definableRelationshipTypeInModel;
      _auditService = auditService;
      _accessCheckerFacade = accessCheckerFacade;
      _transactionManager = transactionManager;
      _databaseSettings = databaseSettings.Value;
      _dwhService = dwhService;
      _etlTransformationsService = etlTransformationsService;
      _dataSetLocalizer = dataSetLocalizer;
      _publisherFactory = publisherFactory;
      _dataSetReplacersFactory = dataSetReplacersFactory;
      _usersService = usersService;
      _applicationDataContainer = applicationDataContainer;
      _invalidRelationshipsFindersSelector = invalidRelationshipsFindersSelector;
      _traceEventsLogger = traceEventsLogger;
    }

    public async Task<IOperationResult<ModelStateDTO>> GetModelInfoAsync(Guid applicationId, CancellationToken cToken = default) {
      // The state is read from the data container, so it is first filled for the requested application.
      var app = await _appRepo.GetAppOrDefaultAsync(applicationId, cToken);
      if (app is null)
        return OperationResult.NotFound<ModelStateDTO>(new ApplicationNotFoundException(applicationId));
      await _applicationDataContainer.InitializeAsync(app.Id, cToken);
      var modelStateDto = await GetModelStateAsync(cToken);
      return new OperationResult<ModelStateDTO>(modelStateDto);
    }

    /// <summary>
    /// Validation errors other than TokenMissingException are logged and reported as an invalid
    /// model, so the caller still gets a state instead of a failure. The application id and
    /// relationship type come from _applicationDataContainer, not from a parameter.
    /// </summary>
    private async Task<ModelStateDTO> GetModelStateAsync(CancellationToken cToken = default) {
      var relationshipSearcher = _invalidRelationshipsFindersSelector.Get(_applicationDataContainer.UsedRelationshipType);

      // Starts false so that any swallowed error yields an invalid state rather than a valid one.
      bool isValid = false;
      try {
        isValid = await relationshipSearcher.CheckIsAllRelationshipsValidAsync(_applicationDataContainer.Application.Value.Id, cToken);
      } catch (TokenMissingException) {
        // A missing token must reach the caller, so it is rethrown before the catch-all logs and
        // swallows everything else.
        throw;
      } catch (Exception ex) {
        _logger.LogError(ex, "An error occured while validating model relationship");
      }

      return new ModelStateDTO(isValid);
    }


    /// <summary>
    /// There are three paths. Direct data sets on a non-warehouse source are built from their own
    /// QueryString. Calendar data sets return their QueryString verbatim. Everything else gets the
    /// warehouse base query. Throws ArgumentNullException when the data set or its DataSource is
    /// null.
    /// </summary>
    private async Task<string> GetBaseQueryAsync(DataSet dataSet, CancellationToken cToken) {
      ArgumentNullException.ThrowIfNull(dataSet);
      ArgumentNullException.ThrowIfNull(dataSet.DataSource);

      var databaseSourceHandler = _dataHandlersService.GetDatabaseSourceHandler(dataSet, false);
      if (dataSet.IsDirect && databaseSourceHandler.DataSourceCategory != DataSourceCategory.DWH) {
        var dataSetTransformations = await _etlTransformationsService.GetTransformationsAsync(dataSet.Id, cToken);
        // First throws InvalidOperationException if the data set has no QueryString parameter.
        var queryStringParameter = dataSet.Parameters.First(f => f.Name == "QueryString");

        // Without transformations, the stored query is only wrapped to select the data set's own
        // field column names.
        if (dataSetTransformations.Count == 0) {
          string[] fieldsNames = dataSet.Fields.Select(s => s.ColumnName).ToArray();
          return databaseSourceHandler.ConstructQueryWithColumnNames(queryStringParameter.Value, fieldsNames);
        }

        // Transformations are built against the field metadata read from the raw QueryString
        // result, not against dataSet.Fields.
        var dataSetFields = (await _queryDataService.GetQueryResultAsync(dataSet, new ZaldeTec.QueryBuilders.QueryBuilder(databaseSourceHandler, queryStringParameter.Value), 1, false, false, cToken))
          .QueryData
          .FieldData
          .Select(s => new DataSetFieldViewModel {
            FieldType = s.FieldType,
            ColumnName = s.ColumnName,
            ColumnAlias = s.ColumnAlias,
            DataType = s.DataType
          }).ToList();

        var finalQuery = await databaseSourceHandler.ConstructQueryByTransformations(new ZaldeTec.QueryBuilders.QueryBuilder(databaseSourceHandler, queryStringParameter.Value), dataSet.DataSource, dataSetFields, dataSetTransformations, cToken: cToken);
        return finalQuery.ToString();
      }

      // This comes after the direct branch, so a direct calendar data set on a non-warehouse
      // source takes the direct path instead.
      if (dataSet.Type == EtlTableType.Calendar) {
        return dataSet.Parameters.First(f => f.Name == "QueryString").Value;
      }

      var dataWarehouseHandler = _dataHandlersService.GetDefaultDataWarehouseHandler();
      var query = (await dataWarehouseHandler.ConstructDataWarehouseBaseQueryAsync(dataSet, cToken)).ToString();
      return query;
    }

        /// <summary>
        /// Builds the data model of one application: not found, access denied, or the model with
        /// its tables and query-builder flags.
        /// </summary>
        public async Task<IOperationResult<ApplicationModel>> GetApplicationModelAsync(int applicationId, CancellationToken cToken = default)
        {
            Application? application;
            string? currentUserId;
            ApplicationDataSet[] dataSets;
            bool? isDwh = null;
            int? dataSourceId = null;
            bool? canUsedNewQueryBuilder = null;

            using (_traceEventsLogger.DeriveTraceEventsLogScope("Load application model context"))
            {
                application = await _db.Applications
                    .AsNoTracking()
                    .Include(x => x.Directory)
                    .FirstOrDefaultAsync(x => x.Id == applicationId, cToken);

                if (application == null)
                {
                    return OperationResult.NotFound<ApplicationModel>(new Exception(_localizer["ApplicationIsNotFound"]));
                }

                // Runs only for an application that exists, and before the access check.
                await _applicationDataContainer.InitializeAsync(applicationId, cToken);
            }

            using (_traceEventsLogger.DeriveTraceEventsLogScope("Check model access"))
            {
                currentUserId = await _usersService.GetCurrentUserIdAsync(cToken);
                // Existence is checked first, so an unknown id reports NotFound rather than
                // AccessDenied.
                if (!await IsModelAccessibleAsync(application, currentUserId, cToken))
                {
                    return OperationResult.AccessDenied<ApplicationModel>();
                }
            }

            using (_traceEventsLogger.DeriveTraceEventsLogScope("Load model datasets"))
            {
                dataSets = await _db.ApplicationDataSets
                    .Where(ads => ads.ApplicationId == applicationId)
                    .Include(ads => ads.DataSet).ThenInclude(ds => ds.Fields)
                    .Include(ads => ads.DataSet).ThenInclude(ds => ds.Parameters)
                    .Include(ads => ads.DataSet).ThenInclude(ds => ds.DataSource)
                    .AsNoTracking()
                    .ToArrayAsync(cToken);

                var sectionAccessResult = await _sectionAccessTablesService.GetAsync(applicationId, cToken);
                if (sectionAccessResult.IsSuccess)
                {
                    // A readable section-access setup forces DWH mode; isDwh then stays true
                    // below, while canUsedNewQueryBuilder is re-derived when datasets exist.
                    isDwh = canUsedNewQueryBuilder = true;
                }

                // With no datasets, IsDwh and DataSourceId stay null unless section access set
                // them.
                if (dataSets.Length > 0)
                {
                    // Only computed when section access did not already decide it; a single DWH
                    // dataset makes the whole model DWH.
                    isDwh ??= dataSets.Any(x => _dwhService.UseDwh(x.DataSet));
                    if (isDwh is false)
                    {
                        try
                        {
                            // The source is taken from the first dataset alone; any exception
                            // while reading it becomes an Error result instead of propagating.
                            dataSourceId = dataSets[0].DataSet.DataSourceId;
                        }
                        catch (Exception ex)
                        {
                            return OperationResult.Error<ApplicationModel>(ex);
                        }
                    }
                    else
                    {
                        // Overwrites the true set from section access; a null IsDirect counts as
                        // not direct.
                        canUsedNewQueryBuilder = dataSets.All(x => x.DataSet.IsDirect is not true);
                    }
                }
            }

            using (_traceEventsLogger.DeriveTraceEventsLogScope("Build application model"))
            {
                var model = new ApplicationModel
                {
                    AccessModifiers = await GetAccessModifiersAsync(dataSets, application, currentUserId, cToken),
                    Tables = await GetApplicationModelTablesAsync(dataSets, application, currentUserId, cToken),
                    IsDwh = isDwh,
                    DataSourceId = dataSourceId,
                    UsedNewQueryBuilder = application.UsedNewQueryBuilder,
                    AllDataSetsIsNotDirect = canUsedNewQueryBuilder,
                    RelationshipType = await _definableRelationshipTypeInModel.DetermineRelationshipTypeUsedInModelAsync(applicationId, cToken)
                };

                return OperationResult.Success(model);
            }
        }

    /// <summary>
    /// Admins pass regardless of the other checks, since &amp;&amp; binds tighter than ||. Everyone
    /// else needs Read on both the application and its model. A third check, personal accessibility
    /// of the directory, applies only when the directory type is Personal; any other directory type
    /// passes it.
    /// </summary>
    private async Task<bool> IsModelAccessibleAsync(Application application, string userId, CancellationToken cToken = default) {
      bool isApplicationAccessible = await _accessCheckerFacade.WithUser(userId).CheckAsync<Application, int>(application.Id, AllowOperationType.Read, cToken);
      bool isModelAccessible = await _accessCheckerFacade.WithUser(userId).CheckAsync<ModelApplication, int>(application.Id, AllowOperationType.Read, cToken);
      var isInPersonalDirectory = application.Directory.DirectoryType != DirectoryType.Personal
                                  || await _accessCheckerFacade.WithUser(userId).IsDirectoryAccessibleAsPersonal(application.Directory);

      return isApplicationAccessible && isModelAccessible && isInPersonalDirectory || _usersService.IsUserAdmin();
    }

    /// <summary>
    /// An empty string means no operations on that child. Link and mapData depend only on personal
    /// directory accessibility. RLS also requires CheckIfAnyDataSetReadableAsync to return true.
    /// </summary>
    private async Task<ResourceModifierViewModel> GetAccessModifiersAsync(ApplicationDataSet[] relatedDataSets, Application application, string userId, CancellationToken cToken = default) {
      bool hasAnyDataSet = await CheckIfAnyDataSetReadableAsync(relatedDataSets, userId, cToken);
      bool isDirectoryAccessibleAsPersonal = await _accessCheckerFacade.WithUser(userId).IsDirectoryAccessibleAsPersonal(application.Directory);

      var resourceModifiers = new ResourceModifierViewModel {
        Self = await _accessCheckerFacade.GetAccessOperationsStringAsync<Application, int>(application.Id, cToken),
        Children = new Dictionary<string, string>() {
          { "link", isDirectoryAccessibleAsPersonal ? "CRUD" : string.Empty },
          { "mapData", isDirectoryAccessibleAsPersonal ? "RU" : string.Empty },
          { "RLS", isDirectoryAccessibleAsPersonal && hasAnyDataSet ? "RU" : string.Empty },
        },
      };
      return resourceModifiers;
    }

    private async Task<List<ApplicationModelTable>> GetApplicationModelTablesAsync(IEnumerable<ApplicationDataSet> relatedDataSets, Application application, string userId, CancellationToken cToken = default) {
      var tables = new List<ApplicationModelTable>();

      // Computed once per model. When false, CheckDataSetAsync is never called and every table
      // reports IsToSacPossible false.
      bool toSacCheck = (await _sectionAccessTablesService.CheckAccessToTransformAsync(application.Id, null, cToken)).IsSuccess;
      var getSectionAccessTableOperation = await _sectionAccessTablesService.GetAsync(application.Id, cToken);
      bool isInPersonalDirectory = application.Directory.IsAccessibleAsPersonal(userId);
      bool updateOnModel = await _accessCheckerFacade.CheckAsync<ModelApplication, int>(application.Id, AllowOperationType.Update, cToken);

      foreach (var res in relatedDataSets) {
        var flags = await GetTableFlagsAsync(res, application, userId, toSacCheck, cToken);
        var calendarData = GetTableCalendarData(res, flags.IsCalendar);

        // When a section access table exists, omits come from the section access service.
        // Otherwise they come from the restrictions service, keyed by the application's ExternalId
        // and matched on field Id. Either way res.DataSet.Fields is replaced in memory, and the
        // table built below uses that replaced list.
        if (getSectionAccessTableOperation.IsSuccess) {
          var fields = res.DataSet.Fields.Select(s => new DataSetFieldDTO(s.Id, res.DataSet.Id, s.ColumnName, s.ColumnAlias, s.DataType, res.DataSet.Name, res.DataSet.Type, res.DataSet.DataSourceId)).ToList();
          var fieldsWithoutOmits = await _sectionAccessTablesService.RemoveOmitFieldsForUserAsync(userId, application.Id, fields, cToken);
          // Any status other than Success aborts the whole model with a localized error
          // instead of skipping this table.
          if (fieldsWithoutOmits.Status != StatusOperation.Success) {
            throw new Exception(_localizer["ErrorGettingOmits"].ToString());
          }

          res.DataSet.Fields = res.DataSet.Fields
            .Where(w => false == fieldsWithoutOmits.Result.Any(a => a.ColumnName == w.ColumnName && a.ColumnAlias == w.ColumnAlias))
            .ToList();
        } else {
          var omitIds = await _restrictionsService.GetOmitFieldsIdsAsync(res.DataSetId, application.ExternalId, cToken);
          res.DataSet.Fields = res.DataSet.Fields.Where(v => omitIds.All(c => c != v.Id)).ToList();
        }

        // A hidden table (unreadable data set) keeps its position and size on the canvas but loses
        // its name and fields.
        tables.Add(new ApplicationModelTable() {
          Id = res.DataSet.Id,
          Name = flags.IsHidden ? string.Empty : NamingHelper.GetDataSetDisplayName(res.DataSet),
          X = res.X,
          Y = res.Y,
          Width = res.Width,
          Height = res.Height,
          Fields = flags.IsHidden ? Array.Empty<ApplicationModelTableField>() : res.DataSet.Fields.Select(f => new ApplicationModelTableField() {
            FiledId = f.Id,
            FieldType = f.FieldType,
            ColumnName = f.ColumnName,
            ColumnAlias = f.ColumnAlias,
            DataType = f.DataType,
          }).ToArray(),
          CalendarType = calendarData.Type,
          CalendarMinDate = calendarData.MinDate,
          CalendarMaxDate = calendarData.MaxDate,
          CalendarFieldId = calendarData.FieldId,
          Parameters = res.DataSet.Parameters.PrepareParametersForResponse(_dataHandlersService, res.DataSet.DataSource.DataSourceType),
          CanUpdate = flags.CanUpdate,
          CanDuplicate = flags.CanDuplicate,
          CanDelete = isInPersonalDirectory || updateOnModel,
          CanReplace = updateOnModel && flags.IsCalendar == false,
          CanReadDataSource = flags.CanReadDataSource,
          IsHidden = flags.IsHidden,
          IsCalendar = flags.IsCalendar,
          IsSchedulePossible = flags.IsSchedulePossible,
          IsToSacPossible = flags.IsToSacPossible,
          IsDirect = res.DataSet.IsDirect
        });
      }

      // The section access table is appended last, only when a section access table exists and the
      // user has Update on the application.
      if (await _accessCheckerFacade.CheckAsync<Application, int>(application.Id, AllowOperationType.Update, cToken) && getSectionAccessTableOperation.IsSuccess) {
        var sacModel = await GetSectionAccessTableModelAsync(getSectionAccessTableOperation.Result, isInPersonalDirectory, cToken);
        tables.Add(sacModel);
      }

      return tables;
    }

    /// <summary>
    /// Shown at a fixed position (50, 150) and size (300 × 200). It can never be deleted,
    /// duplicated or replaced. Its read and update rights come from checks on its own data set.
    /// </summary>
    private async Task<ApplicationModelTable> GetSectionAccessTableModelAsync(SectionAccessTableRepositoryModel sectionAccessTable, bool isInPersonalDirectory, CancellationToken cToken = default) {
      return await Task.Run(() => new ApplicationModelTable() {
        Id = sectionAccessTable.Id,
        X = 50,
        Y = 150,
        Height = 200,
        Width = 300,
        Name = _localizer["SectionAccessName"],
        CalendarType = null,
        CalendarMinDate = null,
        CalendarMaxDate = null,
        CalendarFieldId = null,
        CanUpdate = _accessCheckerFacade.CheckAsync<DataSet, int>(sectionAccessTable.Id, AllowOperationType.Update, cToken).Result,
        CanDelete = false,
        CanDuplicate = false,
        CanReplace = false,
        CanReadDataSource = _accessCheckerFacade.CheckAsync<DataSet, int>(sectionAccessTable.Id, AllowOperationType.Read, cToken).Result,
        IsHidden = false,
        IsCalendar = false,
        IsSchedulePossible = false,
        IsToSacPossible = false,
        IsDirect = false,
        Fields = sectionAccessTable.Fields.Select(s => new ApplicationModelTableField() {
          FiledId = s.Id,
          FieldType = DataSetFieldType.Column,
          ColumnName = s.ColumnName,
          ColumnAlias = s.ColumnAlias,
          DataType = s.DataType,
        }).ToArray(),
      }, cToken);
    }


    /// <summary>
    /// Calendar tables skip the per-data-set checks, so they are never hidden and keep
    /// CanReadDataSource true. Their update right comes only from Update on the model. Other tables
    /// need Read and Update on the data set plus Read on its data source. In both cases the final
    /// CanUpdate also requires a personal directory.
    /// </summary>
    private async Task<ApplicationModelTableFlags> GetTableFlagsAsync(ApplicationDataSet res, Application application, string userId, bool toSacCheck, CancellationToken cToken = default) {
      var isCalendar = res.DataSet.Type == EtlTableType.Calendar;
      var canReadDataSet = true;
      var canReadDataSource = true;
      var canDuplicate = false;
      var isSchedulePossible = false;
      var isToSacPossible = false;
      var canUpdate = isCalendar
                      && await _accessCheckerFacade.WithUser(userId).CheckAsync<ModelApplication, int>(application.Id, AllowOperationType.Update, cToken);

      if (false == isCalendar) {
        canReadDataSet = await _accessCheckerFacade.WithUser(userId).CheckAsync<DataSet, int>(res.DataSet.Id, AllowOperationType.Read, cToken);
        var canUpdateDataSet = await _accessCheckerFacade.WithUser(userId).CheckAsync<DataSet, int>(res.DataSet.Id, AllowOperationType.Update, cToken);
        canReadDataSource = await _accessCheckerFacade.WithUser(userId).CheckAsync<DataSource, int>(res.DataSet.DataSourceId, AllowOperationType.Read, cToken);
        canUpdate = canReadDataSet && canUpdateDataSet && canReadDataSource;
        canDuplicate = await _accessCheckerFacade.WithUser(userId).CheckAsync<DataSet, int>(res.DataSet.Id, AllowOperationType.Duplicate, cToken);

        // Perform this check only if the data set can be updated.
        if (canUpdate) {
          isSchedulePossible = await res.DataSet.CheckSchedulePossibleAsync(_db, cToken);
        }

        // IsToSacPossible is true only when CheckDataSetAsync returns Success; any other
        // status leaves it false.
        if (toSacCheck) {
          var toSacCheckResult = await _sectionAccessTablesService.CheckDataSetAsync(res.DataSetId, application.Id, cToken);
          isToSacPossible = toSacCheckResult.Status == StatusOperation.Success;
        }
      }

      var tableFlags = new ApplicationModelTableFlags() {
        IsCalendar = isCalendar,
        IsHidden = canReadDataSet == false,
        CanReadDataSource = canReadDataSource,
        CanUpdate = canUpdate && application.Directory.IsPersonal(),
        CanDuplicate = canDuplicate,
        IsSchedulePossible = isSchedulePossible,
        IsToSacPossible = isToSacPossible,
      };
      return tableFlags;
    }

    /// <summary>
    /// A FieldId parameter that parses as an integer makes the calendar a field calendar; one that is missing
    /// or not an integer makes it manual. For example, "12" gives FieldId 12 and Type "field",
    /// while "abc" gives null and "manual". Type is null for non-calendar tables. SingleOrDefault
    /// throws if a parameter name occurs more than once. MinDate and MaxDate are passed through as
    /// raw strings.
    /// </summary>
    private static ApplicationModelTableCalendarData GetTableCalendarData(ApplicationDataSet res, bool isCalendar) {
      var dsParams = res.DataSet.Parameters;
      int? unvalidatedFieldId = int.TryParse(dsParams?.SingleOrDefault(p => p.Name == "FieldId")?.Value, out int fieldId) ? (int?)fieldId : null;
      return new ApplicationModelTableCalendarData() {
        MinDate = dsParams?.SingleOrDefault(p => p.Name == "MinDate")?.Value,
        MaxDate = dsParams?.SingleOrDefault(p => p.Name == "MaxDate")?.Value,
        FieldId = unvalidatedFieldId,
        Type = isCalendar ? (unvalidatedFieldId == null ? CalendarType.Manual : CalendarType.Field).ToString().ToLower() : null,
      };
    }

    /// <summary>
    /// For calendars, a personal directory alone is enough. For other data sets, a personal
    /// directory is required, and the &amp;&amp; chain stops at the first failed check, so later
    /// checks are skipped.
    /// </summary>
    private async Task<bool> GetCanUpdateFlagAsync(bool isCalendar, Application application, ApplicationDataSet res, string userId, CancellationToken cToken = default) {
      if (isCalendar) {
        return application.Directory.DirectoryType == DirectoryType.Personal
               || await _accessCheckerFacade.WithUser(userId).CheckAsync<ModelApplication, int>(application.Id, AllowOperationType.Update, cToken);
      }

      return application.Directory.DirectoryType == DirectoryType.Personal
             && await _accessCheckerFacade.WithUser(userId).CheckAsync<DataSet, int>(res.DataSet.Id, AllowOperationType.Update, cToken)
             && await _accessCheckerFacade.WithUser(userId).CheckAsync<DataSet, int>(res.DataSet.Id, AllowOperationType.Read, cToken) // recheck R after U operation
             && await _accessCheckerFacade.WithUser(userId).CheckAsync<DataSource, int>(res.DataSet.DataSourceId, AllowOperationType.Read, cToken);
    }

        /// <summary>
        /// Stops at the first data set the user can read, running one access check at a time. An
        /// empty sequence gives false.
        /// </summary>
        private async Task<bool> CheckIfAnyDataSetReadableAsync(
            IEnumerable<ApplicationDataSet> dataSets
          , string userId, CancellationToken cToken = default)
        {
            foreach (var d in dataSets)
                if (await _accessCheckerFacade
                           .WithUser(userId)
                           .CheckAsync<DataSet, int>(d.DataSet.Id, AllowOperationType.Read, cToken))
                    return true;

            return false;
        }

        /// <summary>
        /// Привязка дубликата набора данных к приложению
        /// </summary>
        public async Task BindDuplicatedDataSetToApplicationAsync(
            Guid? applicationId
            , DataSet originalDataSet
            , DataSet duplicatedDataSet)
        {
            // Null data sets throw even when no application binding is requested.
            ArgumentNullException.ThrowIfNull(originalDataSet);
            ArgumentNullException.ThrowIfNull(duplicatedDataSet);

            // если набор данных не предполагает
            // привязку к приложению
            if (applicationId is null)
                return;

            // Matched by ExternalId. The query is not AsNoTracking, so changes to this entity are
            // saved by the final SaveChangesAsync.
            var application = await _db.Applications
                                       .FirstOrDefaultAsync(x => x.ExternalId == applicationId.Value);

            if (application == null)
            {
                // The audit record is written before the exception, so the failure is logged with
                // the duplicate's name and id.
                await _auditService.AddEventAuditRecordAsync(
                    LoggableAction.Duplicate
                    , "dataSet"
                    , duplicatedDataSet.Name
                    , ((EtlTable)duplicatedDataSet).Id
                    , "Failed"
                    , "Application is not found");

                throw new EntityException(_localizer["ApplicationIsNotFound"]);
            }

            // получение данных по источнику данных
            var targetDataSource = await _db.DataSources
                                            .FirstOrDefaultAsync(x => x.Id == duplicatedDataSet.DataSourceId);

            // если присутствует DS с Id = 0 (дефолтное значение),
            // то мы устанавливаем id DS
            if (application.DatasourceId == 0)
            {
                // A DatasourceId of 0 is treated as unset. DWH duplicates bind the application to
                // the first DWH-category source, and other duplicates bind it to the duplicate's
                // own source.
                application.DatasourceId = _dwhService.UseDwh(duplicatedDataSet)
                    ? (await _db.DataSources
                                                             .FirstAsync(x => x.Category == DataSourceCategory.DWH)).Id
                    : targetDataSource.Id;
                _db.Applications.Update(application);
            }
            // иначе если id app (DS) не являяется id нового DS,
            // то возникает ошибка, так как app может работать только с одним DS
            else if (application.DatasourceId != targetDataSource.Id)
            {
                // A DWH duplicate switches the application to the DWH source without checking the
                // data sets already bound to it.
                if (_dwhService.UseDwh(duplicatedDataSet))
                {
                    application.DatasourceId = (await _db.DataSources.FirstAsync(x => x.Category == DataSourceCategory.DWH)).Id;
                }
                else
                {
                    // A non-DWH source change is allowed only while the application has no data
                    // sets at all.
                    if (await _db.ApplicationDataSets.Where(x => x.ApplicationId == application.Id).AnyAsync())
                    {
                        throw new EntityException(_dataSetLocalizer["AppAlreadyHasDatasetsFromDifferentDataSource"].Value);
                    }
                    application.DatasourceId = targetDataSource.Id;
                    _db.Applications.Update(application);
                }
            }

            // получение информации о распределении наборов
            var placement = await _db.ApplicationDataSets
                                     .FirstOrDefaultAsync(x => x.ApplicationId == application.Id
                                                            && x.DataSetId
                                                            == ((EtlTable)originalDataSet).Id)
                         ?? throw new InvalidOperationException($"Not found relationship data set " +
                                                 $"(id: {((EtlTable)originalDataSet).Id}) to application " +
                                                 $"(id: {application.ExternalId}).");

            // добавление целевого набора к приложению
            var relationship = new ApplicationDataSet
            {
                ApplicationId = application.Id
              , DataSetId = ((EtlTable)duplicatedDataSet).Id
              , Width = placement.Width
              , Height = placement.Height
            };
            await _db.AddAsync(relationship);

            // Adds the application–source link only if it is missing. The link uses the
            // duplicate's source even when the application was switched to the DWH source.
            var appDataSource = await _db.ApplicationDataSources.FirstOrDefaultAsync(x =>
                x.ApplicationId == application.Id
                && x.DataSourceId == targetDataSource.Id);

            if (appDataSource == null)
            {
                appDataSource = new ApplicationDataSource
                {
                    ApplicationId = application.Id
                    ,
                    DataSourceId = targetDataSource.Id
                };
                await _db.AddAsync(appDataSource);
            }

            // One save persists the application change, the new data set binding and the source
            // link together.
            await _db.SaveChangesAsync();
        }

    public async Task<ModelRelationshipViewModel?> GetSectionAccessTableRelationshipAsync(int applicationId, CancellationToken cToken = default)
    {
        // Returns null without Update rights, without a section access table, or when that table
        // has no relationship.
        if (!await _accessCheckerFacade.CheckAsync<Application, int>(applicationId, AllowOperationType.Update, cToken: cToken))
        {
            return null;
        }

        var sectionAccessTableOperation = await _sectionAccessTablesService.GetAsync(applicationId, cToken);
        if (sectionAccessTableOperation.Status != StatusOperation.Success)
        {
            return null;
        }

        var sectionAccessTable = sectionAccessTableOperation.Result;
        var relationship = sectionAccessTable.Relationship;
        if (relationship == null)
        {
            return null;
        }
        
        
        // The section access table goes on the side named by ReductionFieldPosition. Any value
        // other than Left puts it on the right. DataSetId! throws InvalidOperationException when
        // the relationship has no dataset.
        return relationship.ReductionFieldPosition != ReductionFieldPosition.Left ?
            new ModelRelationshipViewModel() 
            { 
                Id = relationship.Id,
                
                RightDatasetId = sectionAccessTable.Id,
                RightFieldId = relationship.ReductionFieldId,

                LeftDatasetId = relationship.DataSetId!.Value,
                LeftFieldId = relationship.RelatedFieldId,

                IsSac = true
            }
            : new ModelRelationshipViewModel() 
            { 
                Id =  relationship.Id,
                
                LeftDatasetId = sectionAccessTable.Id,
                LeftFieldId = relationship.ReductionFieldId,

                RightDatasetId = relationship.DataSetId!.Value,
                RightFieldId = relationship.RelatedFieldId,

                IsSac = true,
            };
    }

    public async Task<IOperationResult<CompatibilityIndexViewModel>> GetModelConnectionCompatibilityIndexAsync(int relationshipId, Guid applicationId, string userId, CancellationToken cToken)
    {
        // The lookup uses the public ExternalId. The rights checks below use the relationship's
        // internal ApplicationId.
        var app = await _db.Applications.SingleOrDefaultAsync(a => a.ExternalId == applicationId);

        if (app is null)
            return OperationResult.NotFound<CompatibilityIndexViewModel>(new ApplicationNotFoundException(_localizer["ApplicationIsNotFound"].ToString(), applicationId));

        // The model's relationship type decides which table relationshipId is looked up in, raw or
        // shadow.
        OperationResult<RelationshipTypeUsedInModel> determineRelationshipOperation = await _definableRelationshipTypeInModel.DetermineRelationshipTypeUsedInModelAsync(app.Id, cToken);

        if (determineRelationshipOperation.Status != StatusOperation.Success)
            return OperationResult.Error<CompatibilityIndexViewModel>(determineRelationshipOperation.Exception);

        var relationshipTypeUsedInModel = determineRelationshipOperation.Result;

        ModelRelationshipBase? modelRelationship;

        // Shadow relationships carry no type here, so they are always rated in many-to-many mode
        // (null: ModelRelationshipType has no many-to-many member). A raw relationship keeps this
        // default only when its lookup returns nothing.
        ModelRelationshipType? relationshipIndexCalculationModeType = null;

        if (relationshipTypeUsedInModel == RelationshipTypeUsedInModel.Raw)
        {
            modelRelationship = await _db.ModelRelationshipsRaw.AsNoTracking()
                .Include(mr => mr.Application)
                    .ThenInclude(a => a.Directory)
                .FirstOrDefaultAsync(mr => mr.Id == relationshipId, cToken);

            relationshipIndexCalculationModeType = (modelRelationship as ModelRelationshipRaw)?.ModelRelationshipType ?? relationshipIndexCalculationModeType;
        }
        else
        {
            modelRelationship = await _db.ModelRelationshipsShadow.AsNoTracking()
                .Include(mr => mr.Application)
                    .ThenInclude(a => a.Directory)
                .FirstOrDefaultAsync(mr => mr.Id == relationshipId, cToken);
        }

        if (modelRelationship == null)
            return OperationResult.NotFound<CompatibilityIndexViewModel>(new ModelRelationshipNotFoundException(_modelsLocalizer["ModelRelationshipIsNotFound"].ToString(), relationshipId));

        // Read rights on both the application and its model are required. The model check only
        // runs when the application check passed.
        var hasRightsToApplicationModel = await _accessCheckerFacade.WithUser(userId).CheckAsync<Application, int>(modelRelationship.ApplicationId, AllowOperationType.Read, cToken);

        if (hasRightsToApplicationModel)
        {
            hasRightsToApplicationModel = await _accessCheckerFacade.WithUser(userId).CheckAsync<ModelApplication, int>(modelRelationship.ApplicationId, AllowOperationType.Read, cToken);
        }

        if (!hasRightsToApplicationModel)
            return OperationResult.AccessDenied<CompatibilityIndexViewModel>(new AccessDeniedException(_localizer["AccessDenied"].ToString()));

        try
        {
            var leftField = await _db.DataSetFields.Include(dataSetField => dataSetField.DataSet).ThenInclude(ds => ds.Parameters).Include(dataSetField => dataSetField.DataSet).ThenInclude(ds => ds.Fields).FirstAsync(f => f.Id == modelRelationship.LeftFieldId, cToken);

            var leftSource = await _db.DataSources.Include(s => s.Parameters).AsNoTracking().FirstAsync(s => s.Id == leftField.DataSet.DataSourceId, cToken);

            var rightField = await _db.DataSetFields.Include(dataSetField => dataSetField.DataSet).ThenInclude(ds => ds.Parameters).Include(dataSetField => dataSetField.DataSet).ThenInclude(ds => ds.Fields).FirstAsync(f => f.Id == modelRelationship.RightFieldId, cToken);
                
            var rightSource = await _db.DataSources.Include(s => s.Parameters).AsNoTracking().FirstAsync(s => s.Id == rightField.DataSet.DataSourceId, cToken);

            // The data sources are loaded untracked with their parameters and attached by hand.
            // GetBaseQueryAsync throws when DataSet.DataSource is null, and the handlers need the
            // source parameters.
            leftField.DataSet.DataSource = leftSource;
            rightField.DataSet.DataSource = rightSource;

            var leftDataSetQuery = await GetBaseQueryAsync(leftField.DataSet, cToken);
                
            var rightDataSetQuery = await GetBaseQueryAsync(rightField.DataSet, cToken);

            // Both the intersect and the count queries are built by the handler chosen from the
            // left dataset, even when the right side is queried.
            var dataWarehouseHandler = _dataHandlersService.GetDataWarehouseHandler(leftField.DataSet);

            var queryBuilder = dataWarehouseHandler.ConstructIntersectQuery(leftField, rightField, leftDataSetQuery, rightDataSetQuery);

            // The intersect query always runs against the left source with the left dataset's
            // direct flag.
            var resultData = await dataWarehouseHandler.GetDataSourceQueryResult(leftSource, leftField.DataSet.IsDirect, queryBuilder, 1, false, false, null, cToken);

            var data = resultData.QueryData;

            // Each query is expected to return a single scalar in the first cell. A missing or
            // non-numeric cell throws, and the catch below turns that into an Error result.
            var intersectCount = long.Parse(data.QueryResult[0][0]);

            long rowCount = 0;

            // Many-to-many divides by the larger of the two distinct counts. One-to-many uses only
            // the right field's distinct count. Every other type uses the left field's.
            if (relationshipIndexCalculationModeType is null)
            {
                queryBuilder = dataWarehouseHandler.ConstructCountDistinctQuery(leftField, leftDataSetQuery);
                    
                resultData = await dataWarehouseHandler.GetDataSourceQueryResult(leftSource, leftField.DataSet.IsDirect, queryBuilder, 1, false, false, null, cToken);

                data = resultData.QueryData;

                var leftMax = long.Parse(data.QueryResult[0][0]);
                    
                queryBuilder = dataWarehouseHandler.ConstructCountDistinctQuery(rightField, rightDataSetQuery);
                    
                resultData = await dataWarehouseHandler.GetDataSourceQueryResult(rightSource, rightField.DataSet.IsDirect, queryBuilder, 1, false, false, null, cToken);

                data = resultData.QueryData;

                var rightMax = long.Parse(data.QueryResult[0][0]);

                rowCount = Math.Max(leftMax, rightMax);
            }
            else
            {
                DataSetField? dataSetField = null;
                String? query = null;
                DataSource? source = null;
                DataSet? dataSet = null;
                
                if (relationshipIndexCalculationModeType == ModelRelationshipType.OneToMany)
                {
                    dataSetField = rightField;
                    query = rightDataSetQuery;
                    source = rightSource;
                    dataSet = rightField.DataSet;
                }
                else
                {
                    dataSetField = leftField;
                    query = leftDataSetQuery;
                    source = leftSource;
                    dataSet = leftField.DataSet;
                }
                
                queryBuilder = dataWarehouseHandler.ConstructCountDistinctQuery(dataSetField, query);

                resultData = await dataWarehouseHandler.GetDataSourceQueryResult(source, dataSet.IsDirect, queryBuilder, 1, false, false, null, cToken);

                data = resultData.QueryData;

                rowCount = int.Parse(data.QueryResult[0][0]);
            }
            
            // An empty side would make the divisor zero. Clamping it to 1 makes the index equal
            // the intersect count, which is 0 when nothing matched.
            if (rowCount == 0)
            {
                rowCount = 1;
            }
                
            // The index is the share of intersecting values in percent. Example: intersect 40,
            // left distinct 50, right distinct 80 gives a divisor of 80 and 40 / 80 * 100 = 50.
            // The cast to double keeps the fraction.
            return OperationResult.Success(new CompatibilityIndexViewModel((double)intersectCount / rowCount * 100));
        }
        catch (TokenMissingException)
        {
            throw;
        }
        catch (Exception ex)
        {
            return OperationResult.Error<CompatibilityIndexViewModel>(ex);
        }
    }

  }
}
