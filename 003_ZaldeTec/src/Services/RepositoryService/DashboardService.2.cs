/*
 * Builds the unsaved copies that duplicating a dashboard needs: fields, dimensions, measures,
 * expressions and several kinds of view settings. Field, dimension, measure and image-setting
 * copies are returned in dictionaries keyed by the id of the row they were copied from, so later
 * steps can translate old ids into new entities. The field map is the input for the dimension and
 * measure copies. The image- and button-setting maps let navigation actions point at the copied
 * settings.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.CloneExtensions;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ViewSettings;

namespace ZaldeTec.Services.RepositoryService;

public sealed partial class DashboardService
{
    /// <summary>
    /// Copies the action type and re-points its button and image settings to their copies.
    /// DashboardId is kept only when the source is a NavigationAction, otherwise it becomes null.
    /// </summary>
    private static NavigationAction CreateDuplicatedNavigationAction(DashboardItemAction action, int sourceDashboardId, int duplicatedDashboardId,
        Dictionary<int, DashboardItemImageViewSettings> newImageSettingsOrigIds,
        Dictionary<int, DashboardItemButtonViewSettings> newButtonViewSettingsOrigIds)
    {
        return new NavigationAction
        {
            DashboardItemActionType = action.DashboardItemActionType,
            DashboardItemButtonViewSettingsId = GetDuplicatedButtonViewSettingsId(action, newButtonViewSettingsOrigIds),
            DashboardItemImageViewSettingsId = GetDuplicatedImageViewSettingsId(action, newImageSettingsOrigIds),
            // no duplication, just re-attached
            DashboardId = (action as NavigationAction)?.DashboardId
        };
    }

    /// <summary>
    /// Example: if the action's button settings id is 7 and the map holds 7 → copy with Id 42, the
    /// result is 42. A null id or an id missing from the map gives null. The Id is read at call
    /// time, so it is a real key only if the copy has already been saved.
    /// </summary>
    private static int? GetDuplicatedButtonViewSettingsId(
        DashboardItemAction action, Dictionary<int, DashboardItemButtonViewSettings> newButtonViewSettingsOrigIds)
    {
        if (action.DashboardItemButtonViewSettingsId == null)
            return null;
        if (!newButtonViewSettingsOrigIds.TryGetValue(action.DashboardItemButtonViewSettingsId.Value, out var item))
            return null;
        return item.Id;
    }

    /// <summary>
    /// Same lookup as the button variant, applied to image settings through the image map.
    /// </summary>
    private static int? GetDuplicatedImageViewSettingsId(
        DashboardItemAction action, Dictionary<int, DashboardItemImageViewSettings> newImageSettingsOrigIds)
    {
        if (action.DashboardItemImageViewSettingsId == null)
            return null;
        if (!newImageSettingsOrigIds.TryGetValue(action.DashboardItemImageViewSettingsId.Value, out var item))
            return null;
        return item.Id;
    }

    /// <summary>
    /// Loads every field of the given items, with its dimension and its measure plus expression,
    /// without tracking. Each copy has no Id of its own yet, still carries the original
    /// DashboardItemId, and shares the loaded dimension and measure objects. The map is keyed by
    /// the original field id.
    /// </summary>
    private Task<Dictionary<int, DashboardItemField>> GetDashboardItemFieldDuplicatesWithOrigIdsAsync(
        List<DashboardItem> items, CancellationToken cToken)
    {
        return _db.DashboardItemFields
            .Include(x => x.DashboardItemDimension)
            .Include(x => x.DashboardItemMeasure).ThenInclude(x => x.Expression)
            .Where(x => items.Select(x => x.Id).Contains(x.DashboardItemId))
            .AsNoTracking()
            .ToDictionaryAsync(x => x.Id, x => new DashboardItemField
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
                IsSystem = x.IsSystem
            }, cToken);
    }

    /// <summary>
    /// Keyed by the original dimension id, so two fields that share one dimension make ToDictionary
    /// throw. It relies on DashboardItemDimension having been loaded by the field query.
    /// </summary>
    private Dictionary<int, DashboardItemDimension> GetDashboardItemDimensionDuplicatesWithOrigId(
        Dictionary<int, DashboardItemField> newDashboardItemFieldsWithOrigIds)
    {
        return newDashboardItemFieldsWithOrigIds
            .Where(x => x.Value.DashboardItemDimensionId != null)
            .ToDictionary(x => x.Value.DashboardItemDimensionId!.Value, x => new DashboardItemDimension
            {
                DataSetFieldId = x.Value.DashboardItemDimension!.DataSetFieldId,
                DimensionType = x.Value.DashboardItemDimension.DimensionType,
            });
    }

    /// <summary>
    /// Returns the expressions linked to the application, keyed by id. These are tracked and
    /// returned as loaded, not copied. An expression linked to the same application twice would
    /// repeat a key and make ToDictionaryAsync throw.
    /// </summary>
    private Task<Dictionary<int, Expression>> GetPublicAppExpressionsAsync(int appId, CancellationToken cToken)
    {
        return _db.ExpressionApplicationReferences
            .Include(r => r.Expression)
            .Where(r => r.ApplicationId == appId && r.Expression != null)
            .Select(r => r.Expression!)
            .ToDictionaryAsync(e => e.Id, e => e, cToken);
    }

    /// <summary>
    /// Collects the expressions used by the items' custom value configs and leaves out the given
    /// ids, for example ones already found as application expressions. An expression used by two
    /// configs would repeat a key and throw.
    /// </summary>
    private Task<Dictionary<int, Expression>> GetPrivateAppExpressionsAsync(int[] dashboardItemIds, int[] expressionIdsToExclude, CancellationToken cToken)
    {
        return _db.CustomValuesConfigs
            .Include(r => r.Expression)
            .Where(r =>
                dashboardItemIds.Contains(r.DashboardItemId) &&
                r.Expression != null &&
                !expressionIdsToExclude.Contains(r.Expression!.Id))
            .Select(r => r.Expression!)
            .ToDictionaryAsync(e => e.Id, e => e, cToken);
    }


    /// <summary>
    /// A measure whose ExpressionId is in the map reuses that same instance, for example id 5 found
    /// in the map. Any other measure gets a Clone of its loaded expression, or null if it has none.
    /// The map is keyed by the original measure id.
    /// </summary>
    private Dictionary<int, DashboardItemMeasure> GetDashboardItemMeasuresDuplicatesWithOriginalIds(
        Dictionary<int, DashboardItemField> newDashboardItemFieldsWithOrigIds,
        Dictionary<int, Expression> idToExpressionMap)
    {
        return newDashboardItemFieldsWithOrigIds.Values
            .Where(f => f.DashboardItemMeasureId != null)
            .ToDictionary(f => f.DashboardItemMeasureId!.Value, f => new DashboardItemMeasure
            {
                ExpressionId = f.DashboardItemMeasure!.ExpressionId,
                Expression = f.DashboardItemMeasure!.ExpressionId is int expressionId
                    && idToExpressionMap.TryGetValue(expressionId, out var publicExpression)
                        ? publicExpression
                        : f.DashboardItemMeasure!.Expression?.Clone(),
                MeasureType = f.DashboardItemMeasure.MeasureType
            });
    }

    private Task SetParentItemLinks(List<DashboardItem> items, CancellationToken cToken)
    {
        // ToList gathers every parent/child pair before any child is changed. Each child takes its
        // parent's Id as it is at call time, so parents need real keys before this runs.
        items.Where(di => !di.ChildItems.IsNullOrEmpty())
            .SelectMany(
                di => di.ChildItems,
                (parent, child) => new { parent.Id, child })
            .ToList()
            .ForEach(x => x.child.ParentItemId = x.Id);
        // The links are saved only when the returned task completes.
        return _db.SaveChangesAsync(cToken);
    }

    /// <summary>
    /// Copies every container setting of the original base settings onto the new base id. The
    /// copies are returned unsaved.
    /// </summary>
    private DashboardItemContainerViewSettings[] GetContainerSettingsDuplicates(int originalBaseId, int newBaseSettingId)
    {
        return _db.DashboardItemContainerViewSettings
            .Where(x => x.DashboardItemBaseViewSettingsId == originalBaseId)
            .AsNoTracking()
            .Select(x => new DashboardItemContainerViewSettings
            {
                DashboardItemBaseViewSettingsId = newBaseSettingId,
                SelectedTabIndex = x.SelectedTabIndex,
                SortOrder = x.SortOrder
            })
            .ToArray();
    }

    /// <summary>
    /// Copies the pivot state (open rows and columns, drill limits, measure placement, index) onto
    /// the new base settings id. The copies are returned unsaved.
    /// </summary>
    private DashboardItemPivotViewSettings[] GetPivotSettingsDuplicates(int originalBaseId, int newBaseSettingId)
    {
        return _db.DashboardItemPivotViewSettings
            .Where(x => x.DashboardItemBaseViewSettingsId == originalBaseId)
            .AsNoTracking()
            .Select(x => new DashboardItemPivotViewSettings
            {
                DashboardItemBaseViewSettingsId = newBaseSettingId,
                OpenColumns = x.OpenColumns,
                OpenRows = x.OpenRows,
                MaxDrillLevelColumns = x.MaxDrillLevelColumns,
                MaxDrillLevelRows = x.MaxDrillLevelRows,
                MeasuresInRows = x.MeasuresInRows,
                Index = x.Index
            })
            .ToArray();
    }

    /// <summary>
    /// Copies the geo layers of each matching row onto the new base settings id. The copies are
    /// returned unsaved.
    /// </summary>
    private DashboardItemGeoAnalViewSettings[] GetGeoAnalSettingsDuplicates(int originalBaseId, int newBaseSettingId)
    {
        return _db.DashboardItemGeoAnalViewSettings
            .Where(x => x.DashboardItemBaseViewSettingsId == originalBaseId)
            .Select(x => new DashboardItemGeoAnalViewSettings
            {
                DashboardItemBaseViewSettingsId = newBaseSettingId,
                GeoLayers = x.GeoLayers
            })
            .ToArray();
    }

    /// <summary>
    /// Keyed by the original image-settings id, which is the map that
    /// GetDuplicatedImageViewSettingsId looks up.
    /// </summary>
    private Task<Dictionary<int, DashboardItemImageViewSettings>> GetImageSettingsDuplicatesAsync(
        int originalBaseId, int newBaseSettingId, CancellationToken cToken)
    {
        return _db.DashboardItemImageViewSettings
            .Where(x => x.DashboardItemBaseViewSettingsId == originalBaseId)
            .AsNoTracking()
            .ToDictionaryAsync(x => x.Id, x => new DashboardItemImageViewSettings
            {
                DashboardItemBaseViewSettingsId = newBaseSettingId,
                Uploads = x.Uploads
            }, cToken);
    }
}
