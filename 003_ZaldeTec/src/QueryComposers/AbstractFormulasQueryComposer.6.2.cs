/*
 * Prepares the inputs for building CTE subqueries from formula items and a DataConfig.
 * CreateCTEBuildersAsync rewrites the formula list through the field maps and records the field
 * ids the DataConfig filters on. It then resets and sorts formula aliases, clears grouping
 * properties and hands the list to the select query builder, which fills a dictionary of
 * CTEBuilder objects. The remaining static helpers rewrite DataConfig instances in place or on a
 * clone: they move fields into GROUP BY, drop aggregations, flatten groups and pick filters for a
 * CTE. The formula list, the DataConfig and the class fields set here are all shared mutable
 * state, so the call order matters.
 */
using Dapper;
using ZaldeTec.Core;
using ZaldeTec.Core.DTOs;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;
using ZaldeTec.Core.Interfaces.Formulas.Extension;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.Formulas;
using ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZiggyCreatures.Caching.Fusion;
using FusionCache = ZiggyCreatures.Caching.Fusion.FusionCache;
using System.Collections.ObjectModel;
using ZaldeTec.Clickhouse;
using VertiPaq;
using ZaldeTec.Core.DTOs.ExpressionProperties;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.QueryBuilders;

namespace ZaldeTec.QueryComposers
{
    /// <summary>
    /// Bazowa klasa dla klas generujących programy SQL korzystających z elementów GardeBex
    /// </summary>
    public partial class AbstractFormulasQueryComposer : AbstractQueryComposer
    {
        private async Task<List<CTEBuilder>> ProcessCTEs(List<FormulaItem> formulaItemList, string cteAliasPrefix)
        {
            // Opens a trace scope on the disabled log instance, unlike the other methods, which
            // call TraceEventsLog.StartMethod().
            using var method = TraceEventsLog.InstanceDisabled.StartScopeWithDefaultAllow();

            List<CTEBuilder> resultCTEs = new List<CTEBuilder>();
            // ProcessAsync fills this map, one CTEBuilder per key made of the data-config field
            // ids, the transform expression, the formula field ids and the formula text.
            Dictionary<(List<int> fieldIdsInDataConfig, string dataConfigTransformExp, List<int> fieldIds, string formula), CTEBuilder> cteBuilders 
                = new Dictionary<(List<int> fieldIdsInDataConfig, string dataConfigTransformExp, List<int> fieldIds, string formula), CTEBuilder>();

            // The factory lambda builds each CTEBuilder with the shared alias prefix, so every CTE
            // from one call gets the same prefix.
            await (await queryBuilderFactory.GetSelectQueryBuilder(1, this.DialectType))
                .ProcessAsync(
                formulaItemList,
                cteBuilders,
                (fieldIadsInDataConfigBuilder, dataConfigTransformFormulaBuilder, fieldIdsBuilder, formulaBuilder) 
                => CTEBuilder.Create(fieldIadsInDataConfigBuilder, dataConfigTransformFormulaBuilder, fieldIdsBuilder, formulaBuilder, cteAliasPrefix, null),
                100000,
                false);

            // Copies the builders the query builder created into the returned list; their order is
            // the dictionary's enumeration order.
            foreach (KeyValuePair<(List<int> fieldIdsInDataConfig, string dataConfigTransformExp, List<int> fieldIds, string formula), CTEBuilder> cte in cteBuilders)
            {
                resultCTEs.Add(cte.Value);
            }

            return resultCTEs;
        }
        /// <summary>
        /// Replaced with a new builder on each CreateCTEBuildersAsync call; its initial capacity is
        /// 25 slots per data group, e.g. 2 groups give 50.
        /// </summary>
        private ArrayBuilder<DataConfigItem>? dataConfigItemsForCTEs = null;

