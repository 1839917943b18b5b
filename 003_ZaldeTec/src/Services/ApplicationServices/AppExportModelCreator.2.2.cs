/*
 * Attaches the related export data to application, dashboard item, field and data view export
 * models. Before these methods run, the fields must hold lookups keyed by internal integer ids,
 * and externalToInternalAppIdMap must translate each application's Guid into the internal id those
 * application lookups use. Each method reads one model's id and copies the matching entries onto
 * it. Collections are either appended to or replaced, and a missing key yields an empty list or
 * null. The methods only read the shared lookups, so running them more than once on the same model
 * can duplicate the entries that get appended.
 */
using ZaldeTec.ViewModels.Application;
using ZaldeTec.Core.Interfaces.Common;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;
using ZaldeTec.Models;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Models.DataConfigs.ActionProps;
using ZaldeTec.Models.DataConfigsAdditional;
using ZaldeTec.Models.Identity;
using ZaldeTec.Models.Services;
using ZaldeTec.ViewModels.Application.UsersAndGroups;
using ZaldeTec.Models.DataConfigsAdditional.DashboardItemDataSetting;
using Microsoft.Extensions.Options;
using ZaldeTec.Models.DataConfigsAdditional.ActionPropSets;
using ZaldeTec.Models.Entities.ActionPropSets;
using ZaldeTec.Models.DataConfigsAdditional.ReferenceLines;
using Microsoft.Extensions.Caching.Memory;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Database.Entities.DataConfigsAdditional.DashboardItemDataSettings;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.Services.ApplicationServices;
#nullable enable

public sealed partial class AppExportModelCreator
{
    #region Fields

    Guid applicationId;
    HashSet<int> dashboardItemsIds;
    List<DashboardItemField> dashboardItemsFields;
    /// <summary>
    /// Lookups from here down to bookamrkAction are keyed by dashboard item id and hold ready-made
    /// export views, so AfterMapDashboardItem can copy each list without converting it again.
    /// </summary>
    Dictionary<int, List<DashboardItemDrillStateExportView>> drillStates;
    Dictionary<int, List<DashboardItemFilterExportView>> dashboardItemFilters;
    Dictionary<int, List<DashboardItemConditionalDisplayExportView>> conditionalDisplays;
    Dictionary<int, List<DashboardItemConditionalFormatExportView>> conditionalFormats;
    Dictionary<int, List<DashboardItemNavigationActionExportView>> navigateAction;
    Dictionary<int, List<DashboardItemBookmarkActionExportView>> bookamrkAction;
    HashSet<int> fieldIds;
    Dictionary<int, DashboardItemTopNExportView> topNs;
    Dictionary<int, DashboardItemExtraHintExportView> extraHints;
    Models.Application application;
    int[] childIds;
    Dictionary<int, ApplicationViewSettingsExportView> appViewSettings;
    /// <summary>
    /// Resolves an ApplicationExportView Guid to the internal int key of the application-level
    /// dictionaries; the indexer throws KeyNotFoundException for an unmapped Guid.
    /// </summary>
    Dictionary<Guid, int> externalToInternalAppIdMap;
    Dictionary<int, List<ExpressionFieldReferenceExportView>> allExpressionFieldReferences;
    Dictionary<int, List<NestedExpressionReferencesExportView>> nestedExpressions;
    Dictionary<int, List<UserFilterExportView>> userFilters;
    Dictionary<int, List<ApplicationFilterExportView>> appFilters;
    Dictionary<int, List<FilterBookmarkLinkExportView>> bookmarkFilter;
    HashSet<int> dataViewSettingIds;
    Dictionary<int, DashboardItemContainerViewSettingExportView> containerViewSettings;
    Dictionary<int, DashboardItemGeoAnalViewSettingsExportView> geoAnalViewSettings;
    Dictionary<int, DashboardItemImageViewSettingsExportView> imageViewSettings;
    Dictionary<int, DashboardItemPivotViewSettingsExportView> pivotViewSettings;
    Dictionary<int, DashboardItemVariableControlViewSettingsExportView> variableControlViewSettings;
    Dictionary<int, DashboardItemButtonViewSettingsExportView> buttonViewSettings;
    Dictionary<int, DashboardItemBaseViewSettingsExportView> dashboardDataViewSettings;
    HashSet<int> dashboardItemFieldIds;
    Dictionary<int, DashboardItemKpiDataSettingsExportView> dashboardItemKpiSettings;
    Dictionary<int, DashboardItemPivotDataSettingsExportView> dashboardItemPivotSettings;
    Dictionary<int, DashboardItemSortExportView> dashboardItemSort;
    IQueryable<ReferenceLine> referenceLines;
    IQueryable<TotalModeDataSettings> totals;
    Dictionary<int, List<CustomValuesConfigExportView>> customValuesConfigByDashboardItemId;
    ExportSettingsEnum exportSettings;
    List<int> exportedDataSetIds;

