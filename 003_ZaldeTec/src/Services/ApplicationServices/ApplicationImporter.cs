/*
 * Imports exported applications into the database, one application per transaction, rebuilding
 * each one's content and remapping exported ids to the ids of the rows created for them.
 * ImportApplicationsAsync loads existing names once. For each application it then creates the
 * application and its owner role, styles, images, files, metric types, data sources and datasets,
 * filters, expressions, dashboards, drill states, messages, ETL engines, encodings and,
 * optionally, security rules. One ImportDataCollections instance carries the id maps, name lists
 * and error messages across every step and every application, so later steps read mappings written
 * by earlier ones. On an exception, the applications created so far in the call are deleted, an
 * audit record and an error JSON file are written, and a failure result is returned.
 */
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

namespace ZaldeTec.Services.ApplicationServices
{
    public sealed partial class ApplicationImporter : IApplicationImporter
    {
        private readonly IAuditService _auditService;
        /// <summary>
        /// Single context shared by every step of an import, so all saves for one application
        /// happen inside the transaction opened through _transactionManager.
        /// </summary>
        private readonly ZaldeTecDatabaseContext _db;
        private readonly IDataHandlersService _dataHandlersService;
        private readonly IMapper _mapper;
        private readonly IUsersService _usersService;
        private readonly IStringLocalizer<ApplicationsApiController> _localizer;
        /// <summary>
        /// Logs the per-dataset and per-data-source errors caught in CreateDataSourcesAsync, which
        /// are also collected into ErrorResponses.
        /// </summary>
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

        /// <summary>
        /// Stores the injected dependencies. Only databaseSettings is unwrapped here, so its Value
        /// is read once per importer instance.
        /// </summary>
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

