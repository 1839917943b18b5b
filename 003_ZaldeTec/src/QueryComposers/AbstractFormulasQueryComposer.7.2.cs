/*
 * Groups formula items that share data set ids, filter groups, group-by field ids and sort weight
 * into one CTEBuilder each, then builds one SQL query per group and registers it under a generated
 * alias. A group with a sort weight gets two levels: an inner common query sorted by the weight
 * field with its grouping removed, wrapped by an outer query that selects the group-by columns and
 * formula expressions and groups again. A group without a sort weight adds its formulas to the
 * group-by data config and gets a single common query. Instance state such as DataConfigs,
 * DataConfigAdditional, UsedGraphType and ApplicationId must be set before the call.
 */
using System.Text.Json;
using ZaldeTec.Core;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Helpers.Collections;
using ZaldeTec.Core.Interfaces;
using ZaldeTec.Core.Interfaces.Formulas.Extension;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.DataHandlers;
using ZaldeTec.DTOs.QueryConstructorsDTOs;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models.Enums;
using ZaldeTec.SerializationTypes.Formulas;

using DataConfigs = System.Collections.Generic.Dictionary<string, ZaldeTec.SerializationTypes.DashboardItem.DataConfig>;
using DataFilterGroups = System.Collections.Generic.List<ZaldeTec.SerializationTypes.DataFilters.DataFilterGroup>;
using FieldIdName = System.Collections.Generic.Dictionary<int, string>;
using Options = System.Collections.Generic.List<ZaldeTec.SerializationTypes.DashboardItem.OptionsItem>;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.QueryBuilders;

namespace ZaldeTec.QueryComposers;

