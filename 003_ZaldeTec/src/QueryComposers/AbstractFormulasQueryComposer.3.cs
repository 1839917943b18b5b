/*
 * Prepares filter groups and data configs for formula expressions, and finds an existing CTE
 * builder whose filters and grouping match a main query. GetDataFiltersWithSetAnalysis copies the
 * incoming filter groups. Depending on the set-analysis identifier, it marks filters deleted or
 * restored and appends the expression's own filter groups. FindDuplicateCte relies on a chain of
 * static helpers: NormalizeFilterGroups strips deleted filters and empty groups, the two
 * AreEquivalent methods compare the results by position, and ToFilterEqualityKey reduces each
 * filter to a comparable key. AddFormulaInDataConfig appends a formula item under the "values"
 * key, creating a measures config when none exists.
 */
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.Extension;
using ZaldeTec.Database.Models;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes.DashboardItem;

#nullable enable
namespace ZaldeTec.QueryComposers;

public partial class AbstractFormulasQueryComposer : AbstractQueryComposer
{
  /// <summary>
  /// Returns a rewritten copy of the filter groups for one set-analysis expression. Dollar and _1
  /// are the only identifiers handled; any other identifier gets the copy back unchanged.
  /// </summary>
  private List<DataFilterGroup> GetDataFiltersWithSetAnalysis(
    List<DataFilterGroup>? dataFilterGroups,
    ISetAnalysisExpression setAnalysisExpressionProperties)
  {
    // Builds new group and filter objects, so setting IsDeleted below never touches the caller's
    // lists. Only the properties listed here are carried over, and Values is copied into a fresh
    // list.
    List<DataFilterGroup> source = dataFilterGroups == null ? (List<DataFilterGroup>) null : dataFilterGroups.Select<DataFilterGroup, DataFilterGroup>((Func<DataFilterGroup, DataFilterGroup>) (filterGroup => new DataFilterGroup()
    {
      DataFilters = filterGroup.DataFilters.Select<DataConfigItem, DataConfigItem>((Func<DataConfigItem, DataConfigItem>) (filter => new DataConfigItem(ConfigValueType.filter, new DataConfigItemProperties()
      {
        Id = filter.Properties.Id,
        Title = filter.Properties.Title,
        IsDeleted = filter.Properties.IsDeleted,
        Join = filter.Properties.Join,
        FilterType = filter.Properties.FilterType,
        NotNullSwitch = filter.Properties.NotNullSwitch,
        Values = filter.Properties.Values.ToList<string>()
      }))).ToList<DataConfigItem>(),
      JoinType = filterGroup.JoinType
    })).ToList<DataFilterGroup>();
    // A null input becomes an empty list, so the method never returns null.
    List<DataFilterGroup> dataFilterGroups1 = source != null ? source : new List<DataFilterGroup>();
    bool? notNullSwitch1;
    JoinType? joinType;
    // Dollar branch: blocked filters are hidden, existing filters that the expression redefines
    // are hidden unless NotNullSwitch is true, and each expression filter list is added as a new
    // group.
    if (setAnalysisExpressionProperties.Identifier == Identifiers.Dollar)
    {
      if (setAnalysisExpressionProperties.BlockedFilters.Count > 0)
      {
        foreach (DataConfigItem dataConfigItem in dataFilterGroups1.SelectMany<DataFilterGroup, DataConfigItem>((Func<DataFilterGroup, IEnumerable<DataConfigItem>>) (filterGroup => filterGroup.DataFilters.Where<DataConfigItem>((Func<DataConfigItem, bool>) (filter => setAnalysisExpressionProperties.BlockedFilters.Contains(filter.Properties.Id))))))
          dataConfigItem.Properties.IsDeleted = new bool?(true);
      }
      if (setAnalysisExpressionProperties.ExpressionFilters.Count != 0)
      {
        // For example, an existing filter with Id 7 and NotNullSwitch null, plus an expression
        // filter with Id 7, leaves the existing filter deleted. The expression's version then
        // arrives in an appended group.
        foreach (DataConfigItem dataConfigItem in setAnalysisExpressionProperties.ExpressionFilters.SelectMany<List<DataConfigItem>, DataConfigItem>((Func<List<DataConfigItem>, IEnumerable<DataConfigItem>>) (filterGroup => filterGroup)))
        {
          foreach (DataConfigItem dataConfigItem2 in dataFilterGroups1.SelectMany<DataFilterGroup, DataConfigItem>((Func<DataFilterGroup, IEnumerable<DataConfigItem>>) (filterGroup => filterGroup.DataFilters)))
          {
            if (dataConfigItem.Properties.Id == dataConfigItem2.Properties.Id)
            {
              notNullSwitch1 = dataConfigItem2.Properties.NotNullSwitch;
              if (!notNullSwitch1.HasValue || !notNullSwitch1.GetValueOrDefault())
                dataConfigItem2.Properties.IsDeleted = new bool?(true);
            }
          }
        }
        // Each appended group wraps the expression's own list rather than a copy, so later edits
        // to these groups also change ExpressionFilters.
        foreach (List<DataConfigItem> dataConfigItemList in setAnalysisExpressionProperties.ExpressionFilters)
        {
          List<DataFilterGroup> dataFilterGroupList = dataFilterGroups1;
          DataFilterGroup dataFilterGroup = new DataFilterGroup();
          dataFilterGroup.DataFilters = dataConfigItemList;
          DataFilterGroup dataFilterGroup1 = dataFilterGroup;
          JoinType? nullable1;
          // The new group joins with AND only when some earlier filter is still live; otherwise
          // its JoinType stays null. Groups appended in earlier iterations count too. All returns
          // true on an empty sequence, so groups without filters also give null.
          if (dataFilterGroups1.Count != 0 && !dataFilterGroups1.SelectMany<DataFilterGroup, DataConfigItem>((Func<DataFilterGroup, IEnumerable<DataConfigItem>>) (x => x.DataFilters)).All<DataConfigItem>((Func<DataConfigItem, bool>) (x =>
          {
            DataConfigItemProperties properties = x.Properties;
            // A filter with null Properties counts as live.
            return properties != null && properties.IsDeleted.GetValueOrDefault();
          })))
            joinType = new JoinType?(JoinType.AND);
          else
            joinType = new JoinType?();
          nullable1 = joinType;
          dataFilterGroup1.JoinType = nullable1;
          dataFilterGroupList.Add(dataFilterGroup);
        }
      }
    }
    else if (setAnalysisExpressionProperties.Identifier == Identifiers._1)
    {
      foreach (DataConfigItem dataConfigItem in dataFilterGroups1 != null ? dataFilterGroups1.SelectMany<DataFilterGroup, DataConfigItem>((Func<DataFilterGroup, IEnumerable<DataConfigItem>>) (s => s.DataFilters)) : (IEnumerable<DataConfigItem>) null)
        dataConfigItem.Properties.IsDeleted = new bool?(true);
      // IsDeleted is set to false rather than cleared, so NormalizeFilterGroups keeps these
      // filters.
      if (setAnalysisExpressionProperties.BlockedFilters.Count > 0)
      {
        foreach (DataConfigItem dataConfigItem in dataFilterGroups1.SelectMany<DataFilterGroup, DataConfigItem>((Func<DataFilterGroup, IEnumerable<DataConfigItem>>) (filterGroup => filterGroup.DataFilters.Where<DataConfigItem>((Func<DataConfigItem, bool>) (filter => setAnalysisExpressionProperties.BlockedFilters.Contains(filter.Properties.Id))))))
          dataConfigItem.Properties.IsDeleted = new bool?(false);
      }
      foreach (List<DataConfigItem> dataConfigItemList in setAnalysisExpressionProperties.ExpressionFilters)
      {
        List<DataFilterGroup> dataFilterGroupList = dataFilterGroups1;
        DataFilterGroup dataFilterGroup = new DataFilterGroup();
        dataFilterGroup.DataFilters = dataConfigItemList;
        DataFilterGroup dataFilterGroup2 = dataFilterGroup;
        JoinType? nullable3;
        // After the blanket delete, only restored blocked filters or earlier appended groups make
        // this AND. With no blocked filters, the first appended group gets null and the second
        // gets AND if the first has a live filter.
        if (dataFilterGroups1.Count != 0 && !dataFilterGroups1.SelectMany<DataFilterGroup, DataConfigItem>((Func<DataFilterGroup, IEnumerable<DataConfigItem>>) (x => x.DataFilters)).All<DataConfigItem>((Func<DataConfigItem, bool>) (x =>
        {
          DataConfigItemProperties properties = x.Properties;
          return properties != null && properties.IsDeleted.GetValueOrDefault();
        })))
          joinType = new JoinType?(JoinType.AND);
        else
          joinType = new JoinType?();
        nullable3 = joinType;
        dataFilterGroup2.JoinType = nullable3;
        dataFilterGroupList.Add(dataFilterGroup);
      }
    }
    return dataFilterGroups1;
  }

