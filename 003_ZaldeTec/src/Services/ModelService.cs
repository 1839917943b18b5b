/*
 * Builds the view of an application's data model that the client draws: its tables, relationships,
 * access modifiers and a validity flag. GetApplicationModelAsync loads the application with its
 * data sets, fields and directory permissions, checks that the current user may read it, then
 * gathers tables through GetApplicationModelTablesAsync, which calls GetTableFlagsAsync and
 * GetTableCalendarData for each data set and may append a section access table. It then maps
 * relationships, computes resource modifiers and asks GetModelStateAsync whether the relationships
 * are valid. Access decisions go through the access checker facade, usually scoped with WithUser
 * to the user held in the application data container. GetBaseQueryAsync separately chooses the SQL
 * text for a data set: a direct query with or without ETL transformations, a calendar's stored
 * query, or a data warehouse base query.
 */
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

#endregion

namespace ZaldeTec.Services {
  public sealed partial class ModelService {
    /// <summary>
    /// EF Core context used to load the application graph; it is also handed to
    /// CheckSchedulePossibleAsync.
    /// </summary>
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
    /// <summary>
    /// Holds the unwrapped options value, read once in the constructor.
    /// </summary>
    private readonly DatabaseSettings _databaseSettings;
    private readonly IEtlTransformationsService _etlTransformationsService;
    private readonly IStringLocalizer<DataSetsApiController> _dataSetLocalizer;
    private readonly IPublisherFactory _publisherFactory;
    private readonly IDataSetReplacerFactory _dataSetReplacersFactory;
    private readonly IUsersService _usersService;
    /// <summary>
    /// Supplies the current user, the current application and the relationship type in use;
    /// GetModelStateAsync and GetApplicationModelAsync read them from here instead of from their
    /// parameters.
    /// </summary>
    private readonly IApplicationDataContainer _applicationDataContainer;
    /// <summary>
    /// Maps a relationship type to the searcher that validates every relationship of an
    /// application.
    /// </summary>
    private readonly ISelectionStrategy<IInvalidRelationshipSearchable, RelationshipTypeUsedInModel> _invalidRelationshipsFindersSelector;
    private readonly ITraceEventsLogger<TraceEventsLog> _traceEventsLogger;

    /// <summary>
    /// Only stores the injected services; no query or access check runs during construction.
    /// </summary>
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
      // Value is read here once, so this instance keeps the settings it was built with.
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

    /// <summary>
    /// The state is computed for the application held in the application data container and is
    /// always wrapped as a successful result; a validation error shows up as an invalid state, not
    /// as a failed operation.
    /// </summary>
    public async Task<IOperationResult<ModelStateDTO>> GetModelInfoAsync(Guid applicationId, CancellationToken cToken = default) {
      var modelStateDto = await GetModelStateAsync(cToken);
      return new OperationResult<ModelStateDTO>(modelStateDto);
    }

    /// <summary>
    /// Picks the searcher that matches the container's relationship type and asks whether all
    /// relationships of the current application are valid.
    /// </summary>
    private async Task<ModelStateDTO> GetModelStateAsync(CancellationToken cToken = default) {
      var relationshipSearcher = _invalidRelationshipsFindersSelector.Get(_applicationDataContainer.UsedRelationshipType);

      // Starts as false so that any error other than a missing token reports the model as invalid
      // instead of failing the request.
      bool isValid = false;
      try {
        isValid = await relationshipSearcher.CheckIsAllRelationshipsValidAsync(_applicationDataContainer.Application.Value.Id, cToken);
      } catch (TokenMissingException) {
        throw;
      } catch (Exception ex) {
        // Other errors are logged and swallowed, and isValid stays false.
        _logger.LogError(ex, "An error occured while validating model relationship");
      }

      return new ModelStateDTO(isValid);
    }

