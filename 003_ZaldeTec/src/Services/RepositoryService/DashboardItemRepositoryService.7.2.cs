/*
 * Converts a dashboard item's stored records into the configuration objects used for
 * serialization. It covers sort entries (with optional pivot settings), applied drill states and
 * custom value formulas, and it rewrites exploration sort keys in place. GetDashboardFiltersAsync
 * hands filter loading to the filter service. The helpers do not call one another, and that
 * service field is the only instance state they read.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Interfaces;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfig;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.Enums;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.RepositoryModel.Interface;
using ZaldeTec.Services.RepositoryService.Filters;
using ZaldeTec.Services.ServiceModel;

namespace ZaldeTec.Services.RepositoryService;

public sealed class DashboardItemRepositoryService
{
    /// <summary>
    /// Read only by GetDashboardFiltersAsync, which passes its calls straight through to it.
    /// </summary>
    private readonly DashboardItemFilterService _dashboardItemFilterService;



    /// <summary>
    /// Replaces the exploration's sort list with a rebuilt copy, keeping the original order and any
    /// duplicates. Blank keys are dropped. A key already starting with "flat:" is kept as is, and
    /// any other key goes through ConditionalService.GetFlatDataKeyWithPrefix. For example,
    /// ["flat:a", " ", "b"] becomes ["flat:a", helper result for "b"].
    /// </summary>
    private static void NormalizePlainExplorationSorting(TypedExploration typedExploration)
    {
        // A null exploration, or a null or empty list, is left untouched rather than replaced with
        // an empty list.
        if (typedExploration is null || typedExploration.PlainExplorationSorting is null || typedExploration.PlainExplorationSorting.Count == 0)
            return;

        var normalized = new List<string>();
        foreach (var key in typedExploration.PlainExplorationSorting)
        {
            if (string.IsNullOrWhiteSpace(key))
                continue;

            // The check is ordinal and so case-sensitive, which means a key such as "FLAT:x" is
            // still passed to the helper.
            var dataKey = key.StartsWith("flat:", StringComparison.Ordinal)
                ? key
                : ConditionalService.GetFlatDataKeyWithPrefix(key);

            normalized.Add(dataKey);
        }

        typedExploration.PlainExplorationSorting = normalized;
    }

    /// <summary>
    /// Maps each config's type description to a measure-formula entry. Empty input gives an empty
    /// dictionary, and the method never returns null despite its nullable return type.
    /// </summary>
    private Dictionary<string, CustomTypeProperties>? GetCustomValueConfig(
    List<CustomValuesConfigsRepositoryModel> customValuesConfigsRepositoryModels)
    {
        var result = new Dictionary<string, CustomTypeProperties>();
        foreach (var item in customValuesConfigsRepositoryModels)
        {
            // TryAdd keeps the first config for a given type description and silently ignores
            // later ones, so input order decides which formula wins. The entry's Id is set to
            // ExpressionId only when the config is an expression reference, and is null otherwise.
            result.TryAdd(
                item.Type.GetDescription(),
                new CustomTypeProperties(
                    TypePropertiesValue.MeasureFormula,
                    new CustomValueMeasureFormulaDataConfigItemProperties()
                    {
                        ExpressionId = item.ExpressionId,
                        IsSqlMode = item.IsSqlMode,
                        Title = item.Title,
                        Formula = item.FormulaText,
                        Id = item.IsExpressionReference ? item.ExpressionId : null
                    }
                ));
        }
        return result;
    }

    /// <summary>
    /// Returns null, not an empty list, when there are no drill states. Otherwise it returns one
    /// dimension entry per state, in input order.
    /// </summary>
    private List<DrillStateProperties>? GetAppliedDrill(List<DrillStateRepositoryModel>? drillStates)
    {
        if (drillStates == null || drillStates.Count == 0)
        {
            return null;
        }
        return drillStates
            .Select(s => new DrillStateProperties
            {
                Type = TypePropertiesValue.DimensionConfig,
                Properties = new DimensionDataConfigItemProperties
                {
                    Id = s.DataSetFieldId,
                    Title = s.Title,
                    DashboardItemFieldId = s.DashboardItemFieldId
                }
            }).ToList();
    }

    /// <summary>
    /// Returns the filter service's task without awaiting it, so its result and any exception
    /// belong to the caller's await.
    /// </summary>
    private Task<OperationResult<List<FilterGroupServiceModel>>> GetDashboardFiltersAsync(
        int dashboardItemId,
        CancellationToken cToken = default)
    {
        return _dashboardItemFilterService.GetDashboardItemFilterAsync(dashboardItemId, cToken);
    }

    /// <summary>
    /// Builds one sort entry per usable sort row. Each row is matched to its field by
    /// DashboardItemFieldId and to an optional pivot setting by SortId. Rows whose field is missing
    /// are skipped, and fields that are neither measures nor dimensions add nothing.
    /// </summary>
    private List<ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.SortProperties>? GetSortProperties(List<IFieldRepositoryModel> fieldList, List<ZaldeTec.Repositories.RepositoryModel.DashboardItemSortRepositoryModel> sortList, List<PivotDataSettingsRepositoryModel>? pivotSortList = null)
    {
        var result = new List<ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.SortProperties>();

        // The "is false" pattern keeps only rows whose IsTargetRelated is exactly false.
        foreach (var sort in sortList.Where(w => w.IsTargetRelated is false))
        {
            // If several fields share the id, the first one is used.
            var field = fieldList.FirstOrDefault(f => f.Id == sort.DashboardItemFieldId);
            if (field is null)
                continue;

            // When pivotSortList is null, every row takes the plain branch, without ApplyFor, Key
            // or SortingColumnStack.
            var pivotSortModel = pivotSortList != null ? pivotSortList.FirstOrDefault(f => f.SortId == sort.Id) : null;

            // For measures, Id carries ExpressionId only for PublicMeasureRepositoryModel records
            // and is 0 for every other measure.
            if (field is IMeasureRepositoryModel measureRepositoryModelRecord)
            {
                if (pivotSortModel != null)
                {
                    // ApplyFor is a direct cast to RowOrColumnType, so the stored number must
                    // match a value of that enum.
                    result.Add(new ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.SortProperties(TypeDataConfigItemValue.Measure)
                    {
                        Properties = new PivotSortMeasureFormulaProperties
                        {
                            DashboardItemFieldId = measureRepositoryModelRecord.Id,
                            SortType = sort.SortType,
                            Type = TypePropertiesValue.MeasureFormula,
                            IsSqlMode = measureRepositoryModelRecord.IsSqlMode,
                            Formula = measureRepositoryModelRecord.Formula,
                            Title = measureRepositoryModelRecord.Title,
                            Id = measureRepositoryModelRecord is PublicMeasureRepositoryModel
                                ? measureRepositoryModelRecord.ExpressionId
                                : 0,
                            ApplyFor = (RowOrColumnType)pivotSortModel.ApplyFor,
                            Key = pivotSortModel.Key,
                            SortingColumnStack = pivotSortModel.SortingColumnStack
                        }
                    });
                }
                else
                {
                    result.Add(new ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.SortProperties(TypeDataConfigItemValue.Measure)
                    {
                        Properties = new SortMeasureFormulaProperties
                        {
                            DashboardItemFieldId = measureRepositoryModelRecord.Id,
                            SortType = sort.SortType,
                            Type = TypePropertiesValue.MeasureFormula,
                            IsSqlMode = measureRepositoryModelRecord.IsSqlMode,
                            Formula = measureRepositoryModelRecord.Formula,
                            Title = measureRepositoryModelRecord.Title,
                            Id = measureRepositoryModelRecord is PublicMeasureRepositoryModel
                                ? measureRepositoryModelRecord.ExpressionId
                                : 0,
                        }
                    });
                }

            }

            // This test runs separately from the measure test, so a field that matched both types
            // would add two entries. The dimension's Id comes from DataSetFieldId rather than the
            // expression.
            if (field is DimensionRepositoryModel dimensionRepositoryModelRecord)
            {
                if (pivotSortModel != null)
                {
                    // The pivot variant copies the matched pivot setting's ApplyFor, Key and
                    // SortingColumnStack alongside the plain dimension fields.
                    result.Add(new ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.SortProperties(TypeDataConfigItemValue.Measure)
                    {
                        Properties = new PivotSortDimensionProperties
                        {
                            DashboardItemFieldId = dimensionRepositoryModelRecord.Id,
                            SortType = sort.SortType,
                            Type = TypePropertiesValue.DimensionConfig,
                            Id = dimensionRepositoryModelRecord.DataSetFieldId,
                            Title = dimensionRepositoryModelRecord.Title,
                            ApplyFor = (RowOrColumnType)pivotSortModel.ApplyFor,
                            Key = pivotSortModel.Key,
                            SortingColumnStack = pivotSortModel.SortingColumnStack
                        }
                    });
                }
                else
                {
                    result.Add(new ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.SortProperties(TypeDataConfigItemValue.Measure)
                    {
                        Properties = new SortDimensionProperties
                        {
                            DashboardItemFieldId = dimensionRepositoryModelRecord.Id,
                            SortType = sort.SortType,
                            Type = TypePropertiesValue.DimensionConfig,
                            Id = dimensionRepositoryModelRecord.DataSetFieldId,
                            Title = dimensionRepositoryModelRecord.Title,
                        }
                    });
                }
            }
        }

        // Null signals that no sorts apply, so callers must not expect an empty list.
        return result.Count > 0 ? result : null;
    }
}
