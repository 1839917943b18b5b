/*
 * Builds one export model for a set of applications and all their descendants. It walks the
 * parent–child hierarchy, then queries each related table for records reachable from those
 * applications and maps them to export views. GetAppsExportWithLogAsync drives the process. The
 * three private helpers load heat map, KPI and pivot data settings for chosen dashboard item
 * fields and return, in small result structs, the sort ids used to pick sort records. Most queries
 * filter by id sets built in earlier steps, so statement order carries the data flow. Dashboard
 * item export messages go to a log returned with the model, and any exception becomes a failed
 * result.
 */
using AutoMapper;
using ZaldeTec.ExportExtensions;
using ZaldeTec.ExportExtensions.DataConfigsAdditional.Actions;
using ZaldeTec.ExportExtensions.DataConfigsAdditional.FieldDataSettings;
using ZaldeTec.ExportExtensions.DataConfigsAdditional.FieldFormulas;
using ZaldeTec.ExportExtensions.DataConfigsAdditional.ParameterDataSettings;
using ZaldeTec.ExportExtensions.DataConfigsAdditional.ShapeActions;
using ZaldeTec.ExportExtensions.Dictionaries;
using ZaldeTec.ExportExtensions.WidgetSettings;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.CollectionsExtensions;
using ZaldeTec.Core.Files;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database;
using ZaldeTec.Database.Entities.Dictionaries;
using ZaldeTec.Enums;
using ZaldeTec.FileServices.FileServices.Interfaces;
using ZaldeTec.Services.Interfaces.ApplicationServices;
using ZaldeTec.Services.Interfaces.AuthServices;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.Services.ApplicationServices;

public sealed partial class AppExportModelCreator: IAppExportModelCreator
{
    #region HeatMapSettings

    /// <summary>
    /// Loads heat map data settings for the given dashboard item fields, with their Sort included,
    /// and keeps one setting per field. DistinctBy keeps the first row met for each field id, so
    /// rows (field 7, sort 10) and (field 7, sort 11) give a dictionary holding only the first row
    /// under key 7, and the sort id set {10}.
    /// </summary>
    private async Task<HeatMapSettingsForExportResult>
        GetHeatMapSettingsForExportWithSorting(IReadOnlyCollection<int> dashboardItemFieldIds)
    {
        // Each row is projected to its field id, its sort id and the mapped export view, so the
        // method can key and deduplicate without keeping the entities.
        var heatMapSettings = await _db.DashboardItemHeatMapDataSettings
            .Where(heatMapS => dashboardItemFieldIds.Contains(heatMapS.DashboardItemFieldId))
            .Include(heatMapS => heatMapS.Sort)
            .Select(heatMapS => new
            {
                heatMapS.DashboardItemFieldId,
                heatMapS.SortId,
                Exported = heatMapS.Export(_mapper)
            })
            .ToListAsync();

        // DistinctBy runs before ToDictionary because ToDictionary throws on a repeated key. The
        // second DistinctBy makes the same selection, so the sort ids belong to the settings
        // actually exported.
        return new HeatMapSettingsForExportResult(
            heatMapSettings.DistinctBy(x => x.DashboardItemFieldId)
                .ToDictionary(x => x.DashboardItemFieldId, x => x.Exported),
            heatMapSettings.DistinctBy(x => x.DashboardItemFieldId)
                .Select(x => x.SortId)
                .ToHashSet()
        );
    }

    #endregion

    #region KpiSettings

    /// <summary>
    /// Follows the heat map helper's pattern over KPI settings and their card sort. Here the card
    /// sort ids are taken from every loaded row, not only from the first row per field. Rows (field
    /// 7, card sort 10) and (field 7, card sort 11) give one dictionary entry for field 7 but the
    /// set {10, 11}.
    /// </summary>
    private async Task<KpiSettingsForExportResult>
        GetKpiSettingsForExportWithSorting(IReadOnlyCollection<int> dashboardItemFieldIds)
    {
        var kpiSettings = await _db.DashboardItemKpiDataSettings
            .Where(kpiS => dashboardItemFieldIds.Contains(kpiS.DashboardItemFieldId))
            .Include(kpiS => kpiS.CardSort)
            .Select(kpiS => new
            {
                kpiS.DashboardItemFieldId,
                kpiS.CardSortId,
                Exported = kpiS.Export(_mapper)
            })
            .ToListAsync();

        return new KpiSettingsForExportResult(
            kpiSettings.DistinctBy(x => x.DashboardItemFieldId)
                .ToDictionary(x => x.DashboardItemFieldId, x => x.Exported),
            kpiSettings
                .Select(x => x.CardSortId)
                .ToHashSet()
        );
    }

    #endregion

    #region PivotSettings