    /// <summary>
    /// Reads the stored compatibility index for one relationship of the application from the audit
    /// service and copies it into a view model, including each measured field.
    /// </summary>
    public async Task<IOperationResult<CompatibilityIndexViewModel>> GetModelConnectionCompatibilityIndexAsync(int relationshipId, Guid applicationId, string userId, CancellationToken cToken) {
      var detailsDto = await _auditService.GetCompatibilityIndexAsync(relationshipId, applicationId, cToken);
      // When no metadata exists the result is a NotAcceptable failure, not NotFound.
      if (detailsDto == null) {
        return OperationResult<CompatibilityIndexViewModel>.Failed(StatusOperation.NotAcceptable, "No compatibility index metadata found.");
      }

      var result = new CompatibilityIndexViewModel {
        Id = detailsDto.CalculationDetailsId,
        RelationshipId = detailsDto.RelationshipId,
        User = new UserDTO() {
          Id = detailsDto.UserId,
          Name = detailsDto.UserName
        },
        ApplicationId = detailsDto.ApplicationId,
        CompatibilityIndex = detailsDto.CompatibilityIndex,
        Date = detailsDto.Date,
        NumberOfRecords = detailsDto.NumberOfRecords,
        MeasuredFields = detailsDto.MeasuredFields.Select(f => new MeasuredCompatibilityIndexFieldsViewModel {
          Id = f.Id,
          FieldType = f.FieldType,
          Sum = f.Sum,
          IsDimension = f.IsDimension,
          Timestamp = f.Timestamp,
          ColumnName = f.ColumnName,
          TableName = f.TableName,
        }).ToList()
      };

      // MeasuredFields has already been materialized with ToList, so the view model does not hold
      // a deferred query over the DTO.
      return OperationResult<CompatibilityIndexViewModel>.GetSuccessResult(result);
    }

    /// <summary>
    /// Returns the SQL text used as the base query of a data set, choosing among three branches:
    /// direct non-warehouse sources, calendars, and everything else, which goes through the
    /// warehouse.
    /// </summary>
    private async Task<string> GetBaseQueryAsync(DataSet dataSet, CancellationToken cToken) {
      ArgumentNullException.ThrowIfNull(dataSet);
      ArgumentNullException.ThrowIfNull(dataSet.DataSource);

      // The handler for the data set's own source decides the category test below and builds the
      // direct queries.
      var databaseSourceHandler = _dataHandlersService.GetDatabaseSourceHandler(dataSet, false);
      // Only direct data sets whose source is not the warehouse query their source; direct data
      // sets backed by the warehouse fall through to the calendar and warehouse branches.
      if (dataSet.IsDirect && databaseSourceHandler.DataSourceCategory != DataSourceCategory.DWH) {
        var dataSetTransformations = await _etlTransformationsService.GetTransformationsAsync(dataSet.Id, cToken);
        // First throws InvalidOperationException when no parameter is named QueryString, so a
        // direct data set must carry one.
        var queryStringParameter = dataSet.Parameters.First(f => f.Name == "QueryString");

        // With no transformations the stored query is wrapped so that it selects exactly the
        // columns of the data set's fields, in field order.
        if (dataSetTransformations.Count == 0) {
          string[] fieldsNames = dataSet.Fields.Select(s => s.ColumnName).ToArray();
          return databaseSourceHandler.ConstructQueryWithColumnNames(queryStringParameter.Value, fieldsNames);
        }

        // With transformations, the stored query is first run through the query data service to
        // read the field metadata of its result; those fields are what the transformations are
        // applied to.
        var dataSetFields = (await _queryDataService.GetQueryResultAsync(dataSet, new ZaldeTec.QueryBuilders.QueryBuilder(databaseSourceHandler, queryStringParameter.Value), 1, false, false, cToken))
          .QueryData
          .FieldData
          .Select(s => new DataSetFieldViewModel {
            FieldType = s.FieldType,
            ColumnName = s.ColumnName,
            ColumnAlias = s.ColumnAlias,
            DataType = s.DataType
          }).ToList();

        // The transformations are applied over a fresh builder seeded with the stored query, and
        // the builder is rendered to text with ToString.
        var finalQuery = await databaseSourceHandler.ConstructQueryByTransformations(new ZaldeTec.QueryBuilders.QueryBuilder(databaseSourceHandler, queryStringParameter.Value), dataSet.DataSource, dataSetFields, dataSetTransformations, cToken: cToken);
        return finalQuery.ToString();
      }

      // Calendar data sets return their stored QueryString unchanged; First throws if the
      // parameter is absent.
      if (dataSet.Type == EtlTableType.Calendar) {
        return dataSet.Parameters.First(f => f.Name == "QueryString").Value;
      }

      // All remaining data sets, including direct warehouse ones, use the base query of the
      // default data warehouse handler.
      var dataWarehouseHandler = _dataHandlersService.GetDefaultDataWarehouseHandler();
      var query = (await dataWarehouseHandler.ConstructDataWarehouseBaseQueryAsync(dataSet, cToken)).ToString();
      return query;
    }

