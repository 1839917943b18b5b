/*
 * Copies a dashboard, with its items and their stored configuration, into a new non-public
 * dashboard owned by the given user. CopyDashboardAsync clones the dashboard and its top-level
 * items, then copies the related rows (base and type-specific view settings, fields, dimensions,
 * measures, expressions, sorts, KPI, pivot, top-N, drill-state, extra-hint and custom-value rows).
 * Each copy's foreign keys are remapped through dictionaries keyed by the original ids. New ids
 * exist only after EF Core saves, so SaveChangesAsync runs several times, each save preceding the
 * rows that need the ids it produced. Conditional formats, displays and reference lines are
 * duplicated by other services from the item mapping.
 */
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.Constants;
using ZaldeTec.EntityFramework;
using ZaldeTec.Exceptions;
using ZaldeTec.Enums;
using ZaldeTec.Helpers;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Models.DataConfigsAdditional;
using ZaldeTec.Models.DataConfigsAdditional.FieldDataSettings;
using ZaldeTec.Models.DataConfigsAdditional.ViewSettings;
using ZaldeTec.Models.Enums;
using ZaldeTec.PdfService.DashboardCommon.JobStates;
using ZaldeTec.Utils;
using ZaldeTec.Utils.Extensions;
using ZaldeTec.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Core.Infrastructure.Helpers.Collections;
using ZaldeTec.Core.Enums;
using ZiggyCreatures.Caching.Fusion;
using Microsoft.AspNetCore.Localization;
using System.Data;

namespace ZaldeTec.Services.RepositoryService
{
    public sealed partial class DashboardService
    {
        /// <summary>
        /// Single EF Core context for every read and insert in the copy; the reads use AsNoTracking
        /// except the expression lookup, so the projected entities are inserted as new rows on
        /// save.
        /// </summary>
        private readonly ZaldeTecDb _db;
        private readonly ConditionalDisplayService _conditionalDisplayService;
        private readonly ApplicationModifiedInfoService _appModifiedInfoService;
        private readonly ConditionalFormatService _conditionalFormatService;
        private readonly ReferenceLineService _referenceLineService;

