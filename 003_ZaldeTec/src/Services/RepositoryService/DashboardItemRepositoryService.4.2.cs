/*
 * Narrows a dashboard item's flat data configuration down to the entries that something still
 * refers to. It gathers field and formula properties from the data configs and any applied drill.
 * It also gathers flat-data keys from the conditional display, the conditional-format rules and
 * the reference lines. Extra hints are copied first. Flat entries are then kept either by key or
 * by matching a used property, all into a new dictionary.
 */
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfig;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.Enums;
using ZaldeTec.ViewModels.Dashboard.Item;

namespace ZaldeTec.Services.RepositoryService;

public sealed class DashboardItemRepositoryService
{
    public static Dictionary<string, TypeProperties> ClearFlatDataConfig(
        Dictionary<string, TypeProperties>? flatDataConfigs,
        Dictionary<string, TypedDataConfig>? dataConfigs,
        List<ConditionalFormatViewModel>? conditionalFormatViewModels,
        ConditionalDisplayViewModel? conditionalDisplayViewModels,
        List<ReferenceLineViewModel>? referenceLineViewModels,
        TypedExtraHints extraHints,
        IReadOnlyList<DrillStateProperties>? appliedDrill = null)
    {
        // A null flat configuration yields an empty dictionary, whatever the other arguments hold,
        // and even the extra hints are dropped.
        if (flatDataConfigs is null)
            return [];

        Dictionary<string, TypeProperties> result = [];

        // Field-type flat entries are compared with the dimension comparer and formula-type
        // entries with the measure-formula comparer. Other types are never kept through property
        // matching.
        DimensionDataConfigItemPropertiesComparer dimensionComparer = new();
        MeasureFormulaDataConfigItemPropertiesComparer measureFormulaComparer = new();
        List<AbstractFieldDataConfigItemProperties> usedFields = [];

        if (dataConfigs is not null)
        {
            // One property per data item across every config, with duplicates retained. Each one
            // is later matched against the flat entries.
            usedFields = dataConfigs
                .SelectMany(s => s.Value.Data)
                .Select(s => s.Properties)
                .ToList();
        }

        // Drill properties count as used, so entries for drilled fields survive even when no data
        // config lists them.
        if (appliedDrill is { Count: > 0 })
        {
            usedFields.AddRange(
                appliedDrill
                .Select(x => x.Properties));
        }

        // Keys tested at 138 with Contains, where the flat key is stripped of its prefix first.
        // Keys from conditional display and conditional-format rules are stripped too.
        // Reference-line values are added as they are.
        List<string> flatDataKeysUsed = [];
        if (conditionalDisplayViewModels?.Source is not null)
            flatDataKeysUsed.Add(ConditionalService.GetFlatDataKeyWithoutPrefix(conditionalDisplayViewModels.Source));

        if (conditionalFormatViewModels is not null)
        {
            flatDataKeysUsed.AddRange(
                conditionalFormatViewModels
                    .SelectMany(s => s.TargetRelated)
                    .SelectMany(s => s.DataRelated)
                    .SelectMany(s => s.Rules)
                    .SelectMany(rule => new[] { rule.FormulaFieldKey, rule.MinFieldKey, rule.MaxFieldKey })
                    .Where(key => !string.IsNullOrEmpty(key))
                    .Select(ConditionalService.GetFlatDataKeyWithoutPrefix));
        }

        if (referenceLineViewModels is not null)
        {
            flatDataKeysUsed.AddRange(referenceLineViewModels
                .Where(x => x.Line?.Value is not null)
                .Select(s => s.Line!.Value));

            flatDataKeysUsed.AddRange(referenceLineViewModels
                .Where(x => x.Mark?.Title is not null)
                .Select(s => s.Mark!.Title!));

            flatDataKeysUsed.AddRange(referenceLineViewModels
                .Where(x => x.Mark?.ConditionalTitle is not null)
                .Select(s => s.Mark!.ConditionalTitle!));

            flatDataKeysUsed.AddRange(referenceLineViewModels
                .Where(x => x.ConditionalDisplayViewModel?.Source is not null)
                .Select(s => s.ConditionalDisplayViewModel!.Source!));

            flatDataKeysUsed.AddRange(
                referenceLineViewModels
                .Where(x => x.Line?.ConditionalFormatting is { Count: > 0 })
                .SelectMany(x => x.Line!.ConditionalFormatting!)
                .Where(x => x.TargetRelated is { Count: > 0 })
                .SelectMany(x => x.TargetRelated!)
                .Select(x => x.FieldKey!)
            );

            // The formula key of every rule under a reference line's own conditional formatting.
            // Lines whose formatting, targets, data or rule lists are null or empty are skipped.
            flatDataKeysUsed.AddRange(
                referenceLineViewModels
                .Where(x => x.Line?.ConditionalFormatting is { Count: > 0 })
                .SelectMany(x => x.Line!.ConditionalFormatting!)
                .Where(x => x.TargetRelated is { Count: > 0 })
                .SelectMany(x => x.TargetRelated!)
                .Where(x => x.DataRelated is { Count: > 0 })
                .SelectMany(x => x.DataRelated!)
                .Where(x => x.Rules is { Count: > 0 })
                .SelectMany(cf => cf.Rules!)
                .Select(cfr => cfr.FormulaFieldKey!));

            flatDataKeysUsed.AddRange(
                referenceLineViewModels
                .Where(x => x.Mark?.ConditionalFormatting is { Count: > 0 })
                .SelectMany(x => x.Mark!.ConditionalFormatting!)
                .Where(x => x.TargetRelated is { Count: > 0 })
                .SelectMany(x => x.TargetRelated!)
                .Select(x => x.FieldKey!)
            );

            flatDataKeysUsed.AddRange(
                referenceLineViewModels
                .Where(x => x.Mark?.ConditionalFormatting is { Count: > 0 })
                .SelectMany(x => x.Mark!.ConditionalFormatting!)
                .Where(x => x.TargetRelated is { Count: > 0 })
                .SelectMany(x => x.TargetRelated!)
                .Where(x => x.DataRelated is { Count: > 0 })
                .SelectMany(x => x.DataRelated!)
                .SelectMany(cf => cf.Rules!)
                .Select(cfr => cfr.FormulaFieldKey!));
        }

        // Local helpers choose which comparer applies at 148 and 154.
        static bool IsField(TypeProperties flatDataConfigValue)
            => flatDataConfigValue.Type == TypePropertiesValue.Field;

        static bool IsFormula(TypeProperties flatDataConfigValue)
            => flatDataConfigValue.Type == TypePropertiesValue.Formula;

        // Extra-hint entries are kept unconditionally under their unprefixed key. Add throws on a
        // duplicate, so two hint keys that strip to the same key would fail here.
        if (extraHints?.ExtraHintsValue is not null)
        {
            foreach (var (flatDataKey, typeProperties) in extraHints.ExtraHintsValue)
            {
                result.Add(ConditionalService.GetFlatDataKeyWithoutPrefix(flatDataKey), typeProperties);
            }
        }

        foreach (KeyValuePair<string, TypeProperties> flatConfig in flatDataConfigs.DistinctBy(fd => fd.Key))
        {
            // Kept under the original, prefixed key. Add throws if that key already came from the
            // extra hints.
            if (flatDataKeysUsed.Contains(ConditionalService.GetFlatDataKeyWithoutPrefix(flatConfig.Key)))
            {
                result.Add(flatConfig.Key, flatConfig.Value);
            }
        }

        // For each used property, only the first matching flat entry is taken because of the
        // break. So one property adds at most one entry.
        foreach (AbstractFieldDataConfigItemProperties used in usedFields)
        {
            foreach (KeyValuePair<string, TypeProperties> flatConfig in flatDataConfigs.DistinctBy(fd => fd.Key))
            {
                if (IsField(flatConfig.Value) && dimensionComparer.Equals(flatConfig.Value, used))
                {
                    // TryAdd tolerates entries already added by key, by a hint or by an earlier
                    // property. For example, two identical dimension properties both match entry
                    // "a", and the second TryAdd simply returns false.
                    result.TryAdd(flatConfig.Key, flatConfig.Value);
                    break;
                }
                else if (IsFormula(flatConfig.Value) && measureFormulaComparer.Equals(flatConfig.Value, used))
                {
                    result.TryAdd(flatConfig.Key, flatConfig.Value);
                    break;
                }
            }
        }

        // Insertion order follows extra hints, then key matches, then property matches.
        return result;
    }
}
