/*
 * Builds ApplicationExportModel objects that bundle one application's definition with the related
 * records needed to recreate it elsewhere, in five variants. Each variant loads the full
 * application entity, maps it to an ApplicationExportView through Export with the injected mapper,
 * awaits or blocks on SignatureHelpers.VerifyApp, runs FillPermittedValues on the view and records
 * IsAppInNewDesign. The two master variants then fill the model's Relationships,
 * ApplicationDataSets and DataSets lists from the database context. The aggregate, application and
 * reference variants leave those lists empty and instead attach per-dashboard-item and per-field
 * settings to the view, matching them by item id or field id. In those variants the export view
 * must exist before the attach loops run, and where fields are appended to items this must happen
 * before any loop or id set that reads item.Fields.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZALDETEC.Clickhouse.Helper;
using ZaldeTec.Core.Extensions.Strings;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Interfaces.DataSourceHandlers;
using ZaldeTec.Core.Interfaces.QueryCompiler;
using ZaldeTec.Core.Interfaces.Reposotories.DataSource;
using ZaldeTec.Core.Interfaces.Services.ApplicationServices;
using ZaldeTec.Core.Interfaces.Snapshots;
using ZaldeTec.DataSource.MsSql.SqlClient.Models;
using ZaldeTec.Domain.Filtering;
using ZaldeTec.Domain.Signature;
using ZaldeTec.Exceptions.DataSourceExceptions;
using ZaldeTec.GlobalResources;
using ZaldeTec.Localization;
using ZaldeTec.Localization.Resources;
using ZaldeTec.Models;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Models.DataConfigsAdditional;
using ZaldeTec.Models.DataConfigsAdditional.ApplicationConditionals;
using ZaldeTec.Models.DataConfigsAdditional.Containers;
using ZaldeTec.Models.DataConfigsAdditional.DashboardItemDataSetting;
using ZaldeTec.Models.DataConfigsAdditional.DashboardItemDataViewSetting;
using ZaldeTec.Models.DataConfigsAdditional.PivotViewSettings;
using ZaldeTec.Models.DataConfigsAdditional.ReferenceLines;
using ZaldeTec.Models.DataConfigsAdditional.TimeSliders;
using ZaldeTec.Models.DataConfigsAdditional.VariableControlPreferences;
using ZaldeTec.Models.Metadata;
using ZaldeTec.Models.ModelAdditional.ModelGraph;
using ZaldeTec.Models.ModelRelationships;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.Application.ApplicationConditionals;
using ZaldeTec.ViewModels.Application.DashboardItemPivotViewSetting;
using ZaldeTec.ViewModels.Common;
using ZaldeTec.ViewModels.Filtering;
using System.Linq.Expressions;

namespace ZaldeTec.Services.ApplicationServices;

public sealed partial class AppExportModelCreator
{
    /// <summary>
    /// Loads the original definition rather than the active one, and collects every related row
    /// that belongs to either this application or its MasterVersionId. The result is flagged
    /// IsReferenced, carries the master's external id, leaves DataColumns null and does not set
    /// DataSources.
    /// </summary>
    public async Task<ApplicationExportModel> CreateOriginalMasterAppExportModelWithImports(int id,
        string currentUserName)
    {
        Models.Application application = await _applicationsRepository.GetOriginalFullDefinition(id);
        ApplicationExportView app = application.Export(_mapper);

        // Awaited here, so any exception from verification propagates out of this method and no
        // export model is returned; the export view has already been mapped by then.
        await SignatureHelpers.VerifyApp(application, _dataHandlersService);
        bool isAppInNewDesign = _xlqsRepository.IsAppInNewDesign(application.Id);

        // Called for its effect on the export view; the view is not reassigned afterwards.
        FillPermittedValues(app);

        // Data sets are reached through their data source's DataSourceApplications links, and a
        // link to either the master version or this application is enough. The null check keeps
        // the Any inside the expression from running on a missing collection, and nothing runs
        // until the query is enumerated in the return initializer.
        IQueryable<DataSet> dataSets = context
            .DataSet
            .Where(ds => ds.DataSource.DataSourceApplications != null
                         && ds.DataSource.DataSourceApplications.Any(w => w.ApplicationId == application.MasterVersionId ||
                                                                          w.ApplicationId == application.Id))
            .AsNoTracking();

        // The two Includes load each join's source and target columns in the same query, so Export
        // can map them from the no-tracking results.
        IQueryable<JoinTransform> relationships = context
            .JoinTransform
            .Include(jt => jt.SourceColumn)
            .Include(jt => jt.TargetColumn)
            .Where(jt => jt.ApplicationId == application.MasterVersionId || jt.ApplicationId == application.Id)
            .AsNoTracking();

        // Only rows flagged IsMaster are exported, whichever of the two application ids they
        // belong to.
        IQueryable<ApplicationDataSet> applicationDataSets = context
            .ApplicationDataSets
            .Where(ads => ads.IsMaster)
            .Where(ads => ads.ApplicationId == application.MasterVersionId || ads.ApplicationId == application.Id)
            .AsNoTracking();

        // This query runs at once, on its own, and its result is turned into a string. When no
        // application has the master id, FirstOrDefault yields the default of ExternalId's type
        // and that default is what gets converted.
        string externalMasterId = context
            .Application
            .Where(a => a.Id == application.MasterVersionId)
            .Select(a => a.ExternalId)
            .FirstOrDefault()
            .ToString();

        // The deferred queries above are enumerated here; AsEnumerable switches to in-memory LINQ,
        // so the Export mapping runs on loaded entities instead of being translated to SQL.
        return new ApplicationExportModel
        {
            IsReferenced = true,
            MasterExternalId = externalMasterId,
            Application = app,
            Relationships = relationships.AsEnumerable().Select(relationship => relationship.Export(_mapper)).ToList(),
            ApplicationDataSets = applicationDataSets.AsEnumerable().Select(set => set.Export(_mapper)).ToList(),
            DataSets = dataSets.AsEnumerable().Select(set => set.Export(_mapper)).ToList(),
            DataColumns = null,
            IsAppInNewDesign = isAppInNewDesign,
            ExportedByUserName = currentUserName,
            ZALDETECVersion = _versioningPlanService.CurrentVersion,

        };
    }


    /// <summary>
    /// Uses the active definition and matches related rows on the given id only, never on the
    /// master version. Unlike the original-master variant it also exports data sources and data
    /// columns.
    /// </summary>
    public async Task<ApplicationExportModel> CreateMasterAppExportModelWithillImports(int id,
        string currentUserName)
    {
        Models.Application application = await _applicationsRepository.GetActiveFullDefinition(id);
        ApplicationExportView app = application.Export(_mapper);

        // Trims the view's dimensions to those whose IsUsed equals true. Everything later in the
        // export, including FillPermittedValues, sees only the trimmed list.
        app.Dimensions = app.Dimensions.Where(d => d.IsUsed == true).ToList();

        // Blocks on verification with Wait rather than awaiting it, so an exception from it
        // surfaces wrapped in an AggregateException.
        SignatureHelpers.VerifyApp(application, _dataHandlersService).Wait();

        FillPermittedValues(app);

        // Data sources are listed through the unit of work for this application id and are already
        // materialized before the return.
        List<DataSource> dataSources = await _uow.DataSources.ListForExportAsync(id);

        bool isAppInNewDesign = _xlqsRepository.IsAppInNewDesign(application.Id);

        List<DataSet> dataSets = await _dataSetRepository.GetDataSetsForExportAsync(application.Id);
        // Columns are derived from the data set list just loaded, so the data sets must be fetched
        // first.
        List<DataColumn> dataColumns = _dataColumnRepository.GetAllForExport(dataSets);

        // Filtered by the method's id argument alone; join transforms stored against a master
        // version are not included here.
        IQueryable<JoinTransform> relationships = context
            .JoinTransform
            .Include(jt => jt.SourceColumn)
            .Include(jt => jt.TargetColumn)
            .Where(jt => jt.ApplicationId == id)
            .AsNoTracking();
        // Includes each row's DataSet so Export can map it alongside the link, and keeps only
        // IsMaster rows.
        IQueryable<ApplicationDataSet> applicationDataSets = context
            .ApplicationDataSets
            .Include(ads => ads.DataSet)
            .Where(ads => ads.IsMaster)
            .Where(ads => ads.ApplicationId == id).AsNoTracking();

        // Only the two IQueryable sources hit the database while this initializer runs; the other
        // lists are already in memory. IsReferenced and MasterExternalId are left unset.
        return new ApplicationExportModel
        {
            Application = app,
            DataSources = dataSources.Select(ds => ds.Export(_mapper)).ToList(),
            Relationships = relationships.AsEnumerable().Select(relationship => relationship.Export(_mapper)).ToList(),
            ApplicationDataSets = applicationDataSets.AsEnumerable().Select(set => set.Export(_mapper)).ToList(),
            DataSets = dataSets.Select(set => set.Export(_mapper)).ToList(),
            DataColumns = dataColumns.Select(column => column.Export(_mapper)).ToList(),
            IsAppInNewDesign = isAppInNewDesign,
            ExportedByUserName = currentUserName,
            ZALDETECVersion = _versioningPlanService.CurrentVersion,
        };
    }

    /// <summary>
    /// Exports an application together with its parent data source and dashboard field settings,
    /// passing exportSettings into the application and data source mapping. Relationships, data
    /// sets, data columns and application data sets are returned as empty lists.
    /// </summary>
    public async Task<ApplicationExportModel> CreateAggregateAppExportModel(int id,
        ExportSettingsEnum exportSettings,
        string currentUserName)
    {
        Models.Application app = await _applicationsRepository.GetActiveFullDefinition(id);
        ApplicationExportView appView = app.Export(_mapper, exportSettings);

        SignatureHelpers.VerifyApp(app, _dataHandlersService).Wait();

        FillPermittedValues(appView);

        bool isAppInNewDesign = _xlqsRepository.IsAppInNewDesign(app.Id);

        // Starts as an empty view, so when the parent is not a data source the model's
        // DataSourceViews still holds exactly one element, this empty instance.
        DataSourceExportView dataSource = new();

        List<DataSource> dataSources = [];
        List<int> exportedDataSetIds = [];

        if (app.ModelParentType == XLQModelParentType.DataSource)
        {
            // Lists data sources without an application id, unlike the master variant, and every
            // one listed also produces a link row in the return initializer.
            dataSources = await _uow.DataSources.ListForExportAsync();

            // The cast from the nullable parent id throws InvalidOperationException if
            // ModelParentId has no value, even with the null-forgiving operator.
            DataSource ds = await _uow.DataSources.GetForExportAsync((int)app.ModelParentId!);
            dataSource = ds.Export(_mapper, exportSettings);

            dataSource.DataSetViews = dataSource.DataSetViews.Where(dsw => exportedDataSetIds.Contains(dsw.Id)).ToList();

            // The handler chosen by the source's DataSourceType decides how its Parameters are
            // written into the export, so each source type formats its own parameters.
            dataSource.DataSourceParameters =
                _dataHandlersService.GetDataSourceHandler(ds.DataSourceType)
                    .GetDataSourceParameterForExport(ds.Parameters);
        }

        // Keyed by DashboardItemId; ToDictionaryAsync throws if the query returns two rows with
        // the same key. The loop below looks entries up with each field's Id.
        Dictionary<int, DashboardItemKpiDataSettingsExportView> dashboardItemKpiSettings = await _uow.DashboardItemKpiDataSettings
            .GetAggregateForExportQuery(app.Id)
            .ToDictionaryAsync(dis => dis.DashboardItemId, e => e);

        Dictionary<int, DashboardItemPivotDataSettingsExportView> dashboardItemPivotSettings = await _uow.DashboardItemPivotDataSettings
            .GetAggregateForExportQuery(app.Id)
            .ToDictionaryAsync(dis => dis.DashboardItemId, e => e);

        Dictionary<int, DashboardItemSortExportView> dashboardItemSort =
            await _uow.DashboardItemSortRepository.GetForExportAsync(app.Id);

        // Fields without a matching entry get null from GetValueOrDefault. For example, with keys
        // 5 and 9 present, a field with Id 7 ends with KpiDataSettings, PivotDataSettings and Sort
        // all null.
        foreach (DashboardItemFieldExportView field in appView.DashboardItems.SelectMany(item => item.Fields!))
        {
            field.KpiDataSettings =
                dashboardItemKpiSettings.GetValueOrDefault(field.Id);
            field.PivotDataSettings =
                dashboardItemPivotSettings.GetValueOrDefault(field.Id);
            field.Sort = dashboardItemSort.GetValueOrDefault(field.Id);
        }

        // The query stays deferred; each item's Where plus ToList below runs a separate database
        // query, so forty dashboard items mean forty round trips.
        IQueryable<ReferenceLine> referenceLines = _referenceLineRepository.GetForExportQuery(app.Id);

        foreach (DashboardItemExportView item in appView.DashboardItems)
        {
            item.ReferenceLineExportViews = referenceLines.Where(w => item.Id == w.DashboardItemId)
                .Select(s => s.Export(_mapper)).ToList();
        }

        // Totals are matched to an item through their DashboardItemDataSettings navigation rather
        // than a direct item id, again with one query per item.
        IQueryable<TotalModeDataSettings> totals = _totalModeDataSettings.GetForExportQuery(app.Id);

        foreach (DashboardItemExportView item in appView.DashboardItems)
        {
            item.TotalModeDataSettingsExportViews = totals.Where(w => w.DashboardItemDataSettings.DashboardItemId == item.Id)
                .Select(s => s.Export(_mapper)).ToList();
        }

        // The inner query of the application's dashboard item ids sits inside Where, so EF Core
        // can translate the whole filter into a single database query. Grouping happens in memory
        // after AsEnumerable, and the null-forgiving Value is reached only for rows the filter
        // kept as non-null.
        Dictionary<int, List<CustomValuesConfigExportView>> customValuesConfigByDashboardItemId = context.CustomValuesConfigs
            .Where(w => w.DashboardItemId != null &&
                        context.DashboardItem
                            .Where(di => di.ApplicationId == id)
                            .Select(di => di.Id)
                            .Contains(w.DashboardItemId.Value))
            .AsEnumerable()
            .GroupBy(e => e.DashboardItemId!.Value)
            .ToDictionary(x => x.Key,
                g => g.Select(item => item.Export(_mapper))
                    .ToList());

        // Items with no custom values config receive an empty list instead of null.
        foreach (DashboardItemExportView item in appView.DashboardItems)
        {
            item.CustomValuesConfigExportViews = customValuesConfigByDashboardItemId.GetValueOrDefault(item.Id) ??
                                                 new List<CustomValuesConfigExportView>();
        }

        // Every listed data source becomes one link row carrying this application's ExternalId.
        // For example, data sources 4, 7 and 9 yield three ApplicationDataSourceExportView rows
        // that all share the same ApplicationId.
        return new ApplicationExportModel
        {
            Application = appView,
            DataSourceViews = [dataSource],
            DataSources = dataSources.Select(ds => ds.Export(_mapper)).ToList(),
            ApplicationDataSources = dataSources.Select(ds => new ApplicationDataSourceExportView
            {
                ApplicationId = app.ExternalId,
                DataSourceId = ds.Id
            }).ToList(),
            Relationships = [],
            DataSets = [],
            DataColumns = [],
            ApplicationDataSets = [],
            ExportedByUserName = currentUserName,
            IsAppInNewDesign = isAppInNewDesign,
            ZALDETECVersion = _versioningPlanService.CurrentVersion
        };
    }

    /// <summary>
    /// Builds the fullest single-application export. It adds the parent data source, appends
    /// fields, drill states, filters, conditional displays and formats, and navigation and bookmark
    /// actions to each dashboard item, then attaches field-level and item-level settings.
    /// </summary>
    public async Task<ApplicationExportModel> CreateApplicationExportModel(int id,
        ExportSettingsEnum exportSettings,
        string currentUserName)
    {
        // Name of the variable is 'App' instead of 'Application'
        // because of conflict with namespaces in some parts of the code.
        Models.Application app = await _applicationsRepository.GetActiveFullDefinition(id);
        ApplicationExportView appView = app.Export(_mapper, exportSettings);

        SignatureHelpers.VerifyApp(app, _dataHandlersService).Wait();

        FillPermittedValues(appView);

        bool isAppInNewDesign = _xlqsRepository.IsAppInNewDesign(app.Id);


        // Both stay empty unless the model's parent is a data source; later steps filter and link
        // against them as they are.
        List<DataSource> dataSources = [];
        List<int> exportedDataSetIds = [];

        if (app.ModelParentType == XLQModelParentType.DataSource)
        {
            dataSources = await _uow.DataSources.ListForExportAsync();
            // Gathers the ids of data sets whose data source is linked to this application or its
            // master version, to filter the exported data set views below.
            exportedDataSetIds = await context.DataSet
                .Where(ds => ds.DataSource.DataSourceApplications != null &&
                             ds.DataSource.DataSourceApplications
                                 .Any(w => w.ApplicationId == app.Id || w.ApplicationId == app.MasterVersionId))
                .Select(ds => ds.Id)
                .ToListAsync();
        }

        // Runs whatever the parent type is, so ModelParentId must have a value for every call;
        // otherwise the cast throws InvalidOperationException.
        DataSource ds = await _uow.DataSources.GetForExportAsync((int)app.ModelParentId!);
        DataSourceExportView dataSource = ds.Export(_mapper, exportSettings);

        // Only data set views whose ids were gathered above are kept; with a parent that is not a
        // data source the id list is empty and none remain.
        dataSource.DataSetViews = dataSource.DataSetViews.Where(dsw => exportedDataSetIds.Contains(dsw.Id)).ToList();

        dataSource.DataSourceParameters =
            _dataHandlersService.GetDataSourceHandler(ds.DataSourceType)
                .GetDataSourceParameterForExport(ds.Parameters);

        // The set of this application's dashboard item ids is the key set for the batched lookups
        // that follow, so each lookup is a single call rather than one per item.
        HashSet<int> dashboardItemsIds = app.DashboardItems.Select(d => d.Id).ToHashSet();

        // Fields are fetched through the mediator and appended per item in the loop below;
        // AddRange keeps any fields already in the mapped view.
        List<DashboardItemField> dashboardItemsFields = await _mediator.Send(
            new GetFieldsByDashboardItemIdsQuery(dashboardItemsIds)
        );

        Dictionary<int, List<DashboardItemDrillStateExportView>> drillStates =
                await _uow.DrillStates.GetForExportAsync(dashboardItemsIds);

        foreach (DashboardItemExportView item in appView.DashboardItems)
        {
            item.Fields.AddRange(
                dashboardItemsFields.Where(x => x.DashboardItemId == item.Id).Select(x => x.Export(_mapper))
            );

            // The property pattern is false for both null and an empty dictionary, so no per-item
            // lookup is made when nothing was returned.
            if (drillStates is { Count: > 0 })
            {
                // The empty-list default means AddRange never receives null for items without
                // drill states.
                item.DrillStates.AddRange(drillStates.GetValueOrDefault(item.Id, []));
            }
        }

        Dictionary<int, DashboardItemFilterExportView> dashboardItemFilters =
            await _uow.DashboardItemFilters.GetForExportAsync(dashboardItemsIds);

        IEnumerable<DashboardItemConditionalDisplayExportView> dashboardItemConditionalDisplays =
                await _mediator.Send(new GetDashboardItemConditionalDisplaysQuery(app.Id));

        Dictionary<int, List<DashboardItemConditionalFormatExportView>> conditionalFormats =
                await _uow.DashboardItemConditionalFormats.GetExportViewsForElementsAsync(dashboardItemsIds);

        Dictionary<int, List<DashboardItemNavigationActionExportView>> navigateAction =
            await _mediator.Send(new GetDashboardItemNavigationActionsQuery(app.Id));

        Dictionary<int, List<DashboardItemBookmarkActionExportView>> bookmarkAction =
                await _mediator.Send(new GetDashboardItemBookmarkActionsQuery(app.Id));

        // This dictionary maps each item id to a single filter view, so at most one entry matches
        // per item; the Where scans every entry for each item, for example 50 items against 50
        // filters is 2,500 comparisons.
        if (dashboardItemFilters != null && dashboardItemFilters.Count > 0)
        {
            foreach (DashboardItemExportView item in appView.DashboardItems)
            {
                item.Filters.AddRange(dashboardItemFilters.Where(w => w.Key == item.Id).Select(s => s.Value));
            }
        }

        // Conditional displays arrive as a flat sequence and are matched to items through their
        // own DashboardItemId.
        if (dashboardItemConditionalDisplays != null && dashboardItemConditionalDisplays.Any())
        {
            foreach (DashboardItemExportView item in appView.DashboardItems)
            {
                item.ConditionalDisplays.AddRange(dashboardItemConditionalDisplays.Where(w => w.DashboardItemId == item.Id));
            }
        }

        if (conditionalFormats != null && conditionalFormats.Count > 0)
        {
            foreach (DashboardItemExportView item in appView.DashboardItems)
            {
                item.ConditionalFormats.AddRange(conditionalFormats.GetValueOrDefault(item.Id, []));
            }
        }

        if (navigateAction != null && navigateAction.Count > 0)
        {
            foreach (DashboardItemExportView item in appView.DashboardItems)
            {
                item.NavigationActions.AddRange(navigateAction.GetValueOrDefault(item.Id, []));
            }
        }

        if (bookmarkAction != null && bookmarkAction.Count > 0)
        {
            foreach (DashboardItemExportView item in appView.DashboardItems)
            {
                item.BookmarkActions.AddRange(bookmarkAction.GetValueOrDefault(item.Id, []));
            }
        }

        // Top-N and extra-hint views are looked up by field id below; fields without an entry end
        // with null for that property.
        Dictionary<int, DashboardItemTopNExportView> topNs =
            await _uow.DashboardItemTopNs.GetForExportAsync(dashboardItemsIds);

        Dictionary<int, DashboardItemExtraHintExportView> extraHints =
            await _uow.DashboardItemExtraHints.GetForExportAsync(app.Id);

        HashSet<int> fieldIds = dashboardItemsFields.Select(w => w.Id).ToHashSet();
        // Runs after the field-append loop, so fields added from the mediator query get their
        // top-N and extra hint too.
        foreach (DashboardItemFieldExportView field in appView.DashboardItems.SelectMany(item => item.Fields))
        {
            field.TopN = topNs.GetValueOrDefault(field.Id);
            field.ExtraHint = extraHints.GetValueOrDefault(field.Id);
        }

        // used in derived applications
        Dictionary<int, ApplicationViewSettingsExportView> appViewSettings =
                await _uow.ApplicationViewSettings.GetExportViewsForApp(app.Id);

        Dictionary<int, List<ExpressionFieldReferenceExportView>> allExpressionFieldReferences =
            await _uow.ExpressionFieldReferences.GetForExportAsync(app.Id);

        Dictionary<int, List<NestedExpressionReferencesExportView>> nestedExpression =
                await _uow.ExpressionApplicationReferences.GetForExportAsync(app.Id);

        Dictionary<int, List<UserFilterExportView>> userFilters =
            await _uow.UserFilters.GetForExportAsync(app.Id);

        Dictionary<int, List<ApplicationFilterExportView>> appFilters =
            await _uow.ApplicationFilters.GetForExportAsync(app.Id);

        Dictionary<int, List<FilterBookmarkLinkExportView>> bookmarkFilter =
                await _uow.FilterBookmarks.GetForExportAsync(app.Id);

        // Data view setting ids are taken from the values of the app view settings map and feed
        // the five view-setting lookups that follow.
        HashSet<int> dataViewSettingIds = appViewSettings.Select(e => e.Value.DataViewSettingId).ToHashSet();

        Dictionary<int, DashboardItemContainerViewSettingExportView> containerViewSettings =
                await _uow.DashboardItemContainerViewSettings.GetForExportAsync(dataViewSettingIds);
        Dictionary<int, DashboardItemGeoAnalViewSettingsExportView> geoAnalViewSettings =
                await _uow.DashboardItemGeoAnalViewSettings.GetForExportAsync(dataViewSettingIds);
        Dictionary<int, DashboardItemImageViewSettingsExportView> imageViewSettings =
                await _uow.DashboardItemImageViewSettings.GetForExportAsync(dataViewSettingIds);
        Dictionary<int, DashboardItemPivotViewSettingsExportView> pivotViewSettings =
                await _uow.DashboardItemPivotViewSettings.GetForExportAsync(dataViewSettingIds);
        Dictionary<int, DashboardItemVariableControlViewSettingsExportView> variableControlViewSettings =
                await _uow.DashboardItemVariableControlViewSettings.GetForExportAsync(dataViewSettingIds);

        Dictionary<int, DashboardItemBaseViewSettingsExportView> dashboardDataViewSettings =
        await _uow.DashboardItemViewSettings.GetForExportAsync(dashboardItemsIds);

        // Collected from the view after fields were appended, so these ids include fields that
        // came from the mediator query; moving this above the append loop would leave those fields
        // without KPI, pivot or sort settings.
        HashSet<int> dashboardItemFieldIds = appView.DashboardItems.SelectMany(o => o.Fields.Select(oo => oo.Id)).ToHashSet();

        // KPI, pivot group-by and sort settings are each fetched in one batch for all field ids
        // and then matched per field below.
        Dictionary<int, DashboardItemKpiDataSettingsExportView> dashboardItemKpiSettings = await _uow.DashboardItemKpiDataSettings
            .GetKpiDataSettingsExportView(dashboardItemFieldIds);

        Dictionary<int, DashboardItemPivotDataSettingsExportView> dashboardItemPivotSettings = await _uow.DashboardItemPivotDataSettings
            .GetGroupByForExportView(dashboardItemFieldIds);

        Dictionary<int, DashboardItemSortExportView> dashboardItemSort = await _uow.DashboardItemSortRepository.GetForExportViewAsync(dashboardItemFieldIds);

        // Each of the three properties is overwritten, becoming null when the field id is absent
        // from its dictionary.
        foreach (DashboardItemFieldExportView? field in appView.DashboardItems.SelectMany(item => item.Fields))
        {
            field.KpiDataSettings =
                dashboardItemKpiSettings.GetValueOrDefault(field.Id);
            field.PivotDataSettings =
                dashboardItemPivotSettings.GetValueOrDefault(field.Id);
            field.Sort = dashboardItemSort.GetValueOrDefault(field.Id);
        }

        // As in the aggregate export, each dashboard item runs its own reference-line query and
        // then its own totals query.
        IQueryable<ReferenceLine> referenceLines = _referenceLineRepository.GetForExportQuery(app.Id);

        foreach (DashboardItemExportView item in appView.DashboardItems)
        {
            item.ReferenceLineExportViews = referenceLines.Where(w => item.Id == w.DashboardItemId)
                .Select(s => s.Export(_mapper)).ToList();
        }

        IQueryable<TotalModeDataSettings> totals = _totalModeDataSettings.GetForExportQuery(app.Id);

        foreach (DashboardItemExportView item in appView.DashboardItems)
        {
            item.TotalModeDataSettingsExportViews = totals.Where(w => w.DashboardItemDataSettings.DashboardItemId == item.Id)
                .Select(s => s.Export(_mapper)).ToList();
        }

        // The filter uses the method's id argument for the dashboard item subquery, and items
        // without configs fall back to an empty list in the loop below.
        Dictionary<int, List<CustomValuesConfigExportView>> customValuesConfigByDashboardItemId = context.CustomValuesConfigs
            .Where(w => w.DashboardItemId != null &&
                        context.DashboardItem
                            .Where(di => di.ApplicationId == id)
                            .Select(di => di.Id)
                            .Contains(w.DashboardItemId.Value))
            .AsEnumerable()
            .GroupBy(e => e.DashboardItemId!.Value)
            .ToDictionary(x => x.Key, g => g
                .Select(item => item.Export(_mapper))
                .ToList());

        foreach (DashboardItemExportView item in appView.DashboardItems)
        {
            item.CustomValuesConfigExportViews = customValuesConfigByDashboardItemId.GetValueOrDefault(item.Id) ??
                                                 [];
        }

        // DataSourceViews holds the single exported parent data source, while DataSources and the
        // link rows come from the list filled only for a data-source parent.
        return new ApplicationExportModel
        {
            Application = appView,
            DataSourceViews = [dataSource],
            DataSources = dataSources.Select(ds => ds.Export(_mapper)).ToList(),
            ApplicationDataSources = dataSources.Select(ds => new ApplicationDataSourceExportView
            {
                ApplicationId = app.ExternalId,
                DataSourceId = ds.Id
            }).ToList(),
            Relationships = [],
            DataSets = [],
            DataColumns = [],
            ApplicationDataSets = [],
            ExportedByUserName = currentUserName,
            IsAppInNewDesign = isAppInNewDesign,
            ZALDETECVersion = _versioningPlanService.CurrentVersion
        };
    }

    /// <summary>
    /// Exports an application that depends on others. It walks each dependency, collects that
    /// dependency's data sources and data set views, keeps one view per data source id, and records
    /// a link from every dependency external id to each source it brought. Application-level
    /// settings are then chosen by translating the view's external id back to an internal id.
    /// </summary>
    public async Task<ApplicationExportModel> CreateReferenceAppExportModel(int id,
        ExportSettingsEnum exportSettings,
        string currentUserName)
    {
        Models.Application app = await _applicationsRepository.GetActiveFullDefinition(id);
        ApplicationExportView appView = app.Export(_mapper, exportSettings);

        SignatureHelpers.VerifyApp(app, _dataHandlersService).Wait();

        FillPermittedValues(appView);

        bool isAppInNewDesign = _xlqsRepository.IsAppInNewDesign(app.Id);

        List<DataSourceExportView> dataSourceViews = [];
        List<DataSource> dataSources = [];
        List<ApplicationDataSourceExportView> applicationDataSources = [];

        // One batched call maps every dependency's internal id to its external id; ids missing
        // from the map later give the type's default through GetValueOrDefault instead of
        // throwing.
        Dictionary<int, Guid> internalToExternalAppIdMap =
            await _uow.Applications.GetExternalIdsAsync(app.GetDependenciesIds());
        foreach (ApplicationSignatureDto ancestor in app.GetDependencies())
        {
            // A dependency contributes its own id and, when set, its master version id. For
            // example, an ancestor 12 with MasterVersionId 8 queries with [12, 8].
            List<int> xlqAncestorsInternalIds = new() { ancestor.IdAsInternal };

            if (ancestor.MasterVersionId != null)
            {
                xlqAncestorsInternalIds.Add((int)ancestor.MasterVersionId);
            }

            List<Guid> xlqAncestorsExternalIds = xlqAncestorsInternalIds.Select(x => internalToExternalAppIdMap.GetValueOrDefault(x)).ToList();

            // The data set ids for both of those ids decide which data set views survive on each
            // data source exported for this ancestor.
            List<int> exportedDataSetIds =
                    await _uow.ApplicationDataSets.GetIdsForAppIds(xlqAncestorsInternalIds);

            List<DataSource>? dataSource =
                    await _uow.DataSources.GetDataSourcesForApp(xlqAncestorsInternalIds);

            // With a data-source parent, each ancestor's sources are narrowed to the DataSourceId
            // of the first parent that has one. That lookup depends only on app.Id, so it gives
            // the same result on every pass, and when it has no DataSourceId each ancestor is
            // skipped with no views or link rows added.
            if (app.ModelParentType == XLQModelParentType.DataSource && app.ModelParentId != null)
            {
                ApplicationSignatureDto? ancestorWithDataSource = app.GetFirstParentWithDataSourceId(app.Id);
                if (ancestorWithDataSource is not {  DataSourceId: not null })
                {
                    continue;
                }

                dataSource = dataSource
                    .Where(ds => ds.Id == ancestorWithDataSource.DataSourceId)
                    .ToList();
            }

            foreach (DataSource? ds in dataSource)
            {
                DataSourceExportView dataSourceExport = ds.Export(_mapper, exportSettings);

                dataSourceExport.DataSetViews = dataSourceExport.DataSetViews.Where(dsw =>
                    exportedDataSetIds.Contains(dsw.Id)).ToList();

                // The handler for each source's DataSourceType formats its Parameters for export,
                // as in the single-application variants.
                dataSourceExport.DataSourceParameters =
                    _dataHandlersService.GetDataSourceHandler(ds.DataSourceType)
                        .GetDataSourceParameterForExport(ds.Parameters);

                // The first ancestor to bring a given data source wins: its view, filtered with
                // that ancestor's data set ids, is kept, and later copies are dropped.
                if (!dataSourceViews.Exists(dsw => dsw.Id == ds.Id))
                {
                    dataSources.Add(ds);
                    dataSourceViews.Add(dataSourceExport);
                }

                // Link rows are added for every source on every pass, even when its view was
                // deduplicated. For example, ancestors A (with master M) and B both bringing
                // source 3 give one view and three links: A to 3, M to 3 and B to 3.
                foreach (Guid xlqAncestorsExternalId in xlqAncestorsExternalIds)
                {
                    applicationDataSources.Add(new ApplicationDataSourceExportView
                    {
                        ApplicationId = xlqAncestorsExternalId,
                        DataSourceId = ds.Id
                    });
                }
            }
        }

        // From here the per-item steps match the single-application export, except that every
        // per-item collection is attached in one loop.
        HashSet<int> dashboardItemsIds = app.DashboardItems.Select(d => d.Id).ToHashSet();

        List<DashboardItemField> dashboardItemsFields = await _mediator.Send(
            new GetFieldsByDashboardItemIdsQuery(dashboardItemsIds)
        );

        Dictionary<int, List<DashboardItemDrillStateExportView>> drillStates =
            await _uow.DrillStates.GetForExportAsync(dashboardItemsIds);

        Dictionary<int, List<DashboardItemFilterExportView>> dashboardItemFilters =
            await _uow.DashboardItemFilters.GetForExportAsync(dashboardItemsIds);

        Dictionary<int, List<DashboardItemConditionalDisplayExportView>> conditionalDisplays =
            await _mediator.Send(new GetDashboardItemConditionalDisplaysQuery(app.Id));

        Dictionary<int, List<DashboardItemConditionalFormatExportView>> conditionalFormats =
                await _uow.DashboardItemConditionalFormats.GetExportViewsForElementsAsync(dashboardItemsIds);

        Dictionary<int, List<DashboardItemNavigationActionExportView>> navigateAction =
        await _mediator.Send(new GetDashboardItemNavigationActionsQuery(app.Id));

        Dictionary<int, List<DashboardItemBookmarkActionExportView>> bookmarkAction =
        await _mediator.Send(new GetDashboardItemBookmarkActionsQuery(app.Id));

        // Each optional collection is appended only when its dictionary is non-null and non-empty,
        // with the target-typed new() giving an empty list for items that have no entry.
        foreach (DashboardItemExportView item in appView.DashboardItems)
        {
            item.Fields.AddRange(
                    dashboardItemsFields.Where(x => x.DashboardItemId == item.Id)
                    .Select(x => x.Export(_mapper)).ToList()
            );

            if (drillStates is { Count: > 0 })
            {
                item.DrillStates.AddRange(drillStates.GetValueOrDefault(item.Id, []));
            }

            if (dashboardItemFilters != null && dashboardItemFilters.Count > 0)
            {
                item.Filters.AddRange(dashboardItemFilters.GetValueOrDefault(item.Id, new()));
            }

            if (conditionalDisplays != null && conditionalDisplays.Count > 0)
            {
                item.ConditionalDisplays.AddRange(conditionalDisplays.GetValueOrDefault(item.Id, new()));
            }

            if (conditionalFormats != null && conditionalFormats.Count > 0)
            {
                item.ConditionalFormats.AddRange(conditionalFormats.GetValueOrDefault(item.Id, new()));
            }

            if (navigateAction != null && navigateAction.Count > 0)
            {
                item.NavigationActions.AddRange(navigateAction.GetValueOrDefault(item.Id, new()));
            }

            if (bookmarkAction != null && bookmarkAction.Count > 0)
            {
                item.BookmarkActions.AddRange(bookmarkAction.GetValueOrDefault(item.Id, new()));
            }
        }

        HashSet<int> fieldIds = dashboardItemsFields.Select(w => w.Id).ToHashSet();

        Dictionary<int, DashboardItemTopNExportView> topNs =
                await _uow.DashboardItemTopNs.GetForExportAsync(dashboardItemsIds);

        Dictionary<int, DashboardItemExtraHintExportView> extraHints =
                await _uow.DashboardItemExtraHints.GetForExportAsync(app.Id);

        foreach (DashboardItemFieldExportView field in appView.DashboardItems.SelectMany(item => item.Fields))
        {
            field.TopN = topNs.GetValueOrDefault(field.Id);
            field.ExtraHint = extraHints.GetValueOrDefault(field.Id);
        }

        // used in derived applications
        Dictionary<int, ApplicationViewSettingsExportView> appViewSettings =
        await _uow.ApplicationViewSettings.GetExportViewsForApp(app.Id);

        // Maps the dependencies' external ids back to internal ids so the app-level dictionaries,
        // keyed by internal id, can be read for this view.
        Dictionary<Guid, int> externalToInternalAppIdMap =
            await _uow.Applications.GetInternalIdsAsync(app.GetDependenciesExternalIds());

        Dictionary<int, List<ExpressionFieldReferenceExportView>> allExpressionFieldReferences =
            await _uow.ExpressionFieldReferences.GetForExportAsync(app.Id);

        Dictionary<int, List<NestedExpressionReferencesExportView>> nestedExpression =
        await _uow.ExpressionApplicationReferences.GetForExportAsync(app.Id);

        // The indexer throws KeyNotFoundException unless the view's own external id is among the
        // dependency external ids; the value found then selects this application's view settings.
        appView.ViewSettings = appViewSettings.GetValueOrDefault(externalToInternalAppIdMap[appView.Id]);
        appView.ExpressionFieldReferences =
            allExpressionFieldReferences.GetValueOrDefault(externalToInternalAppIdMap[appView.Id], new());
        appView.NestedExpressionReferences =
            nestedExpression.GetValueOrDefault(externalToInternalAppIdMap[appView.Id], new());

        Dictionary<int, List<UserFilterExportView>> userFilters =
        await _uow.UserFilters.GetForExportAsync(app.Id);

        // Appended rather than assigned, so user filters already on the mapped view stay, and the
        // same holds for application filters below.
        appView.UserFilters.AddRange(userFilters.GetValueOrDefault(externalToInternalAppIdMap[appView.Id], new()));

        Dictionary<int, List<ApplicationFilterExportView>> appFilters =
        await _uow.ApplicationFilters.GetForExportAsync(app.Id);

        appView.ApplicationFilters.AddRange(appFilters.GetValueOrDefault(externalToInternalAppIdMap[appView.Id], new()));

        Dictionary<int, List<FilterBookmarkLinkExportView>> bookmarkFilter =
        await _uow.FilterBookmarks.GetForExportAsync(app.Id);

        // Data view setting ids come from the settings map for all application ids it returned,
        // not only from the entry chosen above.
        HashSet<int> dataViewSettingIds = appViewSettings.Select(e => e.Value.DataViewSettingId).ToHashSet();

        Dictionary<int, DashboardItemContainerViewSettingExportView> containerViewSettings =
        await _uow.DashboardItemContainerViewSettings.GetForExportAsync(dataViewSettingIds);
        Dictionary<int, DashboardItemGeoAnalViewSettingsExportView> geoAnalViewSettings =
        await _uow.DashboardItemGeoAnalViewSettings.GetForExportAsync(dataViewSettingIds);
        Dictionary<int, DashboardItemImageViewSettingsExportView> imageViewSettings =
        await _uow.DashboardItemImageViewSettings.GetForExportAsync(dataViewSettingIds);
        Dictionary<int, DashboardItemPivotViewSettingsExportView> pivotViewSettings =
        await _uow.DashboardItemPivotViewSettings.GetForExportAsync(dataViewSettingIds);
        Dictionary<int, DashboardItemVariableControlViewSettingsExportView> variableControlViewSettings =
        await _uow.DashboardItemVariableControlViewSettings.GetForExportAsync(dataViewSettingIds);

        Dictionary<int, DashboardItemBaseViewSettingsExportView> dashboardDataViewSettings =
        await _uow.DashboardItemViewSettings.GetForExportAsync(dashboardItemsIds);

        // Must follow the field-append loop so appended fields are included when KPI, pivot and
        // sort settings are matched.
        HashSet<int> dashboardItemFieldIds = appView.DashboardItems.SelectMany(o => o.Fields.Select(oo => oo.Id)).ToHashSet();

        Dictionary<int, DashboardItemKpiDataSettingsExportView> dashboardItemKpiSettings = await _uow.DashboardItemKpiDataSettings
            .GetKpiDataSettingsExportView(dashboardItemFieldIds);

        Dictionary<int, DashboardItemPivotDataSettingsExportView> dashboardItemPivotSettings = await _uow.DashboardItemPivotDataSettings
            .GetGroupByForExportView(dashboardItemFieldIds);

        Dictionary<int, DashboardItemSortExportView> dashboardItemSort = await _uow.DashboardItemSortRepository.GetForExportViewAsync(dashboardItemFieldIds);

        foreach (DashboardItemFieldExportView? field in appView.DashboardItems.SelectMany(item => item.Fields))
        {
            field.KpiDataSettings =
                dashboardItemKpiSettings.GetValueOrDefault(field.Id);
            field.PivotDataSettings =
                dashboardItemPivotSettings.GetValueOrDefault(field.Id);
            field.Sort = dashboardItemSort.GetValueOrDefault(field.Id);
        }

        // Reference lines and then totals are fetched per dashboard item with one query each, as
        // in the other variants.
        IQueryable<ReferenceLine> referenceLines = _referenceLineRepository.GetForExportQuery(app.Id);

        foreach (DashboardItemExportView item in appView.DashboardItems)
        {
            item.ReferenceLineExportViews = referenceLines.Where(w => item.Id == w.DashboardItemId)
                .Select(s => s.Export(_mapper)).ToList();
        }

        IQueryable<TotalModeDataSettings> totals = _totalModeDataSettings.GetForExportQuery(app.Id);

        foreach (DashboardItemExportView item in appView.DashboardItems)
        {
            item.TotalModeDataSettingsExportViews = totals.Where(w => w.DashboardItemDataSettings.DashboardItemId == item.Id)
                .Select(s => s.Export(_mapper)).ToList();
        }

        // DataSources holds the deduplicated entities, DataSourceViews their filtered views and
        // ApplicationDataSources every link row gathered across ancestors, duplicates included.
        return new ApplicationExportModel
        {
            Application = appView,
            DataSources = dataSources.Select(ds => ds.Export(_mapper)).ToList(),
            DataSourceViews = dataSourceViews,
            ApplicationDataSources = applicationDataSources,
            Relationships = [],
            DataSets = [],
            DataColumns = [],
            ApplicationDataSets = [],
            ExportedByUserName = currentUserName,
            IsAppInNewDesign = isAppInNewDesign,
            ZALDETECVersion = _versioningPlanService.CurrentVersion
        };
    }
}