        /// <summary>
        /// Tworzy obiekty CTEBuilder, które są potrzebne do wygenerowania wszystkich podzapytań CTE do SQLa dla DataConfig. UWAGA: formulaItemList będzie w tej metodzie sortowane!
        /// </summary>
        /// <param name="formulaItemList">Lista pól gardebex dla której będzie budowane SQL (formuły będą na tej liście sortowane)</param>
        /// <param name="cteAliasPrefix">Przedrostek przed aliasami dla wszystkich podzapytań CTE</param>
        public async Task<List<CTEBuilder>> CreateCTEBuildersAsync(List<FormulaItem>? formulaItemList, DataConfig transformExpression, string cteAliasPrefix, bool isPostProcessingEnabled)
        {
		using var method =TraceEventsLog.StartMethod();

            // walidacje dodatkowe dla formuł w gardebex:
            if (formulaItemList != null)
            {
                Dictionary<int, string> fieldUsedInGardeBexDec = new Dictionary<int, string>();

                // Each item is resolved through fieldsIdMap twice: its first field id gives an
                // entry, and that entry's Key is looked up again to get the final key. Only
                // FieldIds[0] is read. Dictionary.Add throws ArgumentException if two items
                // resolve to the same final key.
                formulaItemList.ForEach(s=>
                {
                    KeyValuePair<int, string> source = fieldsIdMap[s.FieldUsedInGardeBex.FieldIds[0]];
                    fieldUsedInGardeBexDec.Add(fieldsIdMap[source.Key].Key, source.Value);
                });

                // usunięcie zbędnych pozycji z formulaItemList
                formulaItemList.Clear();
                foreach (KeyValuePair<int, string> kvp in fieldUsedInGardeBexDec)
                {
                    // Each rebuilt item carries only the dimension mapped to its resolved key;
                    // other properties of the incoming items are not copied.
                    formulaItemList.Add(new FormulaItem { FieldUsedInGardeBex = fieldsDimensionMap[kvp.Key] });
                }
            }

            // Must run before ProcessCTEs, which relies on allFieldIdsUsedInDataConfigSet matching
            // the current DataConfig.
            allFieldIdsUsedInDataConfigSet = FindAllFieldIdsUsedInDataConfig(transformExpression);

            dataConfigItemsForCTEs = new ArrayBuilder<DataConfigItem>(transformExpression.DataGroups!.Count * 25);

            // sortowanie alfabetyczne formuł (FORMULAS):
            UpdateFormulaItems(formulaItemList, transformExpression);

            // A null formula list is passed on unchanged, because the null check above only guards
            // the rewrite.
            return await ProcessCTEs(formulaItemList!, cteAliasPrefix);
        }

		/// <summary>
		/// Returns ids from the formulas' fields, then filter items, then group-by items, keeping
		/// duplicates. E.g. formulas [3], filters [3,5] and group-by [5] give [3,3,5,5].
		/// </summary>
		private List<int> CreateAllFieldsToUpdate(List<FormulaItem>? formulaItemList, DataConfig transformExpression)
		{
			using var method =TraceEventsLog.StartMethod();
			
			List<int> allFieldsToUpdate = new List<int>();

			if (formulaItemList != null)
				allFieldsToUpdate.AddRange(formulaItemList.Select(x=>x.FieldUsedInGardeBex).SelectMany(x=>x.FieldIds));

			// Throws if DataGroups is null; groups whose GroupBy is null are skipped on the next
			// line.
			allFieldsToUpdate.AddRange(transformExpression!.DataGroups!.SelectMany(x=>x.DataFilters).Select(x=>x.Properties.Id).ToList());
			allFieldsToUpdate.AddRange(transformExpression.DataGroups!.Where(x=>x.GroupBy != null).SelectMany(x=>x.GroupBy!).Select(x=>x.Properties.Id).ToList());

			return allFieldsToUpdate;
		}

		/// <summary>
		/// Zmiana aliasu kolumny używanej w DataConfig na unikalny podczas korzystania z view.
		/// Jeżeli użyliśmy TableExpression to zmiana aliasu wpływa na nazwę kolumny, dlatego trzeba ją odpowiednio zaaktualizować.
		/// </summary>
		private async Task<DataConfig> UpdateColumnAliasAsync(DataConfig transformExpression, List<int> fieldIds)
        {
		using var method =TraceEventsLog.StartMethod();

			// Only DataFilters are scanned, not GroupBy. Matching items are updated one at a time
			// and in place, so the returned object is the same instance that was passed in.
			foreach (DataFilterGroup filterGroup in transformExpression.DataGroups!)
            {
                foreach (DataConfigItem step in filterGroup.DataFilters)
                {
                    if (fieldIds.Contains(step.Properties.Id))
                    {
                        await UpdateDataConfigPropertiesAsync(step.Properties);
                    }
                }
            }

            return transformExpression;
        }

        private DataConfig DataConfigForCteAliasAndFields(DataConfig dc)
        {
		using var method =TraceEventsLog.StartMethod();

			return new DataConfig()
            {
                DataGroups = new Collection<DataFilterGroup>()
                {
                    new DataFilterGroup()
                    {
                        // The new single group references the same DataConfigItem objects as the
                        // source, so changes to them show in both configs.
                        DataFilters = dc.DataGroups!.SelectMany(s=>s.DataFilters).Concat(dc.DataGroups!.Where(s => s.GroupBy != null).SelectMany(s =>s.GroupBy!)).ToList()
                    }
                }
            };
        }

