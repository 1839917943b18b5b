/*
 * Builds the flat data config sent with a dashboard item's data request, keeping only the flat
 * entries the item uses and reporting the measure type of each matched formula. The public wrapper
 * returns just the trimmed dictionary from the private preparation method. Preparation first
 * collects the flat keys read by conditional display, conditional formatting and reference lines,
 * then seeds the result with extra hints and the entries those keys reference. Each data config
 * item, applied drill fields included, is then matched to at most one unclaimed flat entry, and
 * that entry is copied with the item's properties. Matched keys lead the returned dictionary,
 * followed by the other seeded entries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Audit;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.DataConfigs;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfig;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.Enums;
using ZaldeTec.Database.Entities;
using ZaldeTec.ViewModels.Dashboard.Item;

namespace ZaldeTec.Services.RepositoryService;

public sealed partial class DashboardItemRepositoryService
{
    /// <summary>
    /// The flat config trimmed to the entries the item uses: the flat part of PrepareFlatDataConfig
    /// (as the kept-out DashboardItemRepositoryService.3.cs gives it); the measure types are dropped.
    /// </summary>
    public static Dictionary<string, TypeProperties> ClearFlatDataConfig(
        Dictionary<string, TypeProperties> flatDataConfigs,
        Dictionary<string, TypedDataConfig> dataConfigs,
        List<ConditionalFormatViewModel> conditionalFormatViewModels,
        ConditionalDisplayViewModel conditionalDisplayViewModels,
        List<ReferenceLineViewModel> referenceLineViewModels,
        TypedExtraHints extraHints,
        IReadOnlyList<DrillStateProperties> appliedDrill = null)
        => PrepareFlatDataConfig(flatDataConfigs, dataConfigs, conditionalFormatViewModels, conditionalDisplayViewModels,
            referenceLineViewModels, extraHints, appliedDrill).FlatDataConfigs;

    /// <summary>
    /// Способ формирования FlatDataConfig для запроса данных.
    /// </summary>
    /// <param name="flatDataConfigs">Содержимое FlatDataConfig вьюшки.</param>
    /// <param name="dataConfigs">Содержимое dataConfig вьюшки.</param>
    /// <param name="conditionalFormatViewModels">Модели условного форматирования вьюшки, чтобы сопоставить, на какие данные условное форматирование не влияет, чтобы они не передавались.</param>
    /// <param name="conditionalDisplayViewModels">Модель условного отображения вьюшки, чтобы сопоставить, на какие данные условное отображение не влияет, чтобы они не передавались.</param>
    /// <param name="referenceLineViewModels">Модели справочных линий вьюшки, чтобы сопоставить, на какие данные справочная линия не влияет, чтобы они не передавались.</param>
    /// <param name="extraHints">Доп подсказки по ключам данных флет датаконфига.</param>
    /// <param name="appliedDrill">Настроенный drill-state. Колонки из содержимого дрилла могут быть не в FlatDataConfig полноценно.</param>
    private static FlatDataConfigPreparationResult PrepareFlatDataConfig(Dictionary<string, TypeProperties> flatDataConfigs,
        Dictionary<string, TypedDataConfig> dataConfigs,
        List<ConditionalFormatViewModel> conditionalFormatViewModels,
        ConditionalDisplayViewModel conditionalDisplayViewModels,
        List<ReferenceLineViewModel> referenceLineViewModels,
        TypedExtraHints extraHints,
        IReadOnlyList<DrillStateProperties> appliedDrill = null)
    {
        // With no flat config there is nothing to match, so both dictionaries come back empty
        // rather than null, even when data config items or hints are present.
        if (flatDataConfigs is null)
            return new FlatDataConfigPreparationResult(
                new Dictionary<string, TypeProperties>(),
                new Dictionary<string, MeasureType>());

        // Working result keyed by flat key: filled by hints, referenced keys and matches, then
        // reordered at the end.
        Dictionary<string, TypeProperties> resultFlatDataConfigs = new ();

        // Separate comparers for dimension fields and measure formulas; each is applied only to
        // candidates of the matching flat type.
        DimensionDataConfigItemPropertiesComparer dimensionComparer = new ();
        MeasureFormulaDataConfigItemPropertiesComparer measureFormulaComparer = new ();

        // Keys already bound to a data config item, in match order; this list stops a later item
        // from taking the same entry and later fixes the order of the output.
        List<string> useKeysFlatDataConfig = new ();
        HashSet<string> flatDataKeyUsed = new();
        // Measure type per matched formula key, filled in step 4 and returned beside the flat
        // config.
        Dictionary<string, MeasureType> measureFormat = new ();

        List<(AbstractFieldDataConfigItemProperties Properties, string ConfigName)> dataConfigProperties = new List<(AbstractFieldDataConfigItemProperties Properties, string ConfigName)>();
        if (dataConfigs is not null)
        {
            // Flattens every item of every data config into one list, each paired with its
            // config's key, which later gives the measure type.
            dataConfigProperties = dataConfigs.SelectMany(dataConfig =>
                dataConfig.Value.Data.Select(item => (IProp: item.Properties, ConfigName: dataConfig.Key))).ToList();
        }

        // Drill fields join the list with no config name, so they can match flat entries but never
        // add a measure type.
        if (appliedDrill is {Count: > 0})
            dataConfigProperties.AddRange(
                appliedDrill.Select(x =>
                {
                    // The flag is written to the drill properties passed in, before any matching,
                    // so it travels into the result through the with-copy in step 4.
                    x.Properties.IsDrillField = true;
                    return ((AbstractFieldDataConfigItemProperties)x.Properties, null as string);
                } ));

        // Prefix-stripped keys read by conditional display, conditional formatting and reference
        // lines; step 2 keeps flat entries whose stripped key appears here even when no data
        // config item maps to them.
        List<string> flatDataKeysUsed = new List<string>();
        if (conditionalDisplayViewModels?.Source is not null)
            flatDataKeysUsed.Add(ConditionalService.GetFlatDataKeyWithoutPrefix(conditionalDisplayViewModels.Source));
        if (conditionalFormatViewModels is not null)
        {
            // For each formatting rule its formula, min and max field keys are collected, skipping
            // empty ones, then stripped of their prefix.
            flatDataKeysUsed.AddRange(conditionalFormatViewModels.SelectMany(s => s.TargetRelated)
                .SelectMany(s => s.DataRelated)
                .SelectMany(s => s.Rules)
                .SelectMany(rule => new[] { rule.FormulaFieldKey, rule.MinFieldKey, rule.MaxFieldKey })
                .Where(key => !string.IsNullOrEmpty(key))
                .Select(ConditionalService.GetFlatDataKeyWithoutPrefix));
        }

        if (referenceLineViewModels is not null)
        {
            // Reference line values, titles and display sources are added as stored, with no
            // prefix stripping.
            flatDataKeysUsed.AddRange(referenceLineViewModels.Select(s => s.Line?.Value));
            flatDataKeysUsed.AddRange(referenceLineViewModels.Select(s => s.Mark?.Title));
            flatDataKeysUsed.AddRange(referenceLineViewModels.Select(s => s.Mark?.ConditionalTitle));
            flatDataKeysUsed.AddRange(referenceLineViewModels.Select(s => s.ConditionalDisplayViewModel?.Source));

            // Field keys targeted by the line's own conditional formatting.
            flatDataKeysUsed.AddRange(referenceLineViewModels
                .Where(x => x.Line?.ConditionalFormatting?.Count > 0)
                .SelectMany(x => x.Line.ConditionalFormatting)
                .Where(x => x.TargetRelated?.Count > 0)
                .SelectMany(x => x.TargetRelated)
                .Select(x => x.FieldKey));

            // Formula keys of the rules inside that formatting.
            flatDataKeysUsed.AddRange(referenceLineViewModels
                .Where(x => x.Line?.ConditionalFormatting?.Count > 0)
                .SelectMany(x => x.Line.ConditionalFormatting)
                .Where(x => x.TargetRelated?.Count > 0)
                .SelectMany(x => x.TargetRelated)
                .Where(x => x.DataRelated?.Count > 0)
                .SelectMany(x => x.DataRelated)
                .Where(x => x.Rules?.Count > 0)
                .SelectMany(cf => cf.Rules)
                .Select(cfr => cfr.FormulaFieldKey));

            // The same two collections are repeated for the mark's conditional formatting.
            flatDataKeysUsed.AddRange(referenceLineViewModels
                .Where(x => x.Mark?.ConditionalFormatting?.Count > 0)
                .SelectMany(x => x.Mark.ConditionalFormatting)
                .Where(x => x.TargetRelated?.Count > 0)
                .SelectMany(x => x.TargetRelated)
                .Select(x => x.FieldKey));

            flatDataKeysUsed.AddRange(referenceLineViewModels
                .Where(x => x.Mark?.ConditionalFormatting?.Count > 0)
                .SelectMany(x => x.Mark.ConditionalFormatting)
                .Where(x => x.TargetRelated?.Count > 0)
                .SelectMany(x => x.TargetRelated)
                .Where(x => x.DataRelated?.Count > 0)
                .SelectMany(x => x.DataRelated)
                .SelectMany(cf => cf.Rules)
                .Select(cfr => cfr.FormulaFieldKey));
        }

        // Type checks on a flat entry: dimensions are matched only to field entries, measure
        // formulas only to formula entries.
        bool IsField(TypeProperties flatDataConfigValue)
        {
            return flatDataConfigValue.Type == TypePropertiesValue.field;
        }

        bool IsFormula(TypeProperties flatDataConfigValue)
        {
            return flatDataConfigValue.Type == TypePropertiesValue.formula;
        }

        // 1. Явное указание из source
        if (extraHints?.ExtraHintsValue is not null)
            foreach ((string dataConfigFlatKey, TypeProperties flatDataConfigValue) in extraHints.ExtraHintsValue)
            {
                // Hints go in first under their stripped key; TryAdd keeps the first value for a
                // key, so step 2 cannot replace a hint, though step 4 may overwrite an entry with
                // the same key by index.
                resultFlatDataConfigs.TryAdd(ConditionalService.GetFlatDataKeyWithoutPrefix(dataConfigFlatKey), flatDataConfigValue);
            }

        // 2. Подготовка данных для результирующего flatDataConfig
        foreach (KeyValuePair<string, TypeProperties> tempFlatDataConfig in
                 flatDataConfigs.DistinctBy(fd => fd.Key))
        {
            // A referenced entry is kept under its original prefixed key, while the lookup
            // compares stripped keys.
            if (flatDataKeysUsed.Contains(ConditionalService.GetFlatDataKeyWithoutPrefix(tempFlatDataConfig.Key)))
                resultFlatDataConfigs.TryAdd(tempFlatDataConfig.Key, tempFlatDataConfig.Value);
        }

        // 3. Сопоставление с данными из dataConfig
        foreach ((AbstractFieldDataConfigItemProperties properties, string configName) in dataConfigProperties)
        {
            KeyValuePair<string, TypeProperties>? flatDataConfig = null;
            KeyValuePair<string, TypeProperties>? currentFlatDataConfig = null;
            // Measure formulas are matched in four tiers, taking the first candidate of each tier.
            if (properties is MeasureFormulaDataConfigItemProperties)
            {
                // найти точное совпадение по всем полям
                bool TryMatchFull(KeyValuePair<string, TypeProperties> c, AbstractFieldDataConfigItemProperties p) =>
                   measureFormulaComparer.Equals(c.Value.Properties as MeasureFormulaDataConfigItemProperties, p as MeasureFormulaDataConfigItemProperties);

                KeyValuePair<string, TypeProperties>? formulaCandidate = null;
                KeyValuePair<string, TypeProperties>? formulaCandidateWithoutMeasureType = null;
                KeyValuePair<string, TypeProperties>? otherCandidate = null;

                // проходим по потенциальным совпадениям
                foreach (KeyValuePair<string, TypeProperties> candidate in flatDataConfigs
                             .DistinctBy(fd => fd.Key))
                {
                    // A candidate must be unclaimed by an earlier item, be a formula entry and
                    // pass the logical match check.
                    if (!useKeysFlatDataConfig.Contains(candidate.Key) &&
                        IsFormula(candidate.Value) && CheckMeasureFormulaLogicalMatch(candidate, properties))
                    {
                        // Entries not yet in the result came from neither hints nor referenced
                        // keys; a full match among them ends the search at once.
                        if (!resultFlatDataConfigs.ContainsKey(candidate.Key))
                        {
                            if (TryMatchFull(candidate, properties))
                            {
                                flatDataConfig = candidate;
                                break;
                            }
                            formulaCandidate ??= candidate;
                        }
                        else if (TryMatchFull(candidate, properties))
                        {
                            // Entries already seeded by steps 1 and 2 serve only as fallbacks, a
                            // full match ranking above a logical one.
                            formulaCandidateWithoutMeasureType ??= candidate;
                        }
                        else
                        {
                            otherCandidate ??= candidate;
                        }
                    }
                }

                // Example: if seeded entry f1 fully matches and unseeded entry f2 only matches
                // logically, f1 lands in formulaCandidateWithoutMeasureType and f2 in
                // formulaCandidate, so f2 is chosen because unseeded entries rank higher.
                flatDataConfig ??= formulaCandidate ?? formulaCandidateWithoutMeasureType ?? otherCandidate;
            }
            else
            {
                // (возможно ОПАСНО) для полей не учитывается VariableName
                foreach (KeyValuePair<string, TypeProperties> candidate in flatDataConfigs
                             .DistinctBy(fd => fd.Key))
                {
                    // A dimension takes only the first unseeded, unclaimed field entry that is
                    // equal under the dimension comparer; seeded entries are never reused for a
                    // dimension.
                    if (!resultFlatDataConfigs.ContainsKey(candidate.Key) && !useKeysFlatDataConfig.Contains(candidate.Key) &&
                        IsField(candidate.Value) &&
                        dimensionComparer.Equals(candidate.Value.Properties as DimensionDataConfigItemProperties, properties as DimensionDataConfigItemProperties))
                    {
                        // приоритет — кандидат без VariableModelFlatDataKey: the current flat entries
                        // carry no model key, so the first matching candidate is taken.
                        flatDataConfig = candidate;
                        break;
                    }
                }
            }

            flatDataConfig ??= currentFlatDataConfig;

            // 4. Результат сопоставления mapped flatDataConfig
            if (flatDataConfig != null)
            {
                string flatDataConfigKey = flatDataConfig.Value.Key;
                // The with-copy keeps the flat entry's other values but swaps in the item's
                // properties, so the item's settings and drill flag reach the request; writing by
                // index also replaces a seeded entry of that key.
                resultFlatDataConfigs[flatDataConfigKey] =
                    flatDataConfig.Value.Value with { Properties = properties };

                // Recording the key blocks reuse by later items and places it in the leading block
                // of the output.
                useKeysFlatDataConfig.Add(flatDataConfigKey);
                flatDataKeyUsed.Add(flatDataConfigKey);
                // Only formula items that carry a config name get a measure type, so drill items
                // and dimensions add none.
                if (properties is MeasureFormulaDataConfigItemProperties && configName is not null)
                {
                    MeasureType measureType = EnumExtensions.GetMeasureTypeByString(configName);
                    // Example: a formula item from config "X" matched to flat key K stores the
                    // type derived from "X" under K and again under K with its prefix stripped.
                    measureFormat[flatDataConfigKey] = measureType;
                    // кладём дополнительно по ключу без префикса, т.к. так устроены LogicalId датаколлекшна: В LogicalId нет префикса DataCollection
                    measureFormat[ConditionalService.GetFlatDataKeyWithoutPrefix(flatDataConfigKey)] = measureType;
                }
            }
            // 3.1. (Добавление для дименшена idKey, nameKey: the current flat entries of a dimension
            // have no separate id and name keys, so an unmatched item adds nothing.)
        }

        // The output is rebuilt so matched keys come first, in match order, followed by seeded
        // entries that no item claimed.
        Dictionary<string, TypeProperties> cleanFlatDataConfig = new ();
        // каждый ключ датаконфига вставляем только один раз в порядке первичных данных, которые нам пришли
        foreach (string key in useKeysFlatDataConfig)
        {
            if (resultFlatDataConfigs.TryGetValue(key, out TypeProperties value))
                cleanFlatDataConfig.TryAdd(key, value);
        }

        // файкинг для всех flatDataConfig: выставляем даже не использованные
        foreach ((string key, TypeProperties value) in resultFlatDataConfigs)
            cleanFlatDataConfig.TryAdd(key, value);

        // The measure map is returned as built; ClearFlatDataConfig keeps only the flat
        // dictionary.
        return new FlatDataConfigPreparationResult(cleanFlatDataConfig, measureFormat);
    }
}
