/*
 * Helpers over a chart's data configs. One checks whether a "values" config exists whose first
 * item is not a string. The other builds the list of items paired with a totals mode. Each measure
 * takes its own mode from totalsModes, looked up through the key of its matching flatDataConfigs
 * entry. Measures without their own mode use the "common" mode, or AUTO. Pairs whose mode is OFF
 * are dropped. Conditional-format source fields and extra-hint items are then appended with AUTO.
 */
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.SerializationTypes.DashboardItem;

namespace ZaldeTec.Infrastructure.Extensions.StartupExtensions;

public static class DataConfigsExtensions
{
    public static bool IsBoxPlotApplicable(this IReadOnlyDictionary<string, DataConfig> dataConfigs,
        out DataConfig values)
    {
        // values is set whenever the key exists, even when the result is false because the first
        // item is a string.
        return dataConfigs.TryGetValue("values", out values) && !values.Data[0].Properties.IsString();
    }

    public static List<KeyValuePair<DataConfigItem, TotalsMode>> GetMeasureTotalModes(
        this Dictionary<string, DataConfig> dataConfigs, Dictionary<string, TotalsMode> totalsModes,
        Dictionary<string, DataConfigItem> flatDataConfigs, List<DataConfigItem> conditionalFormatSourceFields,
        ExtraHint extraHints
    )
    {
        ArgumentNullException.ThrowIfNull(dataConfigs);

        var dataConfigsValues = dataConfigs.Values;
        var gg = new List<KeyValuePair<DataConfigItem, TotalsMode>>();
        var multipleSelect = dataConfigsValues
            .Where(w => w.Type == GraphDataConfigSchemaType.measures)
            .SelectMany(s => s.Data).ToArray();
        var totalsMode = TotalsMode.AUTO;
        TotalsMode totalMode;
        // The "common" entry replaces the AUTO default for measures that have no entry of their
        // own.
        if (totalsModes is { Count: > 0 } && totalsModes.TryGetValue("common", out totalMode)) totalsMode = totalMode;

        // Without both dictionaries, every measure gets the common or default mode.
        if (totalsModes != null && flatDataConfigs != null)
            foreach (var item in multipleSelect)
            {
                var p = item.Properties;
                var isHashCodeTitle = p.IsHashCodeTitle;
                // With Id > 0, a measure matches on Id. Otherwise the formula and SQL mode must be
                // equal, and either both items have hash-code titles or neither does and their
                // titles are equal. With no match, FirstOrDefault gives a pair with a null Key,
                // which the check below rejects.
                var fm = flatDataConfigs.FirstOrDefault(
                    (KeyValuePair<string, DataConfigItem> flatConfig) => p.Id > 0
                        ? flatConfig.Value.Properties.Id == p.Id
                        : flatConfig.Value.Properties.Formula ==
                          p.Formula &&
                          flatConfig.Value.Properties.IsSqlMode ==
                          p.IsSqlMode && (
                              isHashCodeTitle
                                  ? flatConfig.Value.Properties.IsHashCodeTitle
                                  : !flatConfig.Value.Properties.IsHashCodeTitle &&
                                    flatConfig.Value.Properties.Title == p.Title));
                // Example: with totalsModes {"common": OFF, "m1": AUTO}, a measure matched to key
                // "m1" is added with AUTO. An unmatched measure falls back to OFF and is left out.
                if (!string.IsNullOrEmpty(fm.Key) && totalsModes.TryGetValue(fm.Key, out var value))
                {
                    // An explicit OFF drops the measure; it does not fall back to the common mode.
                    if (value != TotalsMode.OFF) gg.Add(new KeyValuePair<DataConfigItem, TotalsMode>(item, value));
                }
                else
                {
                    if (totalsMode != TotalsMode.OFF) gg.Add(new KeyValuePair<DataConfigItem, TotalsMode>(item, totalsMode));
                }
            }
        else
        {
            // The Where depends only on the shared mode, so either every measure is added or none
            // is.
            gg.AddRange(multipleSelect.Where(_ => totalsMode != TotalsMode.OFF)
                .Select(item => new KeyValuePair<DataConfigItem, TotalsMode>(item, totalsMode)));
        }

        // These are added with AUTO whatever the totals settings, and may repeat items already
        // added as measures.
        if (conditionalFormatSourceFields is { Count: > 0 })
            gg.AddRange(conditionalFormatSourceFields.Select(item =>
                new KeyValuePair<DataConfigItem, TotalsMode>(item, TotalsMode.AUTO)));
        if (extraHints is not null)
        {
            // Keys with no entry in the hint's flat configs are skipped.
            foreach (var key in extraHints.CurrentKeys)
            {
                if (extraHints.FlatDataConfigs.TryGetValue(key, out var value))
                    gg.Add(new KeyValuePair<DataConfigItem, TotalsMode>(value, TotalsMode.AUTO));
            }
        }
        return gg;
    }
}
