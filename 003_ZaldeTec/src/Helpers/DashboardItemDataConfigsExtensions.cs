/*
 * Provides extension helpers over a dashboard item's data configs (a dictionary of named
 * DataConfig groups) and the optional DataConfigAdditional that carries data filters, RLS filters,
 * sorts, conditional formatting, extra hints and a top setting. The GetAllFieldIds overloads walk
 * these sources and collect the field ids they reference, deduplicating at the end.
 * GetRequestFields gathers the config items themselves. GetFormulas and GetSqlModeFormulas pick
 * out expression or SQL-mode items from the same sources. Two plain static helpers remap an id
 * through a lookup and build a config dictionary from a flat item list.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Models.Enums;
using ZaldeTec.SerializationTypes.DashboardItem;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaldeTec.Helpers
{
  public static class DashboardItemDataConfigsExtensions
  {
    /// <summary>
    /// Starts from the ids the other overload collects, then adds the conditional item: a FIELD
    /// adds its single Id, an EXPRESSION adds its FieldIds, and any other type throws. A null
    /// conditional is skipped.
    /// </summary>
    public static List<int> GetAllFieldIds(this Dictionary<string, DataConfig> dashboardItemDataConfigs, DataConfigItem isEnableConditional, DataConfigAdditional dataConfigAdditional = null, bool includeFilters = true)
    {
      var res = new List<int>();
      res.TryAddRange(dashboardItemDataConfigs.GetAllFieldIds(dataConfigAdditional, includeFilters));
      if (isEnableConditional != null)
      {
        switch (isEnableConditional.Type)
        {
          case ConfigValueType.FIELD:
            res.Add(isEnableConditional.Properties.Id);
            break;

          case ConfigValueType.EXPRESSION:
            res.TryAddRange(isEnableConditional.Properties.FieldIds);
            break;

          default:
            throw new ArgumentOutOfRangeException($"Realization for {isEnableConditional.Properties.Type} is not present");
        }
      }

      // Deduplicates again because the conditional id may repeat one that is already collected;
      // Distinct keeps the first occurrence of each id.
      return res.Distinct().ToList();
    }

    /// <summary>
    /// In the main data groups, FIELD and MEASURE items add their Id and EXPRESSION items add their
    /// FieldIds; any other type is silently ignored. In the additional sources below, unknown types
    /// throw instead.
    /// </summary>
    public static List<int> GetAllFieldIds(this Dictionary<string, DataConfig> dashboardItemDataConfigs, DataConfigAdditional dataConfigAdditional = null, bool includeFilters = true)
    {
      var res = new List<int>();

      foreach (var value in dashboardItemDataConfigs.Values.SelectMany(value => value.Data))
      {
        switch (value.Type)
        {
          case ConfigValueType.FIELD:
          case ConfigValueType.MEASURE:
            res.Add(value.Properties.Id);
            break;

          case ConfigValueType.EXPRESSION:
            res.TryAddRange(value.Properties.FieldIds);
            break;
        }
      }

      // With no additional config there is nothing more to scan, so this returns early.
      if (dataConfigAdditional == null)
      {
        return res.Distinct().ToList();
      }

      // Data filters are read only when includeFilters is set, and items whose IsDeleted is true
      // are dropped; a null or false value keeps the item. RLS filters below are added regardless
      // of includeFilters.
      if (includeFilters && dataConfigAdditional.DataFilters is { Count: > 0 })
      {
        res.TryAddRange(dataConfigAdditional.DataFilters.SelectMany(x => x).Where(w => w.Properties.IsDeleted != true).Select(x => x.Properties.Id));
      }

      if (dataConfigAdditional.RlsFilters is { Count: > 0 })
      {
        res.TryAddRange(dataConfigAdditional.RlsFilters.SelectMany(x => x).Select(x => x.Properties.Id));
      }

      if (dataConfigAdditional.DataSort is { Count: > 0 })
      {
        foreach (var dataSort in dataConfigAdditional.DataSort)
        {
          // Sorts switch on Properties.Type rather than the item's Type, and a null type is
          // handled as a plain field.
          switch (dataSort.Properties.Type)
          {
            case null:
            case ConfigValueType.FIELD:
              res.Add(dataSort.Properties.Id);
              break;

            case ConfigValueType.EXPRESSION:
              res.TryAddRange(dataSort.Properties.FieldIds);
              break;

            default:
              throw new ArgumentOutOfRangeException($"Realization for {dataSort.Properties.Type} is not present");
          }
        }
      }

      if (dataConfigAdditional.ConditionalFormatData is { Count: > 0 })
      {
        foreach (var condition in dataConfigAdditional.ConditionalFormatData)
        {
          switch (condition.Type)
          {
            case ConfigValueType.FIELD:
              res.Add(condition.Properties.Id);
              break;

            case ConfigValueType.EXPRESSION:
              res.TryAddRange(condition.Properties.FieldIds);
              break;

            default:
              throw new ArgumentOutOfRangeException($"Realization for {condition.Properties.Type} is not present");
          }
        }
      }

      // Matches only when ExtraHints is non-null and FlatDataConfigs has at least one entry.
      if (dataConfigAdditional.ExtraHints is { FlatDataConfigs.Count: > 0 })
      {
        foreach (var condition in dataConfigAdditional.ExtraHints.FlatDataConfigs.Values)
        {
          switch (condition.Type)
          {
            case ConfigValueType.FIELD:
              res.Add(condition.Properties.Id);
              break;

            case ConfigValueType.EXPRESSION:
              res.AddRange(condition.Properties.FieldIds);
              break;

            default:
              throw new ArgumentOutOfRangeException($"Realization for {condition.Properties.Type} is not present");
          }
        }
      }

      if (dataConfigAdditional.DataTop != null)
      {
        // An Id of 0 is treated as no field. The top item can contribute both its Id and its
        // FieldIds.
        if (dataConfigAdditional.DataTop.Properties.Id != 0)
        {
          res.Add(dataConfigAdditional.DataTop.Properties.Id);
        }

        if (dataConfigAdditional.DataTop.Properties.FieldIds is { Length: > 0 })
        {
          res.TryAddRange(dataConfigAdditional.DataTop.Properties.FieldIds);
        }
      }

      return res.Distinct().ToList();
    }

    /// <summary>
    /// Returns config items rather than ids, and does not deduplicate except for the top check.
    /// Auxiliary fields means filters and sorts.
    /// </summary>
    public static List<DataConfigItem> GetRequestFields(this Dictionary<string, DataConfig> dashboardItemDataConfigs, DataConfigAdditional dataConfigAdditional = null, bool includeAuxiliaryFields = true)
    {
      var result = new List<DataConfigItem>();
      result.TryAddRange(dashboardItemDataConfigs.SelectMany(x => x.Value.Data));

      if (dataConfigAdditional?.ConditionalFormatData is { Count: > 0 })
      {
        result.TryAddRange(dataConfigAdditional.ConditionalFormatData);
      }

      // Adds the top item only when no collected item has the same Properties.Id. An item with
      // null Properties yields null, which never equals the id, so it never blocks the add.
      // Example: top Id 7 and a main item with Id 7 means top is not added.
      if (dataConfigAdditional?.DataTop is { } && result.All(a => a.Properties?.Id != dataConfigAdditional.DataTop.Properties.Id))
      {
        result.Add(dataConfigAdditional.DataTop);
      }

      if (dataConfigAdditional?.ExtraHints != null)
      {
        if (dataConfigAdditional.ExtraHints.FlatDataConfigs?.Count > 0)
        {
          result.TryAddRange(dataConfigAdditional.ExtraHints.FlatDataConfigs.Values);
        }
      }

      // Without auxiliary fields, the result keeps only main data, conditional formatting, top and
      // extra hints.
      if (!includeAuxiliaryFields)
      {
        return result.Cast<DataConfigItem>().ToList();
      }

      // Data filters are included only when there is no top item.
      if (dataConfigAdditional?.DataFilters is { Count: > 0 } && dataConfigAdditional.DataTop == null)
      {
        result.TryAddRange(dataConfigAdditional.DataFilters.SelectMany(x => x));
      }

      if (dataConfigAdditional?.DataSort is { Count: > 0 })
      {
        result.TryAddRange(dataConfigAdditional.DataSort);
      }

      return result.Cast<DataConfigItem>().ToList();
    }

    /// <summary>
    /// Compares titles across all groups except the "sorts" and "filters" keys. Example: titles A,
    /// B, A give 2 distinct out of 3, so the result is false. Null titles count as one shared
    /// value.
    /// </summary>
    public static bool IsAliasesUniqueness(this Dictionary<string, DataConfig> dashboardItemDataConfigs)
    {
      var allTitles = dashboardItemDataConfigs.Where(x => x.Key != "sorts" && x.Key != "filters")
        .SelectMany(x => x.Value.Data)
        .Select(x => x.Properties.Title).ToList();

      return allTitles.Distinct().Count() == allTitles.Count;
    }

    /// <summary>
    /// Collects EXPRESSION items from groups typed measures, plus expression items among sorts,
    /// top, conditional formatting and extra hints. Sorts and formatting test Properties.Type,
    /// while top and extra hints test the item's Type. The same item can appear more than once.
    /// </summary>
    public static List<DataConfigItem> GetFormulas(this Dictionary<string, DataConfig> dataConfigs, DataConfigAdditional dataConfigAdditional = null)
    {
      var allDataConfigs = new List<DataConfigItem>();

      allDataConfigs.TryAddRange(
        dataConfigs.Values.Where(x => x.Type == GraphDataConfigSchemaType.measures)
          .SelectMany(x => x.Data)
          .Where(x => x.Type == ConfigValueType.EXPRESSION));

      if (dataConfigAdditional is { DataSort.Count: > 0 })
      {
        allDataConfigs.TryAddRange(
          dataConfigAdditional.DataSort.Where(x => x.Properties is { Type: ConfigValueType.EXPRESSION }));
      }

      if (dataConfigAdditional is { DataTop.Type: ConfigValueType.EXPRESSION })
      {
        allDataConfigs.Add(dataConfigAdditional.DataTop);
      }

      if (dataConfigAdditional is { ConditionalFormatData.Count: > 0 })
      {
        allDataConfigs.TryAddRange(
          dataConfigAdditional.ConditionalFormatData.Where(x => x.Properties is { Type: ConfigValueType.EXPRESSION }));
      }

      if (dataConfigAdditional is { ExtraHints.FlatDataConfigs.Count: > 0 })
      {
        allDataConfigs.AddRange(
          dataConfigAdditional.ExtraHints.FlatDataConfigs.Values.Where(x => x.Type == ConfigValueType.EXPRESSION));
      }

      return allDataConfigs;
    }

    /// <summary>
    /// Same sources as GetFormulas, but selects items whose Properties.IsSqlMode is true. A null
    /// dataConfigAdditional fails every property pattern, so only the main measures are returned.
    /// </summary>
    public static List<DataConfigItem> GetSqlModeFormulas(this Dictionary<string, DataConfig> dataConfigs, DataConfigAdditional dataConfigAdditional)
    {
      var allDataConfigs = new List<DataConfigItem>();

      allDataConfigs.AddRange(
        dataConfigs.Values.Where(x => x.Type == GraphDataConfigSchemaType.measures).SelectMany(x => x.Data).Where(x =>
          x.Properties is { IsSqlMode: true }));

      if (dataConfigAdditional is { DataSort.Count: > 0 })
      {
        allDataConfigs.AddRange(
          dataConfigAdditional.DataSort.Where(x => x.Properties is { IsSqlMode: true }));
      }

      if (dataConfigAdditional is { DataTop.Properties.IsSqlMode: true })
      {
        allDataConfigs.Add(dataConfigAdditional.DataTop);
      }

      if (dataConfigAdditional is { ConditionalFormatData.Count: > 0 })
      {
        allDataConfigs.AddRange(
          dataConfigAdditional.ConditionalFormatData.Where(x => x.Properties is { IsSqlMode: true }));
      }

      if (dataConfigAdditional is { ExtraHints.FlatDataConfigs.Count: > 0 })
      {
        allDataConfigs.AddRange(
          dataConfigAdditional.ExtraHints.FlatDataConfigs.Values.Where(x =>
            x.Properties is { IsSqlMode: true }));
      }

      return allDataConfigs;
    }


    /// <summary>
    /// Returns the mapped id, or the old id unchanged when it has no mapping. Example with {5→12}:
    /// 5 gives 12 and 9 gives 9.
    /// </summary>
    public static int GetDictionaryValueForImportApp(Dictionary<int, int> oldToNewId, int oldId)
    {
      if (!oldToNewId.TryGetValue(oldId, out var newId))
      {
        return oldId;
      }

      return newId;
    }

    /// <summary>
    /// For pivot_table, FIELD items with Func NONE or null become "categories" (dimensions), and
    /// every other item goes to "measures". Except uses default equality and also removes duplicate
    /// items. Any other graph type, including null, gets a single "plain" group of type mixed
    /// holding all items.
    /// </summary>
    public static Dictionary<string, DataConfig> DataConfigItemsToDataConfigDictionary(GraphType? graphType, IEnumerable<DataConfigItem> dataConfigItems)
    {
      var dataConfigDictionary = new Dictionary<string, DataConfig>();
      if (graphType == GraphType.pivot_table)
      {
        var categories = dataConfigItems.Where(x => x.Type == ConfigValueType.FIELD && (x.Properties.Func == FunctionType.NONE || x.Properties.Func == null));
        var measures = dataConfigItems.Except(categories);
        if (categories != null)
        {
          dataConfigDictionary.Add("categories", new DataConfig(GraphDataConfigSchemaType.dimensions, categories.ToList()));
        }
        if (measures != null)
        {
          dataConfigDictionary.Add("measures", new DataConfig(GraphDataConfigSchemaType.measures, measures.ToList()));
        }
      }
      else
      {
        dataConfigDictionary.Add("plain", new DataConfig(GraphDataConfigSchemaType.mixed, dataConfigItems.ToList()));
      }
      return dataConfigDictionary;
    }
  }
}
