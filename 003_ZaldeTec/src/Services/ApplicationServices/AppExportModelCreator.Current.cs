// The current AppExportModelCreator. AppExportModelCreator.cs (and the other numbered pieces) mix
// the current constructor and helpers with another code line's entry methods (ToExportableAppAsync,
// FullExportAsync, CreateFromExportApps, ... exist nowhere here), so they are kept out of the build;
// the current members of AppExportModelCreator.cs (constructor, fields, GetAppDataSources,
// ResolveExportSettingEnum, OrderDashboardItemFieldsForExport, GetAllImageFilePaths,
// GetRelatedDataSetsIdsAsync, GetDashboardItemFilterRelationshipsAsync) are copied here as they
// stand, and the two IAppExportModelCreator methods build the export views from the entities, in
// the shape ApplicationImporter reads back.
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.ExportsDTOs;
using ZaldeTec.DTOs.ExportsDTOs.DataExportDTOs;
using ZaldeTec.ExportExtensions;
using ZaldeTec.ExportExtensions.DataConfigs;
using ZaldeTec.ExportExtensions.DataConfigsAdditional;
using ZaldeTec.ExportExtensions.DataConfigsAdditional.ConditionalFormats;
using ZaldeTec.ExportExtensions.DataConfigsAdditional.ConditionDisplay;
using ZaldeTec.ExportExtensions.DataConfigsAdditional.DashboardItemDataSettings;
using ZaldeTec.ExportExtensions.DataConfigsAdditional.FieldDataSettings;
using ZaldeTec.ExportExtensions.DataConfigsAdditional.ReferenceLines;
using ZaldeTec.ExportExtensions.DataConfigsAdditional.ViewSettings;
using ZaldeTec.ExportExtensions.DataConfigsAdditional.Filters;
using ZaldeTec.ExportExtensions.ModelRelationships;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.ApplicationServices;
using ZaldeTec.Services.Interfaces.AppModels;
using ZaldeTec.Services.RepositoryService;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.Application.AppExportModels;
using DataSourceEntity = ZaldeTec.Database.Entities.DataSource;

namespace ZaldeTec.Services.ApplicationServices
{
    public sealed partial class AppExportModelCreator : IAppExportModelCreator
    {
        private readonly IAuditService _auditService;
        private readonly ZaldeTecDatabaseContext _db;
        private readonly IDataHandlersService _dataHandlersService;
        private readonly IMapper _mapper;
        private readonly ISecurityRuleService _securityRuleService;
        private readonly DashboardService _dashboardService;
        private readonly IDwhService _dwhService;
        private readonly IApplicationRepository _appRepo;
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
        /// Exports one application (by its external id) through the batch export; FilePaths are the
        /// image files of its dashboard items, which the archiver adds to the archive.
        /// </summary>
        public async Task<IOperationResult<ExportedApplicationDataDto>> GetApplicationsExportDataAsync(Guid applicationId,
            bool needDataSourceExport,
            bool needSecurityRulesExport,
            ZaldeTecUser? user = null,
            ExportEnvironmentDto? environmentDto = null,
            CancellationToken cToken = default)
        {
            var exportResult = await GetApplicationsExportDataAsync(new[] { applicationId }, needDataSourceExport, needSecurityRulesExport, cToken);
            if (!exportResult.IsSuccess)
            {
                return OperationResult.NotFound<ExportedApplicationDataDto>(exportResult.Message);
            }

            var (exportModel, filePaths) = exportResult.Result;
            return OperationResult.Success(new ExportedApplicationDataDto
            {
                ExportModel = exportModel,
                FilePaths = filePaths,
            });
        }