    /// <summary>
    /// Assembles the full model in a fixed order: load, access check, table list, relationships,
    /// modifiers, then model state.
    /// </summary>
    public async Task<IOperationResult<ApplicationModel>> GetApplicationModelAsync(int applicationId, CancellationToken cToken = default) {
      // The Include chains load data sets with their source and fields, and the directory with
      // user and role permissions, because the access checks and table building below read them. A
      // deleted application is filtered out by the predicate and so is treated as missing.
      var application = await _db.Applications
        .Where(w => w.Id == applicationId)
        .Include(w => w.ApplicationDataSets).ThenInclude(w => w.DataSet).ThenInclude(w => w.DataSource)
        .Include(w => w.ApplicationDataSets).ThenInclude(w => w.DataSet).ThenInclude(w => w.Fields)
        .Include(w => w.Directory).ThenInclude((Directory r) => r.UserPermissions)
        .Include(w => w.Directory).ThenInclude((Directory w) => w.RolePermissions)
        .FirstOrDefaultAsync(f => !f.IsDeleted, cToken);

      // A missing or deleted application gives NotFound before any access check runs.
      if (application == null) {
        return OperationResult<ApplicationModel>.Failed(StatusOperation.NotFound, "Application not found");
      }


      // The user comes from the application data container; every access check below is made for
      // this id.
      string userId = _applicationDataContainer.User.Id;

      // An inaccessible model returns the NoTokenFund result instead of NotFound, so the caller
      // can tell the two cases apart.
      if (!await IsModelAccessibleAsync(application, userId, cToken)) {
        return OperationResult<ApplicationModel>.NoTokenFund();
      }

      // Data sets of category ForSAC are left out of the table list; the section access table is
      // appended separately by GetApplicationModelTablesAsync when the user may see it.
      var relatedDataSets = application.ApplicationDataSets
        .Where(w => w.DataSet.Category != DataSetCategory.ForSAC)
        .ToArray();


      // Table building also trims each data set's field list on the loaded entities according to
      // the user's omitted fields.
      var tables = await GetApplicationModelTablesAsync(relatedDataSets, application, userId, cToken);

      // HasDimension is true when any field of the relationship's data set is a dimension, and
      // HasMeasurement when any is not, so a data set with both kinds sets both flags. Key fields
      // are reported by column name and field type.
      var relationShips = application.ApplicationDataSetRelationships
        .Select(s => new ApplicationModelRelationship() {
          Id = s.Id,
          SourceId = s.SourceId,
          TargetId = s.TargetId,
          Type = s.Type.GetDescription(),
          HasDimension = s.DataSet.Fields.Any(a => a.IsDimension),
          HasMeasurement = s.DataSet.Fields.Any(a => a.IsDimension == false),
          KeyFields = s.KeyFields.Select(se => new ApplicationModelRelationshipKeyField() {
            SourceField = se.SourceField.ColumnName,
            TargetField = se.TargetField.ColumnName,
            SourceFieldType = se.SourceField.FieldType,
            TargetFieldType = se.TargetField.FieldType
          }).ToArray(),
          DataQualityWarning = s.DataQualityWarning
        }).ToList();

      // Modifiers are computed from the same filtered data sets as the tables.
      var resourceModifiers = await GetAccessModifiersAsync(relatedDataSets, application, userId, cToken);
      // ModelState is evaluated again through GetModelStateAsync, so a failure while validating
      // relationships yields an invalid state instead of a failed response.
      var model = new ApplicationModel() {
        Id = application.Id,
        IsDescriptionXlsx = application.IsDescriptionXlsx,
        IsReversedRelationship = application.UseReversedRelationship,
        ModelState = (await GetModelStateAsync(cToken)),
        Tables = tables,
        Relationships = relationShips,
        ResourceModifiers = resourceModifiers
      };

      return OperationResult<ApplicationModel>.GetSuccessResult(model);
    }

    /// <summary>
    /// Grants read access when the user can read both the application and its model and, for a
    /// personal directory, that directory is accessible to the user as personal; an admin passes
    /// regardless.
    /// </summary>
    private async Task<bool> IsModelAccessibleAsync(Application application, string userId, CancellationToken cToken = default) {
      bool isApplicationAccessible = await _accessCheckerFacade.WithUser(userId).CheckAsync<Application, int>(application.Id, AllowOperationType.Read, cToken);
      bool isModelAccessible = await _accessCheckerFacade.WithUser(userId).CheckAsync<ModelApplication, int>(application.Id, AllowOperationType.Read, cToken);
      // For a directory that is not personal the personal-access call is skipped by the
      // short-circuit OR.
      var isInPersonalDirectory = application.Directory.DirectoryType != DirectoryType.Personal
                                  || await _accessCheckerFacade.WithUser(userId).IsDirectoryAccessibleAsPersonal(application.Directory);

      // The && terms bind before ||, so the admin test overrides all three checks. Example:
      // application read true, model read false, not admin gives false; the same with admin gives
      // true.
      return isApplicationAccessible && isModelAccessible && isInPersonalDirectory || _usersService.IsUserAdmin();
    }