    /// <summary>
    /// Loads pivot data settings for the given fields. Each setting is wrapped in a one-element
    /// list, and its sort id in another, so both result dictionaries hold lists of export views.
    /// </summary>
    private async Task<PivotSettingsForExportResult>
        GetPivotSettingsForExportWithSorting(IReadOnlyCollection<int> dashboardItemFieldIds)
    {
        var pivotSettings = await _db.DashboardItemPivotDataSettings
            .Where(pivotS => dashboardItemFieldIds.Contains(pivotS.DashboardItemFieldId))
            .Include(pivotS => pivotS.Sort)
            .Select(pivotS => new
            {
                pivotS.DashboardItemFieldId,
                Exported = new List<DashboardItemPivotDataSettingsExportView> { pivotS.Export(_mapper) },
                SortIds = new List<int> { pivotS.SortId }
            })
            .ToListAsync();

        // The first dictionary maps field id to its wrapped setting, taking the first row per
        // field. The second flattens the kept rows into (sort id, settings list) pairs and keys
        // them by sort id, again keeping the first pair per id. If fields 7 and 8 both use sort 20
        // and field 7's row comes first, there is a single entry under 20 holding field 7's list.
        return new PivotSettingsForExportResult(
            pivotSettings.DistinctBy(x => x.DashboardItemFieldId)
                .ToDictionary(x => x.DashboardItemFieldId, x => x.Exported),
            pivotSettings.DistinctBy(x => x.DashboardItemFieldId)
                .SelectMany(x => x.SortIds.Select(sortId => (SortId: sortId, x.Exported)))
                .DistinctBy(x => x.SortId)
                .ToDictionary(x => x.SortId, x => x.Exported)
        );
    }

    #endregion


    #region ApplicationsExportViewModel

