/*
 * Extension methods over a dashboard item's data configs, keyed by section name, that gather what
 * a query needs: the field ids referenced, the request items, formula items and SQL-mode items,
 * plus checks on aliases, series and non-deterministic functions. Each collector reads the Data
 * list of every section first and then, when a DataConfigAdditional is supplied, some of its
 * filter groups, RLS filters, sorts, conditional-format sources, extra hints and top item, with
 * each method choosing its own subset and match rule. Field items contribute their own Id and
 * formula items the FieldIds they reference. HasNonDeterministicFunctions builds on GetFormulas,
 * and both public alias lookups share one private builder that takes an id-to-field resolver. The
 * collectors fill fresh lists and leave the configs unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.SerializationTypes.DashboardItem;

namespace ZaldeTec.Infrastructure.Extensions
{
  public static class DashboardItemDataConfigsExtensions
  {
    /// <summary>Получение списка колонок из дата-конфигов и класса стилизации</summary>
    public static List<int> GetAllFieldIds(
      this Dictionary<string, DataConfig> dashboardItemDataConfigs,
      DataConfigItem isEnableConditional,
      DataConfigAdditional dataConfigAdditional = null,
      bool includeFilters = true)
    {
      List<int> source = new List<int>();
      // The id collection from the data and the additional sections is delegated to the other
      // overload, so the conditional item is only layered on top of that result.
      source.TryAddRange<int>((IEnumerable<int>) DashboardItemDataConfigsExtensions.GetAllFieldIds(dashboardItemDataConfigs, dataConfigAdditional, includeFilters));
      if (isEnableConditional != null)
      {
        // The conditional item is matched on its own Type, not on Properties.Type. Any type other
        // than field or formula throws instead of being skipped.
        switch (isEnableConditional.Type)
        {
          case ConfigValueType.field:
            source.Add(isEnableConditional.Properties.Id);
            break;
          case ConfigValueType.formula:
            source.TryAddRange<int>((IEnumerable<int>) isEnableConditional.Properties.FieldIds);
            break;
          default:
            throw new ArgumentOutOfRangeException($"Realization for {isEnableConditional.Properties.Type} is not present");
        }
      }
      // Ids shared between the conditional item and the data are kept once. For example, if the
      // data yields 5 and 8 and the conditional field is 5, the result holds 5 and 8.
      return source.Distinct<int>().ToList<int>();
    }

    /// <summary>Получение списка колонок из дата-конфигов</summary>
    public static List<int> GetAllFieldIds(
      this Dictionary<string, DataConfig> dashboardItemDataConfigs,
      DataConfigAdditional dataConfigAdditional = null,
      bool includeFilters = true)
    {
      var source = new List<int>();
      // In the data sections, Field items add their own id and Formula items add the ids they
      // reference. Other types are ignored here, whereas the additional sections below throw
      // on them.
      foreach (var dataConfigItem in dashboardItemDataConfigs.Values
        .SelectMany<DataConfig, DataConfigItem>((Func<DataConfig, IEnumerable<DataConfigItem>>) (value => value.Data)))
        switch (dataConfigItem.Type)
        {
          case ConfigValueType.field:
            source.Add(dataConfigItem.Properties.Id);
            break;
          case ConfigValueType.formula:
            source.TryAddRange<int>((IEnumerable<int>) dataConfigItem.Properties.FieldIds);
            break;
        }

      // With no additional config only the ids found in the data sections are returned, and
      // includeFilters has no effect.
      if (dataConfigAdditional == null)
        return source.Distinct<int>().ToList();

      // includeFilters governs only the user filter groups and the RLS filters. Sorts, conditional
      // sources, hints and the top item are collected either way.
      if (includeFilters)
      {
        var source1 = dataConfigAdditional.DataFilterGroups;
        if (source1 != null && source1.Count > 0)
          source.TryAddRange<int>((IEnumerable<int>) (from w in dataConfigAdditional.DataFilterGroups.SelectMany<DataFilterGroup, DataConfigItem>((Func<DataFilterGroup, IEnumerable<DataConfigItem>>) (x => x.DataFilters))
            where w.Properties.IsDeleted != true
            select w).Select<DataConfigItem, int>((Func<DataConfigItem, int>) (x => x.Properties.Id)));
        source1 = dataConfigAdditional.RlsFilters;
        // RLS filters have no deleted check, so every RLS filter item contributes its Id.
        if (source1 != null && source1.Count > 0)
          source.TryAddRange<int>((IEnumerable<int>) dataConfigAdditional.RlsFilters.SelectMany<DataFilterGroup, DataConfigItem>((Func<DataFilterGroup, IEnumerable<DataConfigItem>>) (x => x.DataFilters)).Select<DataConfigItem, int>((Func<DataConfigItem, int>) (x => x.Properties.Id)));
      }

      if (dataConfigAdditional.DataSort != null)
      {
        foreach (var dataConfigItem in dataConfigAdditional.DataSort)
        {
          // Sort items are matched on Properties.Type rather than the item's Type, and a missing
          // type is treated as a plain field.
          switch (dataConfigItem.Properties.Type)
          {
              case null:
              case ConfigValueType.field:
                  source.Add(dataConfigItem.Properties.Id);
                  break;
              case ConfigValueType.formula:
                  source.TryAddRange<int>((IEnumerable<int>)dataConfigItem.Properties.FieldIds);
                  break;
            default:
              throw new ArgumentOutOfRangeException($"Realization for {dataConfigItem.Properties.Type} is not present");
          }
        }
      }

      List<DataConfigItem> conditionalFormatSourceFields = 
        dataConfigAdditional.ConditionalFormatSourceFields;
      if (conditionalFormatSourceFields != null && conditionalFormatSourceFields.Count > 0)
      {
        foreach (var dataConfigItem in dataConfigAdditional.ConditionalFormatSourceFields)
        {
          switch (dataConfigItem.Type)
          {
              case ConfigValueType.field:
                  source.Add(dataConfigItem.Properties.Id);
                  break;
              case ConfigValueType.formula:
                  source.TryAddRange<int>((IEnumerable<int>)dataConfigItem.Properties.FieldIds);
                  break;
            default:
              throw new ArgumentOutOfRangeException($"Realization for {dataConfigItem.Properties.Type} is not present");
          }
        }
      }

      // Each hint is handled like a data item, with the id or formula ids taken from its
      // Properties, and an unknown type throws.
      if (dataConfigAdditional.ExtraHints != null && dataConfigAdditional.ExtraHints.FlatDataConfigs.Count > 0)
      {
        foreach (var dataConfig in dataConfigAdditional.ExtraHints.FlatDataConfigs.Values)
        {
          switch (dataConfig.Type)
          {
            case ConfigValueType.field:
              source.Add(dataConfig.Properties.Id);
              break;
            case ConfigValueType.formula:
              source.AddRange(dataConfig.Properties.FieldIds);
              break;
            default:
              throw new ArgumentOutOfRangeException($"Realization for {dataConfig.Properties.Type} is not present");
          }
        }
      }

      if (dataConfigAdditional.DataTop != null)
      {
        // An Id of 0 is taken to mean no direct field, so it is not added. Both checks run
        // independently, so a top item can add its own Id and its formula's FieldIds together.
        if (dataConfigAdditional.DataTop.Properties.Id != 0)
        {
          source.Add(dataConfigAdditional.DataTop.Properties.Id);
        }
        if (dataConfigAdditional.DataTop.Properties.FieldIds is { Length: > 0 })
        {
          source.TryAddRange<int>((IEnumerable<int>)dataConfigAdditional.DataTop.Properties.FieldIds);
        }
      }

      // Duplicates from all the sections are collapsed here. For example, a field 3 that is shown,
      // sorted and filtered appears once.
      return source.Distinct<int>().ToList<int>();
    }

    /// <summary>
    /// Collects the config items that a request should carry: the data items, conditional-format
    /// sources, the top item and hints, then filters and sorts unless includeAuxiliaryFields is
    /// false. Items are returned as they are, with no de-duplication apart from the check on the
    /// top item.
    /// </summary>
    public static List<DataConfigItem> GetRequestFields(
      this Dictionary<string, DataConfig> dashboardItemDataConfigs,
      DataConfigAdditional dataConfigAdditional = null,
      bool includeAuxiliaryFields = true)
    {
      List<DataConfigItem> dataConfigItemList1 = new List<DataConfigItem>();
      dataConfigItemList1.TryAddRange<DataConfigItem>((IEnumerable<DataConfigItem>) dashboardItemDataConfigs.SelectMany<KeyValuePair<string, DataConfig>, DataConfigItem>((Func<KeyValuePair<string, DataConfig>, IEnumerable<DataConfigItem>>) (x => x.Value.Data)));
      // This is the same list as dataConfigItemList1, not a copy, so the conditional sources go
      // into the list that is returned.
      List<DataConfigItem> dataConfigItemList2 = dataConfigItemList1;
      if (dataConfigAdditional?.ConditionalFormatSourceFields != null && dataConfigAdditional.ConditionalFormatSourceFields.Count > 0)
        dataConfigItemList2.TryAddRange<DataConfigItem>((IEnumerable<DataConfigItem>) dataConfigAdditional.ConditionalFormatSourceFields);
      // The top item is appended only when no item already gathered, conditional sources included,
      // has the same Properties.Id. Items whose Properties are null never match. For example, with
      // data ids 2 and 7 and a top item with Id 7, nothing is added.
      if (dataConfigAdditional?.DataTop != null && dataConfigItemList1.All<DataConfigItem>((Func<DataConfigItem, bool>) (a =>
      {
        int? id1 = a.Properties?.Id;
        int id2 = dataConfigAdditional.DataTop.Properties.Id;
        return !(id1.GetValueOrDefault() == id2 & id1.HasValue);
      })))
        dataConfigItemList1.Add(dataConfigAdditional.DataTop);
      if (dataConfigAdditional?.ExtraHints !=  null && dataConfigAdditional.ExtraHints.FlatDataConfigs?.Count > 0)
        dataConfigItemList1.TryAddRange<DataConfigItem>((IEnumerable<DataConfigItem>) dataConfigAdditional.ExtraHints.FlatDataConfigs.Values);
      
      // Stopping here leaves out the filter and sort items, while hints and the top item stay.
      // Cast is an identity step, and ToList returns a separate list.
      if (!includeAuxiliaryFields) return dataConfigItemList1.Cast<DataConfigItem>().ToList<DataConfigItem>();
      
      // All filter items are added here, including those marked deleted, unlike GetAllFieldIds.
      if (dataConfigAdditional?.DataFilterGroups != null && dataConfigAdditional.DataFilterGroups.Count > 0)
        dataConfigItemList1.TryAddRange<DataConfigItem>(dataConfigAdditional.DataFilterGroups.SelectMany<DataFilterGroup, DataConfigItem>((Func<DataFilterGroup, IEnumerable<DataConfigItem>>) (x => x.DataFilters)));
      if (dataConfigAdditional?.DataSort != null && dataConfigAdditional.DataSort.Count > 0)
        dataConfigItemList1.TryAddRange<DataConfigItem>((IEnumerable<DataConfigItem>) dataConfigAdditional.DataSort);
      return dataConfigItemList1.Cast<DataConfigItem>().ToList<DataConfigItem>();
    }

    /// <summary>Проверить нет ли одинаковых псевдонимов</summary>
    public static bool IsAliasesUniqueness(this Dictionary<string, DataConfig> dashboardItemDataConfigs)
    {
      // The sections keyed "sorts" and "filters" are left out, and the titles of all other items
      // are compared with ordinary case-sensitive string equality.
      List<string> list = dashboardItemDataConfigs.Where<KeyValuePair<string, DataConfig>>((Func<KeyValuePair<string, DataConfig>, bool>) (x => x.Key != "sorts" && x.Key != "filters")).SelectMany<KeyValuePair<string, DataConfig>, DataConfigItem>((Func<KeyValuePair<string, DataConfig>, IEnumerable<DataConfigItem>>) (x => x.Value.Data)).Select<DataConfigItem, string>((Func<DataConfigItem, string>) (x => x.Properties.Title)).ToList<string>();
      // A duplicate shrinks the distinct count. For example, titles A, B and A give 2 distinct
      // against 3 in all, so the result is false. No items at all gives true, and two null titles
      // count as a duplicate.
      return list.Distinct<string>().Count<string>() == list.Count;
    }

    /// <summary>Получить список полей в формулах</summary>
    public static List<DataConfigItem> GetFormulas(
      this Dictionary<string, DataConfig> dataConfigs,
      DataConfigAdditional dataConfigAdditional = null)
    {
      List<DataConfigItem> formulas = new List<DataConfigItem>();
      // Only measures sections supply formulas from the data. Data, conditional and hint items are
      // matched on the item's Type, while sort and top items are matched on Properties.Type.
      formulas.TryAddRange<DataConfigItem>(dataConfigs.Values.Where<DataConfig>((Func<DataConfig, bool>) (x => x.Type == GraphDataConfigSchemaType.measures)).SelectMany<DataConfig, DataConfigItem>((Func<DataConfig, IEnumerable<DataConfigItem>>) (x => x.Data)).Where<DataConfigItem>((Func<DataConfigItem, bool>) (x => x.Type == ConfigValueType.formula)));
      // Each additional section is checked on its own, so a null DataConfigAdditional yields only
      // the formulas found in the measures sections.
      if (dataConfigAdditional != null)
      {
        List<DataConfigItem> dataSort = dataConfigAdditional.DataSort;
        if (dataSort != null && dataSort.Count > 0)
          formulas.TryAddRange<DataConfigItem>(dataConfigAdditional.DataSort.Where<DataConfigItem>((Func<DataConfigItem, bool>) (a => a.Properties.Type == ConfigValueType.formula)));
      }
      if (dataConfigAdditional != null)
      {
        DataConfigItem dataTop = dataConfigAdditional.DataTop;
        // The top item is null-checked at every level and added only when Properties.Type is
        // exactly formula.
        if (dataTop != null)
        {
          DataConfigItemProperties properties = dataTop.Properties;
          if (properties != null)
          {
            ConfigValueType? type = properties.Type;
            ConfigValueType formula = ConfigValueType.formula;
            if (type.GetValueOrDefault() == formula & type.HasValue)
              formulas.Add(dataConfigAdditional.DataTop);
          }
        }
      }
      if (dataConfigAdditional != null)
      {
        List<DataConfigItem> conditionalFormatSourceFields = dataConfigAdditional.ConditionalFormatSourceFields;
        if (conditionalFormatSourceFields != null && conditionalFormatSourceFields.Count > 0)
          formulas.TryAddRange<DataConfigItem>(dataConfigAdditional.ConditionalFormatSourceFields.Where<DataConfigItem>((Func<DataConfigItem, bool>) (x => x.Type == ConfigValueType.formula)));
      }
      if (dataConfigAdditional != null)
      {
        ExtraHint extraHints = dataConfigAdditional.ExtraHints;
        if (extraHints != null)
        {
          Dictionary<string, DataConfigItem> flatDataConfigs = extraHints.FlatDataConfigs;
          if (flatDataConfigs != null && flatDataConfigs.Count > 0)
            formulas.AddRange(dataConfigAdditional.ExtraHints.FlatDataConfigs.Values.Where<DataConfigItem>((Func<DataConfigItem, bool>) (x => x.Type == ConfigValueType.formula)));
        }
      }
      // The result is not de-duplicated, so an item found in several sections appears once for
      // each.
      return formulas;
    }

    /// <summary>Получить список полей в формулах для запроса из SQL</summary>
    public static List<DataConfigItem> GetSqlModeFormulas(
      this Dictionary<string, DataConfig> dataConfigs,
      DataConfigAdditional dataConfigAdditional)
    {
      List<DataConfigItem> sqlModeFormulas = new List<DataConfigItem>();
      // Items are chosen by IsSqlMode being exactly true, whatever their type. As in GetFormulas,
      // only measures sections are read from the data, and each item's Properties must be present.
      sqlModeFormulas.AddRange(dataConfigs.Values.Where<DataConfig>((Func<DataConfig, bool>) (x => x.Type == GraphDataConfigSchemaType.measures)).SelectMany<DataConfig, DataConfigItem>((Func<DataConfig, IEnumerable<DataConfigItem>>) (x => x.Data)).Where<DataConfigItem>((Func<DataConfigItem, bool>) (x =>
      {
        bool? isSqlMode = x.Properties.IsSqlMode;
        bool flag = true;
        return isSqlMode.GetValueOrDefault() == flag & isSqlMode.HasValue;
      })));
      // The same sections as GetFormulas are read (sort, top, conditional sources, hints), each
      // one null-checked separately.
      if (dataConfigAdditional != null)
      {
        List<DataConfigItem> dataSort = dataConfigAdditional.DataSort;
        if (dataSort != null && dataSort.Count > 0)
          sqlModeFormulas.AddRange(dataConfigAdditional.DataSort.Where<DataConfigItem>((Func<DataConfigItem, bool>) (a =>
          {
            bool? isSqlMode = a.Properties.IsSqlMode;
            bool flag = true;
            return isSqlMode.GetValueOrDefault() == flag & isSqlMode.HasValue;
          })));
      }
      if (dataConfigAdditional != null)
      {
        DataConfigItem dataTop = dataConfigAdditional.DataTop;
        if (dataTop != null)
        {
          DataConfigItemProperties properties = dataTop.Properties;
          if (properties != null)
          {
            bool? isSqlMode = properties.IsSqlMode;
            bool flag = true;
            if (isSqlMode.GetValueOrDefault() == flag & isSqlMode.HasValue)
              sqlModeFormulas.Add(dataConfigAdditional.DataTop);
          }
        }
      }
      if (dataConfigAdditional != null)
      {
        List<DataConfigItem> conditionalFormatSourceFields = dataConfigAdditional.ConditionalFormatSourceFields;
        if (conditionalFormatSourceFields != null && conditionalFormatSourceFields.Count > 0)
          sqlModeFormulas.AddRange(dataConfigAdditional.ConditionalFormatSourceFields.Where<DataConfigItem>((Func<DataConfigItem, bool>) (x =>
          {
            bool? isSqlMode = x.Properties.IsSqlMode;
            bool flag = true;
            return isSqlMode.GetValueOrDefault() == flag & isSqlMode.HasValue;
          })));
      }
      if (dataConfigAdditional != null)
      {
        ExtraHint extraHints = dataConfigAdditional.ExtraHints;
        if (extraHints != null)
        {
          Dictionary<string, DataConfigItem> flatDataConfigs = extraHints.FlatDataConfigs;
          if (flatDataConfigs != null && flatDataConfigs.Count > 0)
            sqlModeFormulas.AddRange(dataConfigAdditional.ExtraHints.FlatDataConfigs.Values.Where<DataConfigItem>((Func<DataConfigItem, bool>) (x =>
            {
              bool? isSqlMode = x.Properties.IsSqlMode;
              bool flag = true;
              return isSqlMode.GetValueOrDefault() == flag & isSqlMode.HasValue;
            })));
        }
      }
      // As in GetFormulas, nothing is de-duplicated across sections.
      return sqlModeFormulas;
    }

    /// <summary>Является ли данный тип графика базовым типом, работающим с рядами</summary>
    public static bool IsBaseGraphTypeWithSeries(
      this Dictionary<string, DataConfig> dataConfigs,
      GraphType? graphType)
    {
      // All three conditions must hold: a "series" section exists, it has at least one item, and
      // the helper classifies the graph type as base. The key check comes first, so the indexer
      // cannot throw on a missing key.
      return dataConfigs.ContainsKey("series") && dataConfigs["series"].Data.Count > 0 && GraphTypeHandlerHelper.IsGraphTypeBase(graphType) ;
    }

    public static IReadOnlyDictionary<string, DataSetField> GetDataSetFieldsLinkedByUniqueAlias(
      this IReadOnlyDictionary<string, DataConfig> dataConfigs, IEnumerable<DataSetField> fields)
    {
      // Each alias resolves its field by a linear FirstOrDefault over fields, matching the Id
      // reached through the EtlTableField cast. An id with no match yields null, and the builder
      // skips that alias.
      return DashboardItemDataConfigsExtensions.DataSetFieldsLinkedByUniqueAlias<DataSetField>(dataConfigs, (Func<int, DataSetField>) (id => fields.FirstOrDefault<DataSetField>((Func<DataSetField, bool>) (f => ((EtlTableField) f).Id == id))));
    }

    public static IReadOnlyDictionary<string, DataSetFieldDTO> GetDataSetFieldsLinkedByUniqueAlias(
      this IReadOnlyDictionary<string, DataConfig> dataConfigs, IEnumerable<DataSetFieldDTO> fields)
    {
      // Same resolution as the overload above, matching DataSetFieldDTO.Id directly.
      return DashboardItemDataConfigsExtensions.DataSetFieldsLinkedByUniqueAlias<DataSetFieldDTO>(dataConfigs, (Func<int, DataSetFieldDTO>) (id => fields.FirstOrDefault<DataSetFieldDTO>((Func<DataSetFieldDTO, bool>) (f => f.Id == id))));
    }

    /// <summary>
    /// Maps the title of each field item to the field that the resolver returns for its Id. Formula
    /// and other item types are ignored.
    /// </summary>
    private static Dictionary<string, T> DataSetFieldsLinkedByUniqueAlias<T>(
      IReadOnlyDictionary<string, DataConfig> dataConfigs,
      Func<int, T> fields)
    {
      if (dataConfigs == null)
        throw new ArgumentNullException(nameof (dataConfigs));
      Dictionary<string, T> dictionary = new Dictionary<string, T>();
      // The items are materialized into a list before the loop. Only items whose own Type is field
      // are taken.
      foreach (DataConfigItem dataConfigItem in dataConfigs.Values.SelectMany<DataConfig, DataConfigItem>((Func<DataConfig, IEnumerable<DataConfigItem>>) (value => value.Data)).Where<DataConfigItem>((Func<DataConfigItem, bool>) (x => x.Type == ConfigValueType.field)).ToList<DataConfigItem>())
      {
        string title = dataConfigItem.Properties?.Title;
        int? nullable = dataConfigItem.Properties?.Id;
        // Items with a blank or whitespace title, or with no Properties or Id, are skipped before
        // the resolver is called.
        if (!string.IsNullOrWhiteSpace(title) && nullable.HasValue)
        {
          int id = nullable.Value;
          T obj = fields(id);
          // A null from the resolver means no matching field, and that alias is left out.
          if ((object) obj != null)
            dictionary.TryAdd(title, obj);
        }
      }
      return dictionary;
    }

    /// <summary>Есть ли в формулах графика в запросах недетерминированные функции</summary>
    public static bool HasNonDeterministicFunctions(
      this Dictionary<string, DataConfig> dataConfigs,
      DataConfigAdditional dataConfigAdditional = null)
    {
      // The formula items are collected by GetFormulas, so they come from the same sections, and
      // the properties lists of all of them are flattened. The result is true if any entry
      // implements INonDeterministicFunction, and Any stops at the first match.
      return dataConfigs.GetFormulas(dataConfigAdditional).SelectMany<DataConfigItem, IBaseExpressionProperties>((Func<DataConfigItem, IEnumerable<IBaseExpressionProperties>>) (dataConfigItem => dataConfigItem.Properties.FormulaExpressionPropertiesList)).OfType<INonDeterministicFunction>().Any<INonDeterministicFunction>();
    }
  }
}
