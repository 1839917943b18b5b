/*
 * Builds the export view of one application, found by its external app id, by loading the app and
 * its related rows through the database context and turning each row into an export view with the
 * Export extension methods and the mapper. The core method runs a series of no-tracking queries.
 * These are keyed by the app's internal id, or by the ids of its dashboard items, fields and view
 * settings. It groups the results into dictionaries and then attaches each entry to the matching
 * app, dashboard item, field or view setting. Flags in the export settings decide whether users,
 * quick filters and expression field references are copied. The private helper gathers expression
 * field references from stored filter states and quick filters into a dictionary keyed by internal
 * app id.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.AppConfigs;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalDisplays;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormats;
using ZaldeTec.Database.Entities.DataConfigsAdditional.DashboardItemDataSettings;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ReferenceLines;
using ZaldeTec.Database.Entities.DataConfigsAdditional.Theme;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Models;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.ExportExtensions;
using ZaldeTec.ExportExtensions.AppConfigs;
using ZaldeTec.ExportExtensions.DataConfigs;
using ZaldeTec.ExportExtensions.DataConfigsAdditional.ConditionalDisplays;
using ZaldeTec.ExportExtensions.DataConfigsAdditional.ConditionalFormats;
using ZaldeTec.ExportExtensions.DataConfigsAdditional.DashboardItemDataSettings;
using ZaldeTec.ExportExtensions.DataConfigsAdditional.ReferenceLines;
using ZaldeTec.ExportExtensions.DataConfigsAdditional.Theme;
using ZaldeTec.ExportExtensions.Users;
using ZaldeTec.Services.Extensions;
using ZaldeTec.Services.Interfaces.ApplicationServices;
using ZaldeTec.Services.Interfaces.DataHandlers;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.Services.ApplicationServices
{
    public sealed partial class AppExportModelCreator : IAppExportModelCreator
    {
        #region private pieces of code

        /// <summary>
        /// Fills the entry for app.Id in the caller's dictionary, which the caller later reads back
        /// through the same internal id. References come from two places: the serialized state of
        /// the app's filters and the date-range quick filters in the app config.
        /// </summary>
        private void GetExpressionFieldReferencesForExport(Dictionary<int, List<ExpressionFieldReferenceExportView>> allExpressionFieldReferences,
            ZaldeTec.Database.Entities.Application app, HashSet<int> filterIds)
        {
            // Dictionary.Add throws on a duplicate key, so the dictionary must not already hold
            // app.Id when this runs. With no filters, no entry is created in this step.
            if (filterIds.Count != 0)
            {
                // AsEnumerable moves the work into memory so each StateJson can be deserialized.
                // The chain walks filters, then conditions, then only value conditions, then their
                // values, then each value's field references. It exports each reference and keeps
                // the first one for every (TableId, FieldId, FieldRawValue) triple. For example,
                // two conditions that both reference table 3, field 7 with the same raw value give
                // one entry.
                allExpressionFieldReferences.Add(app.Id, [.. _dbContext.ApplicationFilters
                    .Where(x => x.ApplicationId == app.Id)
                    .Select(x => x.StateJson).AsEnumerable().SelectMany(json =>
                        json.DeserializeToFilterState().Filters)
                        .SelectMany(filter => filter.Conditions).OfType<BaseValueFilterConditionState>()
                        .SelectMany(filterCondition => filterCondition.Values).SelectMany(value => value.FieldReferences)
                        .Select(fieldReference => fieldReference.Export(_mapper))
                        .DistinctBy(x => new { x.TableId, x.FieldId, x.FieldRawValue})
                ]);
            }
            AppConfig appConfig = _applicationService.GetAppConfig(app);
            // Runs whether or not filters exist, since quick filters live in the app config rather
            // than in filter rows.
            if (appConfig.QuickFilters?.Rows != null)
            {
                // Assigns through the indexer instead of Add, so it works whether or not the
                // filter step created an entry, starting from an empty list when it did not. Only
                // DateRange quick filters contribute references; every other kind yields none. The
                // merged list is deduplicated on the same triple as above.
                allExpressionFieldReferences[app.Id] = [.. (allExpressionFieldReferences.GetValueOrDefault(app.Id, [])
                    .Where(x => !(x.FieldId is not null && x.TableId is not null))
                    .Union(appConfig.QuickFilters.Rows.SelectMany(quickFilter => quickFilter.Kind is QuickFilterKind.DateRange dateRange ? dateRange.FieldReferences : [])
                    .Select(x => x.Export(_mapper)))
                    .DistinctBy(x => new { x.TableId, x.FieldId, x.FieldRawValue}))];
            }
        }
        #endregion

        #region core
        /// <summary>
        /// Returns null when no application matches uidApp. Otherwise it builds the full export
        /// view, reading app-level collections back by the app's internal id at the end.
        /// </summary>
        public async Task<ApplicationExportView?> GetApplicationExportModelAsync(string uidApp, ExportSettingsEnum exportSettings)
        {
            // WhereIf adds its predicate only when its first argument is true, so each extra
            // condition applies only when the related part is not excluded. An app that fails an
            // applied condition is treated as not found.
            ZaldeTec.Database.Entities.Application? app = await _dbContext.Applications.WhereIf(!exportSettings.HasFlag(ExportSettingsEnum.ExcludeExpressionFieldReferences), ai => ai.ApplicationFilters.Any(x => x.AppId == uidApp))
                .WhereIf(!exportSettings.HasFlag(ExportSettingsEnum.ExcludeQuickFilters), ai =>  ai.AppConfigJsonString != null).AsNoTracking().FirstOrDefaultAsync(x => x.AppId == uidApp);
            if (app is null)
                return null;
            // Maps internal id to VersionBranchId for this app and the apps sharing its
            // ParentApplicationId; app.Id is among them. The map turns stored ids into exported
            // Guids and is inverted further down.
            Dictionary<int, Guid> internalToExternalAppIdMap = await _dbContext.Applications
                .Where(x => x.ParentApplicationId == app.ParentApplicationId).WhereIf(app.ParentApplicationId == null, x => x.ParentApplicationId == null || x.Id == app.Id).Include(x => x.ProjectClient).Select(x => new
                {
                    x.Id,
                    Guid = x.VersionBranchId
                })
                .ToDictionaryAsync(k => k.Id, v => v.Guid);

            ApplicationExportView appExportView = app.Export(_mapper, exportSettings);
            // A root app has no parent id, so its own VersionBranchId is exported in that place.
            appExportView.ParentApplicationId = appExportView.ParentApplicationId ?? appExportView.VersionBranchId;

            // Users are exported as a list of ids only, and only when there are any and they are
            // not excluded.
            if (!app.Users.IsEmpty() && !exportSettings.HasFlag(ExportSettingsEnum.ExcludeUsers))
            {
                appExportView.UserIds = app.Users.Select(x => x.UserId).ToList();
            }

            // Link rows where ApplicationId equals DataSourceId are skipped. The internal
            // ApplicationId is replaced by its Guid; it is always app.Id here, which the map
            // holds.
            List<ApplicationDataSourceExportView> dataSources = await _dbContext.ApplicationDataSources.Where(x => x.ApplicationId == app.Id && x.ApplicationId != x.DataSourceId).Select(appDataSource => new ApplicationDataSourceExportView()
            {
                ApplicationId = internalToExternalAppIdMap[appDataSource.ApplicationId],
                DataSourceId = appDataSource.DataSourceId
            }).ToListAsync();

            // Keeps the first link for each data source id.
            appExportView.Datasources.AddRange([.. dataSources.DistinctBy(x => x.DataSourceId)]);

            List<DashboardItem> dashboardItems = await _dashboardItemService.GetAllItemsAsync(app.Id);
            List<DashboardItemExportView> exportDashboardItems = [];
            // This id set scopes every per-item query below to this app's dashboard items.
            HashSet<int> dashboardItemsIds = [.. dashboardItems.Select(x => x.Id)];
            // Fields of each distinct item, flattened; they feed the sort, TopN, hint and
            // data-settings lookups.
            List<DashboardItemField> dashboardItemsFields = [.. dashboardItems.DistinctBy(x => x.Id).SelectMany(x => x.Fields)];
            // Each per-item table is loaded once for all items, grouped by item id and exported.
            // Items without rows get no key, so the later lookups fall back to an empty list.
            Dictionary<int, List<DashboardItemDrillStateExportView>> drillStates = (await _dbContext.DashboardItemDrillStates.Where(x => dashboardItemsIds.Contains(x.DashboardItemId))
                .AsNoTracking().ToListAsync()).GroupBy(x => x.DashboardItemId).ToDictionary(k => k.Key, v => v.Select(x => x.Export(_mapper)).ToList());
            Dictionary<int, List<DashboardItemFilterExportView>> dashboardItemFilters = (await _dbContext.DashboardItemFilters.Where(x => dashboardItemsIds.Contains(x.DashboardItemId))
                .AsNoTracking().ToListAsync()).GroupBy(x => x.DashboardItemId).ToDictionary(k => k.Key, v => v.Select(x => x.Export(_mapper)).ToList());
            Dictionary<int, List<DashboardItemConditionalDisplayExportView>> conditionalDisplays = (await _dbContext.DashboardItemConditionalDisplays.Where(x => dashboardItemsIds.Contains(x.DashboardItemId))
                .AsNoTracking().ToListAsync()).GroupBy(x => x.DashboardItemId).ToDictionary(k => k.Key, v => v.Select(x => x.Export(_mapper)).ToList());
            Dictionary<int, List<DashboardItemConditionalFormatExportView>> conditionalFormats = (await _dbContext.DashboardItemConditionalFormats.Where(x => dashboardItemsIds.Contains(x.DashboardItemId))
                .AsNoTracking().ToListAsync()).GroupBy(x => x.DashboardItemId).ToDictionary(k => k.Key, v => v.Select(x => x.Export(_mapper)).ToList());
            // The navigation actions' app filters and bookmarks are included so their export
            // carries them.
            Dictionary<int, List<DashboardItemNavigationActionExportView>> navigateAction = (await _dbContext.DashboardItemNavigationActions.Include(x => x.NavigationActionAppFilters).Include(x => x.NavigationActionBookmarks).Where(x => dashboardItemsIds.Contains(x.DashboardItemId))
                .AsNoTracking().ToListAsync()).GroupBy(x => x.DashboardItemId).ToDictionary(k => k.Key, v => v.Select(x => x.Export(_mapper)).ToList());
            Dictionary<int, List<DashboardItemBookmarkActionExportView>> bookmarkAction = (await _dbContext.DashboardItemBookmarkActions.Where(x => dashboardItemsIds.Contains(x.DashboardItemId))
                .AsNoTracking().ToListAsync()).GroupBy(x => x.DashboardItemId).ToDictionary(k => k.Key, v => v.Select(x => x.Export(_mapper)).ToList());
            // Ids of this app's filters. A user-filter relation is taken when either of its ends
            // is one of these.
            HashSet<int> filterIds = [.. _dbContext.ApplicationFilters.Where(x => x.ApplicationId == app.Id).Select(x => x.Id)];
            // Keyed by app.Id so it is read back with the same lookup as the other app-level
            // collections near the end.
            Dictionary<int, List<UserFilterExportView>> userFilters = new()
            {
                [app.Id] = [.. (await _dbContext.ApplicationFilterUserFilterRelations.Where(x => filterIds.Contains(x.ToId) || filterIds.Contains(x.FromId)).AsNoTracking().ToListAsync()).Select(x => x.Export(_mapper))]
            };
            List<ApplicationFilterBookmarkOrder> bookmarkLinks = await _dbContext.ApplicationFilterBookmarkOrders.Where(x => filterIds.Contains(x.FilterId)).AsNoTracking().ToListAsync();

            // Field ids flagged IsSort; they are handed to the pivot and heat-map loaders and to
            // the sort builder.
            List<int> sortFieldIds = [.. dashboardItemsFields.Where(x => x.IsSort).Select(x => x.Id)];
            HashSet<int> pivotDataFieldIds = ExportDataFieldIds(dashboardItemsFields, DashboardItemDataFieldType.PivotData);
            HashSet<int> heatMapDataFieldIds = ExportDataFieldIds(dashboardItemsFields, DashboardItemDataFieldType.Value);
            HashSet<int> kpiDataFieldIds = ExportDataFieldIds(dashboardItemsFields, DashboardItemDataFieldType.Value);
            HashSet<int> fieldIds = [.. dashboardItemsFields.Select(x => x.Id)];
            // One TopN and one extra hint per field. ToDictionaryAsync throws if a field has two
            // rows in either table.
            Dictionary<int, DashboardItemTopNExportView> topNs = await _dbContext.DashboardItemTopNs.Where(x => fieldIds.Contains(x.DashboardItemFieldId)).AsNoTracking().ToDictionaryAsync(k => k.DashboardItemFieldId, v => v.Export(_mapper));
            Dictionary<int, DashboardItemExtraHintExportView> extraHints = await _dbContext.DashboardItemExtraHints.Where(x => fieldIds.Contains(x.DashboardItemFieldId)).AsNoTracking().ToDictionaryAsync(k => k.DashboardItemFieldId, v => v.Export(_mapper));
            // Inverts the map to Guid to internal id. ToDictionary throws if two of the apps share
            // a VersionBranchId.
            Dictionary<Guid, int> externalToInternalAppIdMap = internalToExternalAppIdMap.ToDictionary(x => x.Value, x => x.Key);
            // Loads view settings for every app in the map, though only this app's entry is read
            // later.
            Dictionary<int, ApplicationViewSettingsExportView> appViewSettings = await _dbContext.ApplicationViewSettings.AsNoTracking().Where(x => externalToInternalAppIdMap.Values.Contains(x.ApplicationId)).ToDictionaryAsync(k => k.ApplicationId, v => v.Export(_mapper));
            // Stays empty when expression field references are excluded, so the export then gets
            // an empty list.
            Dictionary<int, List<ExpressionFieldReferenceExportView>> allExpressionFieldReferences = [];
            if (!exportSettings.HasFlag(ExportSettingsEnum.ExcludeExpressionFieldReferences))
            {
                GetExpressionFieldReferencesForExport(allExpressionFieldReferences, app, filterIds);
            }
            Dictionary<int, List<NestedExpressionReferencesExportView>> nestedExpression = await GetAppNestedExpressionsReferenceForExport(app.Id);
            // Grouped by ApplicationId, which here can only give the single key app.Id.
            Dictionary<int, List<ApplicationFilterExportView>> appFilters = (await _dbContext.ApplicationFilters.Where(x => x.ApplicationId == app.Id).AsNoTracking().ToListAsync())
                .GroupBy(x => x.ApplicationId).ToDictionary(k => k.Key, v => v.Select(x => x.Export(_mapper)).ToList());

            // The same set instance goes to the pivot and heat-map loaders and then to the sort
            // builder. The loaders therefore run first, so anything they put in the set is visible
            // when sorts are built.
            HashSet<int> excludedSortIds = [];
            KpiSettingsForExportResult dashboardItemKpiSettings = await GetKpiSettingsForExportAsync(dashboardItemsFields, kpiDataFieldIds, exportSettings);
            PivotSettingsForExportResult dashboardItemPivotSettings = await GetPivotSettingsForExportAsync(dashboardItemsFields, pivotDataFieldIds, sortFieldIds, excludedSortIds, exportSettings);
            HeatMapSettingsForExportResult dashboardItemHeatMapSettings = await GetHeatMapSettingsForExportAsync(dashboardItemsFields, heatMapDataFieldIds, sortFieldIds, excludedSortIds, exportSettings);

            Dictionary<int, List<DashboardItemSortExportView>> dashboardItemSort = GetDashboardItemSortForExport(dashboardItemsFields, sortFieldIds, excludedSortIds);
            // Each bookmark order row is copied field by field, keyed by app.Id like the user
            // filters.
            Dictionary<int, List<FilterBookmarkLinkExportView>> bookmarkFilter = new()
            {
                [app.Id] = [.. bookmarkLinks.Select(s => new FilterBookmarkLinkExportView()
                {
                    FilterId = s.FilterId,
                    SourceFilterId = s.SourceFilterId,
                    OrderNumber = s.OrderNumber
                })]
            };
            // These queries are not run here. They run once per dashboard item inside the loop
            // near the end.
            IQueryable<ReferenceLine> referenceLines = _dbContext.ReferenceLines.Where(rl => dashboardItemsIds.Contains(rl.DashboardItemId)).AsNoTracking();
            IQueryable<TotalModeDataSettings> totals = _dbContext.TotalModeDataSettings.Where(td => dashboardItemsIds.Contains(td.DashboardItemId)).AsNoTracking();


            // Only data sources marked InUse and used at least once are exported. Each keeps its
            // first data set per Id and has its parameters replaced with the export form that the
            // handler for its type gives.
            appExportView.DataSourceViews = [.. app.ApplicationDataSources.Where(x => x.ApplicationId == app.Id).Select(x => x.DataSource)
                .Where(x => x.InUse && x.LastUsedDate is not null).Select(dataSource =>
                {
                    DataSourceExportView dataSourceView = dataSource.Export(_mapper, exportSettings);
                    dataSourceView.DataSetViews = [.. dataSourceView.DataSetViews.DistinctBy(x => x.Id)];
                    dataSourceView.DataSourceParameters = _dataHandlersService.GetDataSourceHandler(dataSource.DataSourceType).GetDataSourceParameterForExport(dataSource.Parameters);
                    return dataSourceView;
                })];
            // Items are deduplicated by Id before export, matching the deduplication used when
            // their fields were collected.
            exportDashboardItems = [.. dashboardItems.DistinctBy(x => x.Id).Select(x => x.Export(_mapper, exportSettings))];
            exportDashboardItems.ForEach(item =>
            {
                // Fields are ordered by Type, then IsSystem, then Order.
                item.Fields.AddRange([.. dashboardItemsFields.Where(x => x.DashboardItemId == item.Id).OrderBy(x => x.Type).ThenBy(x => x.IsSystem).ThenBy(x => x.Order).Select(x => x.Export(_mapper))]);
                // `?.Count > 0` is false for an empty dictionary, which skips the lookup when no
                // item has rows.
                if (drillStates?.Count > 0)
                    item.DrillStates.AddRange(drillStates.GetValueOrDefault(item.Id, []));
                if (dashboardItemFilters?.Count > 0)
                    item.Filters.AddRange(dashboardItemFilters.GetValueOrDefault(item.Id, []));
                if (conditionalDisplays?.Count > 0)
                    item.ConditionalDisplays.AddRange(conditionalDisplays.GetValueOrDefault(item.Id, []));
                if (conditionalFormats?.Count > 0)
                    item.ConditionalFormats.AddRange(conditionalFormats.GetValueOrDefault(item.Id, []));
                if (navigateAction?.Count > 0)
                    item.NavigationActions.AddRange(navigateAction.GetValueOrDefault(item.Id, []));
                if (bookmarkAction?.Count > 0)
                    item.BookmarkActions.AddRange(bookmarkAction.GetValueOrDefault(item.Id, []));
            });

            exportDashboardItems.ForEach(item =>
            {
                item.Fields.ForEach(field =>
                {
                    // GetValueOrDefault with null leaves TopN and ExtraHint null for fields
                    // without a row.
                    field.TopN = topNs.GetValueOrDefault(field.Id, null);
                    field.ExtraHint = extraHints.GetValueOrDefault(field.Id, null);
                });
            });

            // The export view's Id is turned back into the internal id to key these lookups. The
            // indexer throws KeyNotFoundException if that Guid is missing from the map.
            appExportView.ViewSettings = appViewSettings.GetValueOrDefault(externalToInternalAppIdMap[appExportView.Id], null!);
            appExportView.ExpressionFieldReferences = allExpressionFieldReferences.GetValueOrDefault(externalToInternalAppIdMap[appExportView.Id], []);
            appExportView.NestedExpressionReferences = nestedExpression.GetValueOrDefault(externalToInternalAppIdMap[appExportView.Id], []);
            appExportView.UserFilters.AddRange(userFilters.GetValueOrDefault(externalToInternalAppIdMap[appExportView.Id], []));
            appExportView.ApplicationFilters.AddRange(appFilters.GetValueOrDefault(externalToInternalAppIdMap[appExportView.Id], []));
            appExportView.BookmarkLinks.AddRange(bookmarkFilter.GetValueOrDefault(externalToInternalAppIdMap[appExportView.Id], []));


            // Base view settings per item. Their ids key the specialized view-setting tables,
            // whose rows share the base row's Id.
            List<DashboardItemBaseViewSettings> dataViewSettings = await _dbContext.DashboardItemBaseViewSettings.Where(x => dashboardItemsIds.Contains(x.DashboardItemId)).AsNoTracking().ToListAsync();
            HashSet<int> dataViewSettingIds = [.. dataViewSettings.Select(x => x.Id)];
            Dictionary<int, DashboardItemContainerViewSettingExportView> containerViewSettings = await _dbContext.DashboardItemContainerViewSettings.Where(x => dataViewSettingIds.Contains(x.Id)).AsNoTracking().ToDictionaryAsync(k => k.Id, v => v.Export(_mapper));
            Dictionary<int, DashboardItemGeoAnalViewSettingsExportView> geoAnalViewSettings = await _dbContext.DashboardItemGeoAnalViewSettings.Where(x => dataViewSettingIds.Contains(x.Id)).AsNoTracking().ToDictionaryAsync(k => k.Id, v => v.Export(_mapper));
            Dictionary<int, DashboardItemImageViewSettingsExportView> imageViewSettings = await _dbContext.DashboardItemImageViewSettings.Where(x => dataViewSettingIds.Contains(x.Id)).AsNoTracking().ToDictionaryAsync(k => k.Id, v => v.Export(_mapper));
            Dictionary<int, DashboardItemPivotViewSettingsExportView> pivotViewSettings = await _dbContext.DashboardItemPivotViewSettings.Where(x => dataViewSettingIds.Contains(x.Id)).AsNoTracking().ToDictionaryAsync(k => k.Id, v => v.Export(_mapper));
            Dictionary<int, DashboardItemVariableControlViewSettingsExportView> variableControlViewSettings = await _dbContext.DashboardItemVariableControlViewSettings.Where(x => dataViewSettingIds.Contains(x.Id)).AsNoTracking().ToDictionaryAsync(k => k.Id, v => v.Export(_mapper));
            // Keyed by DashboardItemId; ToDictionary throws if an item has more than one base
            // view-setting row.
            Dictionary<int, DashboardItemBaseViewSettingsExportView> dashboardDataViewSettings = dataViewSettings.ToDictionary(k => k.DashboardItemId, v => v.Export(_mapper));

            // Copies the pairs to a list to use ForEach, then fills each base setting's
            // specialized settings, leaving null where a table has no row.
            dashboardDataViewSettings.ToList().ForEach(x =>
            {
                x.Value.ContainerViewSetting = containerViewSettings.GetValueOrDefault(x.Value.Id, null!);
                x.Value.GeoAnalViewSettings = geoAnalViewSettings.GetValueOrDefault(x.Value.Id, null!);
                x.Value.ImageViewSettings = imageViewSettings.GetValueOrDefault(x.Value.Id, null!);
                x.Value.PivotViewSettings = pivotViewSettings.GetValueOrDefault(x.Value.Id, null!);
                x.Value.VariableControlViewSettings = variableControlViewSettings.GetValueOrDefault(x.Value.Id, null!);
            });
            exportDashboardItems.ForEach(item =>
            {
                // Items without a base view-setting row get null.
                item.ViewSettings = dashboardDataViewSettings.GetValueOrDefault(item.Id, null!);
            });
            // Data settings and sorts are keyed by field id across all items; fields missing from
            // a dictionary get null.
            exportDashboardItems.SelectMany(item => item.Fields).ToList().ForEach(x =>
            {
                x.KpiDataSettings = dashboardItemKpiSettings.ExportModelsDictionary.GetValueOrDefault(x.Id, null!);
                x.PivotDataSettings = dashboardItemPivotSettings.ExportModelsDictionary.GetValueOrDefault(x.Id, null!);
                x.HeatMapDataSettings = dashboardItemHeatMapSettings.ExportModelsDictionary.GetValueOrDefault(x.Id, null!);
                x.Sort = dashboardItemSort.GetValueOrDefault(x.Id, null!);
            });
            exportDashboardItems.ForEach(item =>
            {
                // Runs the deferred queries, one round trip per item for reference lines and one
                // for totals.
                item.ReferenceLineExportViews = referenceLines.Where(w => item.Id == w.DashboardItemId).Select(s => s.Export(_mapper)).ToList();
                // Takes the first totals row for the item, or null when it has none.
                item.TotalModeDataSettingsExportView = totals.Where(td => td.DashboardItemId == item.Id).Select(td => td.Export(_mapper)).FirstOrDefault();
            });

            appExportView.DashboardItems = [.. exportDashboardItems];

            // Quick filters are exported from the loaded app entity unless excluded.
            if (!exportSettings.HasFlag(ExportSettingsEnum.ExcludeQuickFilters))
            {
                appExportView.ApplicationQuickFiltersView = app.Export();
            }

            return appExportView;
        }
        #endregion
    }
}
