/*
 * Builds export models for one or more applications and their dashboards. Applications are loaded
 * by Guid with their dashboards, layouts and item view types, then handed to ToExportableAppAsync
 * together with four callbacks. Three callbacks fetch per-field KPI, pivot and heat-map settings,
 * and the fourth fetches filter relationships. The array overload assembles an
 * ApplicationsExportViewModel with file paths, logo content types and, on request, data sources
 * and security data. The single-Guid overload builds on it, maps the one application to a DTO and
 * gathers related files. Every query goes through the shared database context.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.ExportsDTOs;
using ZaldeTec.DTOs.ExportsDTOs.DataExportDTOs;
using ZaldeTec.ExportExtensions.DataConfigs;
using ZaldeTec.ExportExtensions.DataConfigsAdditional.Filters;
using ZaldeTec.ExportExtensions.DataConfigsAdditional.ViewSettings;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.ApplicationServices;
using ZaldeTec.Services.Interfaces.AppModels;
using ZaldeTec.Services.RepositoryService;
using ZaldeTec.ViewModels.Application.AppExportModels;
using DataSourceEntity = ZaldeTec.Database.Entities.DataSource;

namespace ZaldeTec.Services.ApplicationServices
{
    public sealed partial class AppExportModelCreator : IAppExportModelCreator
    {
        private readonly IAuditService _auditService;
        /// <summary>
        /// Almost every query here uses AsNoTracking, so loaded entities are read-only snapshots
        /// and are not change-tracked by this context.
        /// </summary>
        private readonly ZaldeTecDatabaseContext _db;
        private readonly IDataHandlersService _dataHandlersService;
        private readonly IMapper _mapper;
        private readonly ISecurityRuleService _securityRuleService;
        /// <summary>
        /// Only its GetDataModelUsedFunctions method is used, passed as a delegate to
        /// FullExportAsync.
        /// </summary>
        private readonly DashboardService _dashboardService;
        /// <summary>
        /// Used only by the single-application overload, to fetch data-load file info for that
        /// application.
        /// </summary>
        private readonly IDwhService _dwhService;
        private readonly IApplicationRepository _appRepo;
        /// <summary>
        /// Handed unchanged to FullExportAsync when data sources or security rules are exported.
        /// </summary>
        private readonly IDeterminableRelationshipTypeInModel _definableRelationshipTypeInModel;

        public AppExportModelCreator(ZaldeTecDatabaseContext db,
            IAuditService auditService,
            IDataHandlersService dataHandlersService,
            IMapper mapper,
            ISecurityRuleService securityRuleService,
            DashboardService dashboardService,
            IDwhService dwhService,
            IApplicationRepository appRepo,
            IDeterminableRelationshipTypeInModel definableRelationshipTypeInModel)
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
        /// Exports one application by running the array overload with a one-element id array. Any
        /// failure there is reported as NotFound, whatever status the array overload gave.
        /// </summary>
        public async Task<IOperationResult<ExportedApplicationDataDto>> GetApplicationsExportDataAsync(Guid applicationId,
            bool needDataSourceExport,
            bool needSecurityRulesExport,
            ZaldeTecUser user = null,
            ExportEnvironmentDto environmentDto = null,
            CancellationToken cToken = default)
        {
            var multiAppExportModelResult = await GetApplicationsExportDataAsync(new[] { applicationId }, needDataSourceExport, needSecurityRulesExport);
            if (!multiAppExportModelResult.IsSuccess)
            {
                return ObjectOperationResult<ExportedApplicationDataDto>.Failed(EntityOperationStatusType.NotFound, "Not found.");
            }

            var (exportModel, links) = multiAppExportModelResult.Result;
            // Single throws unless the export model holds exactly one application, so an id that
            // matches nothing surfaces as an exception here rather than a failed result.
            var app = exportModel.Applications.Single();

            // The data-load list is attached only when both an environment and data-source export
            // are requested. A failed DWH lookup is ignored and leaves the list untouched.
            if (environmentDto is not null && needDataSourceExport)
            {
                var fileUploadDtoResult = await _dwhService.GetRelatedFileInfoByApplicationId(app.Id);

                if (fileUploadDtoResult.IsSucceed)
                {
                    environmentDto.DataloadListWithDateTime = fileUploadDtoResult.Data;
                }
            }

            // If the mapper reports failure, the whole export fails with InvalidData and no
            // related files are gathered.
            var exportedApplicationDataMapResult = await _mapper.MapWithResultAsync(app, cToken);
            if (!exportedApplicationDataMapResult.IsSucceed)
            {
                return ObjectOperationResult<ExportedApplicationDataDto>.Failed(EntityOperationStatusType.InvalidData, "Application export result mapping failed.");
            }

            // Here the user is passed through, unlike the array overload, which calls this helper
            // with no arguments.
            var externalUploadRelatedFiles = await CreateRelatedFileExportDtoAsync(user, cToken);
            // Without an environment, RelatedFiles holds only the external upload files. With one,
            // it joins several sources: the copied-file links merged with the environment's main
            // export paths, the external uploads, the same copied-file links mapped through
            // CreatePortableLogo, and every dashboard image path tagged with the image section
            // type.
            return ObjectOperationResult<ExportedApplicationDataDto>.Succeeded(new ExportedApplicationDataDto
            {
                Application = exportedApplicationDataMapResult.Data,
                RelatedFiles = environmentDto is null
                    ? externalUploadRelatedFiles.ToArray()
                    : links.TryAdd(ExportsPathConstants.MainAppExportFilePaths(environmentDto))
                        .Concat(externalUploadRelatedFiles)
                        .Concat(multiAppExportModelResult.Result.Item2.Select(CreatePortableLogo))
                        .Concat(exportModel.GetAllDashboardImageChainPath(ExportsPathConstants.SourceFilePath.DashboardImage)
                            .Select(p => new FilePathContainer
                            {
                                SectionType = ExportsPathConstants.SourceSectionTypeValue.Image,
                                AbsolutePath = p
                            }))
                        .ToArray()
            });
        }

        /// <summary>
        /// Runs two queries. The first collects the distinct data source ids behind the
        /// application's data sets. The second loads those data sources with their parameters and
        /// their data sets' parameters, fields and transformations. Include(DataSets) is repeated
        /// because each ThenInclude branch must start from its own Include.
        /// </summary>
        private async Task<DataSourceEntity[]> GetAppDataSources(int appId)
        {
            var dataSourceIds = await _db.ApplicationDataSets
                .AsNoTracking()
                .Where(appDataSet => appDataSet.ApplicationId == appId)
                .Select(appDataSet => appDataSet.DataSet.DataSourceId)
                .Distinct()
                .ToArrayAsync();

            return await _db.DataSources
                .AsNoTracking()
                .Include(dataSource => dataSource.Parameters)
                .Include(dataSource => dataSource.DataSets)
                .ThenInclude(dataSet => dataSet.Parameters)
                .Include(dataSource => dataSource.DataSets)
                .ThenInclude(dataSet => dataSet.Fields)
                .Include(dataSource => dataSource.DataSets)
                .ThenInclude(dataSet => dataSet.DataSetTransformations)
                .Where(dataSource => dataSourceIds.Contains(dataSource.Id))
                .ToArrayAsync();
        }

        /// <summary>
        /// Starts from Default and ORs in one flag per condition. Example: (true, false, true) gives
        /// NeedDataSourceExport | IsDwhSource.
        /// </summary>
        private static ExportSettingsEnum ResolveExportSettingEnum(bool needDataSourceExport, bool needSecurityRulesExport, bool isDwhSource)
        {
            var exportSettings = ExportSettingsEnum.Default;
            if (needDataSourceExport)
            {
                exportSettings |= ExportSettingsEnum.NeedDataSourceExport;
            }
            if (needSecurityRulesExport)
            {
                exportSettings |= ExportSettingsEnum.NeedSecurityRulesExport;
            }
            if (isDwhSource)
            {
                exportSettings |= ExportSettingsEnum.IsDwhSource;
            }
            return exportSettings;
        }

        /// <summary>
        /// Sorts by Type, then IsSystem (false before true), then Order, with Id last so equal keys
        /// still give a stable order. A missing Order counts as int.MaxValue, so unordered fields
        /// go last. Example: fields of one type and system flag with Order 2, null and 1 come out
        /// as 1, 2, null.
        /// </summary>
        private static IOrderedEnumerable<DashboardItemField> OrderDashboardItemFieldsForExport(IEnumerable<DashboardItemField> dashboardItemFields)
        {
            return dashboardItemFields
                .OrderBy(x => x.Type)
                .ThenBy(x => x.IsSystem)
                .ThenBy(x => x.Order.GetValueOrDefault(int.MaxValue))
                .ThenBy(x => x.Id);
        }

        /// <summary>
        /// Returns the upload paths of image view settings on the given applications' dashboard
        /// items. A null or empty list gives an empty result without querying. Dashboards and Items
        /// must already be loaded on the entities.
        /// </summary>
        private List<string> GetAllImageFilePaths(List<Database.Entities.Application> applications)
        {
            if (applications == null || !applications.Any())
            {
                return new List<string>();
            }

            // These are the ids of all dashboard items, not only image items; the join to image
            // view settings narrows them down.
            var dashboardImageIds = applications
                     .SelectMany(s => s.Dashboards)
                     .SelectMany(s => s.Items)
                     .Select(s => s.Id).ToList();

            // This query runs synchronously with ToList. Rows with a null or empty Uploads value
            // are skipped.
            var dashboardFilePaths = _db.DashboardItemImageViewSettings.AsNoTracking()
                .Include(i => i.DashboardItemBaseViewSettings)
                .Where(w => dashboardImageIds.Contains(w.DashboardItemBaseViewSettings.DashboardItemId))
                .Where(w => !string.IsNullOrEmpty(w.Uploads))
                .Select(s => s.Uploads)
                .ToList();

            return dashboardFilePaths;
        }

        /// <summary>
        /// Collects a data set plus every data set reachable through its transformations' target
        /// data sets. Each call adds its own id before recursing, and only ids not yet in the list
        /// are recursed into, so cycles end. Example: A targets B and B targets A. The call for A
        /// adds A and recurses into B. That call adds B, sees A is present, and returns [A, B].
        /// </summary>
        private async Task<List<int>> GetRelatedDataSetsIdsAsync(int dataSetId, List<int> relatedDataSetsIds, CancellationToken cToken = default)
        {
            relatedDataSetsIds.Add(dataSetId);

            var relatedTransformationDataSetsIds = await _db.DataSetTransformations.AsNoTracking()
                .Where(t => t.EtlTableId == dataSetId && t.TransformationTyped.TargetDataSetId != null)
                .Select(s => s.TransformationTyped.TargetDataSetId!.Value)
                .ToListAsync(cToken);

            foreach (var setId in relatedTransformationDataSetsIds)
            {
                if (!relatedDataSetsIds.Contains(setId))
                {
                    var returnedTransformationDataSetsIds = await GetRelatedDataSetsIdsAsync(setId, relatedDataSetsIds, cToken);

                    relatedDataSetsIds.AddRange(returnedTransformationDataSetsIds);
                    // The list is replaced with a deduplicated copy after each recursion, because
                    // AddRange re-adds ids the recursive call already put into the shared list.
                    relatedDataSetsIds = relatedDataSetsIds.Distinct().ToList();
                }
            }

            return relatedDataSetsIds.Distinct().ToList();
        }

        /// <summary>
        /// Loads applications by Guid and builds the combined export view model plus the list of
        /// copied file links. Data sources and security rules and roles are added only when
        /// requested.
        /// </summary>
        [Obsolete("Метод пока что используется для спец апи. Вместо него использовать новый метод: GetApplicationsExportDataAsync")]
        public async Task<IOperationResult<(ApplicationsExportViewModel ExportViewModel, List<string> CopiedFiles)>> GetApplicationsExportDataAsync(Guid[] appIds, bool needDataSourceExport, bool needSecurityRulesExport, CancellationToken cToken = default)
        {
            var appExportResult = await _db.Applications
                .AsNoTracking()
                .Include(s => s.Status)
                .Include(s => s.Type)
                .Include(s => s.Dashboards).ThenInclude(s => s.Status)
                .Include(s => s.Dashboards).ThenInclude(s => s.Layout)
                .Include(s => s.Dashboards)
                .ThenInclude(s => s.Items)
                .ThenInclude(s => s.ViewType)
                .Where(s => appIds.Contains(s.Guid))
                .ToExportableAppAsync(_mapper,
                    GetDashboardItemKpiSettingsAsync,
                    GetDashboardItemPivotSettingsAsync,
                    GetDashboardItemHeatMapSettingsAsync,
                    GetDashboardItemFilterRelationshipsAsync,
                    cToken);

            // A null result from ToExportableAppAsync is treated as "no matching applications" and
            // returned as BadRequest, listing the requested ids.
            if (appExportResult is null)
            {
                return ObjectOperationResult<(ApplicationsExportViewModel, List<string>)>.Failed(EntityOperationStatusType.BadRequest, $"Couldn't find application(s) with following id(s): '{String.Join("', '", appIds)}'.");
            }

            var (exportApps, allFileLinks) = appExportResult.Value;

            // The view model combines the exported applications with the current application and
            // user, mapped from the repository.
            var allAppExportResult = ApplicationsExportViewModel.CreateFromExportApps(exportApps,
                await _mapper.MapAsync<CurrentApplicationAndUserView>(this._appRepo.GetCurrentApplicationAndUser()));

            var externalUploadRelatedFiles = await CreateRelatedFileExportDtoAsync();

            // When the exporter returned copied-file links, they go first and the model's own
            // paths are appended after them. The returned CopiedFiles is that same list. Otherwise
            // CopiedFiles stays empty, and the paths are built from the main export paths,
            // external uploads and dashboard images.
            if (allFileLinks.Any())
            {
                allFileLinks.AddRange(allAppExportResult.AbsolutePaths);
                allAppExportResult.AbsolutePaths = allFileLinks;
            }
            else
            {
                allAppExportResult.AbsolutePaths = allAppExportResult.AbsolutePaths.TryAdd(ExportsPathConstants.MainAppExportFilePaths())
                    .Concat(externalUploadRelatedFiles.Select(e => e.AbsolutePath)).ToArray();

                // Descriptions maps a section type to a dictionary of path and content type. It is
                // created here when missing so that logos can be recorded.
                allAppExportResult.Descriptions ??= new Dictionary<string, Dictionary<string, string>>();
                if (allAppExportResult.Applications is not null)
                {
                    foreach (var app in allAppExportResult.Applications)
                    {
                        // Applications without a logo path add no description entry.
                        if (string.IsNullOrWhiteSpace(app.Logos))
                        {
                            continue;
                        }

                        // TryAdd keeps the first entry for a logo path, so two applications
                        // sharing one logo give a single description.
                        if (allAppExportResult.Descriptions.TryGetValue(ExportsPathConstants.SourceSectionTypeValue.Image, out var dictionary))
                        {
                            _ = dictionary.TryAdd(app.Logos, Settings.DefaultExportLogoContentType);
                        }
                        else
                        {
                            // The first logo found creates the image section with its own entry.
                            allAppExportResult.Descriptions.Add(ExportsPathConstants.SourceSectionTypeValue.Image, new Dictionary<string, string>
                            {
                                { app.Logos, Settings.DefaultExportLogoContentType }
                            });
                        }
                    }
                }

                // Union drops dashboard image paths that are already listed.
                allAppExportResult.AbsolutePaths = allAppExportResult.AbsolutePaths.Union(GetAllImageFilePaths(exportApps)).ToArray();
            }

            // FullExportAsync runs as a second query only when at least one optional part is
            // requested. It produces both parts, but only the requested ones are copied onto the
            // model.
            if (needDataSourceExport || needSecurityRulesExport)
            {
                var exportResult = await _db.Applications
                    .Where(s => appIds.Contains(s.Guid))
                    .FullExportAsync(_mapper, _securityRuleService, _dashboardService.GetDataModelUsedFunctions, _definableRelationshipTypeInModel, cToken);

                if (needSecurityRulesExport)
                {
                    allAppExportResult.SecurityRoles = exportResult.SecurityRoles;
                    allAppExportResult.SecurityRules = exportResult.SecurityRules;
                }

                if (needDataSourceExport)
                {
                    allAppExportResult.DataSources = exportResult.DataSources;
                }
            }

            return ObjectOperationResult<(ApplicationsExportViewModel, List<string>)>.Succeeded((allAppExportResult, allFileLinks));
        }

        /// <summary>
        /// Keeps only relationships whose left and right filters are both in the given set.
        /// Example: with ids {1, 2}, a 1–2 relationship is kept and a 1–3 relationship is dropped.
        /// </summary>
        private Task<List<DimensionFilterRelationshipExportView>> GetDashboardItemFilterRelationshipsAsync(IReadOnlyCollection<int> dashboardItemFilterIds, CancellationToken cToken)
        {
            return _db.DimensionFilterRelationships.AsNoTracking()
                .Where(x => dashboardItemFilterIds.Contains(x.LeftFilterId) && dashboardItemFilterIds.Contains(x.RightFilterId))
                .Select(x => x.Export(_mapper, ExportSettingsEnum.Default))
                .ToListAsync(cToken);
        }

        /// <summary>
        /// Holds the exported KPI settings keyed by dashboard item field id, plus the ids of fields
        /// that have a sort order.
        /// </summary>
        private sealed record KpiSettingsForExportResult(Dictionary<int, DashboardItemKpiDataSettingsExportView> ExportModelsDictionary, HashSet<int> SortIds);
        /// <summary>
        /// Runs five queries: the fields themselves, then aggregations, visuals, progress bars and
        /// sort levels, each grouped by field id. Fields with no rows in a group get null for that
        /// part through GetValueOrDefault. Ids with no matching field row are absent from the
        /// dictionary.
        /// </summary>
        private async Task<KpiSettingsForExportResult> GetDashboardItemKpiSettingsAsync(IReadOnlyCollection<int> dashboardItemFieldIds)
        {
            var uniqueIds = await _db.DashboardItemFields
                .AsNoTracking()
                .Where(x => dashboardItemFieldIds.Contains(x.Id))
                .ToArrayAsync();

            var aggregations = await _db.ViewDashboardItemKpiDataSettingsAggregations.AsNoTracking()
                .Where(x => dashboardItemFieldIds.Contains(x.DashboardItemFieldId))
                .GroupBy(x => x.DashboardItemFieldId)
                .ToDictionaryAsync(x => x.Key, x => x.Select(t => t.Export(t.AggregationTypeValue)).ToArray());

            var visuals = await _db.ViewDashboardItemKpiDataSettingsVisuals.AsNoTracking()
                .Where(x => dashboardItemFieldIds.Contains(x.DashboardItemFieldId))
                .GroupBy(x => x.DashboardItemFieldId)
                .ToDictionaryAsync(x => x.Key, x => x.Select(t => t.Export()).ToArray());

            var progressBars = await _db.DashboardItemKpiDataSettingsProgressBars.AsNoTracking()
                .Where(x => dashboardItemFieldIds.Contains(x.DashboardItemFieldId))
                .GroupBy(x => x.DashboardItemFieldId)
                .ToDictionaryAsync(x => x.Key, x => x.Select(t => t.ExportByIndex()).ToArray());

            var sortLevels = await _db.DashboardItemKpiDataSettingsSortLevels.AsNoTracking()
                .Where(x => dashboardItemFieldIds.Contains(x.DashboardItemFieldId))
                .GroupBy(x => x.DashboardItemFieldId)
                .ToDictionaryAsync(x => x.Key, x => x.Select(t => t.ExportAsKpi()).ToArray());

            var exportModelsDictionary = uniqueIds.ToDictionary(x => x.Id,
                x => x.Export(
                    aggregations.GetValueOrDefault(x.Id),
                    visuals.GetValueOrDefault(x.Id),
                    progressBars.GetValueOrDefault(x.Id),
                    sortLevels.GetValueOrDefault(x.Id)
                )
            );
            // A field counts as sorted when its SortOrder has any value, zero included.
            var sortIds = uniqueIds.Where(x => x.SortOrder.HasValue).Select(x => x.Id).ToHashSet();
            return new KpiSettingsForExportResult(exportModelsDictionary, sortIds);
        }

        private sealed partial record PivotSettingsForExportResult;
        /// <summary>
        /// Reads fields from a view and their sort settings from an inner-join view. Each join row
        /// yields one data setting, and its aggregation types are flattened into one array. Both
        /// arrays are then filtered per field by DashboardItemFieldId, a linear scan for each
        /// field.
        /// </summary>
        private async Task<PivotSettingsForExportResult> GetDashboardItemPivotSettingsAsync(IReadOnlyCollection<int> dashboardItemFieldIds)
        {
            var uniqueIds = await _db.ViewDashboardItemFields
                .AsNoTracking()
                .Where(x => dashboardItemFieldIds.Contains(x.Id))
                .ToArrayAsync();

            var innerJoinResult = await _db.ViewDashboardItemFieldSortSettingsInnerJoin.AsNoTracking()
                .Where(x => dashboardItemFieldIds.Contains(x.DashboardItemFieldId))
                .ToArrayAsync();

            var (dataSettings, aggregations) = (
                    innerJoinResult.Select(x => x.ToDataSettings()).ToArray(),
                    innerJoinResult.SelectMany(x => x.AggregationTypes).ToArray()
                );

            var exportModelsDictionary = uniqueIds.ToDictionary(x => x.Id,
                x => x.Export(dataSettings.Where(t => t.DashboardItemFieldId == x.Id).ToArray(), aggregations.Where(t => t.DashboardItemFieldId == x.Id).ToArray())
            );
            // Unlike the KPI and heat-map builders, a pivot field counts as sorted when its
            // SortClause is not blank.
            var sortIds = uniqueIds.Where(x => !string.IsNullOrWhiteSpace(x.SortClause)).Select(x => x.Id).ToHashSet();
            return new PivotSettingsForExportResult(exportModelsDictionary, sortIds);
        }

        /// <summary>
        /// Follows the KPI builder with two grouped lookups, data settings and sort levels. Fields
        /// with no rows in a lookup get null for that part.
        /// </summary>
        private async Task<HeatMapSettingsForExportResult> GetDashboardItemHeatMapSettingsAsync(IReadOnlyCollection<int> dashboardItemFieldIds)
        {
            var uniqueIds = await _db.DashboardItemFields
                .AsNoTracking()
                .Where(x => dashboardItemFieldIds.Contains(x.Id))
                .ToArrayAsync();

            var settings = await _db.ViewDashboardItemHeatMapDataSettings.AsNoTracking().Where(x => dashboardItemFieldIds.Contains(x.DashboardItemFieldId))
                .GroupBy(x => x.DashboardItemFieldId)
                .ToDictionaryAsync(x => x.Key, x => x.Select(t => t.Export()).ToArray());

            var sortLevels = await _db.DashboardItemHeatMapDataSettingsSortLevels.AsNoTracking()
                .Where(x => dashboardItemFieldIds.Contains(x.DashboardItemFieldId))
                .GroupBy(x => x.DashboardItemFieldId)
                .ToDictionaryAsync(x => x.Key, x => x.Select(t => t.ExportAsHeatMap()).ToArray());

            var exportModelsDictionary = uniqueIds.ToDictionary(x => x.Id,
                x => x.Export(
                    settings.GetValueOrDefault(x.Id),
                    sortLevels.GetValueOrDefault(x.Id)
                )
            );
            // As with KPI fields, any SortOrder value marks the field as sorted.
            var sortIds = uniqueIds.Where(x => x.SortOrder.HasValue).Select(x => x.Id).ToHashSet();
            return new HeatMapSettingsForExportResult(exportModelsDictionary, sortIds);
        }
    }
}