        /// <summary>
        /// Builds the export model of the given applications (by external id): the applications with
        /// their dashboards, items and fields, their data set and data source links, model
        /// relationships and filter relationships; data sources with their data sets when asked;
        /// security rules on applications when asked. CopiedFiles are the image files of the items.
        /// </summary>
        public async Task<IOperationResult<(ApplicationsExportViewModel ExportViewModel, List<string> CopiedFiles)>> GetApplicationsExportDataAsync(Guid[] appIds, bool needDataSourceExport, bool needSecurityRulesExport, CancellationToken cToken = default)
        {
            var applications = await _db.Applications
                .AsNoTrackingWithIdentityResolution()
                .AsSplitQuery()
                .Include(a => a.ViewSettings)
                .Include(a => a.FilterBookmarks)
                .Include(a => a.ExpressionApplicationReferences).ThenInclude(r => r.Expression).ThenInclude(e => e.FieldReferences)
                .Include(a => a.ApplicationDataSets)
                .Include(a => a.ApplicationDataSources)
                .Include(a => a.Dashboards).ThenInclude(d => d.FilterBookmarks)
                .Include(a => a.Dashboards).ThenInclude(d => d.Items).ThenInclude(i => i.DashboardItemFields)
                    .ThenInclude(f => f.DashboardItemMeasure).ThenInclude(m => m!.Expression).ThenInclude(e => e!.FieldReferences)
                .Include(a => a.Dashboards).ThenInclude(d => d.Items).ThenInclude(i => i.DashboardItemFields)
                    .ThenInclude(f => f.DashboardItemDimension)
                .Where(a => appIds.Contains(a.ExternalId))
                .ToListAsync(cToken);

            if (applications.Count == 0)
            {
                return OperationResult.NotFound<(ApplicationsExportViewModel, List<string>)>(
                    $"Couldn't find application(s) with following id(s): '{String.Join("', '", appIds)}'.");
            }

            var applicationIds = applications.Select(a => a.Id).ToArray();
            var exportModel = new ApplicationsExportViewModel();

            foreach (var application in applications)
            {
                // No data source type here marks a DWH source, and no export extension reads the
                // flag, so it stays off.
                var settings = ResolveExportSettingEnum(needDataSourceExport, needSecurityRulesExport, isDwhSource: false)
                               | ExportSettingsEnum.IncludeApplicationData;

                var applicationView = application.Export(_mapper, settings);
                await FillApplicationCollectionsAsync(application, applicationView, settings, cToken);
                await FillDashboardItemCollectionsAsync(applicationView, settings, cToken);
                exportModel.ApplicationViews.Add(applicationView);

                exportModel.ApplicationDataSetViews.AddRange(application.ApplicationDataSets.Select(s => s.Export(_mapper, settings)));
                exportModel.ApplicationDataSourceViews.AddRange(application.ApplicationDataSources.Select(s => new ApplicationDataSourceExportView
                {
                    ApplicationId = application.ExternalId,
                    DataSourceId = s.DataSourceId,
                }));

                if (needDataSourceExport)
                {
                    var knownDataSourceIds = exportModel.DataSourceViews.Select(v => v.Id).ToHashSet();
                    exportModel.DataSourceViews.AddRange((await GetAppDataSources(application.Id))
                        .Where(s => !knownDataSourceIds.Contains(s.Id))
                        .Select(s => s.Export(_mapper, settings)));
                }
            }

            var relationships = await _db.ModelRelationshipsBase
                .AsNoTrackingWithIdentityResolution()
                .Include(r => r.Application)
                .Where(r => applicationIds.Contains(r.ApplicationId))
                .ToListAsync(cToken);
            exportModel.RelationshipViews.AddRange(relationships.Select(r => r.Export(_mapper)));

            // Relationships link dimension filters; those of the items and of the applications are
            // the ones exported with them.
            var dashboardItemFilterIds = await _db.DashboardItemFilters.AsNoTracking()
                .Where(f => applicationIds.Contains(f.DashboardItem.Dashboard.ApplicationId))
                .Select(f => f.FilterId)
                .Union(_db.ApplicationFilters.Where(f => applicationIds.Contains(f.ApplicationId)).Select(f => f.FilterId))
                .ToListAsync(cToken);
            exportModel.DimensionFilterRelationships.AddRange(await GetDashboardItemFilterRelationshipsAsync(dashboardItemFilterIds, cToken));

            if (needSecurityRulesExport)
            {
                var securityRules = await _db.SecurityRules.AsNoTracking()
                    .Include(r => r.ResourceFilter)
                    .Include(r => r.UserFilter)
                    .Where(r => !r.IsDeleted && r.ResourceType == ResourceType.Application)
                    .ToListAsync(cToken);
                exportModel.SecurityRuleExportViews.AddRange(securityRules.Select(r => _mapper.Map<SecurityRuleExportView>(r)));
            }

            return OperationResult.Success((exportModel, GetAllImageFilePaths(applications)));
        }