    /// <summary>
    /// Builds the resource modifiers: Self is the operation string for the application, and
    /// Children grant rights on links, data mapping and RLS.
    /// </summary>
    private async Task<ResourceModifierViewModel> GetAccessModifiersAsync(ApplicationDataSet[] relatedDataSets, Application application, string userId, CancellationToken cToken = default) {
      bool hasAnyDataSet = await CheckIfAnyDataSetReadableAsync(relatedDataSets, userId, cToken);
      bool isDirectoryAccessibleAsPersonal = await _accessCheckerFacade.WithUser(userId).IsDirectoryAccessibleAsPersonal(application.Directory);

      // link gets CRUD and mapData gets RU only when the directory is accessible to the user as
      // personal; RLS gets RU only when, in addition, at least one data set is readable. Any other
      // case yields an empty string, not a missing key.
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

    /// <summary>
    /// Builds one table per related data set in order, then may add the section access table last.
    /// </summary>
    private async Task<List<ApplicationModelTable>> GetApplicationModelTablesAsync(IEnumerable<ApplicationDataSet> relatedDataSets, Application application, string userId, CancellationToken cToken = default) {
      var tables = new List<ApplicationModelTable>();

      // The section access transform check runs once for the application and gates the
      // per-data-set check in GetTableFlagsAsync; when it fails no data set is checked.
      bool toSacCheck = (await _sectionAccessTablesService.CheckAccessToTransformAsync(application.Id, null, cToken)).IsSuccess;
      // Fetched once; its success decides which source of omitted fields applies to every table.
      var getSectionAccessTableOperation = await _sectionAccessTablesService.GetAsync(application.Id, cToken);
      // This personal test uses the directory's own IsAccessibleAsPersonal for the user id, while
      // the facade calls below are not scoped with WithUser.
      bool isInPersonalDirectory = application.Directory.IsAccessibleAsPersonal(userId);
      bool updateOnModel = await _accessCheckerFacade.CheckAsync<ModelApplication, int>(application.Id, AllowOperationType.Update, cToken);

      // Data sets are processed one at a time, each awaiting its own access checks.
      foreach (var res in relatedDataSets) {
        var flags = await GetTableFlagsAsync(res, application, userId, toSacCheck, cToken);
        // Calendar data depends only on the data set parameters, so it can be read before the
        // field list is trimmed.
        var calendarData = GetTableCalendarData(res, flags.IsCalendar);

        if (getSectionAccessTableOperation.IsSuccess) {
          // Fields are converted to DTOs so the section access service can decide which ones the
          // user must not see.
          var fields = res.DataSet.Fields.Select(s => s.ToDTO()).ToList();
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
          // Without a section access table, omitted field ids come from the restrictions service
          // for the data set and the application's ExternalId. Example: omit ids 3 and 7 with
          // fields 1, 3 and 5 leave fields 1 and 5.
          var omitIds = await _restrictionsService.GetOmitFieldsIdsAsync(res.DataSetId, application.ExternalId, cToken);
          res.DataSet.Fields = res.DataSet.Fields.Where(v => omitIds.All(c => c != v.Id)).ToList();
        }

        // A hidden table, one whose data set the user cannot read, keeps its id, position and size
        // but gets an empty name and no fields. CanDelete needs either the personal directory or
        // model update; CanReplace needs model update and a non-calendar table.
        tables.Add(new ApplicationModelTable() {
          Id = res.DataSet.Id,
          Name = flags.IsHidden ? string.Empty : NamingHelper.GetDataSetDisplayName(res.DataSet),
          X = res.X,
          Y = res.Y,
          Width = res.Width,
          Height = res.Height,
          Fields = flags.IsHidden ? Array.Empty<ApplicationModelTableField>() : res.DataSet.Fields.Select(f => new ApplicationModelTableField() {
            Id = f.Id,
            FieldType = f.FieldType,
            Name = f.ColumnName,
            DataType = f.DataType,
            Sum = f.Sum,
            IsDimension = f.IsDimension,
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

      // The section access table is appended only when the user can update the application and a
      // section access table exists for it.
      if (await _accessCheckerFacade.CheckAsync<Application, int>(application.Id, AllowOperationType.Update, cToken) && getSectionAccessTableOperation.IsSuccess) {
        var sacModel = await GetSectionAccessTableModelAsync(getSectionAccessTableOperation.Result, isInPersonalDirectory, cToken);
        tables.Add(sacModel);
      }

      return tables;
    }

    /// <summary>
    /// Returns a table with a fixed position of 50, 150 and size 300 by 200 for the section access
    /// data set. It can never be deleted, duplicated or replaced; CanUpdate and CanReadDataSource
    /// come from update and read checks on its data set id.
    /// </summary>
    private async Task<ApplicationModelTable> GetSectionAccessTableModelAsync(SectionAccessTableRepositoryModel sectionAccessTable, bool isInPersonalDirectory, CancellationToken cToken = default) {
      return await Task.Run(() => new ApplicationModelTable() {
        Id = sectionAccessTable.DataSetId,
        X = 50,
        Y = 150,
        Height = 200,
        Width = 300,
        Name = _localizer["SectionAccessName"],
        CalendarType = null,
        CalendarMinDate = null,
        CalendarMaxDate = null,
        CalendarFieldId = null,
        CanUpdate = _accessCheckerFacade.CheckAsync<DataSet, int>(sectionAccessTable.DataSetId, AllowOperationType.Update, cToken).Result,
        CanDelete = false,
        CanDuplicate = false,
        CanReplace = false,
        CanReadDataSource = _accessCheckerFacade.CheckAsync<DataSet, int>(sectionAccessTable.DataSetId, AllowOperationType.Read, cToken).Result,
        IsHidden = false,
        IsCalendar = false,
        IsSchedulePossible = false,
        IsToSacPossible = false,
        IsDirect = false,
        Fields = sectionAccessTable.Columns.Select(s => new ApplicationModelTableField() {
          Id = s.Id,
          FieldType = s.FieldType,
          Name = s.ColumnName,
          DataType = s.DataType,
          Sum = s.Sum,
          IsDimension = s.IsDimension,
        }).ToArray(),
      }, cToken);
    }


    /// <summary>
    /// Computes the per-table permission and capability flags for one data set of the application.
    /// </summary>
    private async Task<ApplicationModelTableFlags> GetTableFlagsAsync(ApplicationDataSet res, Application application, string userId, bool toSacCheck, CancellationToken cToken = default) {
      var isCalendar = res.DataSet.Type == EtlTableType.Calendar;
      var canReadDataSet = true;
      var canReadDataSource = true;
      var canDuplicate = false;
      var isSchedulePossible = false;
      var isToSacPossible = false;
      // For a calendar, update rights depend only on updating the model; the read flags stay true,
      // so a calendar is never hidden.
      var canUpdate = isCalendar
                      && await _accessCheckerFacade.WithUser(userId).CheckAsync<ModelApplication, int>(application.Id, AllowOperationType.Update, cToken);

      // A non-calendar table needs a readable data set, an updatable data set and a readable data
      // source to be updatable. Example: read true, update true, source read false gives canUpdate
      // false, and the table is shown but cannot be edited.
      if (false == isCalendar) {
        canReadDataSet = await _accessCheckerFacade.WithUser(userId).CheckAsync<DataSet, int>(res.DataSet.Id, AllowOperationType.Read, cToken);
        var canUpdateDataSet = await _accessCheckerFacade.WithUser(userId).CheckAsync<DataSet, int>(res.DataSet.Id, AllowOperationType.Update, cToken);
        canReadDataSource = await _accessCheckerFacade.WithUser(userId).CheckAsync<DataSource, int>(res.DataSet.DataSourceId, AllowOperationType.Read, cToken);
        canUpdate = canReadDataSet && canUpdateDataSet && canReadDataSource;
        // Duplicate rights are checked independently of update rights.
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

      // CanUpdate also requires a personal directory, so a calendar in a shared directory is never
      // updatable here even with model update rights; IsHidden is the inverse of canReadDataSet.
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
      // When Parameters is null, every lookup yields null, so MinDate, MaxDate and FieldId are
      // null and a calendar gets the type manual.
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
    /// For a calendar, a personal directory or model update permission is enough; for other tables
    /// the personal directory and all three data set and source checks must pass. The short-circuit
    /// skips the remaining access calls once one fails.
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
  }
}