        /// <summary>
        /// Items of dashboardToCopy must already be loaded as a list, and its Application must be
        /// set because its Id is read at the end. namesDashboards is passed to NamingHelper so the
        /// copy gets a name derived from the original's. The returned copy is tracked and carries
        /// the ids assigned by the saves.
        /// </summary>
        public async Task<Dashboard> CopyDashboardAsync(Dashboard dashboardToCopy, string userId, IEnumerable<string> namesDashboards,
            CancellationToken cToken)
        {
            // The clone gets the new owner, a derived name, the original's Application and
            // IsPublic set to false before anything is saved.
            var copy = dashboardToCopy.Clone();
            copy.OwnerId = userId;
            copy.Name = NamingHelper.GetNameToCopyPreview(copy.Name, namesDashboards);
            copy.Application = dashboardToCopy.Application;
            copy.IsPublic = false;

            // Holds only the top-level clones; child items are reached through their parent's
            // ChildItems.
            var dashboardItems = new List<DashboardItem>();

            // Just for safety, to make sure all the containers come first, with all their children
            if (dashboardToCopy.Items.Exists(x => x.GraphType == GraphType.container))
                dashboardToCopy.Items = dashboardToCopy.Items.OrderByDescending(x => x.GraphType == GraphType.container).ToList();

            // Keyed by the original base-setting id; each value is a new, unsaved setting whose
            // DashboardItemId still holds the original item id until it is remapped after the
            // items are saved.
            var baseViewSettings = new Dictionary<int, DashboardItemBaseViewSettings>();
            // Maps an original item id to its new item. It is also passed to
            // RecursiveCloneWithChildren, and every later remap of a DashboardItemId indexes it,
            // so a missing id throws KeyNotFoundException.
            var originalToNewDashboardItemMapping = new Dictionary<int, DashboardItem>();

            foreach (var item in dashboardToCopy.Items)
            {
                // Items with a parent are skipped here because they are cloned together with their
                // parent; as a result, base view settings are read only for top-level items.
                if (item.ParentItemId.HasValue) continue;

                var itemId = item.Id; //we need to copy the integer, not the reference in the foreach (item) variable

                // Projects into fresh entities without the Id, so saving inserts new rows instead
                // of updating the originals.
                var baseViewSettingToAdd = await _db.DashboardItemBaseViewSettings.AsNoTracking()
                    .Where(x => x.DashboardItemId == itemId)
                    .ToDictionaryAsync(x => x.Id,
                        x => new DashboardItemBaseViewSettings()
                        {
                            DashboardItemId = x.DashboardItemId,
                            X = x.X,
                            Y = x.Y,
                            Width = x.Width,
                            Height = x.Height,
                            Explorations = x.Explorations,
                            ZIndex = x.ZIndex
                        }, cToken);

                baseViewSettings.AddRange(baseViewSettingToAdd);

                // The clone is attached to copy and registered under the original id right after
                // the recursive call.
                var newItem = item.RecursiveCloneWithChildren(copy, originalToNewDashboardItemMapping);
                dashboardItems.Add(newItem);

                originalToNewDashboardItemMapping[itemId] = newItem;
            }
            copy.Items = dashboardItems;

            // Loads the fields of every item in the original, children included. The included
            // dimension and measure objects are the original rows; they are replaced before the
            // fields are added, so they are never inserted as-is.
            var fields = await _db.DashboardItemFields.AsNoTracking()
                .Include(x => x.DashboardItemDimension)
                .Include(x => x.DashboardItemMeasure).ThenInclude(x => x.Expression)
                .Where(x => dashboardToCopy.Items.Select(x => x.Id).Contains(x.DashboardItemId))
                .ToDictionaryAsync(x => x.Id,
                    x => new DashboardItemField()
                    {
                        Type = x.Type,
                        FlatDataKey = x.FlatDataKey,
                        DashboardItemDimensionId = x.DashboardItemDimensionId,
                        DashboardItemDimension = x.DashboardItemDimension,
                        DashboardItemMeasureId = x.DashboardItemMeasureId,
                        DashboardItemMeasure = x.DashboardItemMeasure,
                        DashboardItemId = x.DashboardItemId,
                        Title = x.Title,
                        Order = x.Order,
                        IsSystem = x.IsSystem,
                    }, cToken);

            // Keys stay the original field ids; the values get new ids on save, which makes this
            // the lookup for every row that references a field.
            var newDashboardItemFieldsWithOrigIds = new Dictionary<int, DashboardItemField>(fields);

            // Keyed by original dimension id; ToDictionary throws if two fields share a dimension
            // id, so each dimension must belong to one field.
            var dimensions = newDashboardItemFieldsWithOrigIds.Values.Where(x => x.DashboardItemDimensionId.HasValue)
                .ToDictionary(x => x.DashboardItemDimensionId.Value, x => new DashboardItemDimension()
                {
                    DataSetFieldId = x.DashboardItemDimension.DataSetFieldId,
                    DimensionType = x.DashboardItemDimension.DimensionType,
                });

            // Tracked query of the expressions referenced by the application, keyed by expression
            // id; copied expressions are added to it after the first save so original ids resolve
            // to new expressions.
            var idToExpressionMap = await _db.ExpressionApplicationReferences.Include(r => r.Expression)
                .Where(r => r.ApplicationId == dashboardToCopy.ApplicationId)
                .ToDictionaryAsync(r => r.ExpressionId, r => r.Expression, cToken);

            // Measures are built by MeasuresTransformFunc and keyed by original measure id, so two
            // fields pointing at the same measure would make ToDictionary throw.
            var originalMeasures = newDashboardItemFieldsWithOrigIds.Values
                .Where(f => f.DashboardItemMeasureId.HasValue)
                .ToDictionary(f => f.DashboardItemMeasureId.Value, MeasuresTransformFunc);

            var expressionMeasures = originalMeasures.Values.Where(m => m.ExpressionId.HasValue);

            // Keyed by the measure's original ExpressionId; a duplicate ExpressionId among
            // measures throws here.
            var expressions = expressionMeasures.ToDictionary(m => m.ExpressionId!.Value, m => m.Expression);
            await _db.Expressions.AddRangeAsync(expressions.Values, cToken);
            // Adding the dashboard also marks the items reachable from copy.Items for insertion.
            await _db.Dashboards.AddAsync(copy, cToken);

            await _db.DashboardItemDimensions.AddRangeAsync(dimensions.Values, cToken);

            // First save assigns ids to the dashboard, its items, the dimensions and the
            // expressions, which the steps below depend on.
            await _db.SaveChangesAsync(cToken);

            // After save changes, re-set parent ids
            dashboardItems
                .Where(di => !di.ChildItems.IsNullOrEmpty())
                .SelectMany(di => di.ChildItems!, (parent, child) => (parent.Id, child))
                .ToList()
                .ForEach(x => x.child.ParentItemId = x.Id);

            // Second save stores the ParentItemId values just taken from the saved parents; for
            // example a container saved as id 50 gives each of its children ParentItemId 50.
            await _db.SaveChangesAsync(cToken);

            // After this, looking up an original expression id returns the copied expression,
            // whose Id was assigned by the first save.
            idToExpressionMap.AddRange(expressions);

            // Points each copied measure at the new expression id; the null-conditional keeps a
            // null entry in the map from throwing.
            foreach (var (_, measure) in originalMeasures)
                measure.ExpressionId = measure.ExpressionId.HasValue ? idToExpressionMap[measure.ExpressionId.Value]?.Id : null;

            // Replaces the original item id with the saved clone's id; the setting's item must be
            // in the mapping.
            foreach (var (_, setting) in baseViewSettings)
                setting.DashboardItemId = originalToNewDashboardItemMapping[setting.DashboardItemId].Id;

            await _db.DashboardItemMeasures.AddRangeAsync(originalMeasures.Values, cToken);
            await _db.DashboardItemBaseViewSettings.AddRangeAsync(baseViewSettings.Values, cToken); // Save more settings for each dashbaordItem types
            // Third save gives the measures and base settings their ids; the base-setting ids are
            // needed by every type-specific view setting below.
            await _db.SaveChangesAsync(cToken);

            // Image and button settings are converted in memory after ToDictionaryAsync; the other
            // kinds are projected in the query and materialized when List.AddRange enumerates
            // them, so each iteration runs one query per setting kind.
            var containerSetting = new List<DashboardItemContainerViewSetting>();
            var pivotViewSetting = new List<DashboardItemPivotViewSettings>();
            var geoAnalViewSetting = new List<DashboardItemGeoAnalViewSettings>();
            var imageViewSetting = new Dictionary<int, DashboardItemImageViewSettings>();
            var variableControlViewSetting = new List<DashboardItemVariableControlViewSettings>();
            var buttonViewSetting = new Dictionary<int, DashboardItemButtonViewSettings>();

            // Pairs each original base-setting id, used to find the source rows, with its saved
            // copy, whose Id becomes the new foreign key.
            foreach (var (originalBaseId, newBaseSetting) in baseViewSettings)
            {
                var containerViewSettings = _db.DashboardItemContainerViewSettings.AsNoTracking()
                    .Where(x => x.DashboardItemBaseViewSettingsId == originalBaseId)
                    .Select(x => new DashboardItemContainerViewSetting()
                    {
                        DashboardItemBaseViewSettingsId = newBaseSetting.Id,
                        SelectedTabIndex = x.SelectedTabIndex,
                        SortOrder = x.SortOrder,
                    });

                containerSetting.AddRange(containerViewSettings);

                var pivotViewSettings = _db.DashboardItemPivotViewSettings.AsNoTracking()
                    .Where(x => x.DashboardItemBaseViewSettingsId == originalBaseId)
                    .Select(x => new DashboardItemPivotViewSettings()
                    {
                        DashboardItemBaseViewSettingsId = newBaseSetting.Id,
                        OpenColumns = x.OpenColumns,
                        OpenRows = x.OpenRows,
                        MaxDrillLevelColumns = x.MaxDrillLevelColumns,
                        MaxDrillLevelRows = x.MaxDrillLevelRows,
                        MeasuresInRows = x.MeasuresInRows,
                        Index = x.Index
                    });

                pivotViewSetting.AddRange(pivotViewSettings);

                var geoAnalViewSettings = _db.DashboardItemGeoAnalViewSettings.AsNoTracking()
                    .Where(x => x.DashboardItemBaseViewSettingsId == originalBaseId)
                    .Select(x => new DashboardItemGeoAnalViewSettings()
                    {
                        DashboardItemBaseViewSettingsId = newBaseSetting.Id,
                        GeoLayers = x.GeoLayers,
                    });

                geoAnalViewSetting.AddRange(geoAnalViewSettings);

                var imageViewSettings = await _db.DashboardItemImageViewSettings.AsNoTracking()
                    .Where(x => x.DashboardItemBaseViewSettingsId == originalBaseId)
                    .ToDictionaryAsync(x => x.Id, x => x.ToNewImageViewSettings(newBaseSetting.Id), cToken);

                imageViewSetting.AddRange(imageViewSettings);

                // Each variable control's ExpressionId must be a key of idToExpressionMap,
                // otherwise the indexer throws while the rows are read.
                var variableControlSettings = _db.DashboardItemVariableControlViewSettings.AsNoTracking()
                    .Where(x => x.DashboardItemBaseViewSettingsId == originalBaseId)
                    .Select(x => new DashboardItemVariableControlViewSettings()
                    {
                        DashboardItemBaseViewSettingsId = newBaseSetting.Id,
                        ExpressionId = idToExpressionMap[x.ExpressionId].Id
                    });

                variableControlViewSetting.AddRange(variableControlSettings);

                var buttonViewSettings = await _db.DashboardItemButtonViewSettings.AsNoTracking()
                    .Where(x => x.DashboardItemBaseViewSettingsId == originalBaseId)
                    .ToDictionaryAsync(x => x.Id, x => x.ToNewButtonViewSettings(newBaseSetting.Id), cToken);

                buttonViewSetting.AddRange(buttonViewSettings);
            }

            // Remaps each field to its new item and to the new dimension and measure objects,
            // whose ids are already saved; fields without a dimension or measure keep null for
            // both.
            foreach (var (_, value) in newDashboardItemFieldsWithOrigIds)
            {
                var dimension = value.DashboardItemDimensionId is null ? null : dimensions[value.DashboardItemDimensionId.Value];
                var measure = value.DashboardItemMeasureId is null ? null : originalMeasures[value.DashboardItemMeasureId.Value];

                value.DashboardItemId = originalToNewDashboardItemMapping[value.DashboardItemId].Id;
                value.DashboardItemDimension = dimension;
                value.DashboardItemDimensionId = dimension?.Id;
                value.DashboardItemMeasure = measure;
                value.DashboardItemMeasureId = measure?.Id;
            }

            await _db.DashboardItemFields.AddRangeAsync(newDashboardItemFieldsWithOrigIds.Values, cToken);
            await _db.DashboardItemContainerViewSettings.AddRangeAsync(containerSetting, cToken);
            await _db.DashboardItemPivotViewSettings.AddRangeAsync(pivotViewSetting, cToken);
            await _db.DashboardItemGeoAnalViewSettings.AddRangeAsync(geoAnalViewSetting, cToken);
            await _db.DashboardItemVariableControlViewSettings.AddRangeAsync(variableControlViewSetting, cToken);
            await _db.DashboardItemImageViewSettings.AddRangeAsync(imageViewSetting.Values, cToken);
            await _db.DashboardItemButtonViewSettings.AddRangeAsync(buttonViewSetting.Values, cToken);

            // Fourth save assigns field ids, required before sorts and the other field-level rows
            // can be remapped.
            await _db.SaveChangesAsync(cToken);

            // The three services receive the same original-to-new item mapping; they are skipped
            // when no item was cloned.
            if (!originalToNewDashboardItemMapping.IsNullOrEmpty())
            {
                await _conditionalFormatService.DuplicateFormatsAsync(originalToNewDashboardItemMapping, cToken);
                await _conditionalDisplayService.DuplicateDisplaysAsync(originalToNewDashboardItemMapping, cToken);
                await _referenceLineService.DuplicateReferenceLineAsync(originalToNewDashboardItemMapping, cToken);
            }

            // Sorts are read by original field id and re-pointed at the saved field copy; the
            // dictionary key is the original sort id.
            var newDashboardItemSort = await _db.DashboardItemSorts.AsNoTracking()
                .Where(x => newDashboardItemFieldsWithOrigIds.Keys.Contains(x.DashboardItemFieldId))
                .ToDictionaryAsync(x => x.Id,
                    x => new DashboardItemSort()
                    {
                        DashboardItemFieldId = newDashboardItemFieldsWithOrigIds[x.DashboardItemFieldId].Id,
                        SortType = x.SortType,
                        SortOrder = x.SortOrder,
                    }, cToken);

            var newDashboardItemSortWithOriginalIds = new Dictionary<int, DashboardItemSort>(newDashboardItemSort);

            await _db.DashboardItemSorts.AddRangeAsync(newDashboardItemSortWithOriginalIds.Values, cToken);
            // Fifth save gives sorts their ids, which the KPI and pivot rows reference.
            await _db.SaveChangesAsync(cToken);

            // Deferred query that runs when passed to AddRangeAsync; every CardSortId must be
            // among the copied sorts or the indexer throws.
            var newDashboardItemKpiDataSettings = _db.DashboardItemKpiDataSettings.AsNoTracking()
                .Where(x => newDashboardItemFieldsWithOrigIds.Keys.Contains(x.DashboardItemFieldId))
                .Select(x => new DashboardItemFieldKpiDataSettings()
                {
                    DashboardItemFieldId = newDashboardItemFieldsWithOrigIds[x.DashboardItemFieldId].Id,
                    CardSortId = newDashboardItemSortWithOriginalIds[x.CardSortId].Id,
                });

            // Filtering on both the field and the sort keys guarantees both lookups in the
            // projection below succeed.
            var pivotSetting = await _db.DashboardItemPivotDataSettings.AsNoTracking()
                .Where(x => newDashboardItemFieldsWithOrigIds.Keys.Contains(x.DashboardItemFieldId) && newDashboardItemSortWithOriginalIds.Keys.Contains(x.SortId))
                .ToListAsync(cToken);

            var newDashboardItemPivotSetting = pivotSetting.Select(x => new DashboardItemFieldPivotDataSettings()
            {
                DashboardItemFieldId = newDashboardItemFieldsWithOrigIds[x.DashboardItemFieldId].Id,
                SortId = newDashboardItemSortWithOriginalIds[x.SortId].Id,
                ArrangeLine = x.ArrangeLine,
                OrderInArrangementLine = x.OrderInArrangementLine,
                OpenInDrilling = x.OpenInDrilling,
                AutoCollapse = x.AutoCollapse,
                ShowPercentageFromTotal = x.ShowPercentageFromTotal,
                BelongToColumn = x.BelongToColumn,
                OrderInColumn = x.OrderInColumn,
                OrderInDataGraphics = x.OrderInDataGraphics,
            }).ToList();

            // Like the drill-state and extra-hint queries below, this is deferred and executed by
            // AddRangeAsync after the sorts are saved.
            var topN = _db.DashboardItemTopN.AsNoTracking()
                .Where(x => newDashboardItemFieldsWithOrigIds.Keys.Contains(x.DashboardItemFieldId))
                .Select(x => new DashboardItemTopN()
                {
                    DashboardItemFieldId = newDashboardItemFieldsWithOrigIds[x.DashboardItemFieldId].Id,
                    Count = x.Count,
                    MergeOther = x.MergeOther,
                    OtherAlias = x.OtherAlias,
                    SortType = x.SortType,
                });

            // Needs both the field and the owning item to be mapped, since both ids are remapped.
            var drillStates = _db.DashboardItemDrillStates.AsNoTracking()
                .Where(x => newDashboardItemFieldsWithOrigIds.Keys.Contains(x.DashboardItemFieldId))
                .Select(x => new DashboardItemDrillState()
                {
                    DashboardItemFieldId = newDashboardItemFieldsWithOrigIds[x.DashboardItemFieldId].Id,
                    DashboardItemId = originalToNewDashboardItemMapping[x.DashboardItemId].Id,
                    SortOrder = x.SortOrder,
                });

            var extraHints = _db.DashboardItemExtraHints.AsNoTracking()
                .Where(x => newDashboardItemFieldsWithOrigIds.Keys.Contains(x.DashboardItemFieldId))
                .Select(x => new DashboardItemExtraHint()
                {
                    DashboardItemFieldId = newDashboardItemFieldsWithOrigIds[x.DashboardItemFieldId].Id,
                    Key = x.Key
                });

            // Only custom values whose expression is in idToExpressionMap are copied, so the
            // ExpressionId lookup in the projection always finds a key.
            var customValues = await _db.CustomValuesConfigs.AsNoTracking()
                .Where(c => originalToNewDashboardItemMapping.Keys.Contains(c.DashboardItemId) &&
                            c.ExpressionId.HasValue && idToExpressionMap.Keys.Contains(c.ExpressionId.Value))
                .ToListAsync(cToken);

            var newCustomConfigSetting = customValues
                .Select(c => new CustomValuesConfig()
                {
                    Type = c.Type,
                    DashboardItemId = originalToNewDashboardItemMapping[c.DashboardItemId].Id,
                    ExpressionId = c.ExpressionId.HasValue ? idToExpressionMap[c.ExpressionId.Value].Id : null,
                    ConfigAttribute = c.ConfigAttribute,
                    RefId = c.RefId,
                })
                .ToList();

            await _db.CustomValuesConfigs.AddRangeAsync(newCustomConfigSetting, cToken);
            await _db.DashboardItemExtraHints.AddRangeAsync(extraHints, cToken);
            await _db.DashboardItemDrillStates.AddRangeAsync(drillStates, cToken);
            await _db.DashboardItemTopN.AddRangeAsync(topN, cToken);
            await _db.DashboardItemPivotDataSettings.AddRangeAsync(newDashboardItemPivotSetting, cToken);
            await _db.DashboardItemKpiDataSettings.AddRangeAsync(newDashboardItemKpiDataSettings, cToken);
            // Sixth save inserts the custom values and all field-level rows collected above.
            await _db.SaveChangesAsync(cToken); // Save stuffs related to Fields and Pivot

            // RemoveJsItemsIfDisable works on the copy only after every related row is saved, and
            // its changes are saved separately.
            RemoveJsItemsIfDisable(copy); // Because copy is non-public, we cannot add graph in editor mode
            await _db.SaveChangesAsync(cToken);

            // Uses the Application taken from the original, so the original's application gets the
            // modified info for this user.
            await _appModifiedInfoService.TryUpdateApplicationModifiedInfoAsync(copy.Application.Id, userId, cToken);

            return copy;
        }
    }
}
