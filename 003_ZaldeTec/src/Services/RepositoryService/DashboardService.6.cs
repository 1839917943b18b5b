/*
 * Duplicates a dashboard for a new owner, with its items, fields, dimensions, measures,
 * expressions, view settings, sorts and per-field settings, and returns the new dashboard. The
 * work runs in stages, each ending in SaveChangesAsync, because later stages need the database ids
 * generated for rows saved earlier. Dictionaries keyed by original ids map to the new entities,
 * and each stage uses them to rewrite foreign keys. Call order inside the method matters: a
 * remapping that reads a new entity's Id must come after the save that inserted that entity.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.CloneExtensions;
using ZaldeTec.Core.Infrastructure.Helpers.Collections;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Database.Entities.DataConfigsAdditional;
using ZaldeTec.Database.Entities.DataConfigsAdditional.FieldDataSettings;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ViewSettings;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Helpers;
using ZaldeTec.Infrastructure.Helpers;

namespace ZaldeTec.Services.RepositoryService
{
    public sealed partial class DashboardService
    {
        /// <summary>
        /// namesDashboards is passed only to the naming helper to pick the copy's name.
        /// dashboardToCopy is changed as a side effect: its Items list may be replaced by a
        /// reordered list.
        /// </summary>
        public async Task<Dashboard> CopyById(Dashboard dashboardToCopy, int userId, List<string> namesDashboards, CancellationToken cToken = default)
        {
            // The clone's Items are replaced at the assignment to dashboard.Items below, so only
            // its scalar values and references carry over.
            Dashboard dashboard = DashboardCloneExtensions.Clone(dashboardToCopy);
            dashboard.OwnerId = userId;
            // The new name is computed from the original name and the names already in use, which
            // are passed in namesDashboards.
            dashboard.Name = NamingHelper.GetNameToCopyPreview(dashboard.Name, namesDashboards);
            // The Application reference is set here because the modified-info update at the end
            // reads dashboard.Application.Id.
            dashboard.Application = dashboardToCopy.Application;
            dashboard.IsPublic = false;
            List<DashboardItem> newItems = new List<DashboardItem>();
            // OrderByDescending on a bool puts true first, so container items come before all
            // others. LINQ ordering is stable, so other items keep their relative order. Later
            // reads of dashboardToCopy.Items see this order.
            if (dashboardToCopy.Items.Exists(x => x.GraphType == GraphType.Container))
            {
                dashboardToCopy.Items = dashboardToCopy.Items.OrderByDescending(x => x.GraphType == GraphType.Container).ToList();
            }

            // Keyed by the original settings row id. The values are detached copies with no Id, so
            // EF inserts them as new rows once DashboardItemId is pointed at the new item.
            Dictionary<int, DashboardItemBaseViewSettings> viewSettings = new Dictionary<int, DashboardItemBaseViewSettings>();
            // Maps an original item id to its new item entity. The entity's Id is only filled in
            // by the save after the dashboard is added.
            Dictionary<int, DashboardItem> originalToNewDashboardItemMapping = new Dictionary<int, DashboardItem>();
            foreach (DashboardItem item in dashboardToCopy.Items)
            {
                // Items with a parent are skipped, so base view settings are read only for
                // top-level items. Any copy of a child depends on RecursiveCloneWithChildren,
                // which receives the mapping dictionary.
                if (item.ParentItemId.HasValue)
                {
                    continue;
                }

                // Copied into a local so the query filter compares against this item's id.
                int itemId = item.Id;
                viewSettings.AddRange(await _db.DashboardItemBaseViewSettings
                    .Where(x => x.DashboardItemId == itemId)
                    .AsNoTracking()
                    .ToDictionaryAsync(x => x.Id, x => new DashboardItemBaseViewSettings
                    {
                        DashboardItemId = x.DashboardItemId,
                        X = x.X,
                        Y = x.Y,
                        Width = x.Width,
                        Height = x.Height,
                        Explorations = x.Explorations,
                        ZIndex = x.ZIndex
                    }, cToken));
                // The clone is attached to the new dashboard, not to the source.
                DashboardItem newItem = DashboardItemsHelper.RecursiveCloneWithChildren(item, dashboard, originalToNewDashboardItemMapping);
                newItems.Add(newItem);
                // Set after the recursive call, so the top-level item's entry always points to the
                // clone returned here.
                originalToNewDashboardItemMapping[itemId] = newItem;
            }

            // Adding the dashboard later inserts this item graph along with it.
            dashboard.Items = newItems;
            // Keyed by original field id. Each duplicate still holds the original item, dimension
            // and measure ids until they are rewritten in the field loop below.
            Dictionary<int, DashboardItemField> newDashboardItemFieldsWithOrigIds = await GetDashboardItemFieldDuplicatesWithOrigIdsAsync(dashboardToCopy.Items, cToken);
            // Keyed by original dimension id, which is why the field loop can look up a dimension
            // by the field's old DashboardItemDimensionId.
            Dictionary<int, DashboardItemDimension> newDashboardItemDimensionWithOriginalIds = GetDashboardItemDimensionDuplicatesWithOrigId(newDashboardItemFieldsWithOrigIds);
            // The expression map starts with the application's public expressions. Private ones
            // for these items are added next, with the ids already present passed in. Example:
            // public {10, 11} and private {12} give a map over {10, 11, 12}.
            Dictionary<int, Expression> idToExpressionMap = await GetPublicAppExpressionsAsync(dashboardToCopy.ApplicationId, cToken);
            int[] dashboardItemIds = dashboardToCopy.Items.Select(i => i.Id).ToArray();
            int[] expressionIds = idToExpressionMap.Keys.ToArray();
            Dictionary<int, Expression> privateExpressions = await GetPrivateAppExpressionsAsync(dashboardItemIds, expressionIds, cToken);
            idToExpressionMap.AddRange(privateExpressions);
            // Keyed by original measure id. Each measure's ExpressionId still holds the original
            // expression id at this point.
            Dictionary<int, DashboardItemMeasure> newDashboardItemMeasureWithOriginalIds = GetDashboardItemMeasuresDuplicatesWithOriginalIds(newDashboardItemFieldsWithOrigIds, idToExpressionMap);
            // DistinctBy keeps the first measure for each ExpressionId. If two measures share
            // expression 12, the result has one entry, 12 → that measure's Expression, so the
            // expression is inserted once.
            Dictionary<int, Expression> newDashboardItemMeasureExpressionsWithOrigIds = newDashboardItemMeasureWithOriginalIds.Values
                .Where(m => m.ExpressionId.HasValue)
                .DistinctBy(m => m.ExpressionId)
                .ToDictionary(m => m.ExpressionId.Value, m => m.Expression);
            // First save: expressions, the dashboard with its item graph, and dimensions. It
            // generates the item, dimension and expression ids that the following steps read.
            await _db.Expressions.AddRangeAsync(newDashboardItemMeasureExpressionsWithOrigIds.Values, cToken);
            await _db.Dashboards.AddAsync(dashboard, cToken);
            await _db.DashboardItemDimensions.AddRangeAsync(newDashboardItemDimensionWithOriginalIds.Values, cToken);
            await _db.SaveChangesAsync(cToken);
            // Runs after the save so the parent links can use the generated item ids.
            await SetParentItemLinks(dashboard.Items, cToken);
            // Adds the copied expressions under their original ids, so later lookups for measures,
            // nested references, variable controls and custom values can find them.
            idToExpressionMap.AddRange(newDashboardItemMeasureExpressionsWithOrigIds);
            if (newDashboardItemMeasureExpressionsWithOrigIds.Count > 0)
            {
                // Field references of the original expressions are recreated against the new
                // expression ids.
                int[] duplicatedExpressionOrigIds = newDashboardItemMeasureExpressionsWithOrigIds.Keys.ToArray();
                List<ExpressionFieldReference> fieldReferences = await _db.ExpressionFieldReferences
                    .Where(r => duplicatedExpressionOrigIds.Contains(r.ExpressionId))
                    .AsNoTracking()
                    .Select(r => new ExpressionFieldReference
                    {
                        ExpressionId = newDashboardItemMeasureExpressionsWithOrigIds[r.ExpressionId].Id,
                        DataSetFieldId = r.DataSetFieldId
                    })
                    .ToListAsync(cToken);
                // A nested reference is kept only if its child id is in the map. Parent and child
                // are both translated through idToExpressionMap, so a child held as a public or
                // private expression resolves to that entry's Id.
                List<NestedExpressionReference> nestedReferences = await _db.NestedExpressionReferences
                    .Where(r => duplicatedExpressionOrigIds.Contains(r.ParentId) && idToExpressionMap.Keys.Contains(r.ChildId))
                    .AsNoTracking()
                    .Select(r => new NestedExpressionReference
                    {
                        ParentId = idToExpressionMap[r.ParentId].Id,
                        ChildId = idToExpressionMap[r.ChildId].Id
                    })
                    .ToListAsync(cToken);
                await _db.ExpressionFieldReferences.AddRangeAsync(fieldReferences, cToken);
                await _db.NestedExpressionReferences.AddRangeAsync(nestedReferences, cToken);
                await _db.SaveChangesAsync(cToken);
            }

            // Translates each measure's ExpressionId from the original id to the mapped
            // expression's Id. An id absent from the map throws KeyNotFoundException, and a null
            // map value gives a null ExpressionId.
            foreach (DashboardItemMeasure measure in newDashboardItemMeasureWithOriginalIds.Values)
            {
                measure.ExpressionId = measure.ExpressionId.HasValue
                    ? idToExpressionMap[measure.ExpressionId.Value]?.Id
                    : null;
            }

            // Valid only after the first save, when the new items have ids.
            foreach (DashboardItemBaseViewSettings settings in viewSettings.Values)
            {
                settings.DashboardItemId = originalToNewDashboardItemMapping[settings.DashboardItemId].Id;
            }

            // This save assigns Ids to the base view settings. The loop below reads them as the
            // new parent id for the type-specific settings.
            await _db.DashboardItemMeasures.AddRangeAsync(newDashboardItemMeasureWithOriginalIds.Values, cToken);
            await _db.DashboardItemBaseViewSettings.AddRangeAsync(viewSettings.Values, cToken);
            await _db.SaveChangesAsync(cToken);
            List<DashboardItemContainerViewSettings> containerSettings = new List<DashboardItemContainerViewSettings>();
            List<DashboardItemPivotViewSettings> pivotSettings = new List<DashboardItemPivotViewSettings>();
            List<DashboardItemGeoAnalViewSettings> geoAnalSettings = new List<DashboardItemGeoAnalViewSettings>();
            Dictionary<int, DashboardItemImageViewSettings> imageSettings = new Dictionary<int, DashboardItemImageViewSettings>();
            List<DashboardItemVariableControlViewSettings> variableControlSettings = new List<DashboardItemVariableControlViewSettings>();
            Dictionary<int, DashboardItemButtonViewSettings> buttonItemIdToViewSettings = new Dictionary<int, DashboardItemButtonViewSettings>();
            // Each pair gives the original settings id and the new one. Image and button
            // duplicates are kept in dictionaries because the navigation and bookmark copies read
            // them later.
            foreach (var (originalSettingsId, settings) in viewSettings)
            {
                containerSettings.AddRange(GetContainerSettingsDuplicates(originalSettingsId, settings.Id));
                pivotSettings.AddRange(GetPivotSettingsDuplicates(originalSettingsId, settings.Id));
                geoAnalSettings.AddRange(GetGeoAnalSettingsDuplicates(originalSettingsId, settings.Id));
                imageSettings.AddRange(await GetImageSettingsDuplicatesAsync(originalSettingsId, settings.Id, cToken));
                variableControlSettings.AddRange(GetVariableControlSettingsDuplicates(originalSettingsId, settings.Id, idToExpressionMap));
                buttonItemIdToViewSettings.AddRange(await GetButtonViewSettingsDuplicatesAsync(originalSettingsId, settings.Id, cToken));
            }

            // The lookups must run before the field's ids are overwritten, because they use the
            // original dimension and measure ids. Example: DashboardItemDimensionId 7 selects the
            // duplicate under key 7, then the field takes that duplicate's new Id.
            foreach (DashboardItemField field in newDashboardItemFieldsWithOrigIds.Values)
            {
                DashboardItemDimension dimension = field.DashboardItemDimensionId.HasValue
                    ? newDashboardItemDimensionWithOriginalIds[field.DashboardItemDimensionId.Value]
                    : null;
                DashboardItemMeasure measure = field.DashboardItemMeasureId.HasValue
                    ? newDashboardItemMeasureWithOriginalIds[field.DashboardItemMeasureId.Value]
                    : null;
                field.DashboardItemId = originalToNewDashboardItemMapping[field.DashboardItemId].Id;
                field.DashboardItemDimension = dimension;
                field.DashboardItemDimensionId = dimension?.Id;
                field.DashboardItemMeasure = measure;
                field.DashboardItemMeasureId = measure?.Id;
            }

            // This save gives fields their new Ids, which the data-settings, action and sort
            // copies below need.
            await _db.DashboardItemFields.AddRangeAsync(newDashboardItemFieldsWithOrigIds.Values, cToken);
            await _db.DashboardItemContainerViewSettings.AddRangeAsync(containerSettings, cToken);
            await _db.DashboardItemPivotViewSettings.AddRangeAsync(pivotSettings, cToken);
            await _db.DashboardItemGeoAnalViewSettings.AddRangeAsync(geoAnalSettings, cToken);
            await _db.DashboardItemVariableControlViewSettings.AddRangeAsync(variableControlSettings, cToken);
            await _db.DashboardItemImageViewSettings.AddRangeAsync(imageSettings.Values, cToken);
            await _db.DashboardItemButtonViewSettings.AddRangeAsync(buttonItemIdToViewSettings.Values, cToken);
            await _db.SaveChangesAsync(cToken);
            // Navigation and bookmark copies receive the image and button settings maps built
            // above.
            await DuplicateDashboardItemDataSettingsAsync(originalToNewDashboardItemMapping, newDashboardItemFieldsWithOrigIds, cToken);
            await DuplicateDashboardItemNavigationActionsAsync(dashboardToCopy.Id, dashboard.Id, imageSettings, buttonItemIdToViewSettings, cToken);
            await DuplicateDashboardItemBookmarkActionsAsync(imageSettings, buttonItemIdToViewSettings, cToken);
            // The conditional format, display, reference line and filter copies run only when at
            // least one item was mapped.
            if (!CollectionUtilities.IsNullOrEmpty(originalToNewDashboardItemMapping))
            {
                await _conditionalFormatService.DuplicateFormatsAsync(originalToNewDashboardItemMapping, cToken);
                await _conditionalDisplayService.DuplicateDisplaysAsync(originalToNewDashboardItemMapping, cToken);
                await _referenceLineService.DuplicateReferenceLineAsync(originalToNewDashboardItemMapping, cToken);
                await _dashboardItemFilterService.DuplicateFilterAsync(originalToNewDashboardItemMapping, cToken);
            }

            // Keyed by original sort id, with field ids translated. This map must be saved before
            // the KPI, heat map and pivot settings, which translate sort ids through it.
            Dictionary<int, DashboardItemSort> newDashboardItemSortWithOriginalIds = await _db.DashboardItemSorts
                .Where(x => newDashboardItemFieldsWithOrigIds.Keys.Contains(x.DashboardItemFieldId))
                .AsNoTracking()
                .ToDictionaryAsync(x => x.Id, x => new DashboardItemSort
                {
                    DashboardItemFieldId = newDashboardItemFieldsWithOrigIds[x.DashboardItemFieldId].Id,
                    SortType = x.SortType
                }, cToken);
            await _db.DashboardItemSorts.AddRangeAsync(newDashboardItemSortWithOriginalIds.Values, cToken);
            await _db.SaveChangesAsync(cToken);
            // This IQueryable, like the heat map, TopN, drill state and extra hint queries, is
            // deferred. It runs when AddRangeAsync enumerates it, after the sort save, so the new
            // sort Ids exist by then.
            IQueryable<DashboardItemFieldKpiDataSettings> kpiDataSetings = _db.DashboardItemKpiDataSettings
                .Where(x => newDashboardItemFieldsWithOrigIds.Keys.Contains(x.DashboardItemFieldId))
                .AsNoTracking()
                .Select(x => new DashboardItemFieldKpiDataSettings
                {
                    DashboardItemFieldId = newDashboardItemFieldsWithOrigIds[x.DashboardItemFieldId].Id,
                    CardSortId = newDashboardItemSortWithOriginalIds[x.CardSortId].Id
                });
            IQueryable<DashboardItemFieldHeatMapDataSettings> heatMapSettings = _db.DashboardItemHeatMapDataSettings
                .Where(x => newDashboardItemFieldsWithOrigIds.Keys.Contains(x.DashboardItemFieldId))
                .AsNoTracking()
                .Select(x => new DashboardItemFieldHeatMapDataSettings
                {
                    DashboardItemFieldId = newDashboardItemFieldsWithOrigIds[x.DashboardItemFieldId].Id,
                    SortId = newDashboardItemSortWithOriginalIds[x.SortId].Id,
                    ApplyForAxis = x.ApplyForAxis
                });
            // Only rows whose field and sort both have copies are loaded. The projection is then
            // done in memory with the dictionaries.
            List<DashboardItemFieldPivotDataSettings> pivotSettingsList = await _db.DashboardItemPivotDataSettings
                .Where(s => newDashboardItemFieldsWithOrigIds.Keys.Contains(s.DashboardItemFieldId) && newDashboardItemSortWithOriginalIds.Keys.Contains(s.SortId))
                .AsNoTracking()
                .ToListAsync(cToken);
            List<DashboardItemFieldPivotDataSettings> pivotDataSettings = pivotSettingsList.Select(s => new DashboardItemFieldPivotDataSettings
            {
                DashboardItemFieldId = newDashboardItemFieldsWithOrigIds[s.DashboardItemFieldId].Id,
                SortId = newDashboardItemSortWithOriginalIds[s.SortId].Id
            }).ToList();
            IQueryable<DashboardItemTopN> topNSettings = _db.DashboardItemTopN
                .Where(x => newDashboardItemFieldsWithOrigIds.Keys.Contains(x.DashboardItemFieldId))
                .AsNoTracking()
                .Select(x => new DashboardItemTopN
                {
                    DashboardItemFieldId = newDashboardItemFieldsWithOrigIds[x.DashboardItemFieldId].Id,
                    Count = x.Count,
                    MergeOther = x.MergeOther,
                    OtherAlias = x.OtherAlias,
                    SortType = x.SortType
                });
            // Drill states also translate their item id, so a drill state on an unmapped item has
            // no entry in the map.
            IQueryable<DashboardItemDrillState> drillStateSettings = _db.DashboardItemDrillStates
                .Where(x => newDashboardItemFieldsWithOrigIds.Keys.Contains(x.DashboardItemFieldId))
                .AsNoTracking()
                .Select(x => new DashboardItemDrillState
                {
                    DashboardItemFieldId = newDashboardItemFieldsWithOrigIds[x.DashboardItemFieldId].Id,
                    DashboardItemId = originalToNewDashboardItemMapping[x.DashboardItemId].Id,
                    SortOrder = x.SortOrder
                });
            IQueryable<DashboardItemExtraHint> extraHintSettings = _db.DashboardItemExtraHints
                .Where(x => newDashboardItemFieldsWithOrigIds.Keys.Contains(x.DashboardItemFieldId))
                .AsNoTracking()
                .Select(x => new DashboardItemExtraHint
                {
                    DashboardItemFieldId = newDashboardItemFieldsWithOrigIds[x.DashboardItemFieldId].Id,
                    Key = x.Key,
                    Order = x.Order
                });
            // Rows are kept only when their item was mapped and their expression is in the map.
            // This keeps the in-memory lookups in the projection from missing.
            List<CustomValuesConfig> customValuesConfigs = (await _db.CustomValuesConfigs
                .Where(c => originalToNewDashboardItemMapping.Keys.Contains(c.DashboardItemId) && c.ExpressionId.HasValue && idToExpressionMap.Keys.Contains(c.ExpressionId.Value))
                .AsNoTracking()
                .ToListAsync(cToken))
                .Select(c => new CustomValuesConfig
                {
                    DashboardItemId = originalToNewDashboardItemMapping[c.DashboardItemId].Id,
                    ExpressionId = idToExpressionMap[c.ExpressionId.Value].Id,
                    Type = c.Type,
                    Values = c.Values,
                    ValueAs = c.ValueAs
                }).ToList();
            await _db.CustomValuesConfigs.AddRangeAsync(customValuesConfigs, cToken);
            await _db.DashboardItemExtraHints.AddRangeAsync(extraHintSettings, cToken);
            await _db.DashboardItemDrillStates.AddRangeAsync(drillStateSettings, cToken);
            await _db.DashboardItemTopN.AddRangeAsync(topNSettings, cToken);
            await _db.DashboardItemPivotDataSettings.AddRangeAsync(pivotDataSettings, cToken);
            await _db.DashboardItemKpiDataSettings.AddRangeAsync(kpiDataSetings, cToken);
            await _db.DashboardItemHeatMapDataSettings.AddRangeAsync(heatMapSettings, cToken);
            await _db.SaveChangesAsync(cToken);
            // Whatever RemoveJsItemsIfDisable changes on the new dashboard is written by the
            // following save.
            RemoveJsItemsIfDisable(dashboard);
            await _db.SaveChangesAsync(cToken);
            // Records the modification against the application with the copying user's id.
            await _appModifiedInfoService.TryUpdateApplicationModifiedInfoAsync(dashboard.Application.Id, userId, cToken);
            // Returns the tracked entity, so its Id and the Ids of its items are already filled
            // in.
            return dashboard;
        }
    }
}