    #endregion
    /// <summary>
    /// Fills a dashboard item's child collections by appending, so calling it twice on one item
    /// duplicates every entry.
    /// </summary>
    private void AfterMapDashboardItem(DashboardItemExportView item)
        {
            // Performs a linear scan of every loaded field for each item, exporting only the
            // fields whose DashboardItemId matches.
            item.Fields.AddRange(dashboardItemsFields.Where(x => x.DashboardItemId == item.Id)
                                                    .Select(x => x.Export(_mapper)).ToList());

            // The null or empty guard lets these lookups stay unbuilt when there is nothing to
            // export; a present map missing the item's id appends an empty list, which changes
            // nothing.
            if (drillStates != null && drillStates.Count > 0)
                item.DrillStates.AddRange(drillStates.GetValueOrDefault(item.Id, new List<DashboardItemDrillStateExportView>()));

            if (dashboardItemFilters != null && dashboardItemFilters.Count > 0)
                item.Filters.AddRange(dashboardItemFilters.GetValueOrDefault(item.Id, new List<DashboardItemFilterExportView>()));

            if (conditionalDisplays != null && conditionalDisplays.Count > 0)
                item.ConditionalDisplays.AddRange(conditionalDisplays.GetValueOrDefault(item.Id, new List<DashboardItemConditionalDisplayExportView>()));

            if (conditionalFormats != null && conditionalFormats.Count > 0)
                item.ConditionalFormats.AddRange(conditionalFormats.GetValueOrDefault(item.Id, new List<DashboardItemConditionalFormatExportView>()));

            if (navigateAction != null && navigateAction.Count > 0)
                item.NavigationActions.AddRange(navigateAction.GetValueOrDefault(item.Id, new List<DashboardItemNavigationActionExportView>()));

            if (bookamrkAction != null && bookamrkAction.Count > 0)
                item.BookmarkActions.AddRange(bookamrkAction.GetValueOrDefault(item.Id, new List<DashboardItemBookmarkActionExportView>()));
        }

        /// <summary>
        /// Unlike the item method, this one has no null guard, so topNs and extraHints must be
        /// built first. A field with no entry gets null rather than keeping any earlier value.
        /// </summary>
        private void AfterMapDashboardItemField(DashboardItemFieldExportView field)
        {
            field.TopN = topNs.GetValueOrDefault(field.Id, null);
            field.ExtraHint = extraHints.GetValueOrDefault(field.Id, null);
        }

        private ExpressionExportView ExportExpression(Models.DataConfigs.Expression e) =>
            e.Export(_mapper);

        /// <summary>
        /// Flattens the FieldReferences of every item in the group into one exported list. For a
        /// group of two references holding 2 and 3 field references, it returns 5 views in the
        /// group's order.
        /// </summary>
        private List<ExpressionFieldReferenceExportView> GetReferences(IGrouping<int, Models.DataConfigs.ExpressionApplicationReference> g) =>
            g.SelectMany(x => x.FieldReferences).Select(GetReference).ToList();