    /// <summary>
    /// Returns the export model and the log on success. Input ids that match no application still
    /// enter allAppIds and still take part in filters by application id. Only ids found in the
    /// database, plus their descendants, produce exported application records.
    /// </summary>
    public async Task<IOperationResult<(ApplicationsExportViewModel, List<string>)>> GetAppsExportWithLogAsync(
        IReadOnlyCollection<int> ids)
    {
        try
        {
            // Passed into each dashboard item export, which may append messages, and returned
            // alongside the model.
            var exportLog = new List<string>();

            // Collects the requested ids and every descendant. Nearly every later query filters by
            // this set, and many Export calls receive it.
            var allAppIds = ids.ToHashSet();

            // Starts with only the requested ids that exist in the database and then grows with
            // the same descendants as allAppIds. It selects the exported Application rows and the
            // Actions.
            var thisLevelAppIds = await _db.Applications.Where(app => allAppIds.Contains(app.ApplicationId))
                .Select(app => app.ApplicationId).ToHashSetAsync();
            // Starts a breadth-first walk of the child hierarchy. Each pass adds the current level
            // of child ids, then loads the children of that level, and the walk stops when a level
            // has none. For ids {1}, where 1 has children 2 and 3 and 2 has child 4, the passes
            // see [2, 3], then [4], then an empty list, leaving allAppIds {1, 2, 3, 4}.
            var childAppIds = await _db.Applications.Where(app => allAppIds.Contains(app.ApplicationId))
                .SelectMany(app => app.ChildApplications.Select(chld => chld.ApplicationId)).ToListAsync();
            while (childAppIds.Count != 0)
            {
                foreach (var appId in childAppIds)
                {
                    allAppIds.Add(appId);
                    thisLevelAppIds.Add(appId);
                }

                // ToListAsync runs the query before the assignment, so it reads the current
                // level's ids and its result becomes the next level.
                childAppIds = await _db.Applications.Where(app => childAppIds.Contains(app.ApplicationId))
                    .SelectMany(app => app.ChildApplications.Select(chld => chld.ApplicationId))
                    .ToListAsync();
            }

            // Only rows in thisLevelAppIds are exported as applications, and each Export call is
            // given the full allAppIds set.
            var appsExport = new ApplicationsExportViewModel
            {
                Applications = await _db.Applications
                    .Where(app => thisLevelAppIds.Contains(app.ApplicationId))
                    .Select(app => new ApplicationExportView
                    {
                        ApplicationId = app.ApplicationId,
                        Application = app.Export(_mapper, allAppIds)
                    })
                    .ToListAsync()
            };

            // Groups, copies and dashboards are found in two steps: first their ids are collected
            // through the applications' navigation properties, then the rows are loaded and
            // exported from their own tables.
            var groupIds = await _db.Applications
                .Where(app => allAppIds.Contains(app.ApplicationId))
                .SelectMany(app => app.GroupItems)
                .Select(gi => gi.GroupId)
                .ToArrayAsync();

            appsExport.Groups = await _db.Groups
                .Where(g => groupIds.Contains(g.GroupId))
                .Select(g => g.Export(_mapper, allAppIds))
                .ToListAsync();

            var copyIds = await _db.Applications
                .Where(app => allAppIds.Contains(app.ApplicationId))
                .SelectMany(app => app.Copies)
                .Select(copy => copy.CopyId)
                .ToArrayAsync();

            appsExport.Copies = await _db.Copies
                .Where(copy => copyIds.Contains(copy.CopyId))
                .Select(copy => copy.Export(_mapper))
                .ToListAsync();

            // Dashboard ids come from the applications' dashboards plus the dashboards referenced
            // by the exported copies, whose ids are loaded as an array first and concatenated into
            // the query. A dashboard reached both ways appears twice in the array but is exported
            // once, because the next filter is a Contains test.
            var dashboardIds = await _db.Applications
                .Where(app => allAppIds.Contains(app.ApplicationId))
                .SelectMany(app => app.Dashboards)
                .Select(d => d.DashboardId)
                .Concat(
                    await _db.Copies
                        .Where(c => copyIds.Contains(c.CopyId))
                        .Select(c => c.DashboardId)
                        .ToArrayAsync()
                )
                .ToArrayAsync();

            appsExport.Dashboards = await _db.Dashboards
                .Where(d => dashboardIds.Contains(d.DashboardId))
                .Select(d => d.Export(_mapper, allAppIds))
                .ToListAsync();

            // Tabs of the selected dashboards. Their ids select both the dashboard items and the
            // dashboard item modals.
            var dashboardTabIds = await _db.Dashboards
                .Where(d => dashboardIds.Contains(d.DashboardId))
                .SelectMany(d => d.Tabs)
                .Select(t => t.DashboardTabId)
                .ToArrayAsync();

            appsExport.DashboardTabs = await _db.DashboardTabs
                .Where(t => dashboardTabIds.Contains(t.DashboardTabId))
                .Select(t => t.Export(_mapper, allAppIds))
                .ToListAsync();

            // Dashboard items are loaded as entities once and reused in memory for later filters:
            // selections, parameters, children tables and chart files.
            var resultDashboardItemRoutes = await _db.DashboardItems
                .Where(i => dashboardTabIds.Contains(i.DashboardItemTabId))
                .ToListAsync();
            // Only KPI and pivot items add view sources, and through them the view queries and
            // dashboard item fields. Items of other types add only their view ids.
            var resultViewSourceIds = resultDashboardItemRoutes
                .Where(item =>
                    item.DashboardItemType is DashboardItemTypeEnum.Kpi or DashboardItemTypeEnum.Pivot)
                .Select(item => item.DashboardItemViewSourceId)
                .Distinct()
                .ToArray();

            // View ids are taken from all items, without deduplication, and are used only to
            // select view item formulas.
            var resultViewIds = resultDashboardItemRoutes
                .Select(item => item.DashboardItemViewId)
                .ToArray();

            // Export runs in memory here, which lets each item write to exportLog.
            appsExport.DashboardItems = resultDashboardItemRoutes
                .Select(dashboardItem => dashboardItem
                    .Export(_mapper, allAppIds, exportLog))
                .ToList();


            // Chains from view sources to view queries to their query fields. The query ids also
            // select the dashboard item fields and the exported view queries.
            var resultViewQueryIds = await _db.ViewSources
                .Where(viewSource => resultViewSourceIds.Contains(viewSource.ViewSourceId))
                .Select(viewSource => viewSource.ViewQueryId)
                .ToArrayAsync();

            var resultQueryFieldIds = await _db.ViewQueries
                .Where(viewQuery => resultViewQueryIds.Contains(viewQuery.ViewQueryId))
                .SelectMany(viewQuery => viewQuery.Fields)
                .Select(field => field.ViewQueryFieldId)
                .ToArrayAsync();

            // Filter-type fields are left out, so no heat map, KPI or pivot settings, formulas or
            // field records are exported for them.
            var resultDashboardItemFieldIds = await _db.DashboardItemFields
                .Where(itemField =>
                    itemField.DashboardItemFieldType != DashboardItemFieldTypeEnum.Filter &&
                    resultViewQueryIds.Contains(itemField.DashboardItemFieldViewQueryId))
                .Select(itemField => itemField.DashboardItemFieldId)
                .ToArrayAsync();

            // The three settings helpers run one after another on the same field ids, and their
            // sort id outputs are combined below.
            var heatMapSettingsForExport =
                await GetHeatMapSettingsForExportWithSorting(resultDashboardItemFieldIds);

            appsExport.HeatMapSettings = heatMapSettingsForExport.HeatMapSettingsForExport;

            var kpiSettingsForExport = await GetKpiSettingsForExportWithSorting(resultDashboardItemFieldIds);

            appsExport.KpiSettings = kpiSettingsForExport.KpiSettingsForExport;

            var pivotSettingsForExport =
                await GetPivotSettingsForExportWithSorting(resultDashboardItemFieldIds);

            appsExport.PivotSettings = pivotSettingsForExport.PivotSettingsForExport;

            // A sort is exported if any helper referenced it: through the heat map sort ids, the
            // KPI card sort ids or the keys of the pivot sort dictionary.
            appsExport.DashboardItemSorts = await _db.DashboardItemSorts
                .Where(s => heatMapSettingsForExport.SortIds.Contains(s.SortId) ||
                            kpiSettingsForExport.SortIds.Contains(s.SortId) ||
                            pivotSettingsForExport.PivotSortSettingsForExport.Keys.Contains(s.SortId))
                .Select(s => s.Export(_mapper))
                .ToListAsync();

            // Pivot sort settings items are selected by matching SortSettingsItemId against the
            // pivot sort dictionary's keys, which are sort ids. Columns, and rows with their
            // cells, are exported inside the projection. The value tuple and row views are built
            // after loading.
            appsExport.DashboardItemPivotSortSettings = await _db.DashboardItemPivotSortSettingsItems
                .Where(s => pivotSettingsForExport.PivotSortSettingsForExport.Keys.Contains(s.SortSettingsItemId))
                .Select(s => new
                {
                    s.SortSettingsItemId,
                    SortColumns = s.SortColumns.Select(c => c.Export(_mapper)).ToList(),
                    SortRows = s.SortRows.Select(r => new
                    {
                        Row = r.Export(_mapper),
                        Cells = r.Cells.Select(c => c.Export(_mapper)).ToList()
                    }).ToList()
                })
                .ToDictionaryAsync(item => item.SortSettingsItemId, item => (item.SortColumns,
                    item.SortRows.Select(r =>
                        new PivotSortSettingsItems_DashboardItemPivotSortRowSettingsExportView(r.Row, r.Cells)).ToList()));

            // Settings item ids are read from the already exported heat map and KPI settings, so
            // these lines must follow the helper calls above.
            var heatMapSettingsItemIds = appsExport.HeatMapSettings.SelectMany(pair => pair.Value.Items).Select(item => item.HeatMapSettingsItemId)
                .ToHashSet();
            var kpiSettingsItemIds = appsExport.KpiSettings.SelectMany(pair => pair.Value.Items).Select(item => item.KpiSettingsItemId)
                .ToHashSet();

            // Heat map and KPI item ids are merged into one set, and both kinds are matched
            // against the gradient items' HeatMapSettingsItemId.
            var settingsItemIds = heatMapSettingsItemIds.Concat(kpiSettingsItemIds).ToHashSet();

            appsExport.LinearGradientColorItems = await _db.DashboardItemLinearGradientColorItems
                .Where(item => settingsItemIds.Contains(item.HeatMapSettingsItemId))
                .Select(item => item.Export(_mapper))
                .ToListAsync();

            // Field records are exported for the same ids that selected the settings, so the field
            // of each exported setting is included.
            appsExport.DashboardItemFields = await _db.DashboardItemFields
                .Where(itemField => resultDashboardItemFieldIds.Contains(itemField.DashboardItemFieldId))
                .Select(itemField => itemField.Export(_mapper, allAppIds))
                .ToListAsync();

            // Selections, like parameters below, are matched by the ids of the in-memory dashboard
            // items.
            appsExport.DashboardItemSelections = await _db.DashboardItemSelections
                .Where(dis => resultDashboardItemRoutes.Select(di => di.DashboardItemId).Contains(dis.DashboardItemId))
                .Select(dis => dis.Export(_mapper, allAppIds))
                .ToListAsync();

            appsExport.DashboardItemFieldFormulas = await _db.DashboardItemFieldFormulas
                .Where(itemFormula =>
                    resultDashboardItemFieldIds.Contains(itemFormula.DashboardItemFieldId))
                .Select(itemFormula => itemFormula.Export(_mapper))
                .ToListAsync();

            appsExport.ViewItemFormulas = await _db.ViewItemFormulas
                .Where(viewItemFormula => resultViewIds.Contains(viewItemFormula.ViewId))
                .Select(viewItemFormula => viewItemFormula.Export(_mapper))
                .ToListAsync();

            appsExport.ViewSources = await _db.ViewSources
                .Where(viewSource => resultViewSourceIds.Contains(viewSource.ViewSourceId))
                .Select(viewSource => viewSource.Export(_mapper, allAppIds))
                .ToListAsync();

            appsExport.ViewQueries = await _db.ViewQueries
                .Where(viewQuery => resultViewQueryIds.Contains(viewQuery.ViewQueryId))
                .Select(viewQuery => viewQuery.Export(_mapper))
                .ToListAsync();


            appsExport.ViewQueryFields = await _db.ViewQueryFields
                .Where(viewField => resultQueryFieldIds.Contains(viewField.ViewQueryFieldId))
                .Select(viewField => viewField.Export(_mapper, allAppIds))
                .ToListAsync();

            appsExport.DashboardItemParameters = await _db.DashboardItemParameters
                .Where(itemParameter => resultDashboardItemRoutes
                    .Select(item => item.DashboardItemId)
                    .Contains(itemParameter.DashboardItemId))
                .Select(itemParameter => itemParameter.Export(_mapper))
                .ToListAsync();

            #region DashboardItemModals

            // Modal fields are reached through the modals on the selected tabs. Their ids then
            // select the field records, their selections and their formulas.
            var modalFieldsIds = await _db.DashboardItemModals
                .Where(modal => dashboardTabIds.Contains(modal.DashboardItemTabId))
                .SelectMany(modal => modal.Fields)
                .Select(field => field.DashboardItemModalFieldId)
                .ToArrayAsync();

            appsExport.DashboardItemModalFields = await _db.DashboardItemModalFields
                .Where(field => modalFieldsIds.Contains(field.DashboardItemModalFieldId))
                .Select(field => field.Export(_mapper))
                .ToListAsync();

            appsExport.DashboardItemModalFieldSelections = await _db.DashboardItemModalFieldSelections
                .Where(selection => modalFieldsIds.Contains(selection.DashboardItemModalFieldId))
                .Select(selection => selection.Export(_mapper))
                .ToListAsync();

            appsExport.DashboardItemModalFieldFormulas = await _db.DashboardItemModalFieldFormulas
                .Where(itemFormula => modalFieldsIds.Contains(itemFormula.DashboardItemModalFieldId))
                .Select(itemFormula => itemFormula.Export(_mapper))
                .ToListAsync();

            #endregion

            // Actions are filtered by thisLevelAppIds, which omits requested ids not found in the
            // database, where most other sections use allAppIds.
            appsExport.Actions = await _db.Actions
                .Where(action => thisLevelAppIds.Contains(action.ApplicationId))
                .Select(action => action.Export(_mapper))
                .ToListAsync();


            // Action subtypes are chosen by the exported action type: KeyValue actions lead to
            // KeyValueActions and Link actions to ShapeActions. These steps must therefore follow
            // the Actions export.
            var keyValueActionIds = appsExport.Actions
                .Where(a => a.ActionType == ActionTypeEnum.KeyValue)
                .Select(a => a.ActionId)
                .ToArray();

            appsExport.KeyValueActions = await _db.KeyValueActions
                .Where(kva => keyValueActionIds.Contains(kva.ActionId))
                .Select(kva => kva.Export(_mapper))
                .ToListAsync();


            var shapeActionIds = appsExport.Actions
                .Where(a => a.ActionType == ActionTypeEnum.Link)
                .Select(a => a.ActionId)
                .ToArray();

            appsExport.ShapeActions = await _db.ShapeActions
                .Where(sa => shapeActionIds.Contains(sa.ActionId))
                .Select(a => a.Export(_mapper))
                .ToListAsync();

            // Action parameters come from the shape actions. Inner parameters come from the shape
            // actions and from the value parameter of key-value actions.
            var actionParameterIds = appsExport.ShapeActions.Select(a => a.ActionParameterId)
                .ToArray();

            appsExport.ActionParameters = await _db.ActionParameters
                .Where(ap => actionParameterIds.Contains(ap.ActionParameterId))
                .Select(ap => ap.Export(_mapper))
                .ToListAsync();

            var innerParameterIds =
                appsExport.ShapeActions.Select(a => a.ActionInnerParameterId)
                    .Concat(appsExport.KeyValueActions.Select(a => a.ActionValueParameterId))
                    .ToArray();

            appsExport.ActionInnerParameters = await _db.ActionInnerParameters
                .Where(aip => innerParameterIds.Contains(aip.ActionInnerParameterId))
                .Select(aip => aip.Export(_mapper))
                .ToListAsync();

            // Shapes of all applications in the export are loaded first. Their ids then select
            // entries in ShapeActionsInDashboard.
            appsExport.Shapes = await _db.Shapes
                .Where(shape => allAppIds.Contains(shape.ApplicationId))
                .Select(shape => shape.Export(_mapper, allAppIds))
                .ToListAsync();

            var shapeIds = appsExport.Shapes.Select(shape => shape.ShapeId)
                .ToArray();

            appsExport.ShapeActionsInShapes = await _db.ShapeActionsInDashboard
                .Where(said => shapeIds.Contains(said.ShapeId))
                .Select(said => said.Export(_mapper))
                .ToListAsync();


            // The exported filters supply action ids, which select both the filter actions and
            // their selections.
            appsExport.ApplicationFilters = await _db.ApplicationFilters
                .Where(af => allAppIds.Contains(af.ApplicationId))
                .Select(af => af.Export(_mapper))
                .ToListAsync();


            var applicationFilterActionIds = appsExport.ApplicationFilters
                .Select(af => af.ApplicationFilterActionId)
                .ToArray();

            appsExport.ApplicationFilterActions = await _db.ApplicationFilterActions
                .Where(afa => applicationFilterActionIds.Contains(afa.ApplicationFilterActionId))
                .Select(afa => afa.Export(_mapper))
                .ToListAsync();

            appsExport.ApplicationFilterActionSelections = await _db.ApplicationFilterActionSelections
                .Where(afas => applicationFilterActionIds.Contains(afas.ApplicationFilterActionId))
                .Select(afas => afas.Export(_mapper))
                .ToListAsync();

            appsExport.Parameters = await _db.Parameters
                .Where(p => allAppIds.Contains(p.ApplicationId))
                .Select(p => p.Export(_mapper, allAppIds))
                .ToListAsync();

            appsExport.ParameterFunctions = await _db.ParameterFunctions
                .Where(pf => allAppIds.Contains(pf.ApplicationId))
                .Select(pf => pf.Export(_mapper))
                .ToListAsync();

            #region Parameters settings

            var parameterConstantSwitchSettingIds = await _db.ParameterConstantSwitchSettings
                .Select(p => p.ParameterConstantSwitchSettingId)
                .ToArrayAsync();


            appsExport.ParameterConstantSwitchSettings = await _db.ParameterConstantSwitchSettings
                .Where(setting => parameterConstantSwitchSettingIds.Contains(setting.ParameterConstantSwitchSettingId))
                .Select(setting => setting.Export(_mapper))
                .ToListAsync();


            var parameterConstantNumberSettingIds = await _db.ParameterConstantNumberSettings
                .Select(p => p.ParameterConstantNumberSettingId)
                .ToArrayAsync();

            appsExport.ParameterConstantNumberSettings = await _db.ParameterConstantNumberSettings
                .Where(setting =>
                    parameterConstantNumberSettingIds.Contains(setting.ParameterConstantNumberSettingId))
                .Select(setting => setting.Export(_mapper))
                .ToListAsync();

            var parameterConstantDateSettingIds = await _db.ParameterConstantDateSettings
                .Select(p => p.ParameterConstantDateSettingId)
                .ToArrayAsync();


            appsExport.ParameterConstantDateSettings = await _db.ParameterConstantDateSettings
                .Where(setting =>
                    parameterConstantDateSettingIds.Contains(setting.ParameterConstantDateSettingId))
                .Select(setting => setting.Export(_mapper))
                .ToListAsync();

            var parameterConstantTextSettingIds = await _db.ParameterConstantTextSettings
                .Select(p => p.ParameterConstantTextSettingId)
                .ToArrayAsync();

            appsExport.ParameterConstantTextSettings = await _db.ParameterConstantTextSettings
                .Where(setting =>
                    parameterConstantTextSettingIds.Contains(setting.ParameterConstantTextSettingId))
                .Select(setting => setting.Export(_mapper))
                .ToListAsync();

            var parameterQuerySettingIds = await _db.ParameterQuerySettings
                .Select(p => p.ParameterQuerySettingId)
                .ToArrayAsync();


            appsExport.ParameterQuerySettings = await _db.ParameterQuerySettings
                .Where(setting => parameterQuerySettingIds.Contains(setting.ParameterQuerySettingId))
                .Select(setting => setting.Export(_mapper))
                .ToListAsync();

            var parameterSearchQuerySelectedItemQuerySettingIds = await _db.ParameterSearchSelectedQuerySettings
                .Select(p => p.ParameterSearchSelectedQuerySettingId)
                .ToArrayAsync();

            appsExport.ParameterSearchSelectedQuerySettings = await _db.ParameterSearchSelectedQuerySettings
                .Where(setting =>
                    parameterSearchQuerySelectedItemQuerySettingIds.Contains(
                        setting.ParameterSearchSelectedQuerySettingId))
                .Select(setting => setting.Export(_mapper))
                .ToListAsync();

            var parameterSearchQueryRelatedItemQuerySettingIds = await _db.ParameterSearchRelatedQuerySettings
                .Select(p => p.ParameterSearchRelatedQuerySettingId)
                .ToArrayAsync();


            appsExport.ParameterSearchRelatedQuerySettings = await _db.ParameterSearchRelatedQuerySettings
                .Where(setting =>
                    parameterSearchQueryRelatedItemQuerySettingIds.Contains(setting
                        .ParameterSearchRelatedQuerySettingId))
                .Select(setting => setting.Export(_mapper))
                .ToListAsync();

            #endregion

            // Combines the exported parameters with the parameters referenced by filter action
            // selections, so this must follow both exports.
            var parameterIds = appsExport.Parameters
                .Select(p => p.ParameterId)
                .Concat(appsExport.ApplicationFilterActionSelections.Select(a => a.ParameterId))
                .ToArray();

            // Goes from parameters to the view queries whose fields use them, then to the
            // dashboard items whose view source uses one of those queries. Children-by-type rows
            // are kept when their parent is such an item or one of the exported items, and they
            // are stored as entities without Export.
            var dashboardItemFilterViewQueryIds = await _db.ViewQueryFields
                .Where(field =>
                    parameterIds.Contains(field.ViewQueryFieldParameterId))
                .Select(field => field.ViewQueryFieldViewQueryViewQueryId)
                .ToArrayAsync();

            var dashboardItemIdsByFilterViewField = await _db.DashboardItems
                .Where(di => dashboardItemFilterViewQueryIds.Contains(di.DashboardItemViewSource.ViewSourceViewQueryId))
                .Select(di => di.DashboardItemId)
                .ToArrayAsync();

            appsExport.DashboardItemsChildrenTypeTables = await _db.DashboardItemsChildrenByTypeTables
                .Where(t => dashboardItemIdsByFilterViewField.Contains(t.ParentDashboardItemId)
                            || resultDashboardItemRoutes
                                .Select(item => item.DashboardItemId)
                                .Contains(t.ParentDashboardItemId))
                .ToListAsync();


            #region FileForExport

            // Files for export are the union of all public files, files owned by an exported
            // application, files attached to exported content pages, key files of ColorByFile
            // charts on exported items, and files included by cancellation request types of
            // exported applications.
            var publicFileIds = await _db.Files
                .Where(file => file.FileFolderFileStorage == FileFolderFileStorageEnum.Public)
                .Select(file => file.FileId)
                .ToArrayAsync();

            var fileIds = await _db.Files
                .Where(file => allAppIds.Contains(file.FileApplicationId))
                .Select(file => file.FileId)
                .ToArrayAsync();

            var contentPageIds = await _db.ContentPages
                .Where(page => allAppIds.Contains(page.ApplicationId))
                .Select(page => page.ContentPageId)
                .ToArrayAsync();

            var pageFileIds = await _db.ContentPageFiles
                .Where(pageFile => contentPageIds.Contains(pageFile.ContentPageId))
                .Select(contentPageFile => contentPageFile.FileId)
                .ToArrayAsync();

            var dashboardItemIds = resultDashboardItemRoutes
                .Select(dashboard => dashboard.DashboardItemId)
                .ToArray();

            var dashboardItemChartFileIds = await _db.DashboardItemCharts
                .Where(chart => dashboardItemIds.Contains(chart.DashboardItemId)
                                && chart.ChartType == ChartTypeEnum.ColorByFile)
                .Select(chart => chart.FillColorByFileKeyFileId)
                .ToArrayAsync();

            var includedFileInCancellationRequestTypeIds = await _db.CancellationRequestTypes
                .Where(a => allAppIds.Contains(a.ApplicationId))
                .Select(a => a.IncludedFileId)
                .ToArrayAsync();

            // The concatenated array can repeat ids, but the Contains filter below still returns
            // each file row once.
            var fileIdsForExport = fileIds
                .Concat(publicFileIds)
                .Concat(pageFileIds)
                .Concat(dashboardItemChartFileIds)
                .Concat(includedFileInCancellationRequestTypeIds)
                .ToArray();

            var resultFiles = await _db.Files
                .Where(f => fileIdsForExport.Contains(f.FileId))
                .ToListAsync();

            // FilesExportModelCreator pairs the loaded file rows with content read from the files
            // repository.
            appsExport.InformationForFiles = new FilesExportModelCreator(resultFiles)
                .GetFilesWithContent(_filesRepositoryService.FilesRepository);

            #endregion

            appsExport.ContentPages = await _db.ContentPages
                .Where(page => contentPageIds.Contains(page.ContentPageId))
                .Select(page => page.Export(_mapper))
                .ToListAsync();

            appsExport.ContentPageFiles = await _db.ContentPageFiles
                .Where(pageFile => contentPageIds.Contains(pageFile.ContentPageId))
                .Select(pageFile => pageFile.Export(_mapper))
                .ToListAsync();

            // Menu page ids are loaded separately because they select the page groups at the end.
            var appMenuPageIds = await _db.ApplicationMenuPages
                .Where(amp => allAppIds.Contains(amp.ApplicationId))
                .Select(amp => amp.ApplicationMenuPageId)
                .ToArrayAsync();

            appsExport.ApplicationMenuPages = await _db.ApplicationMenuPages
                .Where(page => allAppIds.Contains(page.ApplicationId))
                .Select(page => page.Export(_mapper))
                .ToListAsync();

            appsExport.ApplicationExecutableMenuPages = await _db.ApplicationExecutableMenuPages
                .Where(page => allAppIds.Contains(page.ApplicationId))
                .Select(page => page.Export(_mapper))
                .ToListAsync();

            appsExport.ApplicationMenuGroups = await _db.ApplicationMenuGroups
                .Where(group => allAppIds.Contains(group.ApplicationId))
                .Select(group => group.Export(_mapper, allAppIds))
                .ToListAsync();

            appsExport.ApplicationMenuItems = await _db.ApplicationMenuItems
                .Where(item => allAppIds.Contains(item.ApplicationId))
                .Select(item => item.Export(_mapper))
                .ToListAsync();

            // Menu group items are matched through their group's application id.
            appsExport.ApplicationMenuGroupItems = await _db.ApplicationMenuGroupItems
                .Where(gi => allAppIds.Contains(gi.ApplicationMenuGroup.ApplicationId))
                .Select(gi => gi.Export(_mapper))
                .ToListAsync();

            appsExport.ApplicationMenuPageGroups = await _db.ApplicationMenuPageGroups
                .Where(pg => appMenuPageIds.Contains(pg.ApplicationMenuPageId))
                .Select(pg => pg.Export(_mapper))
                .ToListAsync();

            // On success, the returned tuple holds the model and the log filled during dashboard
            // item export.
            return new OperationResult<(ApplicationsExportViewModel, List<string>)>().SetSuccessResult((appsExport, exportLog));
        }
        catch (Exception ex)
        {
            // Any exception becomes a failed result carrying an ArgumentException whose message is
            // the original message, a newline and the stack trace. The partly built model is
            // discarded.
            return new OperationResult<(ApplicationsExportViewModel, List<string>)>().SetFailResult(
                new ArgumentException(ex.Message + "\n" + ex.StackTrace));
        }
    }