public partial class AbstractFormulasQueryComposer : AbstractQueryComposer
{
	/// <summary>
	/// A null formulaItemList is logged as "&lt;null&gt;" but then throws at the foreach, because
	/// of the null-forgiving dereference.
	/// </summary>
	public async Task<List<CTEBuilder>> RetrieveCTEBuilderList(List<FormulaItem> formulaItemList, string? cteAliasPrefix = null)
	{
		using var log = TraceEventsLogger.DeriveTraceEventsLogScope<TraceEventsLog>("Construct CTE for measures with aggregation");
		log.Log(DataConfigAdditional);
		log.Log("Column names: " + (ColumnNames == null ? "<null>" : $"[{string.Join(' ', ColumnNames.Select(s => $"'{s}'" ))}]"));
		log.Log($"Application id: {ApplicationId}");
		log.Log("Graph type: " + (UsedGraphType?.ToString() ?? "<null>"));
		log.Log("Calculation index count: " + (formulaItemList?.Count.ToString() ?? "<null>"));
		log.Log("Data configs count: " + (DataConfigs?.Count.ToString() ?? "<null>"));
		// Keys hold lists, so lookups go through TupleEqualityComparer; filter groups enter the
		// key as a JSON string, so equal filters give equal strings.
		var existCTEDictionary = new Dictionary<(List<int>, string, List<int>, string), CTEBuilder>(new TupleEqualityComparer());
		foreach (var formulaItem in formulaItemList!)
		{
			var typeIds = formulaItem.FieldUsedInGardeBex.DataSetIds.ToList();
			var groupByIds = formulaItem.GroupByIdArray.Select(k => k.Key).ToList();
			var dataFilterGroups = JsonSerializer.Serialize(formulaItem.DataFilterGroups);
			// For example, a sort weight with SortType Asc on field 12 gives "Asc_12"; no sort
			// weight gives "null".
			var sortWeightString = formulaItem.SortWeight is not null ? $"{formulaItem.SortWeight.SortType}_{formulaItem.SortWeight.DataSortWeightField.Id}" : "null";
			var key = (typeIds, dataFilterGroups, groupByIds, sortWeightString);
			// A matching key joins the existing group, mapping the item's UIds to the alias of its
			// first value expression, which must be an IAliasableExpression.
			if (existCTEDictionary.TryGetValue(key, out var value))
			{
				value.FormulaItemList.Add(formulaItem);
				value.UidSelectArguments.Add(formulaItem.UIds, ((IAliasableExpression)formulaItem.FormulaItemValue.First()).AliasExpression!);
			}
			else
			{
				var cte = new CTEBuilder(DatabaseQueryHandler) {
					UidSelectArguments = new Dictionary<ulong, string> { { formulaItem.UIds, ((IAliasableExpression)formulaItem.FormulaItemValue.First()).AliasExpression! } },
					FormulaItemList = new(1) { formulaItem },
					SortWeight = formulaItem.SortWeight,
				};
				existCTEDictionary.Add(key, cte);
			}
		}
		var i = 0;
		foreach (var kv in existCTEDictionary)
		{
			// The counter runs across all groups, so with prefix "M" the third group becomes
			// "M_SubQuery_2".
			var alias = $"SubQuery_{i++}";
			if(!string.IsNullOrEmpty(cteAliasPrefix))
				alias = cteAliasPrefix + "_" + alias;
			QueryBuilder? query = null;
			if (kv.Value.SortWeight is not null)
			{
				// Collects field id to name pairs from every item's fields except category linkage
				// types, then the group-by fields, then the sort field under its column alias;
				// TryAdd keeps the first name seen for an id.
				var allFieldsInKnownFormulaItems = new Dictionary<int, string>();
				foreach (var fieldUsedInGardeBex in kv.Value.FormulaItemList.Select(k => k.FieldUsedInGardeBex))
				{
					foreach (var tuple in ApplicationDataContainer.DataSetFields.Where(field =>
						         fieldUsedInGardeBex.FieldIds.Contains(field.Id) &&
						         field.DataTypeId != FieldDataType.CategoryLinkageMapPoint &&
						         field.DataTypeId != FieldDataType.CategoryLinkage).ToDictionary(k => k.Id, k => k.SystemName))
						allFieldsInKnownFormulaItems.TryAdd(tuple.Key, tuple.Value);
				}
				foreach (var kVFieldIdFieldNamePair in kv.Value.GetGroupByIdArray())
					allFieldsInKnownFormulaItems.TryAdd(kVFieldIdFieldNamePair.Key, kVFieldIdFieldNamePair.Value);
				allFieldsInKnownFormulaItems.TryAdd(kv.Value.SortWeight.DataSortWeightField.Id, kv.Value.SortWeight.DataSortWeightField.ColumnAlias);
				var cte = GetGroupByDataConfig(DataConfigs, allFieldsInKnownFormulaItems);
				// The sort is passed as DataSort so the inner query orders rows by the weight
				// field.
				query = await DatabaseHandler.ConstructCommonQuery(new CommonQueryDataDTO {
					ApplicationId = ApplicationId,
					GraphType = UsedGraphType,
					DataConfigs = cte,
					DataConfigAdditional = new DataConfigAdditional {
						DataSort = new List<DataConfigItem> {
							new DataConfigItem(ConfigValueType.field, new DataConfigItemProperties {
								Id = kv.Value.SortWeight.DataSortWeightField.Id,
								Title = kv.Value.SortWeight.DataSortWeightField.ColumnAlias,
								SortType = kv.Value.SortWeight.SortType
							}),
						},
						DataFilterGroups = kv.Value.GetDataFilterGroups(),
						RlsFilters = kv.Value.GetRlsDataFilterGroups()
					},
					Options = UsedGraphType == GraphType.pivot_table ? Options : null,
					Limit = null,
					QueryConstructorOptions = new QueryConstructorOptionsDTO {
						FilterBySqlCode = FilterBySqlCode,
						DisableGroupingInDimensionQuery = true
					},
					ColumnNames = ColumnNames,
					CteAlias = alias,
					CancellationToken = CancellationToken
				});
				// Grouping is cleared here and by DisableGroupingInDimensionQuery so raw rows
				// reach the outer query, which does the grouping itself.
				query.GroupByPart = string.Empty;
				var readOnlyQuery = new QueryBuilder(DatabaseQueryHandler);
				// The outer query selects each group-by column keyed by its field id as a string.
				readOnlyQuery.AddSelectElements(kv.Value.GetGroupByIdArray().ToDictionary(k => k.Key.ToString(), GetGroupBySelectExpression));
				foreach (var formulaItem in kv.Value.FormulaItemList)
				{
					// Only the first matching field is used below; if no field matches, First()
					// throws InvalidOperationException.
					var columnName = ApplicationDataContainer.DataSetFields.Where(field =>
							formulaItem.FieldUsedInGardeBex.FieldIds.Contains(field.Id) &&
							field.DataTypeId != FieldDataType.CategoryLinkageMapPoint &&
							field.DataTypeId != FieldDataType.CategoryLinkage)
						.ToDictionary(k => k.Id, k => k.SystemName);
					var valueExpression = (formulaItem.FormulaItemValue[0] as IValueExpression)!;
					var aliasableExpression = valueExpression as IAliasableExpression;
					// The field id placeholder in the formula text is replaced by the quoted
					// system name, so the expression reads the column produced by the inner query.
					readOnlyQuery.AddSelectElement(valueExpression.Expression.Replace(NamingHelper.GetFieldIdInFormulaPattern(columnName.Keys.First()) ?? "", DatabaseQueryHandler.QuoteIdentifier(columnName.Values.First() ?? "")), aliasableExpression!.AliasExpression);
				}
				// Groups the outer query by the group-by data config, using the select expressions
				// just added.
				readOnlyQuery.GroupByPart = DatabaseQueryHandler.GetQueryGroupPart(GetGroupByDataConfig(DataConfigs, kv.Value.GetGroupByIdArray()), readOnlyQuery.SelectElements.ToDictionary(k => k.Key, GetSelectElementExpression), UsedGraphType);
				// The inner query becomes a derived table in FROM, and the outer query replaces it
				// as the group's query.
				readOnlyQuery.FromPart = $"({query})";
				query = readOnlyQuery;
			}
			else
			{
				var cte = GetGroupByDataConfig(DataConfigs, kv.Value.GetGroupByIdArray());
				List<DataConfigItem>? additionalSort = null;
				// Only pivot tables carry the dashboard's own data sort into the group's query.
				if (UsedGraphType == GraphType.pivot_table)
				{
					var dataSorts = DataConfigAdditional.DataSort;
					if (dataSorts is not null && dataSorts.Count > 0)
					{
						// True when each sort entry either has no id or has an id that
						// FieldPatternScanner reports as a formula field pattern.
						var dataSortFieldIdsNotInDataConfig = DataConfigAdditional.DataSort.TrueForAll(ds => !ds.Properties.Id.HasValue || FieldPatternScanner.IsFieldIdInFormulaPattern(ds.Properties.Id.Value));
						if (dataSortFieldIdsNotInDataConfig)
						{
							var allFieldIds = kv.Value.GetGroupByIdArray().Select(k => k.Key).ToList();
							if (allFieldIds is not null && allFieldIds.Count > 0)
							{
								// The sort is used only if every sort id is among this group's
								// group-by field ids, for example sort ids [4] with group-by ids
								// [4, 7].
								var sortWeightIdIsGroup = DataConfigAdditional.DataSort.Select(ds => ds.Properties.Id.Value).All(f => allFieldIds.Contains(f));
								if(sortWeightIdIsGroup)
									additionalSort = DataConfigAdditional.DataSort;
							}
						}
					}
				}
				// Each formula is merged into the group-by config so the single query computes the
				// measures alongside the dimensions.
				foreach (var formulaItem in kv.Value.FormulaItemList)
					DatabaseHandler.AddFormulaInDataConfig(cte, formulaItem.FormulaItemValue.First()!, ApplicationId, formulaItem.FieldUsedInGardeBex.FieldIds);
				query = await DatabaseHandler.ConstructCommonQuery(new CommonQueryDataDTO {
					ApplicationId = ApplicationId,
					GraphType = UsedGraphType,
					DataConfigs = cte,
					DataConfigAdditional = new DataConfigAdditional {
						DataFilterGroups = kv.Value.GetDataFilterGroups(),
						RlsFilters = kv.Value.GetRlsDataFilterGroups(),
						DataSort = additionalSort
					},
					Options = UsedGraphType == GraphType.pivot_table ? Options : null,
					Limit = null,
					QueryConstructorOptions = new QueryConstructorOptionsDTO {
						FilterBySqlCode = FilterBySqlCode
					},
					ColumnNames = ColumnNames,
					CteAlias = alias,
					CancellationToken = CancellationToken
				});
			}
			// The alias is stored on the builder and used as the name the query is registered
			// under.
			kv.Value.CteAlias = alias;
			kv.Value.AddCte(alias, query);
		}
		// One builder per distinct key is returned, each holding its formula items and its query.
		return existCTEDictionary.Values.ToList();
	}
}