        private ExpressionFieldReferenceExportView GetReference(ExpressionFieldReference fieldReference) =>
            fieldReference.Export(_mapper);

        private List<ExpressionFieldReferenceExportView> GetReferences(IGrouping<int, Models.DataConfigs.DashboardItemField> g) =>
            g.SelectMany(x => x.FieldReferences).Select(GetReference).ToList();

    #region Application configs and links

    /// <summary>
    /// Replaces the three properties rather than appending. A missing key gives null view settings
    /// and empty reference lists, so the lists are never null afterwards.
    /// </summary>
    private void MapAppConfigs(ApplicationExportView app)
    {
        app.ViewSettings = appViewSettings.GetValueOrDefault(externalToInternalAppIdMap[app.Id], null);
        app.ExpressionFieldReferences =
            allExpressionFieldReferences.GetValueOrDefault(externalToInternalAppIdMap[app.Id],
                new List<ExpressionFieldReferenceExportView>());
        app.NestedExpressionReferences =
            nestedExpressions.GetValueOrDefault(externalToInternalAppIdMap[app.Id],
                new List<NestedExpressionReferencesExportView>());
    }

    /// <summary>
    /// This method and the two below it append, so the target lists keep anything already in them.
    /// </summary>
    private void MapUserFilters(ApplicationExportView app)
    {
        app.UserFilters.AddRange(userFilters.GetValueOrDefault(externalToInternalAppIdMap[app.Id],
            new List<UserFilterExportView>()));
    }

    private void MapAppFilters(ApplicationExportView app)
    {
        app.ApplicationFilters.AddRange(appFilters.GetValueOrDefault(externalToInternalAppIdMap[app.Id],
            new List<ApplicationFilterExportView>()));
    }

    private void MapBookmarkLinks(ApplicationExportView app)
    {
        app.BookmarkLinks.AddRange(bookmarkFilter.GetValueOrDefault(externalToInternalAppIdMap[app.Id],
            new List<FilterBookmarkLinkExportView>()));
    }

    #endregion

    #region Dashboards and items

    /// <summary>
    /// Receives a dictionary entry so it can be passed straight to an iteration over a settings
    /// dictionary. It looks up by the view's own Id, not the entry key. It changes the shared view
    /// object in place, so anything holding the same reference sees the attached settings. For
    /// example, a view with Id 7 that appears only in pivotViewSettings gets PivotViewSettings set
    /// and the other five set to null.
    /// </summary>
    private void MapDataViewSettings(KeyValuePair<int, DashboardItemBaseViewSettingsExportView> x)
    {
        x.Value.ContainerViewSetting = containerViewSettings.GetValueOrDefault(x.Value.Id, null);
        x.Value.GeoAnalViewSettings = geoAnalViewSettings.GetValueOrDefault(x.Value.Id, null);
        x.Value.ImageViewSettings = imageViewSettings.GetValueOrDefault(x.Value.Id, null);
        x.Value.PivotViewSettings = pivotViewSettings.GetValueOrDefault(x.Value.Id, null);
        x.Value.VariableControlViewSettings = variableControlViewSettings.GetValueOrDefault(x.Value.Id, null);
        x.Value.ButtonViewSettings = buttonViewSettings.GetValueOrDefault(x.Value.Id, null);
    }

    /// <summary>
    /// Assigns the same object stored in dashboardDataViewSettings. Any sub-settings attached to it
    /// by MapDataViewSettings therefore show up on the item, whichever of the two runs first.
    /// </summary>
    private void MapDashboardItemSettings(DashboardItemExportView item)
    {
        item.ViewSettings = dashboardDataViewSettings.GetValueOrDefault(item.Id, null);
    }

        #endregion
}
#nullable restore
