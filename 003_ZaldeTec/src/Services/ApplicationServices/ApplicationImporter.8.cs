/*
 * Rebuilds exported applications inside the target database. ImportApplicationsAsync starts each
 * import with a fresh ImportDataCollections, which is the shared state passed between steps: it
 * holds maps from old ids and names to new ones, the name lists used to avoid clashes, and the
 * collected error responses. CreateDataSourcesAsync fills the data source, data set and field
 * maps. Steps that run later, such as CreateNestedExpressionReferencesAsync and
 * CreateDrillStatesAsync, read those maps to rewrite foreign keys and fail if an entry is missing.
 * OnErrorApplicationImport removes applications that were already created and records the
 * collected errors in a failed audit entry.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZaldeTec.ApiControllers.Applications;
using ZaldeTec.Core.AppConstants.Security;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Helpers;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Requests.DataConfigs.DataSetRequests.TableRequests;
using ZaldeTec.Core.Responses;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Exceptions;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.DataSource;
using ZaldeTec.Exceptions.Concrete.Expressions;
using ZaldeTec.Exceptions.Concrete.View;
using ZaldeTec.Infrastructure;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Localization;
using ZaldeTec.Infrastructure.Mappers.Interfaces;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Models;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Models.DataConfigsAdditional;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.Nodis.DataImport;
using ZaldeTec.Services.ApplicationServices.ApplicationImporting;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.RepositoryService;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.Application.ApplicationImportViewModels;
using ZaldeTec.ViewModels.Application.Expressions;
using ZaldeTec.ViewModels.Calculations;
using ExpressionEntity = ZaldeTec.Database.Entities.DataConfigs.Expression;
using ZaldeTec.Repositories.Interfaces.Applications;

namespace ZaldeTec.Services.ApplicationServices;

public sealed partial class ApplicationImporter
{
  private readonly IAuditService _auditService;
  private readonly ZaldeTecDatabaseContext _db;
  private readonly IDataHandlersService _dataHandlersService;
  private readonly IMapper _mapper;
  private readonly IUsersService _usersService;
  private readonly IStringLocalizer<ApplicationsApiController> _localizer;
  private readonly ILogger<ApplicationService> _logger;
  private readonly IFilesService _filesService;
  private readonly ICredentialsService _credentialsService;
  private readonly ISecurityRuleService _securityRuleService;
  private readonly IResourceMediator _resourceMediator;
  /// <summary>
  /// Unwrapped once in the constructor. Only Sql and RestApi data source copies use it, to add
  /// database scheme parameters.
  /// </summary>
  private readonly DatabaseSettings _databaseSettings;
  private readonly DashboardService _dashboardService;
  private readonly IDwhService _dwhService;
  private readonly IApplicationRepository _appRepo;
  private readonly IApplicationMapper _appMapper;
  private readonly IPublisherFactory _publisherFactory;
  private readonly ITransactionManager<ZaldeTecDatabaseContext> _transactionManager;
  private readonly ApplicationDeleter _appDeleter;

  public ApplicationImporter(
    ZaldeTecDatabaseContext db,
    IAuditService auditService,
    IDataHandlersService dataHandlersService,
    IMapper mapper,
    IUsersService usersService,
    IStringLocalizer<ApplicationsApiController> localizer,
    ILogger<ApplicationService> logger,
    IFilesService filesService,
    ICredentialsService credentialsService,
    ISecurityRuleService securityRuleService,
    IResourceMediator resourceMediator,
    IOptions<DatabaseSettings> databaseSettings,
    DashboardService dashboardService,
    IDwhService dwhService,
    IApplicationRepository appRepo,
    IApplicationMapper appMapper,
    IPublisherFactory publisherFactory,
    ITransactionManager<ZaldeTecDatabaseContext> transactionManager,
    ApplicationDeleter appDeleter)
  {
    _db = db;
    _auditService = auditService;
    _dataHandlersService = dataHandlersService;
    _mapper = mapper;
    _usersService = usersService;
    _localizer = localizer;
    _logger = logger;
    _filesService = filesService;
    _credentialsService = credentialsService;
    _securityRuleService = securityRuleService;
    _resourceMediator = resourceMediator;
    _databaseSettings = databaseSettings.Value;
    _dashboardService = dashboardService;
    _dwhService = dwhService;
    _appRepo = appRepo;
    _appMapper = appMapper;
    _publisherFactory = publisherFactory;
    _transactionManager = transactionManager;
    _appDeleter = appDeleter;
  }

  /// <summary>
  /// Each call gets a new ImportDataCollections, so id maps and error lists never leak between
  /// imports. The result of the inner import is returned unchanged.
  /// </summary>
  public async Task<IOperationResult> ImportApplicationsAsync(string ownerId,
    List<AppImportInfo> applications,
    ApplicationsExportViewModel applicationsExportView,
    bool needDataSourceExport,
    bool exportSecurityRules,
    string fileName,
    CancellationToken cToken)
  {
    var importingResult = await ProcessImportApplicationsAsync(ownerId,
      applications,
      applicationsExportView,
      needDataSourceExport,
      exportSecurityRules,
      fileName,
      cToken,
      new ImportDataCollections());
    return importingResult;
  }

  /// <summary>
  /// Deletes every listed application by its ExternalId. It then writes one Medium security audit
  /// record marked "Failed", with all error messages joined by ";; ". For example, errors "A" and
  /// "B" become "A;; B".
  /// </summary>
  private async Task OnErrorApplicationImport(ImportDataCollections dataCollection, List<Application> emptyApps, CancellationToken cToken)
  {
    foreach (var emptyApp in emptyApps)
    {
      await _appDeleter.DeleteApplicationAsync(emptyApp.ExternalId, cToken);
    }

    await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.ApplicationExport,
      ImportanceLevel.Medium, "Application", null, null, null,
      "Failed",
      string.Join(";; ",
        dataCollection.ErrorResponses));
  }

  /// <summary>
  /// OldDashboardItemIdToNew and OldItemFieldIdToNew must already hold every referenced old id. The
  /// indexers throw KeyNotFoundException for a missing key, and `!.Value` throws if the mapped
  /// dashboard item id is null. Each drill state is saved separately.
  /// </summary>
  private async Task CreateDrillStatesAsync(List<DashboardItemDrillStateExportView> drillStates, ImportDataCollections dataCollection, CancellationToken cToken)
  {
    var drillStateImportViews = drillStates
      .Select(x => x.Import(_mapper)).ToList();

    foreach (var dashboardItemDrillState in drillStateImportViews)
    {
      dashboardItemDrillState.DashboardItemId =
        dataCollection.OldDashboardItemIdToNew[dashboardItemDrillState.DashboardItemId]!.Value;
      dashboardItemDrillState.DashboardItemFieldId =
        dataCollection.OldItemFieldIdToNew[dashboardItemDrillState.DashboardItemFieldId];
      _db.DashboardItemDrillStates.Add(dashboardItemDrillState);
      await _db.SaveChangesAsync(cToken);
    }
  }

  private async Task CreateNestedExpressionReferencesAsync(List<ApplicationExportView> applications, ImportDataCollections dataCollection, CancellationToken cToken)
  {
    // Every non-null exported reference becomes an entity that still carries old parent and child
    // expression ids. These ids are remapped below.
    var nestedExpressions = applications
      .SelectMany(app => app.NestedExpressionReferences)
      .Where(nestedExpressionReference => nestedExpressionReference is not null)
      .Select(nestedExpressionReference => nestedExpressionReference.Import(_mapper))
      .ToArray();

    // The raw export references that include a Child expression. They supply the expression to
    // create when a child id has no mapping yet.
    var imports = applications
      .SelectMany(app => app.NestedExpressionReferences)
      .Where(n => n is { Child: not null })
      .ToArray();

    foreach (var nestedExpr in nestedExpressions)
    {
      var oldParentId = nestedExpr.ParentId;
      // The parent expression must already be imported, otherwise the indexer throws.
      nestedExpr.ParentId = dataCollection.OldExpressionIdToNew[oldParentId];

      if (!dataCollection.OldExpressionIdToNew.TryGetValue(
            nestedExpr.ChildId, out var newChildId))
      {
        // The search matches on the old parent id only, so the first exported reference with that
        // parent and a non-null Child supplies the expression.
        var import = imports.FirstOrDefault(x => x.ParentId == oldParentId);
        if (import is null)
        {
          // Without an exported child, this reference keeps its imported ChildId and is still
          // added in the batch below.
          continue;
        }

        var newChild = import.Child.Import(_mapper);

        _db.Expressions.Add(newChild);
        // The save happens here so the database assigns newChild.Id before it is used.
        await _db.SaveChangesAsync(cToken);
        newChildId = newChild.Id;

        // Recording the mapping makes later references to the same old child reuse this expression
        // instead of creating another copy.
        dataCollection.OldExpressionIdToNew.Add(nestedExpr.ChildId, newChildId);
      }

      nestedExpr.ChildId = newChildId;
    }

    // All references are inserted in one batch once every parent and child id has been processed.
    _db.NestedExpressionReferences.AddRange(nestedExpressions);
    await _db.SaveChangesAsync(cToken);
  }

  #region DataSources

  /// <summary>
  /// Walks the exported data sources in descending Id order and resolves each one in one of four
  /// ways: reuse a matching DWH view, use the read-write DWH source, reuse the source of an already
  /// existing data set, or create a renamed copy. Each resolution fills the old-to-new maps in
  /// data. A failure in one source is logged and added to ErrorResponses, and the loop moves on to
  /// the next source.
  /// </summary>
  private async Task CreateDataSourcesAsync(ApplicationsExportViewModel applicationsExportViewModel, string ownerId, ImportDataCollections data, List<ApplicationDataSourceExportView> applicationDataSourceViews, CancellationToken cToken)
  {
    foreach (var dataSourceView in applicationsExportViewModel.DataSourceViews.OrderByDescending(x => x.Id))
    {
      try
      {
        // A source without data sets is skipped entirely and gets no id mapping.
        if (dataSourceView.DataSetViews.Count == 0)
        {
          continue;
        }

        DataSource newDataSource;
        // For a read-only DWH source, the source, its parameters and its data sets are rebuilt in
        // memory only so that GetEqualsViewAsync can find a matching existing view. The dedicated
        // catch below handles EqualsViewNotFoundException.
        if (dataSourceView.Category == DataSourceCategory.Dwh
            && dataSourceView.AccessDataType == AccessDataType.Read)
        {
          var dataSetViewExports = dataSourceView.DataSetViews;
          var dataSourceExportView = dataSourceView;
          var dataSource = dataSourceExportView.Import(_mapper);
          dataSource.Parameters = dataSourceExportView.DataSourceParameters
            .Select(s => s.Import(_mapper)).ToList();

          var listDataSets = new List<DataSet>();

          foreach (var dataSetExportView in dataSetViewExports)
          {
            var dataSet = dataSetExportView.Import(_mapper);

            dataSet.Parameters = dataSetExportView.ParameterViews
              .Select(pv => pv.Import(_mapper)).ToList();
            listDataSets.Add(dataSet);
          }

          newDataSource = await GetEqualsViewAsync(dataSource, listDataSets);
          // Clearing DataSets means the NewDataSetIds and NewDataSetNames lists at the end receive
          // nothing from this reused source.
          newDataSource.DataSets = [];
        }
        else if (dataSourceView.Category == DataSourceCategory.Dwh
                 && dataSourceView.AccessDataType == AccessDataType.ReadAndWrite)
        {
          // A read-write DWH source always resolves to the single one returned by the DWH service.
          newDataSource = await _dwhService.GetDwhReadAndWriteAsync(cToken);
          newDataSource.DataSets = [];
        }
        else if (dataSourceView.DataSetViews.Exists(ds =>
                   data.ExistingDatasetIds.ContainsKey(ds.Id)))
        {
          // ExistingDatasetIds maps exported data set ids to ids already in the target. The owning
          // data source of the first existing data set the query returns is reused. If either
          // lookup comes back empty, a NotSupportedException is thrown.
          var existentDataSetIds = dataSourceView.DataSetViews
            .Where(ds => data.ExistingDatasetIds.ContainsKey(ds.Id))
            .Select(s => data.ExistingDatasetIds[s.Id]).ToArray();
          var existentDataSet = await _db.DataSets
                                  .Where(e => existentDataSetIds.Contains(e.Id))
                                  .FirstOrDefaultAsync(cToken) ??
                                throw new NotSupportedException(
                                  $"Не найден DataSet по id: [{string.Join(", ", existentDataSetIds)}]");
          var existingDataSource = await _db.DataSources
                                     .FirstOrDefaultAsync(ds => ds.Id == existentDataSet.DataSourceId,
                                       cToken) ??
                                   throw new NotSupportedException(
                                     $"Не найден DataSource по id: {existentDataSet.DataSourceId}");
          newDataSource = existingDataSource;
        }
        else
        {
          // The name is checked against the source names collected so far and then added to them,
          // so a later source with the same name gets a different copy name.
          var nameToCopy =
            NamingHelper.GetNameToCopyPreview(dataSourceView.Name, data.DataSourceNames.ToArray());
          data.DataSourceNames.Add(nameToCopy);
          newDataSource = dataSourceView.Import(_mapper);
          newDataSource.Name = nameToCopy;
          // Parameters are rebuilt from the export. ConnectionString values are encrypted through
          // the credentials service, and null values become empty strings, so a null
          // ConnectionString is stored as an encrypted empty string.
          newDataSource.Parameters = dataSourceView.DataSourceParameters.Select(s =>
            new DataSourceParameter
            {
              Name = s.Name,
              Value = s.Name == "ConnectionString"
                ? _credentialsService.EncryptCredential(s.Value ?? string.Empty)
                : s.Value ?? string.Empty
            }).ToList();

          newDataSource.OwnerId = ownerId;
          // Exported DWH scheme parameters are dropped. For Sql and RestApi sources,
          // AddDatabaseSchemeParameters then adds them from the local settings.
          newDataSource.Parameters = [.. newDataSource.Parameters
            .Where(p => !string.Equals(p.Name, "DWHSchemeName")
                        && !string.Equals(p.Name, "FileTempTableDWHSchemeName"))];

          if (newDataSource.Category is DataSourceCategory.Sql or DataSourceCategory.RestApi)
          {
            newDataSource.AddDatabaseSchemeParameters(_databaseSettings);
          }

          await _db.DataSources.AddAsync(newDataSource, cToken);
          // Saving before Notify gives the mediator an entity that already has its database Id.
          await _db.SaveChangesAsync(cToken);
          await _resourceMediator.Notify(newDataSource);
        }

        // TryAdd keeps the first mapping if the same exported source id appears twice.
        data.OldDataSourceIdToNew.TryAdd(dataSourceView.Id, newDataSource.Id);

        foreach (var dataSetView in dataSourceView.DataSetViews)
        {
          // An existing data set keeps its id and its name, which maps to itself. Every exported
          // field must match an existing field by ColumnAlias; otherwise NotSupportedException
          // stops the rest of this source.
          if (data.ExistingDatasetIds.TryGetValue(dataSetView.Id, out var existDataSetId))
          {
            data.OldDataSetIdToNew.TryAdd(dataSetView.Id, existDataSetId);
            data.OldDataSetNameToNew.TryAdd(dataSetView.Name, dataSetView.Name);
            var existDataSetFields = _db.DataSetFields
              .Where(dsf => dsf.EtlTableId == existDataSetId).ToArray();
            foreach (var field in dataSetView.FieldViews)
            {
              var dataSetField = existDataSetFields
                                   .FirstOrDefault(dsf => dsf.ColumnAlias == field.ColumnAlias
                                                          && dsf.EtlTableId == existDataSetId) ??
                                 throw new NotSupportedException(
                                   $"Не найден DataSetField по ColumnAlias: {field.ColumnAlias} в DataSetId: {existDataSetId}");
              data.OldFieldIdToNew.TryAdd(field.Id, dataSetField.Id);
            }
          }
          else
          {
            var currentDataSet = dataSetView.Import(_mapper);
            // The guard prevents a data set that is already mapped from being created a second
            // time.
            if (!data.OldDataSetIdToNew.ContainsKey(dataSetView.Id))
            {
              currentDataSet.Name =
                NamingHelper.GetNameToCopyPreview(dataSetView.Name,
                  data.DataSetNames);
              currentDataSet.DataSourceId = newDataSource.Id;
              currentDataSet.OwnerId = ownerId;
              // For calendar data sets, the display-name mapping is recorded. If an application
              // links to the data set, the name is prefixed through the new application's internal
              // id. That requires OldAppIdToNew to already contain the application, and
              // SingleOrDefault throws if more than one link exists.
              if (currentDataSet.Type == EtlTableType.Calendar)
              {
                var calendarFullName =
                  NamingHelper.GetDataSetDisplayName(currentDataSet);
                var dataSetDisplayName =
                  NamingHelper.GetDataSetDisplayName(dataSetView.Name,
                    EtlTableType.Calendar);
                data.OldDataSetNameToNew.TryAdd(dataSetDisplayName, calendarFullName);
                var appId = applicationsExportViewModel.ApplicationDataSetViews
                  .SingleOrDefault(v => v.DataSetId == dataSetView.Id)?.ApplicationId;
                if (appId is not null)
                {
                  currentDataSet.Name = NamingHelper.GetCalendarFullName(
                    await _appRepo.GetAppInternalIdAsync(
                      data.OldAppIdToNew[appId.Value], cToken),
                    calendarFullName);
                }
              }

              await _db.DataSets.AddAsync(currentDataSet, cToken);
              // The data set is saved first so its Id exists before the fields and transformations
              // point to it.
              await _db.SaveChangesAsync(cToken);
              await _resourceMediator.Notify(currentDataSet);

              data.OldDataSetIdToNew.TryAdd(dataSetView.Id, currentDataSet.Id);
              data.OldDataSetNameToNew.TryAdd(dataSetView.Name, currentDataSet.Name);
              var dataSetFields =
                dataSetView.FieldViews.Select(field => field.Import(_mapper)).ToList();
              foreach (var dataSetField in dataSetFields)
              {
                dataSetField.EtlTableId = currentDataSet.Id;
              }

              // Fields and transformations are staged together and written by the single
              // SaveChangesAsync below, which assigns the field ids.
              await _db.DataSetFields.AddRangeAsync(dataSetFields, cToken);
              var dataSetTransformations = dataSetView.TransformationViews
                .Select(t => t.Import(_mapper)).ToList();
              foreach (var t in dataSetTransformations)
              {
                t.EtlTableId = currentDataSet.Id;
                t.OwnerId = ownerId;
              }

              await _db.DataSetTransformations.AddRangeAsync(dataSetTransformations, cToken);
              await _db.SaveChangesAsync(cToken);
              // Position i in dataSetFields is the field imported from FieldViews[i], because both
              // lists come from the same Select. A duplicate old field id makes Add throw, and the
              // general catch handles it.
              for (var i = 0; i < dataSetView.FieldViews.Count; i++)
              {
                var newField = dataSetView.FieldViews[i];
                var dataSetField = dataSetFields[i];
                data.OldFieldIdToNew.Add(newField.Id, dataSetField.Id);
              }
            }
          }
        }

        // Data set parameters are created only after this source's data sets and fields are
        // mapped.
        await CreateDataSetParametersAsync(dataSourceView, data, cToken);

        data.NewDataSourceIds.Add(newDataSource.Id.ToString());
        data.NewDataSourceNames.Add(newDataSource.Name);
        data.NewDataSetIds
          .AddRange(newDataSource.DataSets.Select(s => s.Id.ToString()));
        data.NewDataSetNames
          .AddRange(newDataSource.DataSets.Select(s => s.Name));
      }
      catch (EqualsViewNotFoundException e)
      {
        _logger.ErrorAppImport(e.ToString());
        data.ErrorResponses.Add(
          new ErrorResponse(_localizer["ViewImportError"]));
      }
      catch (Exception e)
      {
        _logger.ErrorAppImport(e.ToString());
        data.ErrorResponses.Add(
          new ErrorResponse($"Error while import dataSource {dataSourceView.Name}" +
                            $":{e.Message}"));
      }
    }
  }

  #endregion
}