  /// <summary>
  /// Keeps the group-by entries whose keys appear in TotalGrouping, taking the values from groupBy.
  /// For example, groupBy {1:"a",2:"b",3:"c"} with TotalGrouping keys {2,5} yields {2:"b"}.
  /// </summary>
  private Dictionary<int, string> GetGroupByWithTotal(
    ITotalExpression totalExpressionProperties,
    Dictionary<int, string> groupBy)
  {
    HashSet<int> totalGroupingIds = totalExpressionProperties.TotalGrouping.Select<KeyValuePair<int, string>, int>((Func<KeyValuePair<int, string>, int>) (totalGroup => totalGroup.Key)).ToHashSet<int>();
    return groupBy.Where<KeyValuePair<int, string>>((Func<KeyValuePair<int, string>, bool>) (w => totalGroupingIds.Contains(w.Key))).ToDictionary<KeyValuePair<int, string>, int, string>((Func<KeyValuePair<int, string>, int>) (kvp => kvp.Key), (Func<KeyValuePair<int, string>, string>) (kvp => kvp.Value));
  }

  /// <summary>
  /// True only if at least one measure item exists and every expression of every measure item
  /// passes IsOnlyFullTotalOrConstant. A measure item with an empty expression list passes, because
  /// TrueForAll is true on empty.
  /// </summary>
  private bool HasOnlyFullTotalFormulas(Dictionary<string, DataConfig> originalDataConfigs)
  {
    List<DataConfigItem> list = originalDataConfigs.Values.Where<DataConfig>((Func<DataConfig, bool>) (w => w.Type == GraphDataConfigSchemaType.measures)).SelectMany<DataConfig, DataConfigItem>((Func<DataConfig, IEnumerable<DataConfigItem>>) (s => s.Data)).ToList<DataConfigItem>();
    if (list.Count == 0)
      return false;
    foreach (DataConfigItem dataConfigItem in list)
    {
      if (!dataConfigItem.Properties.FormulaExpressionPropertiesList.TrueForAll((Predicate<IBaseExpressionProperties>) (properties => properties.IsOnlyFullTotalOrConstant())))
        return false;
    }
    return true;
  }