    #endregion

    #region Class Functions

    #region HeatMapSettingsForExportResult

    /// <summary>
    /// Pairs the heat map settings, keyed by dashboard item field id, with the sort ids those kept
    /// settings reference.
    /// </summary>
    private struct HeatMapSettingsForExportResult
    {
        public HeatMapSettingsForExportResult(Dictionary<int, DashboardItemHeatMapDataSettingsExportView> heatMapSettingsForExport,
            HashSet<int> sortIds)
        {
            HeatMapSettingsForExport = heatMapSettingsForExport;
            SortIds = sortIds;
        }

        public Dictionary<int, DashboardItemHeatMapDataSettingsExportView> HeatMapSettingsForExport { get; }
        public HashSet<int> SortIds { get; }
    }

    #endregion

    #region KpiSettingsForExportResult

    /// <summary>
    /// Pairs the KPI settings, keyed by field id, with the card sort ids collected from every
    /// loaded row.
    /// </summary>
    private struct KpiSettingsForExportResult
    {
        public KpiSettingsForExportResult(Dictionary<int, DashboardItemKpiDataSettingsExportView> kpiSettingsForExport,
            HashSet<int> sortIds)
        {
            KpiSettingsForExport = kpiSettingsForExport;
            SortIds = sortIds;
        }

        public Dictionary<int, DashboardItemKpiDataSettingsExportView> KpiSettingsForExport { get; }
        public HashSet<int> SortIds { get; }
    }

    #endregion

    #region PivotSettingsForExportResult

    /// <summary>
    /// Holds pivot settings lists keyed by field id, and the same lists keyed by sort id. The
    /// second dictionary's keys select both the sort records and the pivot sort settings items.
    /// </summary>
    private struct PivotSettingsForExportResult
    {
        public PivotSettingsForExportResult(Dictionary<int, List<DashboardItemPivotDataSettingsExportView>> pivotSettingsForExport,
            Dictionary<int, List<DashboardItemPivotDataSettingsExportView>> pivotSortSettingsForExport)
        {
            PivotSettingsForExport = pivotSettingsForExport;
            PivotSortSettingsForExport = pivotSortSettingsForExport;
        }

        public Dictionary<int, List<DashboardItemPivotDataSettingsExportView>> PivotSettingsForExport { get; }
        public Dictionary<int, List<DashboardItemPivotDataSettingsExportView>> PivotSortSettingsForExport { get; }
    }

    #endregion

    #endregion
    
}