        /// <summary>
        /// Fills the application's collections that have no navigation on the entity: application
        /// and user filters, the links of its bookmarks, and the field and nested references of the
        /// expressions it references or its measures use.
        /// </summary>
        private async Task FillApplicationCollectionsAsync(Application application, ApplicationExportView applicationView, ExportSettingsEnum settings, CancellationToken cToken)
        {
            applicationView.Id = application.ExternalId;

            var applicationFilters = await _db.ApplicationFilters.AsNoTrackingWithIdentityResolution()
                .Include(f => f.Application)
                .Include(f => f.Filter)
                .Where(f => f.ApplicationId == application.Id)
                .ToListAsync(cToken);
            applicationView.ApplicationFilters = applicationFilters.Select(f => f.Export(_mapper, settings)).ToList();

            var userFilters = await _db.UserFilters.AsNoTrackingWithIdentityResolution()
                .Include(f => f.Application)
                .Include(f => f.Filter)
                .Where(f => f.ApplicationId == application.Id)
                .ToListAsync(cToken);
            applicationView.UserFilters = userFilters.Select(f => f.Export(_mapper, settings)).ToList();

            var bookmarkLinks = await _db.FilterBookmarkLinks.AsNoTrackingWithIdentityResolution()
                .Include(l => l.FilterBookmark)
                .Include(l => l.Filter)
                .Where(l => l.FilterBookmark.ApplicationId == application.Id)
                .ToListAsync(cToken);
            applicationView.BookmarkLinks = bookmarkLinks.Select(l => l.Export(_mapper, settings)).ToList();

            // The application's expressions: those it references and those of its measures.
            var expressionIds = (application.ExpressionApplicationReferences?.Select(r => r.ExpressionId) ?? [])
                .Concat(application.Dashboards.SelectMany(d => d.Items).SelectMany(i => i.DashboardItemFields)
                    .Where(f => f.DashboardItemMeasure?.ExpressionId != null)
                    .Select(f => f.DashboardItemMeasure!.ExpressionId!.Value))
                .Distinct()
                .ToArray();
            var fieldReferences = await _db.ExpressionFieldReferences.AsNoTracking()
                .Where(r => expressionIds.Contains(r.ExpressionId))
                .ToListAsync(cToken);
            applicationView.ExpressionFieldReferences = fieldReferences.Select(r => r.Export(_mapper, settings)).ToList();

            var nestedReferences = await _db.NestedExpressionReferences.AsNoTracking()
                .Where(r => expressionIds.Contains(r.ParentId))
                .ToListAsync(cToken);
            applicationView.NestedExpressionReferences = nestedReferences.Select(r => r.Export(_mapper, settings)).ToList();
        }

