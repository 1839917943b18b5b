using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZaldeTec.ApiControllers.Applications;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Responses;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.DTOs.MetaInformationDTOs.ConcreteMetaInformationDTOs;
using ZaldeTec.Exceptions.Concrete.View;
using ZaldeTec.Infrastructure.Converters.Interfaces;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Services.ApplicationServices.ApplicationImporting;
using ZaldeTec.Services.Etl;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.ApplicationServices;
using ZaldeTec.Services.MetaInformation;
using ZaldeTec.Services.RepositoryService;
using ZaldeTec.ViewModels.Application.AppExportModels;
using ZaldeTec.ETL.SchemaBrowser.Services;
using ZaldeTec.ViewModels.Application;
using LoggableActions = ZaldeTec.Core.Enums.LoggableActions;
using Hangfire;
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.Core.Constants;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Database.Entities.GraphConfigs;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Extensions;
using ZaldeTec.Formulas;
using ZaldeTec.Formulas.Exceptions;
using ZaldeTec.Formulas.Helpers.NameReplacers;
using ZaldeTec.Formulas.Helpers.NameReplacers.Interfaces;
using ZaldeTec.ViewModels.Application.AdminPageViewModels;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.Import;
using ZaldeTec.Services.Interfaces.Users;

// The current ApplicationImporter's constructor, fields, entry methods and the helpers its current
// pieces call (.2.cs, .3.2.cs, .5.cs, .6.2.cs), copied as they stand from ApplicationImporter.cs,
// ApplicationImporter.3.cs and ApplicationImporter.4.cs: those files are kept out of the build because
// they mix these members with another code line's methods on tables and types no part holds
// (ImportApplicationsAsync of .cs on RptReports, Styles, ...; the older UpdateRelatedFieldsAsync,
// ImportPreviewAsync and ImportApplicationAsync of .3.cs; GetImportPreviewAsync of .4.cs). The entry
// methods of .4.cs carry the interface's names and parameter order.
namespace ZaldeTec.Services.ApplicationServices
{
    public sealed partial class ApplicationImporter : IApplicationImporter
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
        private readonly DatabaseSettings _databaseSettings;
        private readonly DashboardService _dashboardService;
        private readonly IDwhService _dwhService;
        private readonly IApplicationRepository _appRepo;
        private readonly IApplicationConverter _appConverter;
        private readonly IPublisherFactory _publisherFactory;
        private readonly ITransactionManager<ZaldeTecDatabaseContext> _transactionManager;
        private readonly IApplicationDeleter _appDeleter;
        private readonly ISchemaBrowserService _schemaBrowserService;
        private readonly IStorableMetaInformationService<DataSetMetaInformationDTO> _dataSetMetaInformationService;
        private readonly IDataTransferJobsInfosService _dataTransferJobsInfosService;