  /// <summary>
  /// Returns null when no candidates remain after excluding aliases that contain "SqlMode"
  /// (case-insensitive). A main query without OuterQuery gets the first candidate with no
  /// comparison at all.
  /// </summary>
  protected CTEBuilder? FindDuplicateCte(
    CTEBuilder mainQuery,
    List<CTEBuilder> cteBuilders)
  {
    List<CTEBuilder> cteList = cteBuilders.Where<CTEBuilder>((Func<CTEBuilder, bool>) (cte => !cte.CteAlias.Contains("SqlMode", StringComparison.OrdinalIgnoreCase))).ToList<CTEBuilder>();
    if (cteList != null && cteList.Count == 0)
      return (CTEBuilder) null;
    if (string.IsNullOrEmpty(mainQuery.OuterQuery))
      return cteList[0];
    // Group-by keys are compared in order, so [1,2] and [2,1] do not match. Filter groups are
    // compared after normalization. The first matching candidate wins.
    int[] array = mainQuery.GetGroupByIdArray().Select<KeyValuePair<int, string>, int>((Func<KeyValuePair<int, string>, int>) (s => s.Key)).ToArray<int>();
    List<DataFilterGroup> dataFilterGroups = mainQuery.GetDataFilterGroups();
    return cteList.Find((Predicate<CTEBuilder>) (cte => AreEquivalentFilterGroups((IEnumerable<DataFilterGroup>) dataFilterGroups, (IEnumerable<DataFilterGroup>) cte.GetDataFilterGroups()) && ((IEnumerable<int>) array).SequenceEqual<int>(cte.GetGroupByIdArray().Select<KeyValuePair<int, string>, int>((Func<KeyValuePair<int, string>, int>) (s => s.Key)))));
  }