        /// <summary>
        /// Fills the per-item and per-field settings of the exported items, which are stored in
        /// their own tables with no navigation on the item or field: filters, conditional displays
        /// and formats, view settings, drill states, reference lines, total modes and custom values
        /// of each item; top N, extra hint, KPI, pivot and heat-map settings and sorts of each field.
        /// Views are matched to rows by the exported ids, which are the entities' own ids.
        /// </summary>
        private async Task FillDashboardItemCollectionsAsync(ApplicationExportView applicationView, ExportSettingsEnum settings, CancellationToken cToken)
        {
            var itemViews = applicationView.DashboardViews?.SelectMany(d => d.ItemViews).ToList() ?? [];
            var fieldViews = itemViews.SelectMany(i => i.Fields ?? []).ToList();
            var itemIds = itemViews.Select(i => i.Id).ToArray();
            var fieldIds = fieldViews.Select(f => f.Id).ToArray();

            var filters = (await _db.DashboardItemFilters.AsNoTracking()
                    .Include(f => f.Filter)
                    .Where(f => itemIds.Contains(f.DashboardItemId))
                    .ToListAsync(cToken))
                .ToLookup(f => f.DashboardItemId);
            var conditionalDisplays = (await _db.DashboardItemConditionalDisplays.AsNoTracking()
                    .Where(d => itemIds.Contains(d.DashboardItemId))
                    .ToListAsync(cToken))
                .ToLookup(d => d.DashboardItemId);
            var conditionalFormats = (await _db.DashboardItemConditionalFormats.AsNoTracking()
                    .Include(f => f.Rules)
                    .Where(f => itemIds.Contains(f.DashboardItemId))
                    .ToListAsync(cToken))
                .ToLookup(f => f.DashboardItemId);
            var viewSettings = (await _db.DashboardItemBaseViewSettings.AsNoTracking()
                    .Where(v => itemIds.Contains(v.DashboardItemId))
                    .ToListAsync(cToken))
                .ToLookup(v => v.DashboardItemId);
            var drillStates = (await _db.DashboardItemDrillStates.AsNoTracking()
                    .Where(d => itemIds.Contains(d.DashboardItemId))
                    .ToListAsync(cToken))
                .ToLookup(d => d.DashboardItemId);
            var referenceLines = (await _db.ReferenceLines.AsNoTracking()
                    .Include(l => l.Line)
                    .Include(l => l.Mark)
                    .Include(l => l.ConditionalDisplay)
                    .Where(l => itemIds.Contains(l.DashboardItemId))
                    .ToListAsync(cToken))
                .ToLookup(l => l.DashboardItemId);
            var totalModes = (await _db.TotalModeDataSettings.AsNoTracking()
                    .Include(t => t.DashboardItemDataSettings)
                    .Where(t => itemIds.Contains(t.DashboardItemDataSettings.DashboardItemId))
                    .ToListAsync(cToken))
                .ToLookup(t => t.DashboardItemDataSettings.DashboardItemId);
            var customValues = (await _db.CustomValuesConfigs.AsNoTracking()
                    .Where(c => itemIds.Contains(c.DashboardItemId))
                    .ToListAsync(cToken))
                .ToLookup(c => c.DashboardItemId);

            // The sub-settings of each view settings row, and the actions their buttons and images
            // trigger, hang off the view settings id.
            var viewSettingsIds = viewSettings.SelectMany(g => g).Select(v => v.Id).ToArray();
            var containerViewSettings = (await _db.DashboardItemContainerViewSettings.AsNoTracking()
                    .Where(v => viewSettingsIds.Contains(v.DashboardItemBaseViewSettingsId)).ToListAsync(cToken))
                .ToLookup(v => v.DashboardItemBaseViewSettingsId);
            var imageViewSettings = (await _db.DashboardItemImageViewSettings.AsNoTracking()
                    .Where(v => viewSettingsIds.Contains(v.DashboardItemBaseViewSettingsId)).ToListAsync(cToken))
                .ToLookup(v => v.DashboardItemBaseViewSettingsId);
            var buttonViewSettings = (await _db.DashboardItemButtonViewSettings.AsNoTracking()
                    .Where(v => viewSettingsIds.Contains(v.DashboardItemBaseViewSettingsId)).ToListAsync(cToken))
                .ToLookup(v => v.DashboardItemBaseViewSettingsId);
            var pivotViewSettings = (await _db.DashboardItemPivotViewSettings.AsNoTracking()
                    .Where(v => viewSettingsIds.Contains(v.DashboardItemBaseViewSettingsId)).ToListAsync(cToken))
                .ToLookup(v => v.DashboardItemBaseViewSettingsId);
            var geoAnalViewSettings = (await _db.DashboardItemGeoAnalViewSettings.AsNoTracking()
                    .Where(v => viewSettingsIds.Contains(v.DashboardItemBaseViewSettingsId)).ToListAsync(cToken))
                .ToLookup(v => v.DashboardItemBaseViewSettingsId);
            var variableControlViewSettings = (await _db.DashboardItemVariableControlViewSettings.AsNoTracking()
                    .Where(v => viewSettingsIds.Contains(v.DashboardItemBaseViewSettingsId)).ToListAsync(cToken))
                .ToLookup(v => v.DashboardItemBaseViewSettingsId);

            // A navigation action belongs to the item whose DashboardItemId it holds (the importer
            // sets it to the new container item); a bookmark action to the item whose button or
            // image triggers it.
            var navigationActions = (await _db.DashboardItemNavigationActions.AsNoTracking()
                    .Where(a => a.DashboardItemId != null && itemIds.Contains(a.DashboardItemId.Value))
                    .ToListAsync(cToken))
                .ToLookup(a => a.DashboardItemId!.Value);
            var bookmarkActions = (await _db.DashboardItemBookmarkActions.AsNoTracking()
                    .Where(a => itemIds.Contains(a.DashboardItemButtonViewSettings!.DashboardItemBaseViewSettings.DashboardItemId)
                                || itemIds.Contains(a.DashboardItemImageViewSettings!.DashboardItemBaseViewSettings.DashboardItemId))
                    .Select(a => new
                    {
                        Action = a,
                        DashboardItemId = a.DashboardItemButtonViewSettings != null
                            ? a.DashboardItemButtonViewSettings.DashboardItemBaseViewSettings.DashboardItemId
                            : a.DashboardItemImageViewSettings!.DashboardItemBaseViewSettings.DashboardItemId,
                    })
                    .ToListAsync(cToken))
                .ToLookup(a => a.DashboardItemId, a => a.Action);

            foreach (var itemView in itemViews)
            {
                itemView.Filters = filters[itemView.Id].Select(f => f.Export(_mapper, settings)).ToList();
                itemView.ConditionalDisplays = conditionalDisplays[itemView.Id].Select(d => d.Export(_mapper, settings)).ToList();
                itemView.ConditionalFormats = conditionalFormats[itemView.Id].Select(f => f.Export(_mapper, settings)).ToList();
                var itemViewSettings = viewSettings[itemView.Id].FirstOrDefault();
                itemView.ViewSettings = itemViewSettings?.Export(_mapper, settings);
                if (itemViewSettings is not null && itemView.ViewSettings is not null)
                {
                    var id = itemViewSettings.Id;
                    itemView.ViewSettings.ContainerViewSetting = containerViewSettings[id].FirstOrDefault()?.Export(_mapper, settings);
                    itemView.ViewSettings.ImageViewSettings = imageViewSettings[id].FirstOrDefault()?.Export(_mapper, settings);
                    itemView.ViewSettings.ButtonViewSettings = buttonViewSettings[id].FirstOrDefault()?.Export(_mapper, settings);
                    itemView.ViewSettings.PivotViewSettings = pivotViewSettings[id].FirstOrDefault()?.Export(_mapper, settings);
                    itemView.ViewSettings.GeoAnalViewSettings = geoAnalViewSettings[id].FirstOrDefault()?.Export(_mapper, settings);
                    itemView.ViewSettings.VariableControlViewSettings = variableControlViewSettings[id].FirstOrDefault()?.Export(_mapper, settings);
                }
                itemView.NavigationActions = navigationActions[itemView.Id].Select(a => a.Export(_mapper, settings)).ToList();
                itemView.BookmarkActions = bookmarkActions[itemView.Id].Select(a => a.Export(_mapper, settings)).ToList();
                itemView.DrillStates = drillStates[itemView.Id].Select(d => d.Export(_mapper, settings)).ToList();
                itemView.ReferenceLineExportViews = referenceLines[itemView.Id].Select(l => l.Export(_mapper, settings)).ToList();
                itemView.TotalModeDataSettingsExportViews = totalModes[itemView.Id].Select(t => t.Export(_mapper, settings)).ToList();
                itemView.CustomValuesConfigExportViews = customValues[itemView.Id].Select(c => c.Export(_mapper, settings)).ToList();
            }

            var topNs = (await _db.DashboardItemTopN.AsNoTracking()
                    .Where(t => fieldIds.Contains(t.DashboardItemFieldId))
                    .ToListAsync(cToken))
                .ToLookup(t => t.DashboardItemFieldId);
            var extraHints = (await _db.DashboardItemExtraHints.AsNoTracking()
                    .Where(h => fieldIds.Contains(h.DashboardItemFieldId))
                    .ToListAsync(cToken))
                .ToLookup(h => h.DashboardItemFieldId);
            var kpiSettings = (await _db.DashboardItemKpiDataSettings.AsNoTracking()
                    .Include(k => k.CardSort)
                    .Where(k => fieldIds.Contains(k.DashboardItemFieldId))
                    .ToListAsync(cToken))
                .ToLookup(k => k.DashboardItemFieldId);
            var pivotSettings = (await _db.DashboardItemPivotDataSettings.AsNoTracking()
                    .Where(p => fieldIds.Contains(p.DashboardItemFieldId))
                    .ToListAsync(cToken))
                .ToLookup(p => p.DashboardItemFieldId);
            var heatMapSettings = (await _db.DashboardItemHeatMapDataSettings.AsNoTracking()
                    .Where(h => fieldIds.Contains(h.DashboardItemFieldId))
                    .ToListAsync(cToken))
                .ToLookup(h => h.DashboardItemFieldId);
            var sorts = (await _db.DashboardItemSorts.AsNoTracking()
                    .Where(s => fieldIds.Contains(s.DashboardItemFieldId))
                    .ToListAsync(cToken))
                .ToLookup(s => s.DashboardItemFieldId);

            foreach (var fieldView in fieldViews)
            {
                fieldView.TopN = topNs[fieldView.Id].FirstOrDefault()?.Export(_mapper, settings);
                fieldView.ExtraHint = extraHints[fieldView.Id].FirstOrDefault()?.Export(_mapper, settings);
                fieldView.KpiDataSettings = kpiSettings[fieldView.Id].FirstOrDefault()?.Export(_mapper, settings);
                fieldView.PivotDataSettings = pivotSettings[fieldView.Id].Select(p => p.Export(_mapper, settings)).ToList();
                fieldView.HeatMapDataSettings = heatMapSettings[fieldView.Id].FirstOrDefault()?.Export(_mapper, settings);
                fieldView.Sort = sorts[fieldView.Id].Select(s => s.Export(_mapper, settings)).ToList();
            }
        }

