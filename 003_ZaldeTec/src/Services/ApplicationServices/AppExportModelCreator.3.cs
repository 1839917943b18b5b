/*
 * Turns the application in the authorizer's current scope into a single ApplicationExportModel
 * graph. Create loads that application with a wide eager-load graph. It then builds a series of
 * lookup dictionaries keyed by int ids, covering per-item settings, filters, expression references
 * and view settings. One object initializer copies entity values into export views and hands those
 * lookups to LookupDashboardItems for each dashboard item view. The private helpers below build
 * the dictionaries by grouping entities on an application or data set id, and
 * AppendDashboardItemFieldsExportView fills one item view from such dictionaries. Advanced-filter
 * endpoints are linked on the model's AdvancedFilters object only after the model exists, so that
 * step must stay after construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Data;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Database.Entities.DataConfigs.GeoCustomRegions;
using ZaldeTec.Database.Entities.DataConfigs.NetInfo;
using ZaldeTec.Database.Entities.DataConfigsAdditional;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ReferenceLines;
using ZaldeTec.Services.Interfaces.ApplicationServices;
using ZaldeTec.Services.Interfaces.DataServices;
using ZaldeTec.Services.Controllers.Admin.Common;
using ZaldeTec.Core;
using ZaldeTec.Core.Interfaces.Admin;
using ZaldeTec.Database.Entities.Dashboards;
using ZaldeTec.Database.Entities.Dashboards.Maps;
using ZaldeTec.Database.Entities.DataConfigs.DerivationRuleProvider.CustomDerivableFieldView;
using ZaldeTec.Database.Entities.DataConfigs.DerivationRuleProvider.CustomDerivationRuleProvider;
using ZaldeTec.Database.Entities.DataConfigs.DerivationRuleProvider.CustomDerivationRuleProvider.CustomDerivationRuleExecutors;
using ZaldeTec.Database.Entities.DataConfigs.FilterOptions;
using ZaldeTec.Database.Entities.DataConfigs.Layouting;
using ZaldeTec.Database.Entities.DataConfigs.UserAccess;
using ZaldeTec.Database.Entities.DataConfigsAdditional.CustomProperties;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ExternalReferences;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ReferenceLines.ReferenceLineDataSettingsModeApproach;
using ZaldeTec.Database.Integrity;
using ZaldeTec.Database.Types;
using ZaldeTec.DomainDrivenModel.Exceptions.Permissions;
using ZaldeTec.Services.Controllers.DataModel;
using ZaldeTec.Utilities.Collections;
using ZaldeTec.Utilities.CrossPlatform;
using ZaldeTec.Utilities.Data;
using ZaldeTec.Utilities.Extensions;
using ZaldeTec.Utilities.TimeFreezing;
using ZaldeTec.Utilities.TimeFreezing.Date;
using ZaldeTec.Utilities.TimeFreezing.DateTime;
using ZaldeTec.ViewModels.Admin.Common.AdvancedFilterSettings;
using ZaldeTec.ViewModels.Application.AppExportModels;
using ZaldeTec.ViewModels.DataConfigs.Fields;
using ZaldeTec.ViewModels.Licensing;

namespace ZaldeTec.Services.ApplicationServices
{
    public sealed partial class AppExportModelCreator : IAppExportModelCreator
    {
        #region Methods

        /// <summary>
        /// Holds KPI data settings for export: a list of sort ids beside a map from an int key to
        /// that key's list of KPI data-settings views. Both values are kept exactly as handed in
        /// and remain settable afterwards. The holder neither copies nor validates them, so callers
        /// share the same list and dictionary instances with it.
        /// </summary>
        private sealed class KpiSettingsForExportResult
        {
            /// <summary>
            /// Takes both parts at once so a result is never half-built by this constructor. A null
            /// argument is stored as null because nothing here checks it.
            /// </summary>
            public KpiSettingsForExportResult(List<int> sortIds,
                Dictionary<int, List<DashboardItemKpiDataSettingsExportView>> dataSettings)
            {
                // Plain reference assignment: later changes a caller makes to the passed list show
                // through this property.
                SortIds = sortIds;
                // Same for the dictionary: later changes to the passed map are visible through
                // DataSettings.
                DataSettings = dataSettings;
            }

            /// <summary>
            /// Sort ids travelling with the KPI settings. Their order is whatever the producer put
            /// in the list.
            /// </summary>
            public List<int> SortIds { get; set; }
            /// <summary>
            /// One list per int key, so several KPI data-settings views can share a key. A missing
            /// key is just absent from the map.
            /// </summary>
            public Dictionary<int, List<DashboardItemKpiDataSettingsExportView>> DataSettings { get; set; }
        }

        /// <summary>
        /// Same shape as the KPI holder, but for pivot data settings: a sort-id list plus a per-key
        /// list of pivot data-settings views, stored as passed without copying or checks.
        /// </summary>
        private sealed class PivotSettingsForExportResult
        {
            /// <summary>
            /// Both parts are required together. Null is accepted and kept, as nothing validates
            /// the arguments.
            /// </summary>
            public PivotSettingsForExportResult(List<int> sortIds,
                Dictionary<int, List<DashboardItemPivotDataSettingsExportView>> dataSettings)
            {
                // Stores the caller's list instance itself.
                SortIds = sortIds;
                // Stores the caller's dictionary instance itself.
                DataSettings = dataSettings;
            }

            /// <summary>
            /// Sort ids that belong with the pivot settings, in the order supplied.
            /// </summary>
            public List<int> SortIds { get; set; }
            /// <summary>
            /// Each int key can own several pivot data-settings views, hence the list value.
            /// </summary>
            public Dictionary<int, List<DashboardItemPivotDataSettingsExportView>> DataSettings { get; set; }
        }

        /// <summary>
        /// Heat-map variant of the two holders above. Unlike KPI and pivot, each int key maps to
        /// one heat-map data-settings view rather than a list, so at most one setting is held per
        /// key.
        /// </summary>
        private sealed class HeatMapSettingsForExportResult
        {
            /// <summary>
            /// Stores the sort ids and the per-key map as given; null is not rejected.
            /// </summary>
            public HeatMapSettingsForExportResult(List<int> sortIds,
                Dictionary<int, DashboardItemHeatMapDataSettingsExportView> dataSettings)
            {
                // Reference assignment, no copy of the list.
                SortIds = sortIds;
                // Reference assignment, no copy of the dictionary.
                DataSettings = dataSettings;
            }

            /// <summary>
            /// Sort ids carried with the heat-map settings.
            /// </summary>
            public List<int> SortIds { get; set; }
            /// <summary>
            /// A single view per key: adding a second setting for the same key would need to
            /// replace the first.
            /// </summary>
            public Dictionary<int, DashboardItemHeatMapDataSettingsExportView> DataSettings { get; set; }
        }

        /// <summary>
        /// Creates the application export model.
        /// </summary>
        /// <returns>The application export model.</returns>
        public ApplicationExportModel Create()
        {
            // The application id is read as a nullable value from the authorizer's application
            // scope. Everything that follows is built for this one application.
            var applicationId = this.authorizer.ApplicationScope.SafeGet(x => x.ApplicationId);
            // With no scoped application there is nothing to export. The method therefore stops
            // before any query runs instead of returning a partially filled model.
            if (applicationId == null)
            {
                // The message names the missing scope, so the caller can tell this failure apart
                // from a failure to load the application itself.
                throw new InvalidOperationException("Unable to create export model. " +
                    "Source application not present in authorizer's application scope.");
            }

            // Loads the application through the application service, and the lambda shapes the
            // query. The Include chains eager-load the navigation paths that the code below walks
            // in memory. These are the dashboard item views with their fields, measure
            // expressions, drill states, filters, conditional displays and formats (including each
            // format's Next), and navigation, bookmark and sort actions. They also cover data sets
            // with fields, alternative identifiers and controlled invoker groups and roles. The
            // application's filters, custom properties, access policies, viewer settings, role
            // settings, owned groups, bookmark links and user filter settings are loaded too.
            var application = this.appService.GetAdvanced(applicationId.Value,
                q =>
                {
                    // The Include paths use Select to reach into collections. IgnoreQueryFilters
                    // at the end switches off the context's global query filters for this load, so
                    // rows those filters would normally hide become part of the exported graph
                    // too.
                    return q.Include(x =>
                        x.DashboardViews.Select(y =>
                            y.ItemViews.Select(z => z.DashboardItemFields.Select(it => it.DashboardItemMeasure.Expression))))
                        .Include(x =>
                            x.DashboardViews.Select(y => y.ItemViews.Select(dvi => dvi.DrillStates)))
                        .Include(x =>
                            x.DashboardViews.Select(y => y.ItemViews.Select(dvi => dvi.Filters)))
                        .Include(x =>
                            x.DashboardViews.Select(y => y.ItemViews.Select(dvi => dvi.ConditionalDisplays)))
                        .Include(x =>
                            x.DashboardViews.Select(y => y.ItemViews.Select(dvi => dvi.ConditionalFormats.Select(cf => cf.Next))))
                        .Include(x =>
                            x.DashboardViews.Select(y => y.ItemViews.Select(dvi => dvi.NavigationActions)))
                        .Include(x =>
                            x.DashboardViews.Select(y => y.ItemViews.Select(dvi => dvi.BookmarkActions)))
                        .Include(x =>
                            x.DashboardViews.Select(y => y.ItemViews.Select(dvi => dvi.SortActions)))
                        .Include(x =>
                            x.DataSources.Select(y => y.DataSets.Select(z => z.Fields)))
                        .Include(x =>
                            x.DataSources.Select(y => y.DataSets.Select(z => z.AlternativeDataSetIdentifiers)))
                        .Include(x =>
                            x.DataSources.Select(y => y.DataSets.Select(z => z.ControlledInvokerGroups.Select(w => w.Group))))
                        .Include(x =>
                            x.DataSources.Select(y => y.DataSets.Select(z => z.ControlledInvokerRoles.Select(w => w.Role))))
                        .Include(x => x.Filters)
                        .Include(x => x.CustomProperties)
                        .Include(s => s.PathValidatorConfigExceptions)
                        .Include(s => s.AccessPolicySettings)
                        .Include(x => x.UserFilters.Select(uf => uf.AdvancedFilterSettings))
                        .Include(s => s.FilterBookmarkLinks.Select(z => z.Filter))
                        .Include(x => x.ViewerSettings)
                        .Include(s => s.ApplicationUserLockoutSetting)
                        .Include(s => s.OwnedGroups)
                        .Include(s => s.ApplicationRoleSettings.Select(y => y.Role))
                        .Include(s => s.ApplicationRoleSettings.Select(y => y.Range))
                        .Include(s => s.ApplicationRoleSettings.Select(y => y.ViewerSettings))
                        .Include(s => s.UserFilterSettings)
                        .IgnoreQueryFilters();
                });

            #region Dashboard items items

            // Set of every dashboard item view id in the application. It narrows the sort-field
            // and reference-line lookups and decides which links are exported. An outbound link is
            // kept when both its source selector and DOM selector are empty, or when its source
            // selector parses to one of these ids. For example, "42" is kept only if item 42
            // exists, while an empty selector with a non-empty DOM selector is dropped. LinksData
            // keeps links whose own Id is in this set.
            var dashboardItemsIds = application.DashboardViews.SelectMany(x => x.ItemViews)
                .Select(y => y.Id).ToHashSet();
            // Flat list of all item fields across all dashboards.
            // AppendDashboardItemFieldsExportView filters it per item by DashboardItemViewId, and
            // it also feeds the data-view id set, both field id sets and LookupDashboardItems.
            var dashboardItemsFields = application.DashboardViews.SelectMany(x => x.ItemViews)
                .SelectMany(x => x.DashboardItemFields)
                .ToList();
            // Each selector names one per-item collection, and
            // GetCollectionForDomainDataSettingsExport turns it into export data for this
            // application. The six results built this way are computed once and passed unchanged
            // into LookupDashboardItems for every dashboard item view.
            var drillStates = GetCollectionForDomainDataSettingsExport(application, q => q.DashboardItemDrillStates);
            var dashboardItemFilters =
                GetCollectionForDomainDataSettingsExport(application, q => q.DashboardItemDashboardItemFilters);
            // Conditional displays and, next, conditional formats follow the same pattern. The
            // formats' Next chain was eager-loaded in the query above.
            var conditionalDisplays =
                GetCollectionForDomainDataSettingsExport(application, q => q.DashboardItemConditionalDisplays);
            var conditionalFormats =
                GetCollectionForDomainDataSettingsExport(application, q => q.DashboardItemConditionalFormats);
            // Navigation actions and the bookmark actions below, passed on under the names
            // navigateAction and bookamrkAction.
            var navigateAction =
                GetCollectionForDomainDataSettingsExport(application, q => q.DashboardItemNavigationActions);
            var bookamrkAction =
                GetCollectionForDomainDataSettingsExport(application, q => q.DashboardItemBookmarkActions);
            // Id set over the same field list. An equal set is built again as
            // dashboardItemFieldIds further down, and the two are passed to LookupDashboardItems
            // as separate arguments.
            var fieldIds = dashboardItemsFields.Select(x => x.Id).ToHashSet();

            // Top-N settings for the whole application, computed once here rather than per item.
            var topNs = GetDomainDataSettingsTopNExport(application);
            // Extra-hint settings, likewise computed once per export and handed to every
            // LookupDashboardItems call.
            var extraHints = GetDomainDataSettingsExtraHintExport(application);

            #region Parent dashboard items

            // Collects the distinct target field ids of parent fields that belong to visible items
            // of this application. Each parent field must also have both a pre-nest field and a
            // target field set, and items marked not visible contribute nothing. The
            // null-forgiving read of TargetFieldId relies on the not-null test in the same filter.
            // ToArray runs the query once here, and the result reaches LookupDashboardItems as
            // childIds.
            var childIds = CpuQuery.For(this.qService.Customize())
                .Where(x => x.DashboardItemView.DashboardView.ApplicationId == application.Id &&
                    x.DashboardItemView.Visible &&
                    x.ParentField.PreNestFieldId != null &&
                    x.ParentField.TargetFieldId != null)
                .Select(x => x.ParentField.TargetFieldId!.Value)
                .Distinct()
                .ToArray();

            #endregion

            // Local function shared by the application-level view settings and every dashboard
            // export view. It loads one view setting by id through the view-setting service and
            // converts it with CreateApplicationViewSettingExport, passing false as the second
            // argument. Nothing is cached, so each call loads and converts again. That includes
            // repeated calls for a setting used by several dashboards.
            ApplicationViewSettingsExportView GetApplicationViewSettingExportView(int viewSettingsId)
            {
                // Fetched by id each time, so the result reflects the stored setting at call time.
                var viewSetting = this.appViewSettingService.GetAdvanced(viewSettingsId);
                // Conversion always uses the false variant of the second argument for both
                // callers.
                return CreateApplicationViewSettingExport(viewSetting, false);
            }

            // Application-level view settings. The query loads this application again with its
            // view settings and filters them through ToInternalViewQuery with the authorizer and
            // the current deviceType. Each remaining id is converted with the local function
            // above. ToDictionary keys the result by the export view Id and throws if two
            // converted views share an id.
            var appViewSettings = this.appService.GetAllAdvanced(q =>
                q.Include(u => u.ApplicationViewSettings)
                .Where(x => x.Id == application.Id))
                .SelectMany(x => x.ToInternalViewQuery<ZaldeTec.Database.Entities.ApplicationViewSetting>(authorizer, deviceType))
                .Select(x => x.Id)
                .Select(GetApplicationViewSettingExportView)
                .ToDictionary(x => x.Id);

            #endregion

            // Indexed by a data set external reference's ApplicationId to obtain the
            // ApplicationExternalId written into that reference's export view. It is built from a
            // read-only query.
            var externalToInternalAppIdMap = this.domainExportApp.GenerateApplicationExternalToInternalMapping(this.qService.ReadOnly());
            // Field references of every expression linked to this application, keyed by expression
            // id (see LookupAllExpressionFieldReferences).
            var allExpressionFieldReferences = LookupAllExpressionFieldReferences(application.Id);
            // Nested references reachable from each application data set's filter expression,
            // keyed by that data set's id.
            var nestedExpressions = LookupNestedExpressionFieldReferences(application.ApplicationDataSources.SelectMany(x => x.ApplicationDataSets));
            // User filters keyed by the application id of their internal filter, with 0 for rows
            // that have no internal filter.
            var userFilters = GetUserFilters(application.Id);
            // App filters keyed by each filter's own ApplicationId.
            var appFilters = GetAppFilters(application);
            // Bookmark links keyed by the ApplicationId of the filter each link points at.
            var bookmarkFilter = GetBookmarkFilter(application);

            // Ids of the view settings used by fields that are data views. Fields flagged as a
            // data view but without a setting id are skipped, which is why the value can be read
            // without a further null test.
            var dataViewSettingIds = dashboardItemsFields
                .Where(x => x.IsDataView && x.DataViewSettingId != null)
                .Select(x => x.DataViewSettingId!.Value).ToHashSet();

            // Six view-setting lookups built with the same helper. They differ only in which
            // specific view-setting navigation the query includes: org chart, geo, image, pivot,
            // variable control or button. Each result is passed to LookupDashboardItems as its own
            // argument.
            var containerViewSettings = GetDomainDataSettingsViewSettingsExport(application,
                x => x.Include(t => t.OrgChartViewSetting));
            // Geo variant, including GeoAnalViewSetting.
            var geoAnalViewSettings = GetDomainDataSettingsViewSettingsExport(application, 
                x => x.Include(t => t.GeoAnalViewSetting));
            var imageViewSettings = GetDomainDataSettingsViewSettingsExport(application,
                x => x.Include(t => t.ImageViewSetting));
            // Pivot variant. It is separate from the pivot data settings gathered further below.
            var pivotViewSettings = GetDomainDataSettingsViewSettingsExport(application,
                x => x.Include(t => t.PivotViewSetting));
            var variableControlViewSettings = GetDomainDataSettingsViewSettingsExport(application, 
                x => x.Include(t => t.VariableControlViewSetting));
            // Button variant, the last of the six.
            var buttonViewSettings = GetDomainDataSettingsViewSettingsExport(application,
                x => x.Include(t => t.ButtonViewSetting));


            // Data-view settings for the application's dashboard items, passed on as
            // dashboardDataViewSettings.
            var dashboardDataViewSettings = GetDmainDataSettingsExport(application);
            var dashboardItemFieldIds = dashboardItemsFields.Select(x => x.Id).ToHashSet();
            // Sort field ids to leave out. They are computed before the KPI, pivot and heat-map
            // lookups because each of those takes this set as input together with the item field
            // ids.
            var excludedSortIds = LookupExcludedSortFieldIds(dashboardItemsIds, dashboardItemFieldIds);
            // The KPI, pivot and heat-map settings are built from the same three inputs, so their
            // sort handling stays consistent across item kinds.
            var dashboardItemKpiSettings = LookupDashboardItemKpiSettings(application, dashboardItemFieldIds, excludedSortIds);
            var dashboardItemPivotSettings = LookupDashboardItemPivotSettings(application, dashboardItemFieldIds, excludedSortIds);
            var dashboardItemHeatMapSettings = LookupDashboardItemHeatMapSettings(application, dashboardItemFieldIds, excludedSortIds);
            // Sort actions for the whole application.
            var dashboardItemSorts = GetDomainDataSettingsSortActionsExport(application);

            // Reference lines limited to the item and field ids gathered above.
            var referenceLines = LookupReferenceLines(dashboardItemsIds, dashboardItemFieldIds);
            // Totals for the application.
            var totals = LookupTotals(application);

            // Custom value configurations keyed by dashboard item id.
            var customValuesConfigByDashboardItemId =
                LookupCustomValuesConfigByDashboardItemByDashboardItemId(application);

            // Starts as every item view of every dashboard and stays a deferred sequence unless
            // the exclusion below replaces it. Each element later becomes one DashboardExportView,
            // which carries the item's view name, sizes, template items and its own view-settings
            // export.
            var allDashboardsExceptResolved = application.DashboardViews.SelectMany(x => x.ItemViews);
            // With ExcludeResolvedDashboardReferences switched on in the export settings, items
            // that point at a dashboard belonging to an application gaManager does not return for
            // this device type are removed from the export.
            if (this.exportSettings.ExcludeResolvedDashboardReferences)
            {
                // Distinct target id strings of gallery items only. Other item types contribute no
                // targets to look up.
                var allAppliedDashboardIds = allDashboardsExceptResolved
                    .Where(x => x.Type == DashboardItemType.Gallery)
                    .Select(x => x.TargetIdStringValue)
                    .Distinct()
                    .ToList();
                
                // Fetches only the id and application id of the targeted dashboards. It then
                // groups them in memory by the same string form that TargetIdStringValue uses, so
                // each item can find its target by string key.
                var dashboardViewsByIds = this.qDashboard.ToQ()
                    .Where(dv => allAppliedDashboardIds.Contains(dv.Id.ToObjectStorageId()))
                    .Select(dv => new { dv.Id, dv.ApplicationId })
                    .ToList()
                    .ToLookup(dv => dv.Id.ToObjectStorageId());

                // Ids of the applications gaManager returns for the current device type. They form
                // the allow-list for targets.
                var allowedApplicationIds = this.gaManager.GetApplications(deviceType)
                    .Select(x => x.Id)
                    .ToList();

                // ToList materializes the filtered items, so the lookup check runs once here
                // instead of each time the sequence is enumerated later.
                allDashboardsExceptResolved = allDashboardsExceptResolved
                    .Where(x =>
                    {
                        // An ILookup returns an empty sequence for an unknown key. An item whose
                        // target was not found therefore gets a null application id and is kept,
                        // and that includes any non-gallery item whose target id is not among the
                        // gallery targets. For example, a gallery item targeting a dashboard of
                        // application 7 is kept only if 7 is in allowedApplicationIds.
                        var targetApplicationId = dashboardViewsByIds[x.TargetIdStringValue].FirstOrDefault()?.ApplicationId;
                        return targetApplicationId == null || allowedApplicationIds.Contains(targetApplicationId.Value);
                    })
                    .ToList();
            }
            
            // Ids of all data sets in the application's data sources. A query data set is listed
            // in DataSetRelationships only when both its own id and its related query id are in
            // this list.
            var exportedDataSetIds = application.DataSources.SelectMany(x => x.DataSets).Select(x => x.Id).ToList();

            // Builds the whole model in one initializer. ApplicationView mirrors the application's
            // settings and children. DataSources regroups the included application data sets per
            // data source. DataSets lists each non-query data set whose resource owner has no
            // domain data sets and which ControlledHelper does not mark as inaccessible to the
            // current admin, and leaves out fields that have controlled invokers. ViewerSettings
            // uses SingleOrDefault, so it is null when there are none and throws when there is
            // more than one. ExportTime is the local current time.
            var exportView = new ApplicationExportModel()
            {
                FighterApplicationId = this.imService.IntegrityData().FighterApplicationId,
                ExportSettings = this.exportSettings,
                ApplicationView = new ApplicationExportView()
                {
                    Id = application.Id,
                    BackgroundCompression = application.BackgroundCompression,
                    RemoteExportBackgroundCompression = application.RemoteExportBackgroundCompression,
                    DataModelExternalReferences = application.DataModelExternalReferences
                        .Select(x => new DataModelExternalReferenceExportView()
                        {
                            IsInherited = Application.Utilities.InheritedDataModelReferenceProcessor.IsInherited(
                                this.authorizer.Administrator, x),
                            DataSetName = x.ApplicationDataSet.DataSet.Name,
                            DataSetExternalIdentifier = x.ApplicationDataSet.ExternalIdentifier,
                        }).ToList(),
                    Description = application.Description,
                    ExcludeResolvedDashboardReferences = application.ExcludeResolvedDashboardReferences,
                    PopupDefinition = application.PopupDefinition?.DashboardView.Name,
                    StartPageDefinitionParameters = application.StartPageDefinition?.Parameters,
                    ExportTime = DateTime.Now.ToPixDateTimeString(),
                    RequireLogin = application.RequireLogin,
                    Title = application.Title,
                    UseAlternativeDataSetIdentification = application.UseAlternativeDataSetIdentification,
                    ExcludeNotAdministratorsFromDataSetDescription = application.ExcludeNotAdministratorsFromDataSetDescription,
                    ThemeId = application.ThemeId,
                    CreatorNickname = application.Creator.Nickname,
                    SerializationVersion = ApplicationExportModel.CurrentSerializationVersion,
                    StartPageDefinition = application.StartPageDefinition?.DashboardView.Name,
                    AccessPolicyEnabled = application.AccessPolicyEnabled,
                    DataSetAccessPolicyEnabled = application.DataSetAccessPolicyEnabled,
                    LocalizedTitles = application.LocalizedTitles,
                    LocalizedDescriptions = application.LocalizedDescriptions,
                    EnableParallelAccess = application.EnableParallelAccess,
                    ResolvedColorForIndividualMarks = application.ResolvedColorForIndividualMarks,
                    EnableFilterParallelAccess = application.EnableFilterParallelAccess,
                    DisableJavaScriptUsage = application.DisableJavaScriptUsage,
                    DisplayUserNameWhenExporting = application.DisplayUserNameWhenExporting,
                    StartupModal = application.StartupModal == null ? null : new StartupModalExportView()
                    {
                        Content = application.StartupModal.Content,
                        ApplicationTemplate = application.StartupModal.ApplicationTemplate == null ? null : new StartupModalApplicationTemplateExportView
                        {
                            Description = application.StartupModal.ApplicationTemplate.Description,
                            Name = application.StartupModal.ApplicationTemplate.Name,
                        }
                    },
                    AppViewSettings = appViewSettings,
                    DashboardViews = new List<DashboardExportView>(allDashboardsExceptResolved.Select(itemView => new DashboardExportView()
                    {
                        ReplaceFrameId = itemView.View.ReplaceFrameId,
                        Type = itemView.Type,
                        Visible = itemView.View.Visible,
                        ItemViews = LookupDashboardItems(application, itemView.View, itemView.DashboardItemFields, drillStates,
                            dashboardItemFilters, conditionalDisplays, conditionalFormats, navigateAction, bookamrkAction, topNs, extraHints, fieldIds, childIds, userFilters,
                            nestedExpressions, appFilters, bookmarkFilter, dataViewSettingIds, dashboardDataViewSettings, dashboardItemFieldIds, excludedSortIds,
                            dashboardItemKpiSettings, dashboardItemPivotSettings, dashboardItemHeatMapSettings, dashboardItemSorts, referenceLines, totals,
                            customValuesConfigByDashboardItemId, containerViewSettings, geoAnalViewSettings, 
                            imageViewSettings, pivotViewSettings, variableControlViewSettings, buttonViewSettings,
                            allExpressionFieldReferences, dashboardItemsFields),
                        ViewId = itemView.ViewId,
                        ApplicationId = itemView.ApplicationId,
                        FooterWidth = itemView.FooterWidth,
                        LightBoxSize = itemView.LightBoxSize,
                        PerfectFitRatio = itemView.PerfectFitRatio,
                        CustomLightBoxSizePercentage = itemView.CustomLightBoxSizePercentage,
                        MinWidth = itemView.MinWidth,
                        MaxWidth = itemView.MaxWidth,
                        TemplateItems = itemView.TemplateItems.ToList(),
                        ViewName = itemView.View.Name,
                        ViewSettingsName = itemView.View.ViewSetting?.Name,
                        ExportViewSettings = GetApplicationViewSettingExportView(itemView.View.ViewSettingsId)
                    })),
                    DataSources = application.DataSources.Select(d => new DataSourceExportView()
                    {
                        Id = d.Id,
                        ConnectionString = d.ConnectionString,
                        Description = d.Description,
                        FriendlyDataProviderName = this.appService.GetFriendlyDataProviderName(d.DataProvider),
                        Name = d.Name,
                        Type = d.Type.ToString(),
                        DataSetViews = new List<DataSetExportView>(d.DataSets.Where(s => s.Type != DataSetType.Query || s.RelatedQueryId == null).Select(ds =>
                        {
                            void AppendRelatedInfo(DataSetExportView v)
                            {
                                if (ds.Type == DataSetType.Query && ds.RelatedQueryId != null)
                                {
                                    var table = d.DataSets.First(s => s.Id == ds.RelatedQueryId);
                                    v.RelatedTableId = ds.RelatedQueryId;
                                    v.RelatedTableName = table.Name;
                                    v.RelatedTableIsInherited = Application.Utilities.InheritedDataModelReferenceProcessor.IsInherited(this.authorizer.Administrator, table);
                                    v.RelatedTableDisplayedName = table.DisplayedName;
                                }
                            }

                            // Export view for one data set of an application data source. Query
                            // data sets tied to a related query are filtered out before this point
                            // and can appear in DataSetRelationships instead. ReloadTime keeps
                            // only hour and minute, so 06:30:45 becomes 06:30:00.
                            // CanStayControlled is the negation of what ControlledHelper returns
                            // for the presence of controlled groups and roles. Each external
                            // reference's application id is mapped through
                            // externalToInternalAppIdMap. Schemas and TableViewPermissions stay
                            // null when their source is null.
                            return new DataSetExportView()
                            {
                                ExternalIdentifier = ds.ExternalIdentifier,
                                ReloadTime = ds.ReloadTime == null
                                    ? (TimeSpan?) null
                                    : new TimeSpan(ds.ReloadTime.Value.Hour, ds.ReloadTime.Value.Minute, 0),
                                Type = ds.Type.ToString(),
                                Description = ds.Description,
                                Name = ds.Name,
                                DisplayedName = ds.DisplayedName,
                                ResolveNullDimensionValues = ds.ResolveNullDimensionValues,
                                SchemaName = ds.SchemaName,
                                UseDataExtract = ds.UseDataExtract,
                                AllowEditValue = ds.AllowEditValue,
                                Id = ds.Id,
                                DataSettingConfig = ds.DataSettingConfig,
                                DecimalSeparator = ds.DecimalSeparator,
                                ThousandsSeparator = ds.ThousandsSeparator,
                                DataSetEditControl = ds.DataSetEditControl == DataSetEditControl.None 
                                    ? null 
                                    : new DataSetEditControlExportView()
                                    {
                                        BulkEditOptions = ds.DataSetEditControl?.BulkEditOptions,
                                        LocalizedNotificationTitle = ds.DataSetEditControl?.LocalizedNotificationTitle,
                                        NotificationTemplate = ds.DataSetEditControl?.NotificationTemplate,
                                        NotificationTemplateVariables = ds.DataSetEditControl?.NotificationTemplateVariables,
                                        SqlValidateConstraints = ds.DataSetEditControl?.SqlValidateConstraints,
                                        ControllingDescription = ds.DataSetEditControl?.ControllingDescription,
                                        ReferenceDescription = ds.DataSetEditControl?.ReferenceDescription,
                                        ResultColumnDescription = ds.DataSetEditControl?.ResultColumnDescription,
                                    },
                                AlternativeDataSetIdentifiers = ds.AlternativeDataSetIdentifiers
                                    .Select(x => new AlternativeDataSetIdentifierExportView()
                                    {
                                        Value = x.Value,
                                    }).ToList(),
                                Fields = ds.Fields.Select(x => new DataSetFieldExportView()
                                {
                                    AggregateDefinitionType = x.AggregateDefinitionType,
                                    AggregateDefinitionValue = x.AggregateDefinitionValue,
                                    DataSetTargetType = x.DataSetTargetType,
                                    DataSetTargetValue = x.DataSetTargetValue,
                                    FilterExpressionType = x.FilterExpressionType,
                                    FilterLimitType = x.FilterLimitType,
                                    FilterLimitValue = x.FilterLimitValue,
                                    FilterOperation = x.FilterOperation,
                                    FilterOperationGuid = x.FilterOperationGuid,
                                    FilterValue = x.FilterValue,
                                    FilterValueType = x.FilterValueType,
                                    Name = x.Name,
                                    SortType = x.SortType,
                                }).ToList(),
                                CanStayControlled = ControlledHelper.SafeHasXEntriesInControlledInvolvers(ds.ControlledInvokerGroups.Any(), ds.ControlledInvokerRoles.Any()) == false,
                                InvokerUsers = ds.ControlledInvokerUsers.Select(x => new DataSetControlledInvokerUserExportView()
                                {
                                    AccountName = x.User.AccountName,
                                }).ToList(),
                                InvokerGroups = ds.ControlledInvokerGroups.Select(x => new DataSetControlledInvokerGroupExportView()
                                {
                                    AccountName = x.Group.Name,
                                }).ToList(),
                                InvokerRoles = ds.ControlledInvokerRoles.Select(x => new DataSetControlledInvokerRoleExportView()
                                {
                                    AccountName = x.Role.Name,
                                }).ToList(),
                                SortingType = ds.SortingType,
                                ExternalReferences = ds.ExternalReferences.Select(x => new DataSetExternalReferenceExportView()
                                    {
                                        ExternalIdentifier = x.ExternalIdentifier,
                                        ApplicationExternalId = externalToInternalAppIdMap[x.ApplicationId],
                                        ExportView = CreateExternalReferenceExportView(x),
                                    })
                                    .ToList(),
                                ViewConfig = CreateDataSetViewConfigExportView(ds.ViewConfig),
                                Schemas = ds.Schemas?.Select(x => new DataSetSchemaExportView()
                                {
                                    Name = x.Name,
                                    TableViewPermissions = x.TableViewPermissions.Select(x => new DataSetSchemaTableViewPermissionExportView()
                                    {
                                        Name = x.Name,
                                        AccountType = x.AccountType,
                                        AccountId = x.AccountId,
                                        Policy = x.Policy,
                                    }).ToList(),
                                }).ToList(),
                                TableViewPermissions = ds.TableViewPermissions?.Select(x => new DataSetTableViewPermissionExportView()
                                {
                                    AccountType = x.AccountType,
                                    AccountId = x.AccountId,
                                    Policy = x.Policy,
                                }).ToList(),
                                DataSetColumnSetting = ds.DataSetColumnSetting.Select(c => new DataSetColumnSettingExportView()
                                {
                                        Name = c.Name,
                                        DisplayName = c.DisplayName,
                                        PropagateOnExport = c.PropagateOnExport,
                                        Description = c.Description,
                                        ColorCell = c.ColorCell,
                                        Visible = c.Visible,
                                        SortId = c.SortId,
                                }).ToList(),
                            };
                        }))
                    }).ToList(),
                    ColorPalettes = application.ApplicationColorPalettes.Select(cp => new ApplicationColorPaletteExportView()
                    {
                        Id = cp.Id,
                        ApplicationId = cp.ApplicationId,
                        ColorPalette = cp.ColorPalette,
                        ColorPaletteType = cp.ColorPaletteType,
                    }).ToList(),
                    GradientProviders = application.GradientProviders.Select(cp => new ApplicationGradientProviderExportView()
                    {
                        Id = cp.Id,
                        ApplicationId = cp.ApplicationId,
                        Name = cp.Name,
                        MetricValueTransformationType = cp.MetricValueTransformationType,
                        GradientMode = cp.GradientMode,
                        ColorPaletteType = cp.GradientPalette!.ColorPaletteType,
                        Gradient = cp.GradientPalette!.ColorPalette,
                    }).ToList(),
                    FulltextSearchEnabled = application.FulltextSearchEnabled,
                    FulltextSearchErrorMessage = application.FulltextSearchErrorMessage,
                    FulltextSearchConfiguration = application.FulltextSearchConfiguration,
                    SystemFilters = application.Filters?.Select(CreateSystemFilterExportView),
                    UserFilters = new List<UserFilterExportView>(application.UserFilters.Select(CreateUserFilterExportView)),
                    Links = application.OutboundLinks
                        .Where(x => string.IsNullOrEmpty(x.SourceSelectorValue) &&
                            string.IsNullOrEmpty(x.DomElementSelector) ||
                            int.TryParse(x.SourceSelectorValue, out var sourceItemId) && dashboardItemsIds.Contains(sourceItemId))
                        .Select(o => new OutboundLinkExportView()
                        {
                            DomElementSelector = o.DomElementSelector,
                            Id = o.Id,
                            SourceSelectorValue = o.SourceSelectorValue,
                            TargetLinkId = o.TargetLink!.Id,
                            Description = o.Description,
                            IsGlobal = o.IsGlobal,
                            McPoint = o.McPoint
                        }).ToList(),
                    LinksData = application.Links
                        .Where(x => dashboardItemsIds.Contains(x.Id))
                        .Select(l => new LinkExportView()
                        {
                            Id = l.Id,
                            Title = l.Title,
                            DrillDown = l.DrillDown,
                            ShowActions = l.ShowActions,
                            ShowActionDataDiff = l.ShowActionDataDiff,
                            UseDomainLayerOnly = l.UseDomainLayerOnly,
                            DryRun = l.DryRun,
                        }).ToList(),
                    CustomProperties = application.CustomProperties.Select(cp => new ApplicationCustomPropertyExportView()
                    {
                        Id = cp.Id,
                        Name = cp.Name,
                        Type = cp.Type,
                        DefaultValue = cp.DefaultValue,
                        PropagateOnExport = cp.PropagateOnExport,
                        Visible = cp.Visible,
                        AllowCustomInteraction = cp.AllowCustomInteraction,
                        Values = cp.CustomPropertyValues.Select(cpv => new ApplicationCustomPropertyValueExportView()
                        {
                            Id = cpv.Id,
                            Value = cpv.Value,
                            UserName = cpv.IdentityAccountName,
                            GroupName = cpv.GroupIdentityAccountName,
                        }).ToList(),
                    }).ToList(),
                    AccessPolicySettings = application.AccessPolicySettings?.Select(x => new AccessPolicyPageSettingsExportView
                    {
                        Alias = x.Alias,
                        ComplexDefinition = x.ComplexDefinition,
                        Group = x.Group,
                        ViewId = x.ViewId
                    }).ToList(),
                    PathValidatorConfigExceptions = application.PathValidatorConfigExceptions.Select(x => new PathValidatorConfigExceptionExportView()
                    {
                        AccountName = x.AccountName,
                        SqlQuery = x.SqlQuery,
                        EntityType = x.EntityType,
                        ExceptionType = x.ExceptionType,
                    }).ToList(),
                    RefValueId = application.RefValueId,
                    ViewerSettings = application.ViewerSettings?.Select(s =>
                        new ApplicationViewerSettingExportView()
                        {
                            ColorPaletteId = s.ColorPaletteId,
                            DateTimeFormat = s.DateTimeFormat,
                            DetailedErrorMessages = s.DetailedErrorMessages,
                            DisplayTitle = s.DisplayTitle,
                            DecimalSeparator = s.DecimalSeparator,
                            TimeZone = s.TimeZone,
                            ThousandSeparator = s.ThousandSeparator,
                            WindowTitle = s.WindowTitle,
                            DeviceType = s.DeviceType,
                            LocalizedHtmlHeader = s.LocalizedHtmlHeader,
                            LocalizedHtmlFooter = s.LocalizedHtmlFooter,
                            PageSize = s.PageSize,
                            PageSizeOverridden = s.PageSizeOverridden,
                            Orientation = s.Orientation,
                            OrientationOverridden = s.OrientationOverridden,
                            MarginTop = s.MarginTop,
                            MarginTopOverridden = s.MarginTopOverridden,
                            MarginRight = s.MarginRight,
                            MarginRightOverridden = s.MarginRightOverridden,
                            MarginBottom = s.MarginBottom,
                            MarginBottomOverridden = s.MarginBottomOverridden,
                            MarginLeft = s.MarginLeft,
                            MarginLeftOverridden = s.MarginLeftOverridden,
                            ReportDefaultFontColor = s.ReportDefaultFontColor,
                            ReportDefaultFontSize = s.ReportDefaultFontSize,
                            ReportDefaultFontFamily = s.ReportDefaultFontFamily,
                            OpenErrorPageInApplication = s.OpenErrorPageInApplication,
                        }).SingleOrDefault(),
                    RoleMappingProvider = new RoleMappingProviderExportView()
                    {
                        Mode = application.RoleMappingProvider.Mode,
                        Expression = application.PrivilegeExpression?.Expression,
                        SourceDataSet = application.RoleMappingProvider.SourceDataSet?.Name,
                        MappingField = application.RoleMappingProvider.MappingField?.Name,
                        PrincipalNameField = application.RoleMappingProvider.PrincipalNameField?.Name,
                        RoleMappings = application.RoleMappingProvider.RoleMappings.Select(rm => new RoleMappingExportView()
                        {
                            RoleStringId = rm.Role.StringId,
                            RoleRangeName = rm.Range.Name,
                            RoleMappingFilters = rm.RoleMappingFilters.Select(x => new RoleMappingFilterExportView()
                            {
                                FilterLimitType = x.FilterLimitType,
                                FilterLimitValue = x.FilterLimitValue,
                                FilterOperation = x.FilterOperation,
                                FilterOperationGuid = x.FilterOperationGuid,
                                FilterValueType = x.FilterValueType,
                                FilterValue = x.FilterValue,
                                FilterExpressionType = x.FilterExpressionType,
                            }).ToArray(),
                        }).ToList(),
                    },
                    ApplicationUserLockoutSetting = application.ApplicationUserLockoutSetting is ({ } userLockoutSetting)
                        ? new ApplicationUserLockoutSettingExportView()
                        {
                            Enabled = userLockoutSetting.Enabled,
                            FailedLoginAttemptsAllowed = userLockoutSetting.FailedLoginAttemptsAllowed,
                            AutomaticallyUnblockAfterHours = userLockoutSetting.AutomaticallyUnblockAfterHours
                        }
                        : null,
                    OwnedGroups = application.OwnedGroups.Select(x => new OwnedGroupExportView()
                    {
                        AccountName = x.Group.Name,
                        Visibility = x.Visibility,
                        CreatedDateTime = x.CreatedDateTime,
                    }).ToList(),
                    ApplicationRoleSettings = application.ApplicationRoleSettings.Select(x => new ApplicationRoleSettingsExportView()
                    {
                        Role = x.Role.StringId,
                        Range = x.Range.Name,
                        ViewerSettings = x.ViewerSettings == null ? null : new ApplicationRoleViewerSettingsExportView()
                        {
                            ColorPaletteId = x.ViewerSettings.ColorPaletteId,
                            DateTimeFormat = x.ViewerSettings.DateTimeFormat,
                            DetailedErrorMessages = x.ViewerSettings.DetailedErrorMessages,
                            DisplayTitle = x.ViewerSettings.DisplayTitle,
                            DecimalSeparator = x.ViewerSettings.DecimalSeparator,
                            TimeZone = x.ViewerSettings.TimeZone,
                            ThousandSeparator = x.ViewerSettings.ThousandSeparator,
                            WindowTitle = x.ViewerSettings.WindowTitle,
                            DeviceType = x.ViewerSettings.DeviceType,
                            LocalizedHtmlHeader = x.ViewerSettings.LocalizedHtmlHeader,
                            LocalizedHtmlFooter = x.ViewerSettings.LocalizedHtmlFooter,
                            PageSize = x.ViewerSettings.PageSize,
                            PageSizeOverridden = x.ViewerSettings.PageSizeOverridden,
                            Orientation = x.ViewerSettings.Orientation,
                            OrientationOverridden = x.ViewerSettings.OrientationOverridden,
                            MarginTop = x.ViewerSettings.MarginTop,
                            MarginTopOverridden = x.ViewerSettings.MarginTopOverridden,
                            MarginRight = x.ViewerSettings.MarginRight,
                            MarginRightOverridden = x.ViewerSettings.MarginRightOverridden,
                            MarginBottom = x.ViewerSettings.MarginBottom,
                            MarginBottomOverridden = x.ViewerSettings.MarginBottomOverridden,
                            MarginLeft = x.ViewerSettings.MarginLeft,
                            MarginLeftOverridden = x.ViewerSettings.MarginLeftOverridden,
                            ReportDefaultFontColor = x.ViewerSettings.ReportDefaultFontColor,
                            ReportDefaultFontSize = x.ViewerSettings.ReportDefaultFontSize,
                            ReportDefaultFontFamily = x.ViewerSettings.ReportDefaultFontFamily,
                            OpenErrorPageInApplication = x.ViewerSettings.OpenErrorPageInApplication,
                        },
                        DashboardViewNames = x.DashboardViewNames,
                        AdvancedFilterSettings = x.AdvancedFilterSettings == null ? null :
                            new AdvancedFilterSettingExportView()
                            {
                                AdvancedFilterType = x.AdvancedFilterSettings.AdvancedFilterType,
                                CreatorName = x.AdvancedFilterSettings.CreatorName,
                                EditorName = x.AdvancedFilterSettings.EditorName,
                                FormConfigGuid = x.AdvancedFilterSettings.FormConfigGuid,
                                Visible = x.AdvancedFilterSettings.Visible,
                            },
                    }).ToList(),
                    UserFilterSettings = application.UserFilterSettings.Select(x => new UserFilterSettingsExportView()
                    {
                        DeviceType = x.DeviceType, 
                        DisplayUserFiltersInToolbar = x.DisplayUserFiltersInToolbar,
                        ViewName = x.View.Name,
                    }).ToList()
                },
                DataSources = application.DataSources.SelectMany(d => d.DataSets)
                    .SelectMany(ds => ds.ApplicationDataSets)
                    .Where(i => i.CanBeIncluded && i.DataSet.DataSource.Runtime!.Connectable)
                    .Select(i =>
                    {
                        // Each application data set that can be included, and whose data source
                        // runtime is connectable, yields a pair: a fresh data source view with an
                        // empty data set list, and the application data set's own export view.
                        // SqlScript and ConnectionString pass through GetExportOptions, with the
                        // negation of ExportSensitiveData as the second argument. The pairs are
                        // then grouped by data source id and only the first pair of each group is
                        // kept, so a data source appears once however many of its data sets
                        // qualify.
                        return new
                        {
                            dataSource = new DataSourceExportView()
                            {
                                Id = i.DataSet.DataSource.Id,
                                ConnectionString = i.DataSet.DataSource.ConnectionString,
                                Description = i.DataSet.DataSource.Description,
                                FriendlyDataProviderName =
                                    this.appService.GetFriendlyDataProviderName(i.DataSet.DataSource.DataProvider),
                                Name = i.DataSet.DataSource.Name,
                                Type = i.DataSet.DataSource.Type.ToString(),
                                DataSetViews = new List<DataSetExportView>(),
                            },
                            dataset = new ApplicationDataSetExportView()
                            {
                                DataSetId = i.DataSet.Id,
                                ExternalIdentifier = i.ExternalIdentifier!,
                                Name = i.Name!,
                                DefaultExportTableName = i.DefaultExportTableName,
                                SqlScript = GetExportOptions(i.SqlScript, !this.exportSettings.ExportSensitiveData),
                                SqlScriptType = i.SqlScriptType,
                                KeepFilterAssignRules = i.KeepFilterAssignRules,
                                DataBoundary = i.DataBoundary,
                                IncludeFilterInDataTruncation = i.IncludeFilterInDataTruncation,
                                IgnoreStrictNullHandling = i.IgnoreStrictNullHandling,
                                Description = i.Description,
                                ConnectionString = GetExportOptions(i.ConnectionString,
                                    !this.exportSettings.ExportSensitiveData),
                                ControlledInvokerUsers = i.ControlledInvokerUsers.Select(x =>
                                    new DataSetControlledInvokerUserExportView()
                                    {
                                        AccountName = x.User.AccountName
                                    }).ToList(),
                                ControlledInvokerGroups = i.ControlledInvokerGroups.Select(x =>
                                    new DataSetControlledInvokerGroupExportView()
                                    {
                                        AccountName = x.Group.Name
                                    }).ToList(),
                                ControlledInvokerRoles = i.ControlledInvokerRoles.Select(x =>
                                    new DataSetControlledInvokerRoleExportView()
                                    {
                                        AccountName = x.Role.Name
                                    }).ToList(),
                                ExcludeNotAdministratorsFromDataModelDescription =
                                    i.ExcludeNotAdministratorsFromDataModelDescription
                            }
                        };
                    })
                    .GroupBy(x => x.dataSource.Id)
                    .Select(s => s.First())
                    .Select(s => s.dataSource.WithReplacedItem(
                        v => v.DataSetViews,
                        d => d.GroupBy(x => x.Id).Select(g =>
                        {
                            // Resolves the data set entity from the DataSetId of the group's first
                            // entry. Single throws when no data set has that id, or when more than
                            // one does across all of the application's data sources.
                            var dataset = application.DataSources.SelectMany(x => x.DataSets)
                                .Single(x => x.Id == g.First().DataSetId);
                            // CanStayControlled is null when the group's first entry has any
                            // controlled user, group or role, and true otherwise. The invoker
                            // lists, in contrast, concatenate the entries of every member of the
                            // group without removing duplicates. SortingType comes from the first
                            // entry only. ReloadTime again drops the seconds.
                            return new DataSetExportView()
                            {
                                ExternalIdentifier = dataset.ExternalIdentifier!,
                                Description = dataset.Description,
                                Name = dataset.Name,
                                Type = dataset.Type.ToString(),
                                ReloadTime = dataset.ReloadTime == null
                                    ? (TimeSpan?) null
                                    : new TimeSpan(dataset.ReloadTime.Value.Hour, dataset.ReloadTime.Value.Minute, 0),
                                DisplayedName = dataset.DisplayedName,
                                ResolveNullDimensionValues = dataset.ResolveNullDimensionValues,
                                UseDataExtract = dataset.UseDataExtract,
                                AllowEditValue = dataset.AllowEditValue,
                                Id = dataset.Id,
                                DataSettingConfig = dataset.DataSettingConfig,
                                DecimalSeparator = dataset.DecimalSeparator,
                                ThousandsSeparator = dataset.ThousandsSeparator,
                                DataSetEditControl = dataset.DataSetEditControl == null 
                                    ? null 
                                    : new DataSetEditControlExportView()
                                    {
                                        BulkEditOptions = dataset.DataSetEditControl.BulkEditOptions,
                                        NotificationTemplate = dataset.DataSetEditControl.NotificationTemplate,
                                        SqlValidateConstraints = dataset.DataSetEditControl.SqlValidateConstraints,
                                        LocalizedNotificationTitle = dataset.DataSetEditControl.LocalizedNotificationTitle,
                                        NotificationTemplateVariables = dataset.DataSetEditControl.NotificationTemplateVariables,
                                        ControllingDescription = dataset.DataSetEditControl.ControllingDescription,
                                        ReferenceDescription = dataset.DataSetEditControl.ReferenceDescription,
                                        ResultColumnDescription = dataset.DataSetEditControl.ResultColumnDescription,
                                    },
                                AlternativeDataSetIdentifiers = dataset.AlternativeDataSetIdentifiers
                                    .Select(x => new AlternativeDataSetIdentifierExportView()
                                    {
                                        Value = x.Value,
                                    })
                                    .ToList(),
                                Fields = dataset.Fields.Select(x => new DataSetFieldExportView()
                                {
                                    AggregateDefinitionType = x.AggregateDefinitionType,
                                    AggregateDefinitionValue = x.AggregateDefinitionValue,
                                    DataSetTargetType = x.DataSetTargetType,
                                    DataSetTargetValue = x.DataSetTargetValue,
                                    FilterExpressionType = x.FilterExpressionType,
                                    FilterLimitType = x.FilterLimitType,
                                    FilterLimitValue = x.FilterLimitValue,
                                    FilterOperation = x.FilterOperation,
                                    FilterOperationGuid = x.FilterOperationGuid,
                                    FilterValue = x.FilterValue,
                                    FilterValueType = x.FilterValueType,
                                    Name = x.Name,
                                    SortType = x.SortType,
                                }).ToList(),
                                CanStayControlled = g.First().ControlledInvokerUsers.Any() ||
                                    g.First().ControlledInvokerGroups.Any() ||
                                    g.First().ControlledInvokerRoles.Any() ? null : true,
                                InvokerUsers = g.SelectMany(y => y.ControlledInvokerUsers).Select(x =>
                                    new DataSetControlledInvokerUserExportView()
                                    {
                                        AccountName = x.AccountName
                                    }).ToList(),
                                InvokerGroups = g.SelectMany(y => y.ControlledInvokerGroups).Select(x =>
                                    new DataSetControlledInvokerGroupExportView()
                                    {
                                        AccountName = x.AccountName
                                    }).ToList(),
                                InvokerRoles = g.SelectMany(y => y.ControlledInvokerRoles).Select(x =>
                                    new DataSetControlledInvokerRoleExportView()
                                    {
                                        AccountName = x.AccountName
                                    }).ToList(),
                                SortingType = g.First().SortingType,
                            };
                        })
                        .ToList())
                        .WithProperty(v => v.ConnectionString, d => d.Any(e => e.ControlledInvokerGroups.Any() || e.ControlledInvokerRoles.Any() || e.ControlledInvokerUsers.Any()) == false)
                        .WithProperty(e => e.ExcludeNotAdministratorsFromDataModelDescription, v => v.Any(e => e.ExcludeNotAdministratorsFromDataModelDescription))
                    )
                    .ToList(),
                Cache = CreateApplicationCacheExportView(application.ApplicationCache),
                DataSets = this.appService.Data.DataSet.Where(i => i.Type != DataSetType.Query
                                                                   && i.ResourceOwner!.DomainDataSets.Count == 0
                                                                   && ControlledHelper.IsEntityInaccessibleToCurrentAdmin(i) == false)
                    .Select(i => new DataSetExportView()
                    {
                        Id = i.Id,
                        ExternalIdentifier = i.ExternalIdentifier!,
                        DataSourceId = i.DataSource!.Id,
                        Description = i.Description,
                        Name = i.Name,
                        Type = i.Type.ToString(),
                        ReloadTime = i.ReloadTime == null
                            ? (TimeSpan?) null
                            : new TimeSpan(i.ReloadTime.Value.Hour, i.ReloadTime.Value.Minute, 0),
                        DisplayedName = i.DisplayedName,
                        ResolveNullDimensionValues = i.ResolveNullDimensionValues,
                        UseDataExtract = i.UseDataExtract,
                        AllowEditValue = i.AllowEditValue,
                        DecimalSeparator = i.DecimalSeparator,
                        ThousandsSeparator = i.ThousandsSeparator,
                        Fields = i.Fields.Where(f => f.ControlledInvokerUsers.Any() == false &&
                            f.ControlledInvokerGroups.Any() == false &&
                            f.ControlledInvokerRoles.Any() == false).Select(x => new DataSetFieldExportView()
                        {
                            AggregateDefinitionType = x.AggregateDefinitionType,
                            AggregateDefinitionValue = x.AggregateDefinitionValue,
                            DataSetTargetType = x.DataSetTargetType,
                            DataSetTargetValue = x.DataSetTargetValue,
                            FilterExpressionType = x.FilterExpressionType,
                            FilterLimitType = x.FilterLimitType,
                            FilterLimitValue = x.FilterLimitValue,
                            FilterOperation = x.FilterOperation,
                            FilterOperationGuid = x.FilterOperationGuid,
                            FilterValue = x.FilterValue,
                            FilterValueType = x.FilterValueType,
                            Name = x.Name,
                            SortType = x.SortType,
                        }).ToList(),
                        CanStayControlled = i.ControlledInvokerUsers.Any() ||
                            i.ControlledInvokerGroups.Any() ||
                            i.ControlledInvokerRoles.Any() ? false : true,
                        InvokerUsers = i.ControlledInvokerUsers.Select(x => new DataSetControlledInvokerUserExportView()
                        {
                            AccountName = x.User.AccountName
                        }).ToList(),
                        InvokerGroups = i.ControlledInvokerGroups.Select(x => new DataSetControlledInvokerGroupExportView()
                        {
                            AccountName = x.Group.Name
                        }).ToList(),
                        InvokerRoles = i.ControlledInvokerRoles.Select(x => new DataSetControlledInvokerRoleExportView()
                        {
                            AccountName = x.Role.Name
                        }).ToList(),
                        AlternativeDataSetIdentifiers = i.AlternativeDataSetIdentifiers.Select(x => new AlternativeDataSetIdentifierExportView()
                        {
                            Value = x.Value,
                        }).ToList(),
                        SortingType = i.SortingType,
                        DataSetEditControl = i.DataSetEditControl == DataSetEditControl.None 
                            ? null 
                            : new DataSetEditControlExportView()
                            {
                                BulkEditOptions = i.DataSetEditControl?.BulkEditOptions,
                                NotificationTemplate = i.DataSetEditControl?.NotificationTemplate,
                                SqlValidateConstraints = i.DataSetEditControl?.SqlValidateConstraints,
                                LocalizedNotificationTitle = i.DataSetEditControl?.LocalizedNotificationTitle,
                                NotificationTemplateVariables = i.DataSetEditControl?.NotificationTemplateVariables,
                                ControllingDescription = i.DataSetEditControl?.ControllingDescription,
                                ReferenceDescription = i.DataSetEditControl?.ReferenceDescription,
                                ResultColumnDescription = i.DataSetEditControl?.ResultColumnDescription,
                            },
                    }).ToList(),
                DataSetRelationships = application.DataSources.SelectMany(d => d.DataSets)
                    .Where(s => s.Type == DataSetType.Query && s.RelatedQueryId != null)
                    .Where(i => exportedDataSetIds.Contains(i.RelatedQueryId!.Value) && exportedDataSetIds.Contains(i.Id))
                    .Select(s => new
                    {
                        RelatedQueryId = s.RelatedQueryId!.Value,
                        RelatedQueryExternalIdentifier = s.BaseDataSet!.ExternalIdentifier,
                        DataSetExternalIdentifier = s.ExternalIdentifier,
                        DataSetId = s.Id,
                    })
                    .ToList(),
                AdvancedFilters = new AdvancedFiltersExportView()
                {
                    AppExportModelCreator = this,
                    Router = this.advancedFilterFastRouter,
                },
                ExportedFile = null,
                ExportContext = null,
                ExportApplicationUserLockoutSettingMode =
                    this.exportApplicationUserLockoutExportSettingResolver.ResolveExportMode(application.Id)
            };

            // Runs after construction because it works on the model's AdvancedFilters view, which
            // holds this creator and the fast router. If a master filter is found for the three
            // given template guids, slave endpoints are created on it for the path-node status
            // badge, status field and sequencer node label templates. When none is found, nothing
            // is linked.
            var master = exportView.AdvancedFilters.GetMasterByTemplateGuid(FormConfigGuid.PriorityQueueFilter,
                FormConfigGuid.TaskLifecycleFilter, FormConfigGuid.StaffProvisioningPath);
            if (master != null)
            {
                // The three endpoint calls depend only on the master, so their order among
                // themselves does not change which templates are linked.
                exportView.AdvancedFilters.CreateSlaveEndPointByTemplateGuid(master, FormConfigGuid.PathNodeStatusBadge);
                exportView.AdvancedFilters.CreateSlaveEndPointByTemplateGuid(master, FormConfigGuid.PathNodeStatusField);
                exportView.AdvancedFilters.CreateSlaveEndPointByTemplateGuid(master, FormConfigGuid.PathNodeSequencerNodeLabel);
            }

            // Independently of the master step, a go-to-node action filter, when found, also gets
            // a sequencer-node-label slave endpoint. If both exist, that template is linked twice,
            // once from each source.
            var goToNodeAction = exportView.AdvancedFilters.GetLookupByTemplateGuid(FormConfigGuid.GoToNodeActionFilter);
            if (goToNodeAction != null)
            {
                exportView.AdvancedFilters.CreateSlaveEndPointByTemplateGuid(goToNodeAction, FormConfigGuid.PathNodeSequencerNodeLabel);
            }
            
            // The returned model still has ExportedFile and ExportContext set to null.
            return exportView;
        }

        /// <summary>
        /// Fills one dashboard item export view in place. It first appends the item's fields,
        /// ordered by OrderDashboardItemFieldsForExport and each wrapped in a
        /// DashboardItemFieldExportView. It then appends the item's entries from each per-item
        /// dictionary. Every dictionary is optional, and a null or empty dictionary is skipped. An
        /// item with no key gets nothing because the fallback is a new empty list. Entries are
        /// appended to what the item already holds, so calling this twice for the same item adds
        /// them twice.
        /// </summary>
        private void AppendDashboardItemFieldsExportView(
            DashboardItemExportView item,
            List<ZaldeTec.Database.Entities.DataConfigs.DashboardItemField> dashboardItemsFields,
            Dictionary<int, List<DashboardItemDrillStateExportView>>? drillStates,
            Dictionary<int, List<DashboardItemFilterExportView>>? dashboardItemFilters,
            Dictionary<int, List<DashboardItemConditionalDisplayExportView>>? conditionalDisplays,
            Dictionary<int, List<DashboardItemConditionalFormatExportView>>? conditionalFormats,
            Dictionary<int, List<DashboardItemNavigationActionExportView>>? navigateAction,
            Dictionary<int, List<DashboardItemBookmarkActionExportView>>? bookamrkAction)
        {
            // Only fields whose DashboardItemViewId equals the item's Id belong to it, and the
            // full field list is scanned once per item. ToList finishes the projection before
            // AddRange.
            item.Fields.AddRange(
                AppExportModelCreator.OrderDashboardItemFieldsForExport(dashboardItemsFields.Where(x => x.DashboardItemViewId == item.Id))
                    .Select(f => new DashboardItemFieldExportView(f)).ToList());

            // Each block below follows the same pattern: skip a missing or empty map, otherwise
            // look up the item's Id and fall back to an empty list.
            if (drillStates != null && drillStates.Any())
            {
                item.DrillStates.AddRange(drillStates.GetValueOrDefault(item.Id, new List<DashboardItemDrillStateExportView>()));
            }
            if (dashboardItemFilters != null && dashboardItemFilters.Any())
            {
                item.Filters.AddRange(dashboardItemFilters.GetValueOrDefault(item.Id, new List<DashboardItemFilterExportView>()));
            }

            // Conditional displays and formats attach the same way as drill states and filters.
            if (conditionalDisplays != null && conditionalDisplays.Any())
            {
                item.ConditionalDisplays.AddRange(conditionalDisplays.GetValueOrDefault(item.Id, new List<DashboardItemConditionalDisplayExportView>()));
            }

            if (conditionalFormats != null && conditionalFormats.Any())
            {
                item.ConditionalFormats.AddRange(conditionalFormats.GetValueOrDefault(item.Id, new List<DashboardItemConditionalFormatExportView>()));
            }

            // Navigation and bookmark actions close the sequence. The order of these blocks only
            // decides which list is filled first, since each writes to a different list.
            if (navigateAction != null && navigateAction.Any())
            {
                item.NavigationActions.AddRange(navigateAction.GetValueOrDefault(item.Id, new List<DashboardItemNavigationActionExportView>()));
            }

            if (bookamrkAction != null && bookamrkAction.Any())
            {
                item.BookmarkActions.AddRange(bookamrkAction.GetValueOrDefault(item.Id, new List<DashboardItemBookmarkActionExportView>()));
            }
        }

        /// <summary>
        /// Builds, for each application data set, the chain of expression field references reached
        /// by following its filter expression through nested expressions. Each step becomes
        /// ExpressionFieldReferenceExportView entries carrying an Index path and a lookup depth.
        /// These are grouped by LookupExpressionId, and the groups are keyed by the data set's Id.
        /// A data set whose filter expression leads to no nested references gets no key.
        /// </summary>
        private static Dictionary<int, List<NestedExpressionReferencesExportView>> LookupNestedExpressionFieldReferences(
            IEnumerable<ApplicationDataSet> applicationDataSets)
        {
            // Recursive walk. It takes application references and collects every field reference
            // of their expressions, then recurses into the single application reference of each of
            // those field references. The walk ends only when a step yields no field references.
            // Single throws if any field reference has zero or several application references.
            List<NestedExpressionFieldReference> GetNestedReferences(
                List<ExpressionApplicationReference> referencedNestedExpressions)
            {
                // Field references of the current step, each wrapped in a
                // NestedExpressionFieldReference.
                var nestedReferences = referencedNestedExpressions
                    .SelectMany(reference => reference.Expression.FieldReferences)
                    .Select(x => new NestedExpressionFieldReference(x))
                    .ToList();

                // Results of the current step come first, followed by those of all deeper steps,
                // so the list is ordered from shallow to deep.
                return nestedReferences.Any()
                    ? nestedReferences.Concat(GetNestedReferences(referencedNestedExpressions.SelectMany(r => r.Expression.FieldReferences)
                        .Select(r => r.ExpressionApplicationReferences.Single())
                        .ToList())).ToList()
                    : new List<NestedExpressionFieldReference>();
            }

            // Starting point per data set: the application references of its filter expression.
            // For each of them, the application references of its expression's field references
            // form the first step of the walk.
            return applicationDataSets.SelectMany(ds => ds.FilterExpression.ApplicationReferences
                .SelectMany(reference =>
                    GetNestedReferences(reference.Expression.FieldReferences.Select(r => r.ExpressionApplicationReferences.Single()).ToList())
                        .Select(nested =>
                        {
                            // Each nested result is paired with a fresh export view of the
                            // top-level reference that has an empty Index. Because that instance
                            // is new for every pair, the rewrite below changes only its own pair.
                            return new
                            {
                                simpleReference = new ExpressionFieldReferenceExportView(reference)
                                {
                                    Index = [],
                                },
                                nestedReference = nested
                            };
                        })).Select(x => new
                        {
                            reference = new ExpressionFieldReferenceExportView(x.nestedReference.Reference)
                            {
                                LookupDepth = x.nestedReference.Depth,
                                Index = [x.nestedReference.Depth],
                            },
                            data = x
                        })
                .SelectMany(x =>
                {
                    // Before this step the nested reference's view got LookupDepth and an Index
                    // holding just its depth.
                    var lookupDepth = x.data.nestedReference.Depth;
                    // At depth 1 the pair is emitted unchanged: the top-level view keeps its
                    // external id and the nested view keeps Index [1].
                    if (lookupDepth == 1)
                    {
                        return new [] { x.data.simpleReference, x.reference};
                    }
                    
                    // Deeper steps get the integer after the first ':' of the top-level
                    // reference's external id placed at the front of the index. With external id
                    // "r:3" and depth 2, Index [2] becomes [3, 2]. The id must contain ':'
                    // followed by an integer, otherwise the array access or Parse throws.
                    x.reference.Index = new [] { Int32.Parse(x.data.simpleReference.ExpressionFieldReferenceExternalId!.Split(":")[1]) }.Concat(x.reference.Index.ToArray()).ToArray();
                    // The top-level view of a deeper pair then loses its index and gets the
                    // placeholder "x" as its external id.
                    x.data.simpleReference.Index = [];
                    x.data.simpleReference.ExpressionFieldReferenceExternalId = "x";
                    // Both views then go on to be grouped by LookupExpressionId. Each group's
                    // references are copied with "x" mapped back to null, so any external id equal
                    // to "x" ends up as null.
                    return new[] { x.data.simpleReference, x.reference };
                })
                .GroupBy(x => x.LookupExpressionId)
                .Select(g => new NestedExpressionReferencesExportView()
                {
                    LookupExpressionId = g.Key,
                    References = g.Select(x => new ExpressionFieldReferenceExportView(x)
                    {
                        ExpressionFieldReferenceExternalId = x.ExpressionFieldReferenceExternalId == "x" ? null : x.ExpressionFieldReferenceExternalId
                    }).ToList()
                })
                .Select(v => new { Key = ds.Id, Value = v }))
                .GroupBy(x => x.Key)
                .ToDictionary(key => key.Key, value => value.Select(x => x.Value).ToList());
        }

        /// <summary>
        /// Loads the application's user filters with their external filter and advanced settings,
        /// then forms one row for each combination of a filter's multiple-select values and
        /// internal filters. DefaultIfEmpty keeps a filter that has neither as a single row with
        /// nulls. A filter with 2 values and 3 internal filters yields 6 rows, each its own
        /// UserFilterExportView carrying one value and one internal filter.
        /// </summary>
        private Dictionary<int, List<UserFilterExportView>> GetUserFilters(Guid applicationId)
        {
            // The Guid applicationId selects which filters are loaded. It is not the key of the
            // returned dictionary.
            var userFilters = from userFilter in this.userFilterService.GetListAdvanced(q => q
                    .Include(x => x.ExternalFilter)
                    .Include(i => i.AdvancedFilterSettings)
                    .Where(x => x.ApplicationId == applicationId))
                from multipleSelectFilterValue in userFilter.MultipleSelectFilterValues.DefaultIfEmpty()
                from internalFilter in userFilter.InternalFilters.DefaultIfEmpty()
                select new
                {
                    // Rows are keyed by the int ApplicationId of the internal filter, and rows
                    // without an internal filter fall under key 0.
                    AppId = internalFilter?.ApplicationId ?? 0,
                    UserFilterExportView = new UserFilterExportView(userFilter)
                    {
                        MultipleSelectedFilterValues = multipleSelectFilterValue == null ? null :
                            new MultipleSelectedFilterValueExportView(multipleSelectFilterValue),
                        InternalFilter = internalFilter == null ? null : new InternalFilterExportView(internalFilter),
                        AdvancedFilterSetting = userFilter.AdvancedFilterSettings == null ? null :
                            new AdvancedFilterSettingExportView()
                            {
                                AdvancedFilterType =  userFilter.AdvancedFilterSettings.AdvancedFilterType,
                                Visible = userFilter.AdvancedFilterSettings.Visible,
                                 CreatorName = userFilter.AdvancedFilterSettings.CreatorName,
                                 EditorName = userFilter.AdvancedFilterSettings.EditorName,
                                 FormConfigGuid = userFilter.AdvancedFilterSettings.FormConfigGuid,
                            },
                    }
                };

            // Groups rows by that key. Each view gets WithAssignSortId with the row count of the
            // whole query rather than of its group, so in the 6-row example every view receives 6.
            // Count() enumerates the query again for each view.
            return userFilters.GroupBy(x => x.AppId)
                .Select(x => new
                {
                    AppId = x.Key,
                    Filters = x.Select(f => f.UserFilterExportView.WithAssignSortId(userFilters.Count())).ToList(),
                })
                .ToDictionary(x => x.AppId, x => x.Filters);
        }

        /// <summary>
        /// Groups the application's filters by their own ApplicationId. A filter without advanced
        /// settings exports AdvancedFilterType.None, and its multiple-select value view is null
        /// when it has no values. Bookmark links come along per filter, with the linked filter's
        /// name.
        /// </summary>
        private Dictionary<int, List<ApplicationFilterExportView>> GetAppFilters(Database.Entities.Application application)
        {
            // ToDictionary cannot see duplicate keys here, because GroupBy already produced one
            // entry per ApplicationId.
            return application.Filters
                .GroupBy(x => x.ApplicationId)
                .Select(x => new
                {
                    AppId = x.Key,
                    Filters = x.Select(f => new ApplicationFilterExportView()
                    {
                        AdvancedFilterType =  f.AdvancedFilterSettings?.AdvancedFilterType ?? AdvancedFilterType.None,
                        MultipleSelectFilterValue = f.MultipleSelectFilterValues is not null 
                            ? new MultipleSelectedFilterValueExportView(f.MultipleSelectFilterValues) : null,
                        FilterValueType = f.FilterValueType,
                        FilterLimitValue = f.FilterLimitValue,
                        FilterOperation = f.FilterOperation,
                        FilterValue = f.FilterValue,
                        FilterLimitType = f.FilterLimitType,
                        FilterOperationGuid = f.FilterOperationGuid,
                        Id = f.Id,
                        FilterExpressionType = f.FilterExpressionType,
                        AssignSortId = f.AssignSortId,
                        HiddenInFilterList = f.HiddenInFilterList,
                        FilterBookmarkLinks = f.FilterBookmarkLinks.Select(x => new FilterBookmarkLinkExportView()
                        {
                            BookmarkId = x.BookmarkId,
                            FilterId = x.FilterId,
                            FilterName = x.Filter.Name,
                            SortOrder = x.SortOrder,
                        }).ToList(),
                    }).ToList()
                })
                .ToDictionary(x => x.AppId, x => x.Filters);
        }

        /// <summary>
        /// Groups the application's filter-bookmark links by the ApplicationId of the linked
        /// filter. Both the key and the nested filter view read the Filter navigation that the
        /// Include in Create loads. Each link carries a copy of its filter's operation, value,
        /// limit, sort and visibility settings. Advanced filter type and multiple-select values are
        /// not part of this copy.
        /// </summary>
        private Dictionary<int, List<FilterBookmarkLinkExportView>> GetBookmarkFilter(Database.Entities.Application application)
        {
               // The null-forgiving reads assume every link has its filter loaded. A link without
               // one fails here.
               return application.FilterBookmarkLinks.Select( x => new
                 {
                     AppId = x.Filter!.ApplicationId,
                     Filter = new FilterBookmarkLinkExportView()
                     {
                         BookmarkId = x.BookmarkId,
                         FilterId = x.FilterId,
                         FilterName = x.Filter!.Name,
                         SortOrder = x.SortOrder,
                         Filter = new ApplicationFilterExportView()
                         {
                              Id = x.FilterId,
                             FilterValueType = x.Filter.FilterValueType,
                             FilterLimitValue = x.Filter.FilterLimitValue,
                             FilterOperation = x.Filter.FilterOperation,
                             FilterValue = x.Filter.FilterValue,
                             FilterLimitType = x.Filter.FilterLimitType,
                             FilterOperationGuid = x.Filter.FilterOperationGuid,
                             FilterExpressionType = x.Filter.FilterExpressionType,
                             AssignSortId = x.Filter.AssignSortId,
                             HiddenInFilterList = x.Filter.HiddenInFilterList,
                         }
                     }
                 }).GroupBy(x => x.AppId)
                 .Select(x => new
                 {
                     AppId = x.Key,
                     Filters = x.Select(f => f.Filter).ToList()
                 }).ToDictionary(x => x.AppId, x => x.Filters);
        }

        /// <summary>
        /// Joins expression field references with expression application references on
        /// ExpressionId, keeping only application references for appId. A field reference whose
        /// expression has several such application references appears once per reference. The
        /// results are materialized and then filed under their ExpressionId, so each key maps an
        /// expression to all of its field reference views. An expression with no field references
        /// gets no key.
        /// </summary>
        private Dictionary<int, List<ExpressionFieldReferenceExportView>> LookupAllExpressionFieldReferences(
            Guid appId)
        {
            // Filled after the query runs, and an empty dictionary is returned when nothing
            // matches.
            var views = new Dictionary<int, List<ExpressionFieldReferenceExportView>>();
            // The projection calls this helper for both external id columns.
            var expressionHelper = this.expressionServiceHelper;
            // Both sides come from read-only queries, joined by the where clause on ExpressionId
            // and filtered to appId.
            var query = from exprField in this.qService.ReadOnly().ExpressionFieldReference
                from exprApp in this.qService.ReadOnly().ExpressionApplicationReference
                where exprField.ExpressionId == exprApp.ExpressionId
                      && exprApp.ApplicationId == appId
                select new
                {
                    // Each row becomes a view with the target application's title and the external
                    // ids from the helper. Index starts empty, unlike the nested views that carry
                    // depth paths.
                    Field = new ExpressionFieldReferenceExportView()
                    {
                        Alias = exprField.Alias,
                        ExpressionId = exprField.ExpressionId,
                        ExpressionFieldReferenceExternalId = exprField.ExpressionFieldReferenceExternalId,
                        TargetApplicationDisplayedName = exprApp.Expression.Application!.Title,
                        ExpressionExternalId = expressionHelper.GetExpressionReferencedIdentification(exprApp),
                        ExpressionApplicationReferenceExternalId =
                            expressionHelper.GetExpressionApplicationReferencedIdentification(exprApp),
                        Index = Array.Empty<int>(),
                    },
                    ExpressionApp = exprApp
                };
            // ToList runs the query once, and everything after this is in-memory work.
            var data = query.ToList();
            
            // MultiValueAdd files each view under its ExpressionId in views, so several views can
            // share one key.
            data.Select(x => x.Field).ToList()
                .ForEach(x => views.MultiValueAdd(x.ExpressionId, x));
            // Keys are expression ids, which matches how Create passes this map on as
            // allExpressionFieldReferences.
            return views;
        }
        #endregion
    }
}
