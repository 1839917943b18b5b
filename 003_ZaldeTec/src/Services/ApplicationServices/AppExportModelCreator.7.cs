/*
 * Builds the export package for one application or several: it loads the application with its
 * dashboards and then fills an ApplicationsExportViewModel. Depending on flags, the package can
 * hold data sources with per-dataset CSV table descriptions and DWH file settings, audits,
 * security rules and the caller's permissions. Components referenced from view settings, media
 * files, dashboard item states and image upload paths are added either way. Every query and every
 * helper goes through the one injected _db context, which the public methods dispose on return.
 * The Guid-array overload is an older multi-application variant of the same flow, returning a
 * tuple instead of ExportedApplicationDataDto.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Interfaces;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.DatabaseContext;
using ZaldeTec.DTOs.ExportsDTOs;
using ZaldeTec.DTOs.ExportsDTOs.DataExportDTOs;
using ZaldeTec.DTOs.Services.ApplicationServices;
using ZaldeTec.Models;
using ZaldeTec.Models.IdentityModel;
using ZaldeTec.Models.Managers;
using ZaldeTec.Properties;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.AppModels;
using ZaldeTec.Services.RepositoryService;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.AppModels.Transformation;
using ZaldeTec.ViewModels.Components;
using ZaldeTec.ViewModels.Configs.DataConfigsAdditional.Filters;
using ZaldeTec.ViewModels.Dashboard;
using ZaldeTec.ViewModels.Managers.DataConfiguration;
using ZaldeTec.ViewModels.Managers.DataConfiguration.Dwh;
using ZaldeTec.ViewModels.Managers.Files;
using ZaldeTec.ViewModels.Managers.SecurityRuleUser;
using ZaldeTec.ViewModels.Managers.SecurityRuleUser.SecuritySyncTableFilter;

namespace ZaldeTec.Services.ApplicationServices
{
    /// <summary>
    /// Класс для выгрузки/загрузки данных приложения в/из файл(а).
    /// </summary>
    public sealed partial class AppExportModelCreator
    {
        private readonly IAuditService _auditService;
        /// <summary>
        /// Shared context: used directly by both export methods and the private helpers, and also
        /// passed to the ComponentManager each export method creates.
        /// </summary>
        private readonly ZaldeTecDatabaseContext _db;
        private readonly IDataHandlersService _dataHandlersService;
        private readonly IMapper _mapper;
        private readonly ISecurityRuleService _securityRuleService;
        private readonly DashboardService _dashboardService;
        private readonly IDwhService _dwhService;
        private readonly Repositories.Interfaces.Applications.IApplicationRepository _appRepo;
        private readonly IDeterminableRelationshipTypeInModel _definableRelationshipTypeInModel;



        /// <summary>
        /// Only stores the injected dependencies; it does no other work.
        /// </summary>
        public AppExportModelCreator(ZaldeTecDatabaseContext db, IAuditService auditService
            , IDataHandlersService dataHandlersService
            , IMapper mapper, ISecurityRuleService securityRuleService
            , DashboardService dashboardService, IDwhService dwhService
            , Repositories.Interfaces.Applications.IApplicationRepository appRepo
            , IDeterminableRelationshipTypeInModel definableRelationshipTypeInModel)
        {
            _db = db;
            _auditService = auditService;
            _dataHandlersService = dataHandlersService;
            _mapper = mapper;
            _securityRuleService = securityRuleService;
            _dashboardService = dashboardService;
            _dwhService = dwhService;
            _appRepo = appRepo;
            _definableRelationshipTypeInModel = definableRelationshipTypeInModel;
        }

        /// <summary>
        /// Создает описание выгружаемого приложения(ий).
        /// </summary>
        /// <param name="applicationId">Идентификатор приложения.</param>
        public async Task<IOperationResult<ExportedApplicationDataDto>> GetApplicationsExportDataAsync(
            Guid applicationId, bool needDataSourceExport, bool needSecurityRulesExport,
            ZaldeTecUser user = null, ExportEnvironmentDto environmentDto = null)
        {
            // db and _db are the same object, so the context is disposed when this method returns
            // and this instance's context cannot serve a second call.
            using var db = _db;

            // Dashboards with their items, item properties and target applications are loaded
            // eagerly because GetAllImageFilePaths reads Dashboards.Items and the application
            // mapping runs on this entity.
            var app = await db.Applications
                .Include(a => a.Dashboards).ThenInclude(d => d.Items).ThenInclude(i => i.Properties)
                .Include(a => a.Dashboards).ThenInclude(d => d.Items).ThenInclude(i => i.TargetApplications)
                .Where(w => w.Id == applicationId)
                .FirstOrDefaultAsync();

            // An unknown id ends the export with a Failure result; no partial model is returned.
            if (app is null)
                return OperationResult<ExportedApplicationDataDto>.Failure("Не найдено приложение с указанным идентфикатором.");

            var exportApp = new ApplicationsExportViewModel();


            if (needDataSourceExport)
            {
                var dataSources = await GetAppDataSources(app.Id);

                var csvListSet = new List<int>();
                // Only datasets whose SQL generation is not Off contribute target dataset ids, and
                // Distinct keeps each target once even when several datasets point to it.
                var targetDataSetIds = dataSources.SelectMany(di => di.DataSets.Where(w => w.ChooseSqlGeneration != ChooseSqlGenerationEnum.Off).Select(s => s.TargetDataSetId)).Distinct().ToList();
                //получим DataSet по идентификаторам
                var targetDataSets = await Task.FromResult(
                    _db.DataSets
                        .AsNoTracking()
                        .Where(d => targetDataSetIds.Contains(d.Id))
                );

                /* Буфер хранит данные по датасетам до тех пор, пока не будет
                 * подгружен ДатаСет на которой они ссылаются*/
                var csvTableList = new Dictionary<int, CsvTableDataSetExportViewModel>();
                /* Сначало заполним буфер TableDataSetExport и всегда начинаем с IDs */
                var dataSetsIds = dataSources.SelectMany(di => di.DataSets.Select(ds => ds.Id)).ToList();
                // Roots are the application's own datasets that belong to the collected data
                // sources, so datasets of those sources that are not linked to this application
                // are not iterated here.
                var rootClones = app.DataSets.Where(ds => dataSetsIds.Contains(ds.Id)).ToList();

                foreach (var item in rootClones)
                {
                    // csvTableList and csvListSet are shared across iterations, so entries added
                    // for one dataset stay visible to the later ones; targetDataSets is still an
                    // unexecuted query at this point.
                    await FillCsvTableDataSetExportViewModelAsync(item, targetDataSets, csvTableList, csvListSet);
                }

                exportApp.IsExportDataSources = true;
                // The data sources are mapped first because the next mapping writes into this
                // existing array rather than creating a new one.
                exportApp.DataSourceModel = _mapper.Map<DataSource[],DataSourceExport[]>(dataSources);

                // Entries follow the order of dataSetsIds, and every id there needs an entry in
                // csvTableList, since the indexer throws KeyNotFoundException for a missing key.
                _mapper.Map(dataSetsIds.Select(i => csvTableList[i]).ToList(), exportApp.DataSourceModel);


                //если приложение с dwhfiles, то выгружаем, если связанный dwh существует
                if (app.DwhFilesSettings != null)
                {
                    // DWH settings are exported only when the application has DwhFilesSettings and
                    // the warehouse lookup succeeds; otherwise the property stays unset.
                    var dataWarehouse = await _dwhService.GetDataWarehouseAsync(app.Id);
                    if (IsSuccess(dataWarehouse))
                    {
                        exportApp.DwhFilesSettings = _mapper.Map<DataWarehouse, DwhFilesSettingsExportVM>(dataWarehouse.Value);
                    }
                }
            }

            // Audits are attached when either data sources or security rules are exported.
            if (needDataSourceExport || needSecurityRulesExport)
            {
                exportApp.Audits = await _auditService.GetAuditsForApplicationAsync(applicationId);
            }

            // Encoded view settings from every page and every chart of all view extensions are
            // gathered into one list, so components are collected from both kinds of view.
            var viewSettingsJsEncodedChars = app.ViewExtensions.SelectMany(z => z.Pages.Select(f => f.ViewSettingsJsEncoded)).ToList().Concat(app.ViewExtensions.SelectMany(s => s.Charts.Select(f => f.ViewSettingsJsEncoded)).ToList()).ToList();

            var componentIds = GetIds(viewSettingsJsEncodedChars);

            //ImageUploads
            var appImngFilesPaths = GetAllImageFilePaths(new List<Application> { app });

            // The single application is wrapped in an array so the same array mapping as in the
            // multi-application overload is used.
            exportApp.Applications = _mapper.Map<Application[], ApplicationExport[]>(new Application[] { app });

            FilterViewModel<Component> filter = new FilterViewModel<Component>
            {
                Predicate = w => componentIds.Contains(w.Id)
            };
            var _componentRepository= new ZaldeTec.Models.Managers.Components.ComponentManager(_db);

            // Metrics are replaced by an empty list before mapping, so the exported components
            // carry no metrics.
            exportApp.Components = _mapper.Map<Component[], ComponentExport[]>((await _componentRepository.GetAsync(filter)).Select(s => { s.Metrics = new List<Metric>(); return s; }).ToArray());

            if (needSecurityRulesExport) //Правила безопасности
            {
                var secRules =  await _securityRuleService.GetRulesByApplicationIdAsync(applicationId);

                // Rules are mapped to edit view models first because the two following calls take
                // the mapped array, not the entities.
                exportApp.SecurityRules = _mapper.Map<IEnumerable<SecurityRule>, SecurityRuleEditViewModel[]>(secRules);
                await _securityRuleService.GetListOfValueAccessForPath(exportApp.SecurityRules);
                await _securityRuleService.GetDataSetTableFilters(exportApp.SecurityRules);

            }

            // Permissions are exported only when a user is supplied, and only the four flags
            // CanView, CanEdit, CanDelete and CanAdminEdit are copied.
            if (user != null)
            {
                var appPermissions = await _appRepo.GetApplicationPermissionsFor(applicationId, user.Id);
                exportApp.AppPermission = new SecurityService.ApplicationPermission
                {
                    CanView = appPermissions.CanView,
                    CanEdit = appPermissions.CanEdit,
                    CanDelete = appPermissions.CanDelete,
                    CanAdminEdit = appPermissions.CanAdminEdit
                };
            }

            // Media Files
            if (app.MediaFiles != null && app.MediaFiles.Count > 0)
            {
                // app.MediaFiles holds media file ids; the matching rows are loaded so they can be
                // mapped into exports.
                var mediaFiles = await db.MediaFiles.Where(x => app.MediaFiles.Contains(x.Id)).ToListAsync();
                exportApp.MediaFileExports = _mapper.Map<MediaFileExport[]>(mediaFiles);
            };

            // The filter is created without a Predicate, so this code does not narrow dashboard
            // item states to the exported application.
            var dashboardsItemStateFilter = new FilterViewModel<DashboardItemState>();

            exportApp.DashboardItemStates = (await _dashboardService.GetNotDeletedDashboardItemStatesAsync(dashboardsItemStateFilter)).Value.Select(dashboardItemState => new DashboardItemStateExport()
            {
                ShortDescription = dashboardItemState.ShortDescription,
                DescriptionJson = dashboardItemState.DescriptionJson
            }).ToList();

            // With no environmentDto, JsonSerializer produces the string "null" rather than an
            // empty value.
            var environmentJson = JsonSerializer.Serialize(environmentDto);

            // The DTO bundles the export model, the image upload paths for dashboard items and the
            // serialized environment.
            return OperationResult<ExportedApplicationDataDto>.Success(new ExportedApplicationDataDto(exportApp, appImngFilesPaths, environmentJson));
        }



        /// <summary>
        /// Works in two steps: it reads the distinct data source ids reached through
        /// application-dataset links, then loads those sources untracked with all their datasets
        /// (parameters, fields, transformations) and their own parameters. Because whole sources
        /// are loaded, the result can include datasets that are not linked to the application.
        /// </summary>
        private async Task<DataSource[]> GetAppDataSources(int appId)
        {

            /* Выбираем идентификаторы дата сурсов по связям: app->appDataSet->dataSet */

            var dataSourceIds = await _db.ApplicationDataSets.AsNoTracking().Where(appDataSet => appDataSet.ApplicationId == appId).Select(appDataSet => appDataSet.DataSet.DataSourceId).Distinct().ToArrayAsync();


            //dataSet
            var dataSources = await _db.DataSources.AsNoTracking().Where(dataSource => dataSourceIds.Contains(dataSource.Id))
              .Include(dataSource => dataSource.DataSets).ThenInclude(dataSource => dataSource.Parameters).Include(dataSource => dataSource.DataSets).ThenInclude(dataSource => dataSource.Fields).Include(dataSource => dataSource.DataSets)
              .ThenInclude(dataSource => dataSource.DataSetTransformations).Include(dataSource => dataSource.Parameters).ToArrayAsync();


            return dataSources;
        }

        /// <summary>
        /// Combines the flags into a bit mask; for example (true, false, true) gives DataSources |
        /// FromDwhSource, and all false gives the default value.
        /// </summary>
        private static ExportSettingsEnum ResolveExportSettingEnum(bool needDataSourceExport, bool needSecurityRulesExport, bool isDwhSource)
        {
            ExportSettingsEnum settingMask = default;

            if (needDataSourceExport)
                settingMask |= ExportSettingsEnum.DataSources;

            if (needSecurityRulesExport)
                settingMask |= ExportSettingsEnum.SecurityRules;

            if (isDwhSource)
                settingMask |= ExportSettingsEnum.FromDwhSource;

            return settingMask;
        }

        /// <summary>
        /// A null or empty list yields an empty list without querying the database.
        /// </summary>
        private List<string> GetAllImageFilePaths(List<Application> applications)
        {
            if (applications == null || !applications.Any())
                return new List<string>();

            // Ids of all dashboard items are collected; the join on image view settings below
            // keeps only the items that have image settings.
            var dashboardImageIds = applications
                .SelectMany(s => s.Dashboards).SelectMany(s => s.Items).Select(s => s.Id)
                .ToList();

            // Returns the raw Uploads strings of image view settings whose Uploads is non-empty,
            // one string per matching settings row.
            return _db.DashboardItemImageViewSettings.AsNoTracking()
                .Include(i => i.DashboardItemBaseViewSettings)
                .Where(w => dashboardImageIds.Contains(w.DashboardItemBaseViewSettings.DashboardItemId))
                .Where(w => !string.IsNullOrEmpty(w.Uploads))
                .Select(s => s.Uploads)
                .ToList();
        }

        /// <summary>
        /// Depth-first walk over transformation links: a dataset leads to every TargetDataSetId of
        /// transformations whose EtlTableId is that dataset. The ids already in the list act as the
        /// visited set, so cycles end; for example, with A→B and B→A the call for A adds A,
        /// recurses into B, skips A and returns [A, B].
        /// </summary>
        private async Task<List<int>> GetRelatedDataSetsIdsAsync(int dataSetId, List<int> relatedDataSetsIds, CancellationToken cToken = default)
        {
            // The id is added before recursing so that a cycle back to this dataset is detected by
            // the Contains check.
            relatedDataSetsIds.Add(dataSetId);
            var ids = await _db.DataSetTransformations.AsNoTracking()
                .Where(t => (t.EtlTableId == dataSetId) && (t.TransformationTyped.TargetDataSetId != null))
                .Select(s => s.TransformationTyped.TargetDataSetId.Value).ToListAsync(cToken);

            foreach (var id in ids)
            {
                if (!relatedDataSetsIds.Contains(id))
                {
                    var res = await GetRelatedDataSetsIdsAsync(id, relatedDataSetsIds, cToken);
                    // The recursive call appends to the same list and also returns it, so AddRange
                    // creates duplicates that the next line removes.
                    relatedDataSetsIds.AddRange(res);
                    // Distinct creates a new list, so later recursive calls in this loop receive
                    // the deduplicated copy.
                    relatedDataSetsIds = relatedDataSetsIds.Distinct().ToList();
                }
            }

            return relatedDataSetsIds.Distinct().ToList();
        }

        /// <summary>
        /// Same flow as the Guid overload, but over several applications; it returns the model with
        /// image paths and no serialized environment.
        /// </summary>
        [Obsolete("Метод пока что используется для спец апи. Вместо него использовать новый метод: GetApplicationsExportDataAsync")]
        public async Task<IOperationResult<(ApplicationsExportViewModel, List<string>)>> GetApplicationsExportDataAsync(
            Guid[] appIds, bool needDataSourceExport, bool needSecurityRulesExport)
        {
            // As in the other overload, the shared context is disposed when this method returns.
            using var db = _db;

            var apps = await db.Applications
                .Include(a => a.Dashboards).ThenInclude(d => d.Items).ThenInclude(i => i.Properties)
                .Include(a => a.Dashboards).ThenInclude(d => d.Items).ThenInclude(i => i.TargetApplications)
                .Where(w => appIds.Contains(w.Id))
                .ToListAsync();

            // The query returns an empty list rather than null; Failure is returned only when none
            // of the ids match.
            if (apps == null || apps.Count == 0)
                return OperationResult<(ApplicationsExportViewModel, List<string>)>.Failure("Не найдено приложение с указанным идентфикатором.");

            var exportApp = new ApplicationsExportViewModel();


            if (needDataSourceExport)
            {
                // Integer keys of the requested applications are needed because
                // ApplicationDataSets refers to applications by ApplicationId.
                var appIntIds = _db.Applications
                    .Where(w => appIds.Contains(w.Id))
                    .Select(s => s.Id).ToArray();

                // Despite its name, this array holds distinct data source ids, not data source
                // entities.
                var dataSources =
                    await _db.ApplicationDataSets
                        .AsNoTracking()
                        .Where(appDataSet => appIntIds.Contains(appDataSet.ApplicationId))
                        .Select(appDataSet => appDataSet.DataSet.DataSourceId)
                        .Distinct()
                        .ToArrayAsync();

                // The set starts with the DataSourceId values of the applications' datasets before
                // any dataset is processed.
                var csvListSet = new List<int>(apps.SelectMany(s => s.DataSets.Select(s => s.DataSourceId)).ToList());
                // Target ids are taken from every dataset of the collected sources whose SQL
                // generation is not Off.
                var targetDataSetIds = _db.DataSets.AsNoTracking().Where(d => dataSources.Contains(d.DataSourceId) && d.ChooseSqlGeneration != ChooseSqlGenerationEnum.Off).Select(s => s.TargetDataSetId).Distinct().ToList();

                var targetDataSets = await Task.FromResult(
                    _db.DataSets
                        .AsNoTracking()
                        .Where(d => targetDataSetIds.Contains(d.Id))
                );

                /* Буфер хранит данные по датасетам до тех пор, пока не будет
                 * подгружен ДатаСет на которой они ссылаются*/
                var csvTableList = new Dictionary<int, CsvTableDataSetExportViewModel>();
                /* Сначало заполним буфер TableDataSetExport и всегда начинаем с IDs */


                var dataSets = _db.DataSources
                    .AsNoTracking()
                    .Include(s=>s.DataSets)
                    .Where(s=>dataSources.Contains(s.Id))
                    .SelectMany(s=>s.DataSets)
                    .ToArray();

                // Unlike the other overload, every dataset of the collected sources is processed,
                // not only those linked to an application.
                foreach (var item in dataSets)
                {
                    await FillCsvTableDataSetExportViewModelAsync(item, targetDataSets, csvTableList, csvListSet);
                }

                // Full data source entities with parameters, datasets, fields and transformations
                // are loaded for mapping.
                var dataSources1 = _db.DataSources
                    .AsNoTracking()
                    .Where(ds => dataSources.Contains(ds.Id))
                    .Include(ds => ds.Parameters)
                    .Include(ds => ds.DataSets)
                    .ThenInclude(ds => ds.Parameters)
           .Include(ds => ds.DataSets)
           .ThenInclude(ds => ds.Fields)
           .Include(ds => ds.DataSets)
           .ThenInclude(ds => ds.DataSetTransformations)
           .ToArray();

                exportApp.IsExportDataSources = true;
                exportApp.DataSourceModel = _mapper.Map<DataSource[], DataSourceExport[]>(dataSources1);
                // Each processed dataset must have an entry in csvTableList; a missing key throws
                // KeyNotFoundException.
                _mapper.Map(dataSets.Select(i => csvTableList[i.Id]).ToList(), exportApp.DataSourceModel);
            }

            var applicationsComments = new Dictionary<Guid, string>();

            if (needDataSourceExport || needSecurityRulesExport)
            {
                foreach (var app in apps)
                {
                    // Audits are keyed by application Guid; the ids come from distinct database
                    // rows, so Add meets no duplicate key.
                    applicationsComments.Add(app.Id, await _auditService.GetAuditsForApplicationAsync(app.Id));
                }
            }



            var componentIds = new List<int>();
            var appImngFilesPaths = new List<string>();
            foreach (var app in apps)
            {
                var compsUniqueIds = app.ViewExtensions
                    .SelectMany(z => z.Pages.Select(f => f.ViewSettingsJsEncoded))
                    .Concat(app.ViewExtensions.SelectMany(s => s.Charts.Select(f => f.ViewSettingsJsEncoded))).ToList();

                // Component ids from all applications go into one list; duplicates are harmless
                // because it is only used in a Contains filter.
                componentIds.AddRange(GetIds(compsUniqueIds));
                //ImageUploads
                appImngFilesPaths.AddRange(GetAllImageFilePaths(new List<Application> { app }));
            }

            var exportApps = new List<ApplicationExport>();
            foreach (var createdApp in apps)
            {
                // Applications are mapped one at a time and appended, so exported applications
                // keep the order returned by the query.
                exportApps.AddRange(_mapper.Map<Application[], ApplicationExport[]>(new Application[] { createdApp }));
            }
            exportApp.Applications = exportApps.ToArray();


            FilterViewModel<Component> filter = new FilterViewModel<Component>
            {
                Predicate = w => componentIds.Contains(w.Id)
            };
            var _componentRepository= new ZaldeTec.Models.Managers.Components.ComponentManager(_db);

            // As in the other overload, metrics are emptied before components are mapped.
            exportApp.Components = _mapper.Map<Component[], ComponentExport[]>((await _componentRepository.GetAsync(filter)).Select(s => { s.Metrics = new List<Metric>(); return s; }).ToArray());



            if (needSecurityRulesExport) //Правила безопасности
            {
                foreach (var app in apps)
                {
                    // Rules are loaded, mapped into exportApp.SecurityRules and passed to the two
                    // service calls for each application in turn.
                    var secRules = await _securityRuleService.GetRulesByApplicationIdAsync(app.Id);
                    exportApp.SecurityRules = _mapper.Map<IEnumerable<SecurityRule>, SecurityRuleEditViewModel[]>(secRules);
                    await _securityRuleService.GetListOfValueAccessForPath(exportApp.SecurityRules);
                    await _securityRuleService.GetDataSetTableFilters(exportApp.SecurityRules);
                }
            }

            // Media Files
            var mediaFiles = new List<MediaFile>();
            foreach (var app in apps)
            {
                // Applications without media ids are skipped; the combined list may therefore stay
                // empty.
                if (app.MediaFiles != null && app.MediaFiles.Count > 0)
                {
                    var medFiles = await db.MediaFiles.Where(x => app.MediaFiles.Contains(x.Id)).ToListAsync();
                    mediaFiles.AddRange(medFiles);
                }
            }

            // An empty list maps to an empty array, so MediaFileExports is always set here, unlike
            // the single-application overload.
            exportApp.MediaFileExports = _mapper.Map<MediaFileExport[]>(mediaFiles);

            var dashboardsItemStateFilter = new FilterViewModel<DashboardItemState>();

            // As in the other overload, all not-deleted dashboard item states are exported, with
            // only ShortDescription and DescriptionJson copied.
            exportApp.DashboardItemStates = (await _dashboardService.GetNotDeletedDashboardItemStatesAsync(dashboardsItemStateFilter)).Value.Select(dashboardItemState => new DashboardItemStateExport()
            {
                ShortDescription = dashboardItemState.ShortDescription,
                DescriptionJson = dashboardItemState.DescriptionJson
            }).ToList();

            return OperationResult<(ApplicationsExportViewModel, List<string>)>.Success((exportApp, appImngFilesPaths));
        }
    }
}