        /// <summary>
        /// Two steps: first the distinct data source ids used by this application's data sets, then
        /// those sources with their parameters and data sets. Include(DataSets) is repeated so each
        /// ThenInclude loads a different child collection of the data sets. No data sets gives an
        /// empty array.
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
        /// Orders fields by Type, then non-system before system (false sorts first), then by Order
        /// with nulls last via int.MaxValue. Id breaks the remaining ties so the export order is
        /// stable.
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
        /// Null or empty input returns an empty list without querying. The applications must have
        /// Dashboards and Items loaded. Only image settings with a non-empty Uploads value
        /// contribute a path.
        /// </summary>
        private List<string> GetAllImageFilePaths(List<Database.Entities.Application> applications)
        {
            if (applications == null || !applications.Any())
            {
                return new List<string>();
            }

            var dashboardImageIds = applications
                     .SelectMany(s => s.Dashboards)
                     .SelectMany(s => s.Items)
                     .Select(s => s.Id).ToList();

            var dashboardFilePaths = _db.DashboardItemImageViewSettings.AsNoTracking()
                .Include(i => i.DashboardItemBaseViewSettings)
                .Where(w => dashboardImageIds.Contains(w.DashboardItemBaseViewSettings.DashboardItemId))
                .Where(w => !string.IsNullOrEmpty(w.Uploads))
                .Select(s => s.Uploads)
                .ToList();

            return dashboardFilePaths;
        }