        /// <summary>
        /// Dodaje wskazane pola do klauzuli GROUP BY.
        /// </summary>
        private static void AddGroupByClauses(List<int> fieldIds, DataConfig transformExpression)
        {
		using var method =TraceEventsLog.StartMethod();

			foreach (DataFilterGroup filteGroup in transformExpression.DataGroups!)
            {
                foreach (DataConfigItem field in filteGroup.DataFilters)
                {
                    // Looks in the same group for the first item with this id and category Value;
                    // this may be the current field itself.
                    DataConfigItem? filteredField = filteGroup.DataFilters
                        .FirstOrDefault(w => w.Properties.Id == field.Properties.Id && w.Properties.FilterCategory == FilterCategory.Value);

                    if (filteredField != null && fieldIds.Contains(field.Properties.Id))
                    {
                        // Only fields that are aggregated, or whose parent hierarchy is Values or
                        // SerationAttributes, are moved into grouping.
                        if (field.Properties.LocalAggregationType != AggregationType.Unselected ||
                            field.Properties.ParentHierarchyId == PixHierarchyTypes.Values ||
                            field.Properties.ParentHierarchyId == PixHierarchyTypes.SerationAttributes)
                        {
                            // A Neutral grouping type is left as it is; any other type becomes
                            // GroupBy and inherits the source field's grouping properties only
                            // when it has none of its own.
                            if (filteredField.Properties.GroupingType != GroupingType.Neutral)
                            {
                                filteredField.Properties.GroupingProperties ??= field.Properties.GroupingProperties;
                                filteredField.Properties.GroupingType = GroupingType.GroupBy;
                            }

                            filteredField.Properties.FilterCategory = FilterCategory.Value;
                        }
                    }
                }
            }
        }

		private static void DeleteNotUsedAggregations(List<int> notAggregatedFields, DataConfig transformExpression)
		{
		using var method =TraceEventsLog.StartMethod();

			foreach (DataFilterGroup filteGroup in transformExpression.DataGroups!)
			{
                // Matching is by id only, so every occurrence of a listed id in any group's
                // DataFilters loses its aggregation; GroupBy items are not touched.
                foreach (DataConfigItem notAggregatedField in filteGroup.DataFilters.Where(w => notAggregatedFields.Contains(w.Properties.Id)))
                {
                    notAggregatedField.Properties.LocalAggregationType = AggregationType.Unselected;
                }
			}
		}

		private static DataConfig DataConfigFieldToGroupFields(DataConfig dataConfig, List<int> fieldIds)
		{
		using var method =TraceEventsLog.StartMethod();

			// All edits below go to the clone, so the caller's DataConfig is not modified.
			DataConfig newDataConfig = ObjectCopier.Clone(dataConfig);

			foreach (DataFilterGroup filteGroup in newDataConfig.DataGroups!)
			{
				foreach (var fieldProperties in filteGroup.DataFilters.Where(w => fieldIds.Contains(w.Properties.Id)).Select(s => s.Properties))
				{
				    if (fieldProperties.LocalAggregationType != AggregationType.Unselected)
				    {
				        // Aggregated fields in the list become Value fields in the clone;
				        // unaggregated ones keep their category.
				        fieldProperties.FilterCategory = FilterCategory.Value;
				    }
				}
			}

			// The GroupBy! access below assumes a new DataFilterGroup starts with a non-null
			// GroupBy collection.
			newDataConfig.DataGroups!.Add(new DataFilterGroup());

			// Reads from the original config, so the GROUP BY copies keep their original
			// FilterCategory, not the Value category set on the clone above.
			IEnumerable<DataConfigItem> selectedfield = dataConfig.DataGroups!.SelectMany(s=>s.DataFilters).Where(w => fieldIds.Contains(w.Properties.Id)).ToList();

			foreach (DataConfigItem fieldToAdd in selectedfield)
			{
				newDataConfig.DataGroups!.Last().GroupBy!.Add(new DataConfigItem(fieldToAdd));
			}

			return newDataConfig;
		}

		/// <summary>
		/// Zwraca wszystkie fieldIds użytych w DataConfig
		/// </summary>
		private HashSet<int> FindAllFieldIdsUsedInDataConfig(DataConfig transformExpression)
        {
		using var method =TraceEventsLog.StartMethod();

			HashSet<int> fieldIds = new HashSet<int>();

            // Two passes, Filter first and then Value. An id is collected if any DataFilters item
            // with that id has either category. E.g. id 5 as Filter and id 7 only in another
            // category gives {5}. GroupBy items are not scanned.
            foreach (FilterCategory filterCategory in new []{FilterCategory.Filter, FilterCategory.Value})
            {
                foreach (DataConfigItem field in transformExpression.DataGroups!.SelectMany(x=>x.DataFilters))
                {
                    DataConfigItem? filteredField = transformExpression.DataGroups!
                        .SelectMany(w=>w.DataFilters)
                        .Where(w => w.Properties.FilterCategory == filterCategory)
                        .FirstOrDefault(w => w.Properties.Id == field.Properties.Id);

                    // The Contains check only avoids repeat adds; the HashSet would ignore
                    // duplicates anyway.
                    if (filteredField != null && !fieldIds.Contains(field.Properties.Id))
                    {
                        fieldIds.Add(field.Properties.Id);
                    }
                }
            }

            fieldIds.Promote();
            return fieldIds;
        }

