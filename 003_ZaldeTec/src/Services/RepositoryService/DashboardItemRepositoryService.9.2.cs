/*
 * Builds the data configuration of a dashboard item from its stored fields, and gives helpers for
 * access checks and for finding flat-data keys that are still in use. GetTypedDataConfig groups
 * the item's fields into lists keyed by the lower-cased type description. GetFlatDataConfig maps
 * each distinct flat-data key, with its prefix added, to the properties of one field. The
 * reference-line collectors strip the prefix from keys and append them to the flatDataKeysUsed
 * list of a PreventDeleteInfo passed by ref. The two equality helpers compare a flat-config entry
 * with a conditional item, using the comparers held in that same PreventDeleteInfo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.RepositoryModel.Interface;
using ZaldeTec.ViewModels.Dashboard.Item;
using ZaldeTec.Models.Enums;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.Enums;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfig;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Services.RepositoryService;

public sealed partial class DashboardItemRepositoryService
{
    /// <summary>
    /// If no field belongs to dashboardItemId, the loop adds nothing and an empty dictionary is
    /// returned.
    /// </summary>
    private Dictionary<string, TypedDataConfig>? GetTypedDataConfig(IList<IFieldRepositoryModel> fields, int dashboardItemId, List<int> drillStatesIds)
    {
        var dataConfig = new Dictionary<string, TypedDataConfig>();

        // Only this item's fields are used, sorted by OrderNumber, so the items in every list keep
        // OrderNumber order.
        foreach (var field in fields.Where(w => w.DashboardItemId == dashboardItemId).OrderBy(o => o.OrderNumber).ToList())
        {
            string key;
            GraphDataConfigSchemaType type;
            TypedDataConfigItem item;

            switch (field)
            {
                case DimensionRepositoryModel dimension:
                    // A dimension whose Id is in drillStatesIds is left out of every list.
                    if (drillStatesIds.Contains(dimension.Id)) continue;

                    // The key comes from the dimension type's description, so all dimensions of
                    // one DimensionType share a single list.
                    key = dimension.DimensionType.GetDescription().ToLower();
                    type = GraphDataConfigSchemaType.Typed;
                    item = new TypedDataConfigItem(TypePropertiesValue.Dimension,
                        new DimensionDataConfigItemProperties
                        {
                            DashboardItemFieldId = dimension.Id,
                            Id = dimension.DataSetFieldId,
                            Title = dimension.Title
                        });
                    break;
                case MeasureFormulaRepositoryModel measure:
                    key = measure.MeasureType.GetDescription().ToLower();
                    type = GraphDataConfigSchemaType.Flat;
                    item = new TypedDataConfigItem(TypePropertiesValue.MeasureFormula,
                        new MeasureFormulaDataConfigItemProperties
                        {
                            DashboardItemFieldId = measure.Id,
                            Formula = measure.Formula,
                            IsSqlMode = measure.IsSqlMode,
                            Title = measure.Title,
                        });
                    break;
                // Builds the same properties as the formula case, but also sets Id from
                // ExpressionId.
                case PublicMeasureRepositoryModel measure:
                    key = measure.MeasureType.GetDescription().ToLower();
                    type = GraphDataConfigSchemaType.Flat;
                    item = new TypedDataConfigItem(TypePropertiesValue.MeasureFormula,
                        new MeasureFormulaDataConfigItemProperties
                        {
                            DashboardItemFieldId = measure.Id,
                            Id = measure.ExpressionId,
                            Formula = measure.Formula,
                            IsSqlMode = measure.IsSqlMode,
                            Title = measure.Title,
                        });
                    break;
                // Other field kinds are skipped; continue also keeps key, type and item from being
                // read unassigned below.
                default:
                    continue;
            }

            // The first item under a key creates the entry and fixes its schema type; later items
            // with that key join it whatever their own type. For example, two dimensions of one
            // type with OrderNumber 2 and 1 give one Typed entry whose list holds the order-1
            // field, then the order-2 field.
            if (!dataConfig.TryGetValue(key, out var typedDataConfig))
            {
                typedDataConfig = new TypedDataConfig(type, new List<TypedDataConfigItem>());
                dataConfig[key] = typedDataConfig;
            }

            typedDataConfig.Data.Add(item);
        }

        return dataConfig;
    }

    private Dictionary<string, TypeProperties> GetFlatDataConfig(IList<IFieldRepositoryModel> fields, int dashboardItemId)
    {
        var dataConfig = new Dictionary<string, TypeProperties>();

        // Fields with a null or empty FlatDataKey are dropped, and DistinctBy keeps only the first
        // field for each key, so a key shared by a dimension and a measure yields just the one
        // that comes first in the input.
        var fieldsWithFlatDataKey = fields.Where(w => w.DashboardItemId == dashboardItemId && !string.IsNullOrEmpty(w.FlatDataKey)).DistinctBy(f => f.FlatDataKey).ToList();

        // The three loops go by field kind, so entries are added as dimensions first, then measure
        // formulas, then public measures.
        foreach (var dimension in fieldsWithFlatDataKey.OfType<DimensionRepositoryModel>())
        {
            dataConfig.Add(dimension.FlatDataKey.GetFlatDataKeyWithPrefix(),
                new TypeProperties(TypePropertiesValue.Dimension, new DimensionDataConfigItemProperties
                {
                    DashboardItemFieldId = dimension.Id,
                    Id = dimension.DataSetFieldId,
                    Title = dimension.Title
                }));
        }

        foreach (var measureFormula in fieldsWithFlatDataKey.OfType<MeasureFormulaRepositoryModel>())
        {
            dataConfig.Add(measureFormula.FlatDataKey.GetFlatDataKeyWithPrefix(),
                new TypeProperties(TypePropertiesValue.MeasureFormula, new MeasureFormulaDataConfigItemProperties
                {
                    DashboardItemFieldId = measureFormula.Id,
                    Formula = measureFormula.Formula,
                    IsSqlMode = measureFormula.IsSqlMode,
                    Title = measureFormula.Title,
                }));
        }

        foreach (var measureFormula in fieldsWithFlatDataKey.OfType<PublicMeasureRepositoryModel>())
        {
            dataConfig.Add(measureFormula.FlatDataKey.GetFlatDataKeyWithPrefix(),
                new TypeProperties(TypePropertiesValue.MeasureFormula, new MeasureFormulaDataConfigItemProperties
                {
                    DashboardItemFieldId = measureFormula.Id,
                    Id = measureFormula.ExpressionId,
                    Formula = measureFormula.Formula,
                    IsSqlMode = measureFormula.IsSqlMode,
                    Title = measureFormula.Title,
                }));
        }
        return dataConfig;
    }

    /// <summary>
    /// Access is denied if any check fails: a private dashboard whose owner is another user, a
    /// locked directory (even for its owner), or a personal directory owned by another user.
    /// </summary>
    static private bool IsAccessibleToUser(DashboardRepositoryModel dashboardRepositoryModel, DirectoryRepositoryModel directoryRepositoryModel, string userId)
    {
        var badDashboard = !dashboardRepositoryModel.IsPublic && dashboardRepositoryModel.OwnerId != userId;

        var lockedDirectory = directoryRepositoryModel.Locked;

        var badPersonalDirectory = directoryRepositoryModel.DirectoryType == DirectoryType.Personal && directoryRepositoryModel.OwnerId != userId;

        return !(badDashboard || lockedDirectory || badPersonalDirectory);
    }

    /// <summary>
    /// Runs the selector over every reference line in preventDeleteInfo, drops null or empty
    /// results, removes the prefix and appends the keys; repeated keys are appended again.
    /// </summary>
    static private void CollectFlatDataKeysFromReferenceLines(
        Func<ReferenceLineViewModel, string?> selector,
        ref PreventDeleteInfo preventDeleteInfo)
    {
        preventDeleteInfo.flatDataKeysUsed.AddRange(
        preventDeleteInfo.referenceLineViewModels
            .Select(selector)
            .Where(w => !string.IsNullOrEmpty(w))
            .Select(flatDataKey => flatDataKey!.GetFlatDataKeyWithoutPrefix()));
    }

    /// <summary>
    /// Does the same as the selector overload, but for key strings the caller has already picked
    /// out.
    /// </summary>
    static private void CollectFlatDataKeysFromReferenceLines(
        IEnumerable<string?> referenceLineConfigs,
        ref PreventDeleteInfo preventDeleteInfo)
    {
        preventDeleteInfo.flatDataKeysUsed.AddRange(
            referenceLineConfigs
            .Where(x => !string.IsNullOrEmpty(x))
            .Select(flatDataKey => flatDataKey!.GetFlatDataKeyWithoutPrefix()));
    }

    /// <summary>
    /// Returns true only when both values are DimensionDataConfigItemProperties and
    /// dimensionComparer judges them equal; any other pair of types gives false.
    /// </summary>
    static private bool EqualsConditionFlatConfigWithConditionalDimensionFieldType(KeyValuePair<string, TypeProperties> flatDataConfig, object item, ref PreventDeleteInfo preventDeleteInfo)
    {
        if (flatDataConfig.Value.Properties is DimensionDataConfigItemProperties
                dimProperties
            && item is DimensionDataConfigItemProperties
                conditionalDataConfigItemProperties
            && preventDeleteInfo.dimensionComparer.Equals(dimProperties,
                conditionalDataConfigItemProperties))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns true only when both values are MeasureFormulaDataConfigItemProperties and
    /// measureFormulaComparer judges them equal; any other pair of types gives false.
    /// </summary>
    static private bool EqualsConditionFlatConfigWithConditionalMeasureFormulaFieldType(KeyValuePair<string, TypeProperties> flatDataConfig, object item, ref PreventDeleteInfo preventDeleteInfo)
    {
        if (flatDataConfig.Value.Properties is MeasureFormulaDataConfigItemProperties
                measureFormulaProperties
            && item is MeasureFormulaDataConfigItemProperties
                conditionalDataConfigItemProperties
            && preventDeleteInfo.measureFormulaComparer.Equals(measureFormulaProperties,
                conditionalDataConfigItemProperties))
        {
            return true;
        }

        return false;
    }
}