        /// <summary>
        /// Walks transformations depth first, from this data set (EtlTableId) to their target data
        /// sets. The shared list doubles as the visited set, so a cycle still ends. Example: 1→2,
        /// 2→3, 3→1 gives [1, 2, 3].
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
                    // Reassigning makes a new list, so later additions no longer reach the
                    // caller's list. The caller gets them through the returned value instead.
                    // Distinct drops the copies that AddRange brings back.
                    relatedDataSetsIds = relatedDataSetsIds.Distinct().ToList();
                }
            }

            return relatedDataSetsIds.Distinct().ToList();
        }

        /// <summary>
        /// A relationship is kept only when both its left and right filters are among the given
        /// ids. Links to filters outside the set are dropped.
        /// </summary>
        private Task<List<DimensionFilterRelationshipExportView>> GetDashboardItemFilterRelationshipsAsync(IReadOnlyCollection<int> dashboardItemFilterIds, CancellationToken cToken)
        {
            return _db.DimensionFilterRelationships.AsNoTracking()
                .Where(x => dashboardItemFilterIds.Contains(x.LeftFilterId) && dashboardItemFilterIds.Contains(x.RightFilterId))
                .Select(x => x.Export(_mapper, ExportSettingsEnum.Default))
                .ToListAsync(cToken);
        }
    }
}