  /// <summary>
  /// Both sides are normalized first, so deleted filters, emptied groups and the first group's join
  /// type never cause a mismatch. Groups are then compared by position.
  /// </summary>
  private static bool AreEquivalentFilterGroups(
    IEnumerable<DataFilterGroup> left,
    IEnumerable<DataFilterGroup> right)
  {
    List<DataFilterGroup> leftGroups = AbstractFormulasQueryComposer.NormalizeFilterGroups(left);
    List<DataFilterGroup> rightGroups = AbstractFormulasQueryComposer.NormalizeFilterGroups(right);
    if (leftGroups.Count != rightGroups.Count)
      return false;
    for (int index = 0; index < leftGroups.Count; ++index)
    {
      JoinType? joinType1 = leftGroups[index].JoinType;
      JoinType? joinType2 = rightGroups[index].JoinType;
      // Join types match only when both are null or both hold the same value.
      if (!(joinType1.GetValueOrDefault() == joinType2.GetValueOrDefault() & joinType1.HasValue == joinType2.HasValue) || !AbstractFormulasQueryComposer.AreEquivalentFiltersInGroup(leftGroups[index].DataFilters, rightGroups[index].DataFilters))
        return false;
    }
    return true;
  }

  /// <summary>
  /// Filters are compared by position, so the same filters in a different order count as different.
  /// Only the order of each filter's Values is ignored.
  /// </summary>
  private static bool AreEquivalentFiltersInGroup(
    IReadOnlyList<DataConfigItem> left,
    IReadOnlyList<DataConfigItem> right)
  {
    if (left.Count != right.Count)
      return false;
    for (int index = 0; index < left.Count; ++index)
    {
      if (!AbstractFormulasQueryComposer.ToFilterEqualityKey(left[index]).Equals(AbstractFormulasQueryComposer.ToFilterEqualityKey(right[index])))
        return false;
    }
    return true;
  }

  /// <summary>
  /// The key uses Id, FilterType, Join and the values. Title, IsDeleted and NotNullSwitch do not
  /// affect equivalence. Null Values becomes an empty array, so null and empty compare alike.
  /// </summary>
  private static AbstractFormulasQueryComposer.FilterEqualityKey ToFilterEqualityKey(
    DataConfigItem filter)
  {
    DataConfigItemProperties properties = filter.Properties;
    string[] array = properties.Values?.ToArray<string>() ?? Array.Empty<string>();
    // Sorting ordinally makes ["b","a"] and ["a","b"] produce the same key.
    if (array.Length > 1)
      Array.Sort<string>(array, (IComparer<string>) StringComparer.Ordinal);
    return new AbstractFormulasQueryComposer.FilterEqualityKey(properties.Id, properties.FilterType, properties.Join, (IReadOnlyList<string>) array);
  }

  /// <summary>
  /// Builds new groups that hold only filters whose IsDeleted is not true, and drops groups left
  /// empty. A group with null DataFilters is treated as empty.
  /// </summary>
  private static List<DataFilterGroup> NormalizeFilterGroups(
    IEnumerable<DataFilterGroup> groups)
  {
    List<DataFilterGroup> normalized = new List<DataFilterGroup>();
    foreach (DataFilterGroup group in groups)
    {
      List<DataConfigItem> list1 = group.DataFilters?.Where<DataConfigItem>((Func<DataConfigItem, bool>) (filter =>
      {
        bool? isDeleted = filter.Properties.IsDeleted;
        return !isDeleted.HasValue || !isDeleted.GetValueOrDefault();
      })).ToList<DataConfigItem>() ?? new List<DataConfigItem>();
      List<DataConfigItem> list2 = list1;
      if (list2.Count != 0)
        normalized.Add(new DataFilterGroup()
        {
          JoinType = group.JoinType,
          DataFilters = list2
        });
    }
    // The leading group's join has nothing before it to join, so it is cleared. For example,
    // [A(AND, all deleted), B(OR, one live)] becomes [B(null)]. Only the new objects are changed.
    if (normalized.Count > 0)
      normalized[0].JoinType = new JoinType?();
    return normalized;
  }