        public ApplicationImporter(ZaldeTecDatabaseContext db, IAuditService auditService,
            IDataHandlersService dataHandlersService, IMapper mapper, IUsersService usersService,
            IStringLocalizer<ApplicationsApiController> localizer, ILogger<ApplicationService> logger,
            IFilesService filesService, ICredentialsService credentialsService, ISecurityRuleService securityRuleService,
            IOptions<DatabaseSettings> databaseSettings, DashboardService dashboardService, IDwhService dwhService,
            IApplicationRepository appRepo, IApplicationConverter appConverter, IPublisherFactory publisherFactory, 
            ITransactionManager<ZaldeTecDatabaseContext> transactionManager, IApplicationDeleter appDeleter, ISchemaBrowserService schemaBrowserService,
            IStorableMetaInformationService<DataSetMetaInformationDTO> dataSetMetaInformationService, IDataTransferJobsInfosService dataTransferJobsInfosService)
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
            _databaseSettings = databaseSettings.Value;
            _dashboardService = dashboardService;
            _dwhService = dwhService;
            _appRepo= appRepo;
            _appConverter = appConverter;
            _publisherFactory = publisherFactory;
            _transactionManager = transactionManager;
            _appDeleter = appDeleter;
            _schemaBrowserService = schemaBrowserService;
            _dataSetMetaInformationService = dataSetMetaInformationService;
            _dataTransferJobsInfosService = dataTransferJobsInfosService;
        }

        public async Task<IOperationResult> ImportApplicationAsync(ApplicationImportRequestModel importModel,
            ApplicationsExportViewModel applicationsExportView,
            CancellationToken cToken = default)
        {
            try
            {
                string ownerId;

                if (!string.IsNullOrEmpty(importModel.OwnerId))
                {
                    ownerId = importModel.OwnerId;
                }
                else
                {
                    ownerId = await _usersService.GetCurrentUserIdAsync(cToken);
                }

                //Условия, что пользователь все таки есть
                if (await _usersService.GetUserByIdAsync(ownerId) is null)
                {
                    return OperationResult.Error(new Exception(_localizer["UserIsNotFound"].ToString()));
                }

                if (!applicationsExportView.ApplicationViews.Any())
                {
                    return OperationResult.NotFound<ApplicationNotFoundException>(new ApplicationNotFoundException(_localizer["ApplicationIsNotFound"].ToString()));
                }

                ApplicationExportView applicationExportView = applicationsExportView.ApplicationViews[0];

                applicationsExportView.FilterByApplicationIds(applicationExportView.Id.ToArraySingleElement());

                applicationExportView.Name = importModel.Name;
                applicationExportView.Description = importModel.ImportDescription ? applicationExportView.Description : string.Empty; // Applications.Description is NOT NULL
                applicationExportView.Icon = importModel.ImportIcon ? applicationExportView.Icon : null;

                bool needDataSourceExport = !applicationsExportView.ApplicationDataSetViews.IsNullOrEmpty();

                ImportDataCollections importDataCollections = await ImportDataCollections.CreateImportDataCollectionsAsync(_db, cToken);

                foreach (var e in importModel.Datasets.Where(e => e.ExistentDatasetId.HasValue))
                {
                    importDataCollections.ExistingDatasetIds.TryAdd(e.Id, e.ExistentDatasetId.Value);
                }

                int directoryId = await _db.Directories.Where(e => (int)e.DirectoryType == 1 && e.OwnerId == ownerId).Select(e => e.Id).FirstAsync(cToken);

                return await ImportApplicationsAsync([new AppImportInfo() { Id = applicationExportView.Id, DirectoryId = directoryId }],
                    applicationsExportView,
                    ownerId,
                    importDataCollections,
                    needDataSourceExport,
                    importModel.FileName,
                    cToken);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Ошибка при импорте приложения");
                return OperationResult.Error(exception);
            }
        }

        public async Task<IOperationResult<Dictionary<string, DataSet>>> FetchDatasetsByNamesAsync(string[] names, CancellationToken cToken = default)
        {
            return names.Length == 0
                ? OperationResult.Success(new Dictionary<string, DataSet>())
                : names.Any(string.IsNullOrWhiteSpace)
                ? OperationResult.Error<Dictionary<string, DataSet>>(new Exception("Имя набора данных не может быть пустым."))
                : OperationResult.Success((await _db.DataSets
                .Where(ds => names.Contains(ds.Name))
                .ToListAsync(cToken)).ToDictionary(ds => ds.Name, ds => ds));
        }

        public async Task<IOperationResult> ImportApplicationsAsync(string ownerId, List<AppImportInfo> applications,
            ApplicationsExportViewModel applicationsExportView,
            bool needDataSourceExport,
            bool exportSecurityRules,
            string filePath,
            CancellationToken cToken = default)
        {
            var directoryIds = applications.Select(s => s.DirectoryId).Distinct().ToList();

            var checkExistenceDirectoryIds = await _db.Directories.Where(w => directoryIds.Contains(w.Id)).Select(s => s.Id).ToListAsync(cToken);

            if (checkExistenceDirectoryIds.Count != directoryIds.Count)
            {
                var notFoundIds = directoryIds.Where(x => !checkExistenceDirectoryIds.Contains(x)).ToArray();
                var idsString = string.Join(", ",
                    Array.ConvertAll(notFoundIds, x => x.ToString())
                );
                var ex = new DirectoryDoesNotExistException(_localizer["DirectoryDoesNotExist", idsString].ToString());
                return OperationResult.Error(ex);
            }

            if (applicationsExportView.DataSourceViews.Count == 0 & needDataSourceExport == true)
            {
                var ex = new DirectoryDoesNotExistException(_localizer["ErrorDataSourceExport"].ToString());
                return OperationResult.Error(ex);
            }

            ImportDataCollections importDataCollections = await ImportDataCollections.CreateImportDataCollectionsAsync(_db, cToken);

            applicationsExportView.FilterByApplicationIds(applications.Select(s => s.Id));

            return await ImportApplicationsAsync(applications, applicationsExportView, ownerId, importDataCollections, needDataSourceExport, filePath, cToken);
        }

        // Обработака ошибки при создании нового приложения
        private async Task OnErrorApplicationImport(ImportDataCollections dataCollection, List<Application> emptyApps, CancellationToken cToken)
        {
            foreach (var app in emptyApps)
            {
                await _appDeleter.DeleteApplicationAsync(app.ExternalId, cToken);
            }

            // The audit detail joins the errors collected during data source import with ";; ".
            // With no collected errors, it is an empty string.
            await _auditService.AddSecurityAuditRecordAsync(
                LoggableActions.SecurityLoggableAction.ApplicationsImported,
                ImportanceLevel.Warn,
                "Application",
                null,
                null,
                null,
                "Failed",
                string.Join(";; ", dataCollection.ErrorResponses.ToList()),
                null);
        }

        /// <summary>
        /// Each drill state is saved individually as it is added.
        /// </summary>
        private async Task CreateDrillStatesAsync(
            List<DashboardItemDrillStateExportView> drillStates,
            ImportDataCollections dataCollection,
            CancellationToken cToken)
        {
            foreach (var drillState in drillStates.Select(x => x.Import(_mapper)).ToList())
            {
                // Both indexers throw KeyNotFoundException when the old dashboard item or field
                // was not mapped, which fails the whole import.
                drillState.DashboardItemId = dataCollection.OldDashboardItemIdToNew[drillState.DashboardItemId]!.Value;
                drillState.DashboardItemFieldId = dataCollection.OldItemFieldIdToNew[drillState.DashboardItemFieldId];
                _db.DashboardItemDrillStates.Add(drillState);
                await _db.SaveChangesAsync(cToken);
            }
        }
        
        /// <summary>
        /// The references come from every application in the export, not only the one being
        /// imported.
        /// </summary>
        private async Task CreateNestedExpressionReferencesAsync(List<ApplicationExportView> applications, ImportDataCollections dataCollection,
            CancellationToken cToken = default)
        {
            var nestedExpressions = applications
                .SelectMany(app => app.NestedExpressionReferences)
                .Where(nestedExpressionReference => nestedExpressionReference != null)
                .Select(nestedExpressionReference => nestedExpressionReference.Import(_mapper))
                .ToArray();
            // Only references that carry a Child definition can supply a missing child expression.
            var imports = applications.SelectMany(app => app.NestedExpressionReferences).Where(n => n != null && n.Child != null).ToArray();
            foreach (var nestedExpr in nestedExpressions)
            {
                int oldParentId = nestedExpr.ParentId;
                // The parent expression must already be mapped; the indexer throws otherwise.
                nestedExpr.ParentId = dataCollection.OldExpressionIdToNew[oldParentId];
                 if (!dataCollection.OldExpressionIdToNew.TryGetValue(nestedExpr.ChildId, out var childId))
                {
                    var nestedExpressionReferencesExportView = imports.FirstOrDefault(x => x.ParentId == oldParentId);
                    if (nestedExpressionReferencesExportView == null)
                        continue;
                
                    var newExpression = nestedExpressionReferencesExportView.Child.Import(_mapper);
                    _db.Expressions.Add(newExpression);
                    //EF currently doesn't support batching this result to the database and so must be saved.
                    await _db.SaveChangesAsync(cToken);
                    childId = newExpression.Id;
                    // Recording the new child means a later reference to the same old child reuses
                    // it instead of creating another copy.
                    dataCollection.OldExpressionIdToNew.Add(nestedExpr.ChildId, childId);
                }
                nestedExpr.ChildId = childId;
            }
            
            _db.NestedExpressionReferences.AddRange(nestedExpressions);
            await _db.SaveChangesAsync(cToken);
        }
        
        private async Task CreateDataSourcesAsync(
            ApplicationsExportViewModel applicationsExportViewModel,
            string ownerId,
            ImportDataCollections data,
            List<ApplicationDataSourceExportView> applicationDataSourceViews,
            CancellationToken cToken)
        {
            // Errors for a single data set are logged and collected in ErrorResponses rather than
            // rethrown, so the import continues. They reach the audit record only if the import
            // later fails.
            foreach (var dataSourceView in applicationsExportViewModel.DataSourceViews.OrderByDescending(x => x.Id))
            {
                try
                {
                    foreach (var dataSetView in dataSourceView.DataSetViews)
                    {
                        try
                        {
                            // A data set already mapped to an existing one is reused instead of
                            // copied. Its data source is mapped through that data set, and its
                            // fields are matched by ColumnAlias.
                            if (data.ExistingDatasetIds.TryGetValue(dataSetView.Id, out var existDataSetId))
                            {
                                if (!data.OldDataSourceIdToNew.ContainsKey(dataSourceView.Id))
                                {
                                    var existEtlTable = _db.DataSets.Include(ds => ds.DataSource).First(ds => ds.Id == existDataSetId);

                                    SaveChangeId(data, existEtlTable.DataSource, dataSourceView);
                                }

                                data.OldDataSetIdToNew.TryAdd(dataSetView.Id, existDataSetId);
                                data.OldDataSetNameToNew.TryAdd(dataSetView.Name, dataSetView.Name);
                                
                                data.NewDataSetIds.Add(existDataSetId.ToString());
                                data.NewDataSetNames.Add(dataSetView.Name);

                                var existFields = _db.DataSetFields
                                    .Where(dsf => dsf.EtlTableId == existDataSetId).ToArray();
                                
                                foreach (var fieldView in dataSetView.FieldViews)
                                {
                                    var view = fieldView;
                                    // A missing alias throws. The catch below records it, and the
                                    // remaining fields of this data set stay unmapped.
                                    var existField = existFields.FirstOrDefault(dsf => dsf.ColumnAlias == view.ColumnAlias && dsf.EtlTableId == existDataSetId)
                                                     ?? throw new NotSupportedException($"Не найден DataSetField по ColumnAlias: {fieldView.ColumnAlias} в DataSetId: {existDataSetId}");
                                    data.OldFieldIdToNew.TryAdd(fieldView.Id, existField.Id);
                                }
                                
                                continue;
                            }

                            var dataSet = dataSetView.Import(_mapper);
                            // Data sets mapped earlier, possibly by a previous application in the
                            // batch, are not created again.
                            var datasetExists = data.OldDataSetIdToNew.ContainsKey(dataSetView.Id);
                            
                            if (datasetExists)
                            {
                                continue;
                            }

                            // The copy gets a name that does not clash with existing data set
                            // names.
                            dataSet.Name = NamingHelper.GetNameToCopyPreview(dataSetView.Name, data.DataSetNames);
                            dataSet.DataSourceId = data.OldDataSourceIdToNew.TryGetValue(dataSourceView.Id, out var id)
                                ? id
                                : (await GetExistDataSourceAsync(ownerId, data, cToken, dataSourceView)).Id;
                            dataSet.OwnerId = ownerId;
                            
                            // если импортируется календарь необходимо изменить не только id, но и name, 
                            // так как по ней происходит проверка на гидру
                            if (dataSet.Type is EtlTableType.Calendar)
                            {
                                const EtlTableType datasetType = EtlTableType.Calendar;
                                var oldDataSetName = NamingHelper.GetDataSetDisplayName(dataSet);
                                var oldDataSetDisplayName = NamingHelper.GetDataSetDisplayName(dataSetView.Name, datasetType);
                                
                                data.OldDataSetNameToNew.TryAdd(oldDataSetDisplayName, oldDataSetName);

                                // SingleOrDefault throws when several application links exist for
                                // this data set, and the OldAppIdToNew indexer throws when the
                                // linked application was not mapped. Either way the catch below
                                // records the error.
                                if (applicationsExportViewModel.ApplicationDataSetViews.SingleOrDefault(v => v.DataSetId == dataSetView.Id)?.ApplicationId is {} appId)
                                {
                                    var dataSetDisplayName = NamingHelper.GetDataSetDisplayName(dataSet);
                                    var internalAppId = await _appRepo.GetAppInternalIdAsync(data.OldAppIdToNew[appId], cToken);

                                    // A calendar bound to an application is renamed with the
                                    // internal id of the new application, so its name follows the
                                    // new owner rather than the source.
                                    dataSet.Name = NamingHelper.GetCalendarFullName(internalAppId, dataSetDisplayName);
                                }
                            }

                            await _db.DataSets.AddAsync(dataSet, cToken);
                            // Saving here generates dataSet.Id, which the fields and
                            // transformations below need as EtlTableId.
                            await _db.SaveChangesAsync(cToken);
                            data.OldDataSetIdToNew.TryAdd(dataSetView.Id, dataSet.Id);
                            data.OldDataSetNameToNew.TryAdd(dataSetView.Name, dataSet.Name);

                            var dataSetFields = dataSetView.FieldViews.Select(@field => @field.Import(_mapper)).ToList();

                            foreach (var el in dataSetFields)
                            {
                                el.EtlTableId = dataSet.Id;
                            }

                            await _db.DataSetFields.AddRangeAsync(dataSetFields, cToken);

                            var dataSetTransformations = dataSetView.TransformationViews
                                .Select(t => t.Import(_mapper)).ToList();

                            foreach (var el in dataSetTransformations)
                            {
                                el.EtlTableId = dataSet.Id;
                                el.OwnerId = ownerId;
                            }

                            await _db.DataSetTransformations.AddRangeAsync(dataSetTransformations, cToken);
                            
                            await _db.SaveChangesAsync(cToken);
                            // Fields are paired by position: the k-th export field maps to the
                            // k-th imported field. This holds only because Select keeps the order
                            // of FieldViews, and the ids are read after the save above assigned
                            // them.
                            for (int k = 0; k < dataSetView.FieldViews.Count; k++)
                            {
                                DataSetFieldExportView fieldView = dataSetView.FieldViews[k];
                                DataSetField field = dataSetFields[k];
                                data.OldFieldIdToNew.TryAdd(fieldView.Id, field.Id);
                            }
                            data.NewDataSetIds.Add(dataSet.Id.ToString());
                            data.NewDataSetNames.Add(dataSet.Name);

                        }
                        catch (EqualsViewNotFoundException ex)
                        {
                            _logger.ErrorAppImport(ex.ToString());
                            data.ErrorResponses.Add(new ErrorResponse($@"{_localizer["ViewImportError", dataSourceView.Name, dataSetView.Name]}"));
                        }
                        catch (Exception ex)
                        {
                            _logger.ErrorAppImport(ex.ToString());
                            data.ErrorResponses.Add(new ErrorResponse($"Error:\n{ex.Message}"));
                        }
                    }

                    // Parameters are created after all data sets of the source exist. A failure
                    // there is caught by the outer catch and collected like the others.
                    await CreateDataSetParametersAsync(dataSourceView, data, cToken);
                }
                catch (Exception ex)
                {
                    _logger.ErrorAppImport(ex.ToString());
                    data.ErrorResponses.Add(new ErrorResponse($"Error:\n{ex.Message}"));
                }
            }
        }

        private static void SaveChangeId(ImportDataCollections data, DataSource dataSource, DataSourceExportView dataSourceView)
        {
            // A data set without a loaded data source leaves the maps unchanged.
            if (dataSource is null)
                return;
            // Names of DWH sources are not added to DataSourceNames. TryAdd keeps the
            // first mapping when a source is seen again.
            if (dataSource.Category is not DataSourceCategory.DWH)
            {
                data.DataSourceNames.Add(dataSource.Name);
            }
            data.OldDataSourceIdToNew.TryAdd(dataSourceView.Id, dataSource.Id);
            data.NewDataSourceIds.Add(dataSource.Id.ToString());
            data.NewDataSourceNames.Add(dataSource.Name);
        }

        private async Task UpdateDataSetTransformationsAsync(DataSourceExportView dataSourceView, ImportDataCollections data)
        {
            var oldDataSetsIds = dataSourceView.DataSetViews.Select(ds => ds.Id).ToArray();
            // With no data sets there is nothing to remap, so the query and the save are both skipped.
            if (!oldDataSetsIds.Any()) return;
            // The indexer throws KeyNotFoundException if this data source was never mapped, and
            // FirstAsync throws if the new record is missing.
            var dataSource = await _db.DataSources
                .Include(ds => ds.DataSets)
                .ThenInclude(dataSet => dataSet.DataSetTransformations)
                .FirstAsync(f => f.Id == data.OldDataSourceIdToNew[dataSourceView.Id]);

            foreach (var oldDataSetId in oldDataSetsIds)
            {
                DataSet? dataSet = null;

                // Data sets that were not imported have no new id and are skipped without error.
                if (data.OldDataSetIdToNew.TryGetValue(oldDataSetId, out var newDataSetId))
                {
                    dataSet = dataSource.DataSets.FirstOrDefault(ds => ds.Id == newDataSetId);
                }

                if (dataSet?.DataSetTransformations is not null)
                {
                    foreach (var transformation in dataSet.DataSetTransformations)
                    {
                        if (transformation.TransformationTyped is not null)
                        {
                            if (transformation.TransformationTyped.TargetDataSetId.HasValue)
                            {
                                // Target ids with no entry in the map are left pointing at their old
                                // values.
                                if (data.OldDataSetIdToNew.TryGetValue(transformation.TransformationTyped.TargetDataSetId.Value, out var targetDataSetId))
                                {
                                    transformation.TransformationTyped.TargetDataSetId = targetDataSetId;
                                }
                            }

                            if (!transformation.TransformationTyped.TargetDataSetName.IsNullOrEmpty() && data.OldDataSetNameToNew.TryGetValue(transformation.TransformationTyped.TargetDataSetName, out var newTargetName))
                            {
                                transformation.TransformationTyped.TargetDataSetName = newTargetName;
                            }

                            if (transformation.TransformationTyped.TargetDataColumnSetId.HasValue)
                            {
                                if (data.OldFieldIdToNew.TryGetValue(transformation.TransformationTyped.TargetDataColumnSetId.Value, out var targetColumnFieldId))
                                {
                                    transformation.TransformationTyped.TargetDataColumnSetId = targetColumnFieldId;
                                }
                            }

                            // Update marks every property of the transformation as modified, so the
                            // remapped typed values are written by the single save below.
                            _db.Update(transformation);
                        }
                    }
                }
            }

            // One save per data source covers every transformation updated above.
            await _db.SaveChangesAsync();
        }

        /// <summary>
        /// Failures are recorded in ErrorResponses and logged instead of thrown, so a broken image does
        /// not stop the import.
        /// </summary>
        private async Task SaveImagesAsync(string filePath, ImportDataCollections data)
        {
            try
            {
                await _filesService.SaveImagesFromExportAsync(filePath, data.ImagesPaths);
                await _db.SaveChangesAsync();
            }
            catch (Exception e)
            {
                data.ErrorResponses.Add(new ErrorResponse($"Error while import image file:{e.Message}"));
                _logger.ErrorAppImport(e.ToString());
            }
        }

        private async Task<List<Application>> CreateEmptyApplicationsAsync(
            IList<AppImportInfo> applications,
            List<ApplicationExportView> applicationViews,
            string ownerId,
            ImportDataCollections data,
            CancellationToken cToken)
        {
            List<Application> resultEmptyApplications = new();
            foreach (var applicationView in applicationViews)
            {
                // Errors are caught per application, so one bad view is logged and recorded while the
                // rest still import. A failed application is left out of the id maps and the returned
                // list, so later steps skip it.
                try
                {
                    Application newApp = applicationView.Import(_mapper);
                    await SetViewSettingsInApplicationAsync(newApp, applicationView.ViewSettings, cToken);

                    // First throws when the request has no entry for this view; the catch below
                    // records that as an error for this application.
                    newApp.DirectoryId = applications.First(f => f.Id == applicationView.Id).DirectoryId;
                    newApp.OwnerId = ownerId;

                    var directory = await _db.Directories.Include(x => x.Applications).FirstAsync(x => x.Id == newApp.DirectoryId, cToken);
                    // The name is made unique only against applications already in the target
                    // directory.
                    newApp.Name = NamingHelper.GetNameToCopyPreview(newApp.Name, directory.Applications.Select(app => app.Name).ToArray());

                    // A mapped source id wins. A source id of -1 selects the DWH read-and-write
                    // source. Otherwise the value set by Import is kept.
                    if (applicationView.DatasourceId.HasValue
                        && data.OldDataSourceIdToNew.TryGetValue(applicationView.DatasourceId.Value, out var newDsId))
                    {
                        newApp.DatasourceId = newDsId;
                    }
                    else if (applicationView.DatasourceId == -1)
                    {
                        newApp.DatasourceId =( await _dwhService.GetDwhReadAndWriteAsync(cToken)).Id;
                    }

                    newApp.Dashboards?.ForEach(_dashboardService.RemoveJsItemsIfDisable);

                    await _db.Applications.AddAsync(newApp, cToken);
                    // Saved one at a time, so the id maps below only ever hold applications that were
                    // persisted.
                    await _db.SaveChangesAsync(cToken);

                    // TryAdd keeps the first mapping if two views share an old id.
                    data.OldAppIdToNew.TryAdd(applicationView.Id, newApp.ExternalId);
                    data.OldAppIdRelationshipTypes.TryAdd(applicationView.Id, applicationView.RelationshipsType);

                    data.NewApplicationIds.Add(newApp.ExternalId.ToString());
                    data.NewApplicationNames.Add(newApp.Name);

                    resultEmptyApplications.Add(newApp);
                }
                catch (Exception e)
                {
                    _logger.ErrorAppImport(e.ToString());
                    data.ErrorResponses.Add(new ErrorResponse($"Error while import Application {applicationView.Name}:{e.Message}"));
                }
            }

            return resultEmptyApplications;
        }

        private async Task SetViewSettingsInApplicationAsync(
            Application application,
            ApplicationViewSettingsExportView? settingsExportView,
            CancellationToken cToken)
        {
            if (settingsExportView is not null)
            {
                var newViewSettings  = await _appConverter.ConvertToApplicationViewSettingsAsync(settingsExportView, cToken);
                // A theme id that does not exist here falls back to the default theme. SingleAsync
                // throws unless exactly one theme is marked default.
                if (!await _db.Themes.AnyAsync(t => t.Id == newViewSettings.SelectedThemeId, cToken))
                    newViewSettings.SelectedThemeId = (await _db.Themes.SingleAsync(t => t.IsDefault, cToken)).Id;
                application.ViewSettings = newViewSettings;
           }
        }

        private string ReplaceDataSetNameInFormula(
            string oldName,
            string newName,
            ExpressionExportView   expressionReferenceExpression,
            ref INameReplacerInFormulaAbstractFactory nameReplacerByRegexFactory,
            ref INameReplacerInFormulaAbstractFactory nameReplacerByTreeFactory,
            bool throwExceptions = false)
        {
            // An empty or null formula yields an empty string, never null.
            if (expressionReferenceExpression.FormulaText.IsNullOrEmptyString())
            {
                return string.Empty;
            }
        
            var newFormula = expressionReferenceExpression.FormulaText!;
            // The factories are passed by ref, so the helper may replace either one and the caller
            // keeps the replacement for later formulas.
            var nameReplacerFactory = NameReplacerInFormulaFactoryHelper.ResolveFactoryBySqlMode(
                expressionReferenceExpression.IsSqlMode,
                ref nameReplacerByRegexFactory, 
                ref nameReplacerByTreeFactory);

            var nameReplacer = nameReplacerFactory.CreateDataSetNameReplacer(newFormula);
            try
            {
                nameReplacer.ReplaceNameInFormula(oldName, newName);
            }
            catch (Exception e)
            {
                _logger.LogError(e, e.Message);
                // Unless throwExceptions is set the error is only logged, and the formula is returned
                // in whatever state the replacer left it.
                if (throwExceptions) throw;
            }
        
            return nameReplacer.Formula;
        }

        private Dictionary<int, FilterBookmark> CreateNewBookmarks(
            IEnumerable<FilterBookmarkExportView> bookmarksViews,
            string ownerId,
            int appId,
            int? dashboardId)
        {
            var filterBookmarks = new Dictionary<int, FilterBookmark>();
            // Only filter bookmarks are imported. The result is keyed by old bookmark id, and a
            // repeated id makes Add throw ArgumentException.
            foreach (var bookmarkView in bookmarksViews.Where(b => !b.IsAnalyticalNote))
            {
                var newAppFilterBookmark = bookmarkView.Import(_mapper);
                newAppFilterBookmark.OwnerId = ownerId;
                newAppFilterBookmark.ApplicationId = appId;
                // Every bookmark belongs to a dashboard (FilterBookmark.DashboardId is required), so the
                // application-level call, which passes no dashboard, finds no bookmark to move.
                newAppFilterBookmark.DashboardId = dashboardId ?? newAppFilterBookmark.DashboardId;
                filterBookmarks.Add(bookmarkView.Id, newAppFilterBookmark);
            }

            return filterBookmarks;
        }
    
        /// <summary>
        /// Returns the id of the first expression in the application with the same title and variable
        /// flag, or null when there is none.
        /// </summary>
        private async Task<int?> CheckDuplicateExpressionAsync(
            ExpressionApplicationReferenceExportView expressionReference,
            int appId,
            CancellationToken cToken)
        {
            ExpressionApplicationReference? expressionApplicationReference =
                await _db.ExpressionApplicationReferences
                    .Include(p => p.Expression)
                    .FirstOrDefaultAsync(x =>
                            x.Expression.Title == expressionReference.Expression.Title
                            && x.IsVariable == expressionReference.IsVariable
                            && x.ApplicationId == appId,
                        cToken);

            return expressionApplicationReference?.ExpressionId;
        }

        private async Task LogImportOperationAsync(ImportDataCollections dataCollection, bool needDataSourceExport)
        {
            // The application record is written even when no application was imported. The data source
            // and data set records are written only when something of that kind was added.
            List<ChangedParameterRecord> parameters = new()
            {
                new ChangedParameterRecord { ParameterName = "ApplicationNames", Value = string.Join(", ", dataCollection.NewApplicationNames) },
                new ChangedParameterRecord { ParameterName = "NeedDataSourceExport", Value = needDataSourceExport.ToString() },
            };

            await _auditService.AddSecurityAuditRecordAsync(
                action: SecurityLoggableAction.ApplicationsImported,
                importanceLevel: ImportanceLevel.Info,
                operationObject: "Application",
                operationObjectName: string.Join(", ", dataCollection.NewApplicationNames),
                operationObjectAddress: string.Join(", ", dataCollection.NewApplicationIds),
                changedParametersData: parameters,
                operationResult: "Success",
                message: "Applications was imported");

            if (dataCollection.NewDataSourceIds.Count > 0)
            {
                var dsParameters = new List<ChangedParameterRecord>
                {
                    new ChangedParameterRecord { ParameterName = "DataSourceNames", Value = string.Join(", ", dataCollection.NewDataSourceNames) }
                };

                await _auditService.AddSecurityAuditRecordAsync(
                    action: SecurityLoggableAction.DataSourcesImported,
                    importanceLevel: ImportanceLevel.Info,
                    operationObject: "DataSource",
                    operationObjectName: string.Join(", ", dataCollection.NewDataSourceNames),
                    operationObjectAddress: string.Join(", ", dataCollection.NewDataSourceIds),
                    changedParametersData: dsParameters,
                    operationResult: "Success",
                    message: "Data connections was imported");
            }

            if (dataCollection.NewDataSetIds.Count > 0)
            {
                var dsParameters = new List<ChangedParameterRecord>
                {
                    new ChangedParameterRecord { ParameterName = "DataSetNames", Value = string.Join(", ", dataCollection.NewDataSetNames) }
                };

                await _auditService.AddSecurityAuditRecordAsync(
                    action: SecurityLoggableAction.DataSetsImported,
                    importanceLevel: ImportanceLevel.Info,
                    operationObject: "DataSet",
                    operationObjectName: string.Join(", ", dataCollection.NewDataSetNames),
                    operationObjectAddress: string.Join(", ", dataCollection.NewDataSetIds),
                    changedParametersData: dsParameters,
                    operationResult: "Success",
                    message: "Datasets was imported");
            }

            _logger.EndAppImport();
        }

    
        private IOperationResult<ApplicationImportPreviewResponseModel> GenerateImportPreviewResult(
            IList<ImportPreviewDataSetDto> existingDataSet,
            ApplicationExportView applicationExport,
            string fileName)
        {
            var datasets = new List<ApplicationImportPreviewDatasetModel>();

            foreach (var previewDataSet in existingDataSet)
            {
                var (ds, dataSource, dataSet) = previewDataSet;
                // The existing data set's id and name are shown only when the match is valid.
                // Otherwise the preview treats the data set as new.
                var isValidExistingDataSet = previewDataSet.IsValidExistingDataSet;

                datasets.Add(new ApplicationImportPreviewDatasetModel(
                    Id: dataSet.Id,
                    Name: dataSet.Name,
                    IsDirect: dataSet.IsDirect,
                    DataSourceId: dataSource.Id,
                    DataSourceName: dataSource.Name,
                    ExistentDatasetId: isValidExistingDataSet ? ds?.Id : null,
                    ExistentDatasetName: isValidExistingDataSet ? ds?.Name : null,
                    IsDirectDifferent: isValidExistingDataSet && ds?.IsDirect == dataSet.IsDirect));
            }

            return OperationResult.Success(new ApplicationImportPreviewResponseModel(
                ApplicationName: applicationExport.Name,
                HasDescription: !string.IsNullOrEmpty(applicationExport.Description),
                HasIcon: applicationExport.Icon != null,
                ImportPreviewData: new ApplicationImportPreviewData(DatasetsPreviewModel: datasets, FileName: fileName)));
        }
    }
}