        /// <summary>
        /// Returns Success only when every entry in applications commits. The first exception stops
        /// the loop and returns a PackageError failure carrying the exception message. filePath is
        /// the root folder of the unpacked export and is passed on to image, file and dashboard
        /// creation.
        /// </summary>
        public async Task<IOperationResult> ImportApplicationsAsync(
            string ownerId,
            List<AppImportInfo> applications,
            ApplicationsExportViewModel applicationsExportView,
            bool needDataSourceExport,
            bool exportSecurityRules,
            string filePath,
            CancellationToken cToken)
        {
            // Existing names are read into memory once, before the loop. Later applications see
            // names added during this call only through the AddRange calls made after each commit.
            var dataSourceNames = _db.DataSources.Select(ds => ds.Name).ToList();
            // Dataset names also include the non-null MsTable values of RptSchemaEtls, so
            // generated copy names avoid both sets of names.
            var datasetNames = _db
                .DataSets
                .Select(ds => ds.Name)
                .ToList()
                .Concat(_db.RptSchemaEtls.Select(s => s.MsTable).Where(t => t != null).Cast<string>().ToList())
                .ToList();
            // Report names combine dashboard item names with non-null RptReports names.
            var reportNames = _db
                .DashboardItems
                .Select(di => di.Name)
                .ToList()
                .Concat(_db.RptReports.Select(r => r.Name).Where(i => i != null).Cast<string>().ToList())
                .ToList();

            // Created once for the whole call, not once per application: its id maps keep growing,
            // and a dataset already mapped by an earlier application is reused rather than
            // imported again.
            var data = new ImportDataCollections
            {
                DataSourceNames = dataSourceNames,
                DataSetNames = datasetNames,
                ReportNames = reportNames,
            };

            // Collects every application created in this call, including ones whose transaction
            // has already committed. A failure on a later application therefore deletes earlier
            // imported applications too.
            var emptyApps = new List<Application>();

            foreach (var app in applications)
            {
                try
                {
                    // Each application gets its own transaction. CommitAsync is reached only when
                    // every step below finishes without throwing.
                    await using (var transaction = _transactionManager.BeginTransaction())
                    {
                        // Takes the import name of the first entry with this ApplicationId. When
                        // that name is null, a copy name is generated from the source name and
                        // checked against datasetNames.
                        var nameAppToImport = applications.FirstOrDefault(a => a.ApplicationId == app.ApplicationId)?.ImportApplicationName;
                        var appNewName = nameAppToImport ?? NamingHelper.GetNameToCopyPreview(app.ApplicationName, datasetNames);

                        var newApplication = new Application
                        {
                            Name = appNewName,
                            DefaultDrillthroughFilters = "[]",
                            Comment = $"Импортировано из приложения {app.ApplicationName}",
                        };

                        await _appConverter.CreateNewApplication(newApplication, false, cToken);

                        // Re-reads the created application through the owner's default general
                        // folder. Single throws when it isn't found there, which sends control to
                        // the catch block and aborts the whole import.
                        var application = _db
                            .Applications
                            .GetDefaultGeneralFolder(ownerId)
                            .Include(app => app.OwnApplicationRoleOnApplication)
                            .Single(a => a.Id == newApplication.Id);

                        // Gives the importing owner the Administrator role on the new application.
                        // The save below persists it before the creation handler runs.
                        _db.OwnApplicationRoleOnApplications.Add(new()
                        {
                            OwnerId = ownerId,
                            RoleId = (int)ApplicationRole.Administrator,
                            ApplicationId = application.Id
                        });

                        await _db.SaveChangesAsync(cToken);

                        await _dataHandlersService.HandleAsync(
                            new ApplicationCreationHandler(
                                newApplication.ExternalId,
                                LoggableActions.SecurityLoggableAction.AddApplication,
                                ownerId),
                            cToken);

                        // Recorded in NewAppIds and emptyApps before any content is imported, so a
                        // failure in a later step still deletes this application.
                        data.NewAppIds.Add(newApplication.Id);
                        emptyApps.Add(newApplication);
                        await _db.ApplicationLookupStructures.AddAsync(new ApplicationLookupStructure
                        {
                            OwnerId = ownerId,
                            ApplicationId = newApplication.Id,
                            RoleId = (int)ApplicationRole.Administrator
                        }, cToken);

                        await _db.SaveChangesAsync(cToken);

                        // Matches the export entry by ExportApplicationId. A missing entry throws
                        // EntityNotFoundException, which is handled like any other failure.
                        var filesExportAppData = applicationsExportView.ApplicationExportViews.FirstOrDefault(aev => aev.ExportApplicationId == app.ApplicationId);
                        if (filesExportAppData is null)
                            throw new EntityNotFoundException("Приложение", app.ApplicationId);

                        if (filesExportAppData.StyleSettings is not null)
                        {
                            // Style settings are optional. When present, they are imported and
                            // attached to the new application.
                            Style styleSettings = filesExportAppData.StyleSettings.Import(_mapper);
                            styleSettings.ApplicationId = newApplication.Id;
                            await _db.Styles.AddAsync(styleSettings);
                        }

                        await _db.SaveChangesAsync(cToken);

                        // Добавляем изображения
                        data.OldImageIdToNew = (await _filesService.AddApplicationImagesAsync(
                            newApplication.ExternalId,
                            filesExportAppData.ExportImages,
                            exportRootFolderPath: filePath ?? string.Empty,
                            cToken)).Value;

                        // Добавляем файлы
                        data.OldFileIdToNew = (await _filesService.AddApplicationFilesAsync(
                            newApplication.ExternalId,
                            filesExportAppData.ExportFiles,
                            exportRootFolderPath: filePath ?? string.Empty,
                            cToken)).Value;


                        // Добавляем типы пользовательских показателей
                        if (filesExportAppData.ExportUserCustomMetricTypes is not null && filesExportAppData.ExportUserCustomMetricTypes.Any())
                        {
                            // Metric types are matched by Code within the new application. An
                            // exported type whose code is already present reuses the existing row
                            // instead of inserting a duplicate, and either way its exported id is
                            // mapped to the row's id.
                            foreach (var exportMetricType in filesExportAppData.ExportUserCustomMetricTypes)
                            {
                                // Импорт типа метрики
                                var metricType = exportMetricType.Import(_mapper);
                                metricType.ApplicationId = newApplication.Id;

                                // Проверяем, существует ли уже такой тип метрики в приложении
                                var existingType = await _db.ApplicationCustomMetricTypes.FirstOrDefaultAsync(t =>
                                    t.ApplicationId == metricType.ApplicationId &&
                                    t.Code == metricType.Code, cToken);
                                
                                ApplicationCustomMetricType result;
                                
                                if (existingType == null)
                                {
                                    // Создаем новый тип метрики
                                    await _db.ApplicationCustomMetricTypes.AddAsync(metricType, cToken);
                                    // Saved per type, so metricType.Id is assigned before it is
                                    // mapped. The database query above can then also find this row
                                    // when a later exported type has the same Code.
                                    await _db.SaveChangesAsync(cToken);
                                    result = metricType;
                                }
                                else
                                {
                                    // Используем существующий тип метрики
                                    result = existingType;
                                }
                                
                                // Сохраняем соответствие ID в словаре
                                data.OldCustomMetricTypeIdToNew.Add(exportMetricType.Id, result.Id);
                            }
                        }

                        // Must run before the steps that follow, which rely on the dataset, field
                        // and data source maps it fills in data.
                        await CreateDataSourcesAsync(applicationsExportView, ownerId, data, app.ApplicationDataSourceViews, cToken);

                        // Добавить группы фильтров и фильтры
                        await CreateFiltersAsync(app.DashboardFilters, app.DashboardFilterGroups, data, cToken);

                        // Выражения, нужно создать новые Expression
                        await CreateExpressionsAsync(app.Expressions, app.AxisMappingAdditionalProperties, app.CardAdditionalProperties, app.DashboardFiltersAdditionalProperties,
                            app.RoundShapeAdditionalProperties, app.DashboardItemsConditionalFormatProperties, data, cToken);

                        // Usages, nested references and aggregation configs all run after
                        // CreateExpressionsAsync. CreateNestedExpressionReferencesAsync looks up
                        // parent ids in OldExpressionIdToNew, so that map must already hold every
                        // parent by then.
                        await CreateUsageAsync(app.Usages, data, cToken);

                        // Receives every exported application, not just the current one.
                        // References belonging to other applications are imported on each pass as
                        // well.
                        await CreateNestedExpressionReferencesAsync(applicationsExportView.ApplicationExportViews, data, cToken);

                        await CreateAggregationConfigsAsync(app.ExportAggregationFunctionSettings, data, cToken);

                        // Дашборды
                        data.OldDashboardIdToNew = (await _dashboardService.CreateDashboardsAsync(
                                app.Dashboards,
                                app.ExportDashboardItems,
                                data.OldDashboardItemIdToNew,
                                filePath,
                                data.ReportNames,
                                ownerId,
                                cToken)).DashboardIds;
                        
                        // Drill states are mapped to export views and then imported after
                        // dashboards. They need OldDashboardItemIdToNew, which is filled during
                        // dashboard creation.
                        if (_mapper.Map<List<DashboardItemDrillStateExportView>>(app.DashboardItemDrillStates) is { } drillStates)
                        {
                            await CreateDrillStatesAsync(drillStates, data, cToken);
                        }

                        await CreateMessagesAsync(app, data, cToken);
                        
                        // Движки DataSource ETL
                        app.DataSourceEngines ??= [];
                        // Despite its name, this list holds the newly mapped DataSourceEngine
                        // entities. Zip pairs them with the exported engines by position, so the
                        // mapper must keep their order and count.
                        var oldEngineIdToNew = _mapper.Map<List<DataSourceEngine>>(app.DataSourceEngines);
                        foreach (var (oldEngine, newEngine) in app.DataSourceEngines.Zip(oldEngineIdToNew))
                        {
                            // Engines without parameters keep their mapped values unchanged, but
                            // they are still added in the AddRangeAsync call below.
                            if (oldEngine.Parameters is not { Count: > 0 } parameters)
                                continue;
                            
                            foreach (var parameter in parameters)
                            {
                                var paramType = newEngine.GetParameterType(parameter.RawParameterName);
                                
                                // The raw parameter text is converted to a typed value according
                                // to the parameter type declared on the new engine, so secret
                                // references can be recognised as int or List<int>.
                                var parameterValue = parameter.RawParameterValue.ToCurrentValue(paramType, true);

                                if (parameterValue is List<int> intValues)
                                {
                                    // Replaces exported secret ids with the ids of secret rows
                                    // whose OriginalId matches and that belong to the old engine
                                    // id. Ids without a match resolve to 0 and are dropped. For
                                    // example, [5, 7] where only 5 has a row with Id 42 becomes
                                    // [42].
                                    var secretValues = await _db.DataSourceEngineSecrets
                                        .Where(x => x.DataSourceEngineId == oldEngine.Id && intValues.Contains(x.OriginalId))
                                        .Select(x => new { x.OriginalId, x.Id })
                                        .ToDictionaryAsync(x => x.OriginalId, x => x.Id, cancellationToken: default);

                                    parameterValue = intValues.Select(i => secretValues.GetValueOrDefault(i))
                                        .Where(x => x != default)
                                        .ToList();
                                }
                                else if (parameterValue is int intVal)
                                {
                                    // A single secret reference resolves to the matching row's Id,
                                    // or to 0 when there is none. SingleOrDefaultAsync throws if
                                    // more than one row matches.
                                    var secretId = await _db.DataSourceEngineSecrets
                                        .Where(x => x.DataSourceEngineId == oldEngine.Id && intVal == x.OriginalId)
                                        .Select(x => x.Id)
                                        .SingleOrDefaultAsync(cancellationToken: default);

                                    parameterValue = secretId;
                                }

                                newEngine.SetParameterValue(parameter.RawParameterName, parameterValue);
                            }
                        }

                        await _dataTransferJobsInfosService.AddAsync(_mapper.Map<List<DataTransferJobsInfo>>(app.DataTransferJobsInfos), cToken);
                        // Engines are inserted only after every parameter has been rewritten, so
                        // the saved rows hold the new secret ids.
                        await _db.DataSourceEngines.AddRangeAsync(oldEngineIdToNew, cToken);
                        await _db.SaveChangesAsync(cToken);
                        
                        app.DataSourceEncodings ??= [];
                        // Кодировки DataSourceEncoding для ETL
                        var oldEncodingIdToNew = _mapper.Map<List<EtlDataSourceEncoding>>(app.DataSourceEncodings);
                        await _db.EtlDataSourceEncodings.AddRangeAsync(oldEncodingIdToNew, cToken);
                        await _db.SaveChangesAsync(cToken);

                        // Rebuilds each payload key by key. Secret references become the new
                        // secret id as a string. Values of IEncodingSource field types become a
                        // "__EncodedFieldId_key__.id" marker. Every other value is copied
                        // unchanged, and a null payload is left as it is.
                        foreach (var (oldEncoding, newEncoding) in app.DataSourceEncodings.Zip(oldEncodingIdToNew))
                        {
                            var payload = oldEncoding.EncodingPayload;
                            if (payload is null) continue;
                            Dictionary<string, object> fixedPayload = [];

                            foreach (var item in payload)
                            {
                                var fieldType = oldEncoding.GetPayloadFieldType(item.Key);
                                string key = item.Key, replacementKey = $"__EncodedFieldId_{item.Key}__";
                                if (fieldType == typeof(EtlDataSourceSecret))
                                {
                                    replacementKey = $"__EncodedSecretId_{item.Key}__";

                                    // Finds the secret row whose OriginalId equals the exported
                                    // value. SingleAsync throws when there are zero or several
                                    // matches, which aborts this application's import.
                                    var secretId = (await _db.DataSourceEncodingSecrets
                                        .Where(s => s.OriginalId == Convert.ToInt32(item.Value))
                                        .Select(x => x.Id)
                                        .SingleAsync(cancellationToken: default)).ToString();

                                    fixedPayload[key] = secretId;
                                    continue;
                                }
                                
                                if (typeof(IEncodingSource).IsAssignableFrom(fieldType))
                                {
                                    replacementKey = $"__EncodedFieldId_{item.Key}__";
                                    // The entity set is chosen at run time from the field type and
                                    // filtered with a string predicate. It selects the row copied
                                    // from this exported encoding whose OriginalId equals the
                                    // value. For example, key Column with new row Id 15 becomes
                                    // "__EncodedFieldId_Column__.15".
                                    var source = await _db.Set(fieldType)
                                        .Where($"DataSourceEncodingId = @0 && OriginalId = @1", oldEncoding.Id, item.Value)
                                        .Cast<IEncodingSource>()
                                        .SingleAsync();

                                    fixedPayload[key] = $"{replacementKey}.{source.Id}";
                                    continue;
                                }

                                fixedPayload[key] = payload[key];
                            }

                            newEncoding.EncodingPayload = fixedPayload;
                        }

                        // Passes the same encoding objects, now carrying the rewritten payloads,
                        // to DataSourceEncodings and saves them.
                        await _db.DataSourceEncodings.AddRangeAsync(oldEncodingIdToNew, cToken);
                        await _db.SaveChangesAsync(cToken);
                        
                        // The measures are deserialized from JSON and attached with UpdateRange,
                        // which marks every one as modified. The save therefore issues updates for
                        // the keys they carry rather than inserts.
                        if (!string.IsNullOrWhiteSpace(app.MeasuresToExcludeJsonAsString))
                        {
                            Measure[] measuresToExclude = _mapper.Map<Measure[]>(app.MeasuresToExcludeJsonAsString.FromJsonDeserialize<IEnumerable<MeasureExportDto>>());
                            _db.Measures.UpdateRange(measuresToExclude!);
                            await _db.SaveChangesAsync(cToken);
                        }

                        // Security rules are imported only when requested and present. Each rule
                        // is pointed at the new application's ExternalId and given the id maps it
                        // needs to translate its references.
                        if (exportSecurityRules && app.SecurityRuleViews is not null)
                        {
                            foreach (var item in app.SecurityRuleViews)
                            {
                                item.ApplicationId = application.ExternalId;
                                item.OldAppIdToNew = data.OldAppIdToNew;
                                item.OldDataSetIdToNew = data.OldDataSetIdToNew;
                                item.OldRoleIdToNew = data.OldRoleIdToNew;
                                item.OldReportIdToNew = data.OldReportIdToNew;
                                item.OldUserIdToNew = data.OldUserIdToNew;
                                item.OldDashboardElementIdToNew = data.OldDashboardItemIdToNew;
                                item.OldDashboardIdToNew = data.OldDashboardIdToNew;
                                await _securityRuleService.AddSecurityRule(item, cToken: cToken);
                            }
                        }

                        // Committing here makes this application permanent, yet emptyApps still
                        // holds it, so a failure on a later application deletes it through
                        // OnErrorApplicationImport.
                        await transaction.CommitAsync(cToken);

                        // After each successful commit, the job, the export model and the
                        // accumulated data are written as JSON under Logs/ApplicationImportJson in
                        // the working directory. Colons are removed from the UTC timestamp used in
                        // the file name.
                        var jsonData = new
                        {
                            ApplicationImportJob = app,
                            ApplicationExport = _mapper.Map<ApplicationsExportViewModel>(applicationsExportView),
                            ImportData = data,
                        };

                        var localJsonPath = Path.Combine(
                            System.IO.Directory.GetCurrentDirectory(),
                            "Logs",
                            "ApplicationImportJson",
                            $"ApplicationImport {DateTime.UtcNow.ToString().Replace(":", "-")}.json");

                        await jsonData.ToJsonFileAsync(localJsonPath, cToken);

                        // Appends the values collected in data to the in-memory name lists, so
                        // names generated for the next application account for what this one
                        // created.
                        dataSourceNames.AddRange(data.NewDataSourceIds);
                        datasetNames.AddRange(data.NewDataSetNames);
                        reportNames.AddRange(data.NewDashboardIds);
                    }
                }
                catch (Exception ex)
                {
                    // Cleans up before reporting: every application created so far is deleted, and
                    // the collected error responses are written to the audit log.
                    await OnErrorApplicationImport(data, emptyApps, cToken);

                    string errorLogPath = Path.Combine(Constants.AppImportErrorFullPath, $"ImportErrorJsons_{DateTime.Now:dd.MM.yyyy_HH:MM:ss.fff}.json");

                    var errorImport = new
                    {
                        ErrorMessage = ex.ToString(),
                        AppImport = app
                    };

                    // The exception text and the failing import job are saved as JSON under
                    // Constants.AppImportErrorFullPath before the failure result is returned.
                    await errorImport.ToJsonFileAsync(errorLogPath, cToken);

                    return OperationResult.Failure(StatusCodeResult.PackageError, [ex.Message]);
                }
            }

            return OperationResult.Success();
        }