  /// <summary>
  /// Wraps one formula expression as a formula DataConfigItem. The expression must also implement
  /// IAliasableExpression, or the cast below throws.
  /// </summary>
  private void AddFormulaInDataConfig(
    Dictionary<string, DataConfig> inputDataConfig,
    IBaseExpressionProperties expressionProperties,
    int applicationId,
    IEnumerable<int> aggregateFieldDataSetIds)
  {
    // Only IValueExpression supplies formula text; other expressions keep an empty formula and get
    // no parsed field ids.
    string str1 = string.Empty;
    if (expressionProperties is IValueExpression valueExpression)
      str1 = valueExpression.Expression;
    string alias = ((IAliasableExpression) (object) expressionProperties).AliasExpression;
    List<int> composerResult = new List<int>();
    // Caller-supplied ids are used as given, even when the sequence is empty. Parsing the formula
    // happens only when the argument is null.
    if (aggregateFieldDataSetIds != null)
    {
      composerResult.AddRange(aggregateFieldDataSetIds);
    }
    else
    {
      List<int> list;
      if (!string.IsNullOrEmpty(str1))
        list = FormulaFieldsService.GetAggregationFieldIdsFromFormula(FormulaFieldsService.GetFormulaWithAlias(str1, applicationId), applicationId).ToList<int>();
      else
        list = new List<int>();
      composerResult = list;
    }
    string title = alias;
    DataConfigItem dataConfigItem = new DataConfigItem(ConfigValueType.formula, new DataConfigItemProperties()
    {
      Title = title,
      Formula = str1,
      FieldIds = composerResult.ToArray(),
      FormulaExpressionPropertiesList = new List<IBaseExpressionProperties>(1)
      {
        expressionProperties
      }
    });
    DataConfig dataConfig;
    // An existing "values" entry is appended to whatever its schema type; only a missing entry is
    // created as measures.
    if (inputDataConfig.TryGetValue("values", out dataConfig))
      inputDataConfig["values"].Data.Add(dataConfigItem);
    else
      inputDataConfig.Add("values", new DataConfig(GraphDataConfigSchemaType.measures, new List<DataConfigItem>()
      {
        dataConfigItem
      }));
  }

  /// <summary>
  /// Selects a text such as "3 of 10 values" from the count subquery. For NOT IN filters the first
  /// number is the total minus filterCount, so 10 and 3 give "7 of 10 values".
  /// </summary>
  private string BuildFilterCountQuery(
    string aliasGetFieldCount,
    int filterCount,
    string aliasGetField,
    QueryBuilder count,
    bool isNotInFilterType)
  {
    return "SELECT " + (isNotInFilterType ? ExpressionBuilder.CastToString($"({aliasGetFieldCount} - {filterCount})", false) : ExpressionBuilder.CastToString($"{filterCount}", false)) + " || ' of ' || " + ExpressionBuilder.CastToString(aliasGetFieldCount, false) + " || ' values' AS " + aliasGetField + "FROM (" + count.StringRepresentation + ") AS " + DatabaseQueryHandler.QuoteIdentifier("getFieldAlias");
  }

  /// <summary>
  /// Only the dictionary value is quoted; the key is ignored.
  /// </summary>
  private string QuoteGroupByAlias(KeyValuePair<int, string> value)
  {
    return DatabaseQueryHandler.QuoteIdentifier(value.Value);
  }

  /// <summary>
  /// Same as QuoteGroupByAlias, for string-keyed aliases.
  /// </summary>
  private string QuoteAlias(KeyValuePair<string, string> value)
  {
    return DatabaseQueryHandler.QuoteIdentifier(value.Value);
  }

  private sealed partial record AggregationCteKey(
    IReadOnlyList<int> DataSetIds,
    IReadOnlyList<DataFilterGroup> FilterGroups,
    IReadOnlyList<int> GroupByIds,
    string SortWeightKey);
}