		/// <summary>
		/// Filtry przeniesione z DataConfig potrzebne do poprawnego działania podzapytania CTE
		/// </summary>
		private static List<DataConfigItem> FiltersForCte(DataConfig transformExpression, List<int> fieldIds)
        {
		using var method =TraceEventsLog.StartMethod();

			// Merges all groups with Join before filtering by id; Aggregate without a seed throws
			// InvalidOperationException when DataGroups is empty, and a single group is used as
			// is.
			return transformExpression.DataGroups!.Aggregate((a, b) => a.Join(b))
                .DataFilters
                .Where(w => fieldIds.Contains(w.Properties.Id))
                .ToList();
        }

        /// <summary>
        /// Zmiana formula na uniwersalną, która zawsze tworzy taką samą aliasy do pól.
        /// Potrzebne, jeżeli bazujemy na 'DataConfig transformExpression'.
        /// Zmiana tylko w kluczu: "FormulaAlias"
        /// </summary>
        private static void ResetColumnAliasToOriginal(FormulaItem formulaItem)
        {
		using var method =TraceEventsLog.StartMethod();

			foreach (IBaseExpressionProperties expression in formulaItem.Template.SelectMany(s => s.Expressions))
            {
                // Only ColumnAlias is restored; FormulaAlias and the other expression settings
                // stay as they are.
                expression.ColumnAlias = expression.OriginalColumnAlias;
            }
        }
        /// <summary>
        /// Zmiana formula na uniwersalną, która zawsze tworzy taką samą aliasy do pól.
        /// Potrzebne, jeżeli bazujemy na 'DataConfig transformExpression'.
        /// Zmiana we wszystkich kluczach - szczegóły po wykonaniu funkcji jak: "RemoveDuplicateFields"
        /// </summary>
        private static void AggregationChangeToLocalAndResetColumnAliasToOriginal(FormulaItem formulaItem)
        {
		using var method =TraceEventsLog.StartMethod();
			
            foreach (IBaseExpressionProperties expression in formulaItem.Template.SelectMany(s => s.Expressions))
            {
                // Sets FormulaAlias first and then ColumnAlias, so afterwards both equal
                // OriginalColumnAlias for every expression in the template.
                expression.FormulaAlias = expression.OriginalColumnAlias;
            }

            ResetColumnAliasToOriginal(formulaItem);

            // Only GenericExpression and AggregateExpression instances are switched to Local
            // aggregation; other expression types keep their aggregation.
            foreach (GenericExpression? expression in formulaItem.Template.SelectMany(s => s.Expressions).OfType<GenericExpression>())
            {
                expression.AggregationType = AggregationType.Local;
            }

            foreach (AggregateExpression aggregateExpression in formulaItem.Template.SelectMany(s => s.Expressions).OfType<AggregateExpression>())
            {
                aggregateExpression.AggregationType = AggregationType.Local;
            }

        }

		private void UpdateFormulaItems(List<FormulaItem>? formulaItemList, DataConfig transformExpression)
		{
			using var method =TraceEventsLog.StartMethod();
			
			if (formulaItemList != null)
            {
                // Aliases are reset first so the sort below compares original aliases rather than
                // ones changed by earlier processing.
                formulaItemList.ForEach(ResetColumnAliasToOriginal);

                // Posortowanie całej listy
                formulaItemList.Sort((FormulaItem a, FormulaItem b) => String.Compare(a.Template.First().Expressions.First().ColumnAlias, b.Template.First().Expressions.First().ColumnAlias, StringComparison.Ordinal));
            }

            // Grouping properties are cleared on every filter and group-by item even when the
            // formula list is null; AddGroupByClauses may set them again later.
            transformExpression.DataGroups!.SelectMany(x => x.DataFilters).Iter(x => x.Properties.GroupingProperties = null!);
            transformExpression.DataGroups!.Where(x => x.GroupBy != null).SelectMany(x => x.GroupBy!).Iter(x => x.Properties.GroupingProperties = null!);
		}
    }
}