        // Обработака ошибки при создании нового приложения
        private async Task OnErrorApplicationImport(ImportDataCollections dataCollection, List<Application> emptyApps, CancellationToken cToken)
        {
            // Deletion goes through _appDeleter by ExternalId, one application at a time, in the
            // order they were created.
            foreach (var app in emptyApps)
            {
                await _appDeleter.DeleteApplicationAsync(app.ExternalId, cToken);
            }

            // A single Warn-level audit record holds all collected errors joined with ";; ". These
            // include the per-dataset messages gathered by CreateDataSourcesAsync as well.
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
        /// Each imported drill state has its dashboard item id and item field id translated through
        /// the maps in dataCollection. Both maps must already contain the exported ids, and the
        /// nullable dashboard item mapping must have a value. Rows are saved one at a time.
        /// </summary>
        private async Task CreateDrillStatesAsync(
            List<DashboardItemDrillStateExportView> drillStates,
            ImportDataCollections dataCollection,
            CancellationToken cToken)
        {
            foreach (var drillState in drillStates.Select(x => x.Import(_mapper)).ToList())
            {
                drillState.DashboardItemId = dataCollection.OldDashboardItemIdToNew[drillState.DashboardItemId]!.Value;
                drillState.DashboardItemFieldId = dataCollection.OldItemFieldIdToNew[drillState.DashboardItemFieldId];
                _db.DashboardItemDrillStates.Add(drillState);
                await _db.SaveChangesAsync(cToken);
            }
        }
        
        private async Task CreateNestedExpressionReferencesAsync(List<ApplicationExportView> applications, ImportDataCollections dataCollection,
            CancellationToken cToken = default)
        {
            // Imports every non-null reference from all exported applications. imports keeps only
            // the export views that carry a Child, so a missing child expression can be created
            // from them.
            var nestedExpressions = applications
                .SelectMany(app => app.NestedExpressionReferences)
                .Where(nestedExpressionReference => nestedExpressionReference != null)
                .Select(nestedExpressionReference => nestedExpressionReference.Import(_mapper))
                .ToArray();
            var imports = applications.SelectMany(app => app.NestedExpressionReferences).Where(n => n != null && n.Child != null).ToArray();
            foreach (var nestedExpr in nestedExpressions)
            {
                int oldParentId = nestedExpr.ParentId;
                // The parent must already be mapped; the indexer is used without a fallback.
                nestedExpr.ParentId = dataCollection.OldExpressionIdToNew[oldParentId];
                 if (!dataCollection.OldExpressionIdToNew.TryGetValue(nestedExpr.ChildId, out var childId))
                {
                    // When the child expression has no mapping, the first exported reference with
                    // the same old parent id supplies the Child to create. If there is none, the
                    // reference keeps its exported ChildId and is still added below.
                    var nestedExpressionReferencesExportView = imports.FirstOrDefault(x => x.ParentId == oldParentId);
                    if (nestedExpressionReferencesExportView == null)
                        continue;
                
                    var newExpression = nestedExpressionReferencesExportView.Child.Import(_mapper);
                    _db.Expressions.Add(newExpression);
                    //EF currently doesn't support batching this result to the database and so must be saved.
                    await _db.SaveChangesAsync(cToken);
                    // The new child id is recorded so later references to the same exported child
                    // reuse this expression instead of creating another.
                    childId = newExpression.Id;
                    dataCollection.OldExpressionIdToNew.Add(nestedExpr.ChildId, childId);
                }
                nestedExpr.ChildId = childId;
            }
            
            _db.NestedExpressionReferences.AddRange(nestedExpressions);
            await _db.SaveChangesAsync(cToken);
        }
        
        /// <summary>
        /// Processes data sources in descending exported Id. Each dataset is either mapped onto an
        /// existing dataset listed in ExistingDatasetIds or imported as a new one. Failures are
        /// caught per dataset and per data source and only recorded in ErrorResponses, so the
        /// application's import continues and can still commit.
        /// </summary>
        private async Task CreateDataSourcesAsync(
            ApplicationsExportViewModel applicationsExportViewModel,
            string ownerId,
            ImportDataCollections data,
            List<ApplicationDataSourceExportView> applicationDataSourceViews,
            CancellationToken cToken)
        {
            foreach (var dataSourceView in applicationsExportViewModel.DataSourceViews.OrderByDescending(x => x.Id))
            {
                try
                {
                    foreach (var dataSetView in dataSourceView.DataSetViews)
                    {
                        try
                        {
                            // Reusing an existing dataset maps its id and name to themselves. The
                            // data source is mapped through the existing dataset's own source the
                            // first time it is seen.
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
                                
                                // Each exported field must match an existing field by ColumnAlias.
                                // Otherwise NotSupportedException is thrown, caught below, and the
                                // rest of this dataset's fields stay unmapped.
                                foreach (var fieldView in dataSetView.FieldViews)
                                {
                                    var view = fieldView;
                                    var existField = existFields.FirstOrDefault(dsf => dsf.ColumnAlias == view.ColumnAlias && dsf.EtlTableId == existDataSetId)
                                                     ?? throw new NotSupportedException($"Не найден DataSetField по ColumnAlias: {fieldView.ColumnAlias} в DataSetId: {existDataSetId}");
                                    data.OldFieldIdToNew.TryAdd(fieldView.Id, existField.Id);
                                }
                                
                                continue;
                            }

                            var dataSet = dataSetView.Import(_mapper);
                            // A dataset already mapped, for example by an earlier application in
                            // the same call, is skipped so it isn't imported twice.
                            var datasetExists = data.OldDataSetIdToNew.ContainsKey(dataSetView.Id);
                            
                            if (datasetExists)
                            {
                                continue;
                            }

                            dataSet.Name = NamingHelper.GetNameToCopyPreview(dataSetView.Name, data.DataSetNames);
                            // Uses the already mapped data source when there is one. Otherwise
                            // GetExistDataSourceAsync supplies one, and its Id is used.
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
                                
                                // The calendar's display name is mapped to the new display name
                                // before the dataset is renamed, so references by display name can
                                // be translated.
                                data.OldDataSetNameToNew.TryAdd(oldDataSetDisplayName, oldDataSetName);

                                // When the calendar is linked to an application, its name is
                                // rebuilt from the new application's internal id. SingleOrDefault
                                // throws if the dataset is linked more than once, which lands in
                                // the catch below.
                                if (applicationsExportViewModel.ApplicationDataSetViews.SingleOrDefault(v => v.DataSetId == dataSetView.Id)?.ApplicationId is {} appId)
                                {
                                    var dataSetDisplayName = NamingHelper.GetDataSetDisplayName(dataSet);
                                    var internalAppId = await _appRepo.GetAppInternalIdAsync(data.OldAppIdToNew[appId], cToken);

                                    dataSet.Name = NamingHelper.GetCalendarFullName(internalAppId, dataSetDisplayName);
                                }
                            }

                            await _db.DataSets.AddAsync(dataSet, cToken);
                            // Saved on its own so dataSet.Id is assigned before fields and
                            // transformations reference it through EtlTableId.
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
                            // Fields are paired with their export views by index. This relies on
                            // dataSetFields being built from FieldViews in the same order. For
                            // example, FieldViews[0] with Id 10 maps to the Id now held by
                            // dataSetFields[0].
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
                            // A missing view produces a localized message naming the data source
                            // and the dataset. Any other error keeps only the exception message.
                            data.ErrorResponses.Add(new ErrorResponse($@"{_localizer["ViewImportError", dataSourceView.Name, dataSetView.Name]}"));
                        }
                        catch (Exception ex)
                        {
                            _logger.ErrorAppImport(ex.ToString());
                            data.ErrorResponses.Add(new ErrorResponse($"Error:\n{ex.Message}"));
                        }
                    }

                    // Runs once per data source after all of its datasets, whether or not some of
                    // them failed.
                    await CreateDataSetParametersAsync(dataSourceView, data, cToken);
                }
                catch (Exception ex)
                {
                    _logger.ErrorAppImport(ex.ToString());
                    data.ErrorResponses.Add(new ErrorResponse($"Error:\n{ex.Message}"));
                }
            }
        }

        /// <summary>
        /// Records an existing data source as the mapping target for an exported data source, and
        /// adds its id and name to the lists of new sources.
        /// </summary>
        private static void SaveChangeId(ImportDataCollections data, DataSource dataSource, DataSourceExportView dataSourceView)
        {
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
    }
}
