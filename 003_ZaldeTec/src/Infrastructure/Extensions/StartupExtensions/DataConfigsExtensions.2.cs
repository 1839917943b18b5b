/*
 * Reads chart data configs to decide whether a box plot can be built, and to collect the columns
 * that totals are computed for, each paired with a totals mode. Measures come from configs of the
 * measures type. Each one is matched to a flat column by id, or by formula, SQL mode and title, to
 * find its own totals mode, and unmatched ones get the common mode. Conditional-format source
 * fields and hinted columns are then appended with AUTO.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Models.Enums;
using ZaldeTec.SerializationTypes.DashboardItem;

namespace ZaldeTec.Infrastructure.Extensions.StartupExtensions;

public static class DataConfigsExtensions
{
    /// <summary>
    /// Проверяет возможность построения boxplot.
    /// </summary>
    public static bool IsBoxPlotApplicable(this IReadOnlyDictionary<string, DataConfig> dataConfigs,
        out DataConfig values)
    {
        // Only the first item of the "values" config is checked, so that config must hold at least
        // one item; a string-typed first column rules the box plot out.
        return dataConfigs.TryGetValue("values", out values) && !values.Data[0].Properties.IsString();
    }

    /// <summary>
    /// Получить пары (колонка − TOTALS_MODE) для формирования totals.
    /// </summary>
    /// <param name="dataConfigs">Конфигурация графика.</param>
    /// <param name="totalsModes">Словарь конфигурации настроек итогов (заглавные названия по новым схемам).</param>
    /// <param name="flatDataConfigs">Плоский список колонок Запроса к источнику данных.</param>
    /// <param name="conditionalFormatSourceFields">Колонки, которые ОБЯЗАТЕЛЬНО должны быть в DISTINCT (для условного форматирования).</param>
    /// <param name="extraHints">Дополнительные подсказки для сервера, которые не требуют отрисовки на графике (например, колонки для вынесения датафильтра из TREND_CTE).</param>
    public static List<KeyValuePair<DataConfigItem, TotalsMode>> GetMeasureTotalModes(this Dictionary<string, DataConfig> dataConfigs,
        Dictionary<string, TotalsMode> totalsModes,
        Dictionary<string, DataConfigItem> flatDataConfigs,
        List<DataConfigItem> conditionalFormatSourceFields,
        ExtraHint extraHints)
    {
        ArgumentNullException.ThrowIfNull(dataConfigs, nameof(dataConfigs));

        var dataValues = dataConfigs.Values;
        var measureTotalModes = new List<KeyValuePair<DataConfigItem, TotalsMode>>();
        var measureConfig = dataValues
            .Where(w => w.Type == GraphDataConfigSchemaType.measures)
            .SelectMany(s => s.Data)
            .ToArray();

        // AUTO is the default when no totals settings are given; the "common" entry, when present,
        // supplies the mode for measures without their own entry.
        var totalsMode = TotalsMode.AUTO;
        if (totalsModes is not null && totalsModes.Count > 0)
        {
            totalsModes.TryGetValue("common", out totalsMode);
        }

        if (totalsModes is not null && flatDataConfigs is not null)
        {
            foreach (var item in measureConfig)
            {
                var properties = item.Properties;
                var isHashCodeTitle = properties.IsHashCodeTitle;
                var totalsModesKey = flatDataConfigs.FirstOrDefault(flatConfig =>
                {
                    var flatProperties = flatConfig.Value.Properties;
                    // A positive Id is decisive: the flat column must have the same Id, and
                    // formula and title are not compared.
                    if (properties.Id > 0)
                    {
                        return flatProperties.Id == properties.Id;
                    }

                    var matchesFormulaAndSqlMode =
                        flatProperties.Formula == properties.Formula &&
                        flatProperties.IsSqlMode == properties.IsSqlMode;

                    // Hash-code titles are not compared by text; two such columns match on formula
                    // and SQL mode alone, and a hash-code column never matches a plain-titled one.
                    if (isHashCodeTitle)
                    {
                        return flatProperties.IsHashCodeTitle && matchesFormulaAndSqlMode;
                    }

                    return !flatProperties.IsHashCodeTitle &&
                        flatProperties.Title == properties.Title &&
                        matchesFormulaAndSqlMode;
                });

                // When nothing matches, FirstOrDefault returns a default pair whose Key is null,
                // so the measure falls back to the common mode; for example, a measure with Id 7
                // and no flat column with Id 7 gets totalsMode.
                if (!string.IsNullOrEmpty(totalsModesKey.Key) && totalsModes.TryGetValue(totalsModesKey.Key, out var totalsModeOfMeasure))
                {
                    measureTotalModes.Add(new KeyValuePair<DataConfigItem, TotalsMode>(item, totalsModeOfMeasure));
                }
                else
                {
                    measureTotalModes.Add(new KeyValuePair<DataConfigItem, TotalsMode>(item, totalsMode));
                }
            }
        }
        else
        {
            foreach (var item in measureConfig)
            {
                measureTotalModes.Add(new KeyValuePair<DataConfigItem, TotalsMode>(item, totalsMode));
            }
        }

        // Entries are appended without deduplication, so a field that is also a measure appears
        // twice, once with its measure mode and once with AUTO.
        foreach (var field in conditionalFormatSourceFields ?? [])
        {
            measureTotalModes.Add(new KeyValuePair<DataConfigItem, TotalsMode>(field, TotalsMode.AUTO));
        }

        // подсказки:
        // добавляем имена колонок для предварительной (в TREND_CTE) оболочки под фильтрацию по дате
        if (extraHints != null)
        {
            foreach (var key in extraHints.CurrentKeys)
            {
                // Hinted keys that are missing from the hint's flat configs are skipped silently.
                if (extraHints.FlatDataConfigs.TryGetValue(key, out var hintedConfig))
                {
                    measureTotalModes.Add(new KeyValuePair<DataConfigItem, TotalsMode>(hintedConfig, TotalsMode.AUTO));
                }
            }
        }

        return measureTotalModes;
    }
}
