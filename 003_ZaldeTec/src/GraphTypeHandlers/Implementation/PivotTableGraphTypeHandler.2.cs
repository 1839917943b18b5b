/*
 * Turns a flat query result into a pivot table of row elements, column elements and cells. Each
 * query row is a dictionary of category values and measure values, and a row that lacks the deeper
 * categories acts as a subtotal for the categories it does have. Initialize reads the row, column
 * and measure names and works out on which axis, and at which level, the measures sit.
 * GetResultAsync cleans the values, adds row and column keys through AddKeys and GenerateKey, and
 * narrows the data to visible or drilled keys. It then builds each axis with
 * GetElementHierarchies, FlattenElements and HandleMeasures, and finally maps every measure value
 * to a cell keyed by row key and column key. Shortened keys are cached in _keys, which GetRawKey
 * reads backwards, so Initialize must run before any key is generated.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Infrastructure.Helpers.Collections;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Models;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.SerializationTypes.GraphResults.Concrete;
using ZaldeTec.ViewModels.Dashboard.Item;
using System.Collections.Immutable;
using System.Text.Json;

namespace ZaldeTec.GraphTypeHandlers.Implementation
{
	/// <summary>
	/// Fields set by Initialize, namely the names, the measure axis, the measure level and the
	/// category with the measure, are read by almost every method here, and _keys collects keys
	/// across all calls on the instance.
	/// </summary>
	public sealed class PivotTableGraphTypeHandler : BaseTableGraphTypeHandler
	{
		#region ids and keys

		private const string SOME_ID = "b035d6f1";
		private const string SYSTEM_KEY = "system_key";

		/// <summary>
		/// Pseudo-category used when the measures sit above every category, at measure level 0. It
		/// appears both as a chain key and as the value of _categoryWithMeasure.
		/// </summary>
		public const string ROOT = "<root>__" + SOME_ID;
		/// <summary>
		/// HandleNullOrEmptyValue puts these in place of null and empty category values in element
		/// chains, so those values can serve as dictionary keys and as key text.
		/// </summary>
		public const string NULL = "<null>__" + SOME_ID;
		public const string EMPTY = "<empty>__" + SOME_ID;
		/// <summary>
		/// Prefixes of the key fields that AddKeys adds to every query row. On the axis that holds
		/// the measures, a " &lt;measure&gt;" suffix follows the prefix, which is why lookups match
		/// these with StartsWith rather than equality.
		/// </summary>
		public const string COLUMN_KEY = "column_key__" + SOME_ID;
		public const string ROW_KEY = "row_key__" + SOME_ID;
		/// <summary>
		/// Temporary field on total rows. It holds the value used to sort rows by one specific
		/// column key, and it is removed again once the row elements are built.
		/// </summary>
		public const string SORTING_COLUMN_VALUE = "sorting_column_value__" + SOME_ID;

		/// <summary>
		/// Keys of grand-total elements, meaning an empty chain on an axis that has categories; the
		/// NO_ variants are for an axis with no categories. GenerateRawKey returns these as they
		/// are, with no shortening, and may add a measure suffix.
		/// </summary>
		public const string SUMMARY_COLUMN_SYSTEM_KEY = "summary_column_" + SYSTEM_KEY;
		public const string SUMMARY_ROW_SYSTEM_KEY = "summary_row_" + SYSTEM_KEY;
		public const string NO_COLUMNS_SYSTEM_KEY = "no_columns_" + SYSTEM_KEY;
		public const string NO_ROWS_SYSTEM_KEY = "no_rows_" + SYSTEM_KEY;
		/// <summary>
		/// Name of the single element placed on an axis that has neither categories nor measures.
		/// </summary>
		public const string NO_LABEL_VALUES = "no_label_values__" + SOME_ID;

		#endregion

		/// <summary>
		/// Number of categories above the measures on their axis. A value of 0 means the measures
		/// are the top level (ROOT), and Initialize caps the value at the category count.
		/// </summary>
		private int _measuresLevel;
		private ElementType _typeOfElementWithMeasure;

		private bool MeasuresInRows => _typeOfElementWithMeasure == ElementType.row;
		private bool MeasuresInColumns => _typeOfElementWithMeasure == ElementType.column;

		/// <summary>
		/// Category titles ordered from outermost to innermost, so an index here equals a nesting
		/// level; AddKeys and GetElementHierarchies rely on that order.
		/// </summary>
		private ImmutableArray<string> _rowsNames;
		private ImmutableArray<string> _columnsNames;
		/// <summary>
		/// For hash-code titles this holds OriginalFormula instead of Title. It is the field name
		/// of the measure's value in query rows, which GetData reads as entry[measure].
		/// </summary>
		private ImmutableArray<string> _measures;

		/// <summary>
		/// Maps each raw key to its shortened key. Within an instance, equal raw keys always get
		/// the cached short key, and GetRawKey searches the values to go back from short to raw.
		/// </summary>
		private readonly Dictionary<string, string> _keys = [];
		/// <summary>
		/// Title of the category directly above the measures, or ROOT at level 0. GenerateKey falls
		/// back to it when no category is given.
		/// </summary>
		private string _categoryWithMeasure = string.Empty;

		public override ZaldeTec.Models.Enums.GraphType GraphType => ZaldeTec.Models.Enums.GraphType.pivot_table;

		public override int? QueryLimit => null;

		public override IBaseGraphData GetEmptyGraphData() => new PivotTableResult();

		/// <summary>
		/// Initialize runs after the base constructor, so the names and the measure placement are
		/// read from the configs as they stand once the base has set them up.
		/// </summary>
		public PivotTableGraphTypeHandler(ZaldeTecDatabaseContext db, Dictionary<string, DataConfig> dataConfigs, DataConfigAdditional dataConfigAdditional, DashboardItemViewOptionsViewModel viewOptions, QueryResult queryResult, bool exportMode)
			: base(db, dataConfigs, dataConfigAdditional, viewOptions, queryResult, exportMode)
		{
			Initialize();
		}

		/// <summary>
		/// Leaves the names and the measure placement unset; any method that reads them needs
		/// Initialize to have run first.
		/// </summary>
		public PivotTableGraphTypeHandler()
		{
			
		}

		/// <summary>
		/// Outside export mode, the column and row configs are trimmed to the current drill depth
		/// before Initialize reads the names again. Because of that order, everything later sees
		/// only the categories kept by the trim.
		/// </summary>
		protected override void PrepareDataConfigs(bool exportMode)
		{
			base.PrepareDataConfigs(exportMode);
			if (!exportMode)
			{
				RemoveExtraElements("columns");
				RemoveExtraElements("rows");
			}
			Initialize();
		}

		/// <summary>
		/// Example: rows [Region, City] with measures in rows. MeasuresPosition.Index 1 gives level
		/// 1 and category Region. Index -1, or any index above 2, gives level 2 and category City.
		/// Index 0 gives level 0 and ROOT.
		/// </summary>
		private void Initialize()
		{
			_rowsNames = DataConfigs["rows"].Data.Select(i => i.Properties.Title).ToImmutableArray();
			_columnsNames = DataConfigs["columns"].Data.Select(i => i.Properties.Title).ToImmutableArray();
			_measures = DataConfigs["values"].Data.Select(i => i.Properties.IsHashCodeTitle ? i.Properties.OriginalFormula : i.Properties.Title).ToImmutableArray();

			var measuresPosition = DataConfigAdditional.PivotTable.MeasuresPosition;
			var categories = measuresPosition.MeasuresInRows ? _rowsNames : _columnsNames;
			// An index of -1, or one past the category count, falls back to the count, which puts
			// the measures below the deepest category.
			_measuresLevel = measuresPosition.Index != -1 && measuresPosition.Index <= categories.Length ? measuresPosition.Index : categories.Length;
			_typeOfElementWithMeasure = measuresPosition.MeasuresInRows ? ElementType.row : ElementType.column;
			// When the level is above zero it is at most Length, so the index level - 1 is always
			// in range.
			_categoryWithMeasure = _measuresLevel == 0 ? ROOT : categories[_measuresLevel - 1];
		}

		private readonly record struct DefaultSortItems
		(
			List<DataConfigItem> dimensionItems
		);

		/// <summary>
		/// Replaces DataSort with ascending categorical sorts on the first row category and the
		/// first column category. An axis that is missing or empty adds nothing, so the list can
		/// hold zero, one or two items.
		/// </summary>
		protected override void GetDefaultSorting()
		{
			var sortItems = new DefaultSortItems
			(
				[]
			);
			// The enum names plus "s" give the dictionary keys "rows" and "columns".
			var dataConfig = DataConfigs.TryGetValue(RowOrColumnType.row.ToString() + 's', out var value) ? value : null;
			var dataConfig1 = DataConfigs.TryGetValue(RowOrColumnType.column.ToString() + 's', out var value1) ? value1 : null;

			AddDefaultSortItem(dataConfig, true, ref sortItems);
			AddDefaultSortItem(dataConfig1, false, ref sortItems);
			DataConfigAdditional.DataSort = sortItems.dimensionItems;
		}

		/// <summary>
		/// Only the first category of the axis is used; ApplyFor records which axis the item sorts.
		/// </summary>
		private static void AddDefaultSortItem(DataConfig? dataConfig, bool isRow, ref DefaultSortItems sortItems)
		{
			if (dataConfig != null && dataConfig.Data.Count > 0)
			{
				DataConfigItem dataConfigItem1 = dataConfig.Data[0];
				DataConfigItem dataConfigItem = dataConfigItem1;
				sortItems.dimensionItems.Add(new DataConfigItem(ConfigValueType.field, new DataConfigItemProperties
				{
					Id = dataConfigItem.Properties.Id,
					Title = dataConfigItem.Properties.Title,
					SortType = ConfigSortType.asc,
					Type = ConfigValueType.categorical,
					ApplyFor = !isRow ? RowOrColumnType.column : RowOrColumnType.row
				}));
			}
		}

		/// <summary>
		/// Keeps n + 1 categories, where n is the current maximum drill level for the axis.
		/// Example: with 4 column categories and a Columns drill level of 1, the first 2 are kept.
		/// Nothing is trimmed when autodrill is "all" or covers this axis.
		/// </summary>
		private void RemoveExtraElements(string dataType)
		{
			var maxDrillLevel = DataConfigAdditional.PivotTable.DrillState?.CurrentMaxDrillLevel;
			int n;
			AutoDrillType autoDrillType;
			if (dataType == "columns")
			{
				n = maxDrillLevel?.Columns ?? 0;
				autoDrillType = AutoDrillType.columns;
			}
			else
			{
				n = maxDrillLevel?.Rows ?? 0;
				autoDrillType = AutoDrillType.rows;
				var measuresPosition = DataConfigAdditional.PivotTable.MeasuresPosition;
				if (measuresPosition.MeasuresInRows)
				{
					var count = DataConfigs["rows"].Data.Count;
					var rowsLength = measuresPosition.Index != -1 && measuresPosition.Index <= count
						? measuresPosition.Index
						: count;

					// With measures in rows, the row depth never drops below the measure level.
					// Example: measure level 2 and drill level 0 give n = 2, so 3 row categories
					// are kept and the category holding the measures stays.
					n = Math.Max(n, rowsLength);
				}
			}
			if (ViewOptions.Autodrill != AutoDrillType.all && ViewOptions.Autodrill != autoDrillType && DataConfigs.TryGetValue(dataType, out var value))
			{
				var data = value.Data;
				int? count = data?.Count;
				int num = n + 1;
				// The list is trimmed only when it is longer than n + 1; a missing Data list is
				// left alone.
				if (count.GetValueOrDefault() > num & count.HasValue)
				{
					value.Data = data.Take(n + 1).ToList();
				}
			}
		}

		public override async Task<BaseGraphResult> GetResultAsync()
		{
			var result = new BaseGraphResult
			{
				QueryStrings = [QueryString]
			};

			var drill = ViewOptions.Drill;
			// With neither autodrill nor a drill, the result carries only the query string and no
			// pivot data.
			if (ViewOptions.Autodrill == null && drill == null)
				return result;

			var subtotalsPlacement = ViewOptions.Subtotals.SubtotalColumnsPlacement;
			var queryResult = GetQueryResultRepresentation();

			// With one query row or none, the result also carries no pivot data.
			if (queryResult.Count <= 1)
				return result;

			// Every query row must carry every row and column category field, because the indexer
			// below reads each of them. A null or empty value removes the field, so later code can
			// measure a row's depth with ContainsKey.
			foreach (var entry in queryResult)
			{
				foreach(var category in _rowsNames.Concat(_columnsNames))
				{
					switch(entry[category].Value)
					{
						case null or "":
							entry.Remove(category);
						break;
						// A value equal to the first marker string becomes a real null, and one
						// equal to the second becomes an empty string; either way the field stays
						// present.
						case "NULL__d3fc09ce":
							entry[category].Value = null;
						break;
						case "EMPTY__d3fc09ce":
							entry[category].Value = string.Empty;
						break;
					}
				}
				// Removing this field keeps it out of the field counts that GetElementHierarchies
				// and GetDataForExport compare.
				entry.Remove("dummy_field__6c7e9265");
			}
			// Must run before the visibility steps, because they read the ROW_KEY and COLUMN_KEY
			// fields that AddKeys adds.
			AddKeys(queryResult);

			// A null set means the axis is not filtered by visibility.
			var visibleRowKeys = GetVisibleRowKeys(queryResult);
			var visibleColumnKeys = GetVisibleColumnKeys(queryResult);

			var filteredData = GetFilteredData(queryResult, visibleColumnKeys, visibleRowKeys);

			// Prefers a query field ending in "__sorting_cols"; otherwise uses the title of the
			// column sort item. SingleOrDefault throws if more than one field or item matches.
			var colSortingFieldName = queryResult.First().Keys.SingleOrDefault(k => k.EndsWith("__sorting_cols"))
				?? DataConfigAdditional.DataSort?.SingleOrDefault(item => item.Properties.ApplyFor == RowOrColumnType.column)?.Properties.Title;
			var rowSortingFieldTitle = DataConfigAdditional.DataSort?.SingleOrDefault(item => item.Properties.ApplyFor == RowOrColumnType.row && item.Properties.Key == null)?.Properties.Title;
			// Looks for the query field "<title>__sorting_rows" of the row sort item and falls
			// back to the bare title.
			var rowSortingFieldName = rowSortingFieldTitle != null ? queryResult.First().Keys.SingleOrDefault(k => k.EndsWith("__sorting_rows") && k.Split("__sorting_rows")[0] == rowSortingFieldTitle) : null;
			rowSortingFieldName ??= rowSortingFieldTitle;

			var columns = new List<PivotTableElement>();
			var rows = new List<PivotTableElement>();
			var columnsKeysHierarchies = new Dictionary<string, Dictionary<int, string>>();
			var totalColumns = new List<Dictionary<string, GraphResultValue>>();
			var totalRows = new List<Dictionary<string, GraphResultValue>>();
			// A row that has only column categories feeds the column headers, and one that has
			// only row categories feeds the row headers. Rows with both kinds, or with neither,
			// are cells only and are not sorted into either list.
			foreach (var rowOrColumn in filteredData)
			{
				var isColumn = rowOrColumn.Keys.Any(_columnsNames.Contains);
				var isRow = rowOrColumn.Keys.Any(_rowsNames.Contains);
				if (isColumn && !isRow)
					totalColumns.Add(rowOrColumn);
				else if (isRow && !isColumn)
					totalRows.Add(rowOrColumn);
			}

			// Types are keyed by query column alias; they are used for parsing during sorting and
			// are trimmed before they are returned.
			var dataTypes = await GetOriginalFieldDataTypesAsync();

			// With no column categories, the column axis gets one element per measure if the
			// measures are on it, and otherwise a single NO_LABEL_VALUES element.
			if (_columnsNames.Length > 0)
			{
				columns = GetElements(totalColumns, visibleColumnKeys, _columnsNames, colSortingFieldName, ElementType.column, dataTypes);
				// Hierarchies are taken before subtotals are moved, because
				// GetColumnsKeysHierarchies needs parent-before-child order.
				columnsKeysHierarchies = GetColumnsKeysHierarchies(columns);
				if (subtotalsPlacement == SubtotalsPlacement.right)
					MoveSubtotalsToTheRight(ref columns);
			}
			else if (MeasuresInColumns)
			{
				foreach (var measure in _measures)
				{
					var pivotTableElement = new PivotTableElement
					{
						Name = measure,
						FieldKey = measure,
						Measure = measure,
						Type = ElementType.column
					};
					UpdateElementKey(pivotTableElement);
					columns.Add(pivotTableElement);
				}
			}
			else
			{
				var pivotTableElement = new PivotTableElement { Name = NO_LABEL_VALUES, Type = ElementType.column };
				UpdateElementKey(pivotTableElement);
				columns.Add(pivotTableElement);
			}

			// A DataSort item with a Key sorts the rows by one column's values; Single-style
			// matching throws if there are several. Each total row then gets that column's value,
			// or null when no match exists, as SORTING_COLUMN_VALUE.
			var itemWithSortingKey = DataConfigAdditional.DataSort?.SingleOrDefault(item => item.Properties.Key != null);
			if (itemWithSortingKey != null)
			{
				var filteredTotalRows = filteredData.Where(e => e.Keys.Any(k => k.StartsWith(COLUMN_KEY) && e[k].Value == itemWithSortingKey.Properties.Key)).ToList();
				var title = GetSortItemTitle(itemWithSortingKey);
				if (filteredTotalRows.Count > 0)
				{
					foreach (var totalRow in totalRows)
					{
						// Rows are matched on the plain ROW_KEY field.
						var correctRow = filteredTotalRows.SingleOrDefault(e => e[ROW_KEY].Value == totalRow[ROW_KEY].Value);
						if (correctRow != null)
							totalRow.Add(SORTING_COLUMN_VALUE, new GraphResultValue { Value = correctRow[title].Value });
						else
							totalRow.Add(SORTING_COLUMN_VALUE, new GraphResultValue { Value = null });
					}
				}
			}

			if (_rowsNames.Length > 0)
			{
				rows = GetElements(totalRows, visibleRowKeys, _rowsNames, rowSortingFieldName, ElementType.row, dataTypes, sortByKey: itemWithSortingKey);
				// queryResult, filteredData and totalRows share the same dictionaries, so this
				// removal also takes the temporary field off the total rows before export.
				queryResult.ForEach(e => e.Remove(SORTING_COLUMN_VALUE));
			}
			else if (MeasuresInRows)
			{
				foreach (var measure in _measures)
				{
					var pivotTableElement = new PivotTableElement
					{
						Name = measure,
						FieldKey = measure,
						Measure = measure,
						Type = ElementType.row
					};
					UpdateElementKey(pivotTableElement);
					rows.Add(pivotTableElement);
				}
			}
			else
			{
				var pivotTableElement = new PivotTableElement { Name = NO_LABEL_VALUES, Type = ElementType.row };
				UpdateElementKey(pivotTableElement);
				rows.Add(pivotTableElement);
			}

			var data = GetData(filteredData, subtotalsPlacement != SubtotalsPlacement.disabled);

			// A column drill by top-level name is already narrowed in GetVisibleColumnKeys, so
			// only other column drills are filtered here.
			if (drill?.ElementType == ElementType.row)
				rows = GetDrillResult(rows, _rowsNames, drill);
			if (drill?.ElementType == ElementType.column && drill.Target.TopLevelColumnName == null)
				columns = GetDrillResult(columns, _columnsNames, drill);

			// columnsInFinalResult keeps every column that passes, including headers. columnsKeys
			// lists, in display order, only the columns that ShouldIncludeColumn accepts as cells.
			var columnsInFinalResult = new Dictionary<string, PivotTableElement>();
			var columnsKeys = new List<string>();

			foreach (var column in columns)
			{
				string key = column.Key;
				// During a top-level column drill, grand-total columns are dropped.
				if (drill?.Target.TopLevelColumnName == null || !key.StartsWith(SUMMARY_COLUMN_SYSTEM_KEY))
				{
					columnsInFinalResult.Add(key, column);
					if (ShouldIncludeColumn(column, subtotalsPlacement))
						columnsKeys.Add(key);
				}
			}

			// Hierarchies of columns that did not reach the final result are removed, so both
			// dictionaries hold the same column keys.
			foreach (var keyHierarchy in columnsKeysHierarchies.Keys)
			{
				if (!columnsInFinalResult.ContainsKey(keyHierarchy))
					columnsKeysHierarchies.Remove(keyHierarchy);
			}

			var rowsInFinalResult = new Dictionary<string, PivotTableElement>();
			var rowsKeys = new List<string>();
			var data1 = new Dictionary<string, Dictionary<string, GraphResultValue>>();

			foreach (var row in rows)
			{
				string key = row.Key;
				// With measures in rows at ROOT, grand-total rows are dropped, because GetData
				// copies their values onto the root measure rows.
				if (!MeasuresInRows || _categoryWithMeasure != ROOT || !key.StartsWith(SUMMARY_ROW_SYSTEM_KEY))
				{
					rowsKeys.Add(key);
					rowsInFinalResult.Add(key, row);
				}
			}

			// A cell is kept only if its column key and its row key are listed, except that an
			// empty list lets everything through. For a repeated key pair, the later cell
			// overwrites the earlier one.
			HashSet<string> set = columnsKeys.ToHashSet();
			HashSet<string> set1 = rowsKeys.ToHashSet();
			foreach (var dataElement in data)
			{
				if (columnsKeys.Any() && !set.Contains(dataElement.ColumnKey))
					continue;
				if (!rowsKeys.Any() || set1.Contains(dataElement.RowKey))
				{
					if (!data1.ContainsKey(dataElement.RowKey))
						data1[dataElement.RowKey] = [];
					data1[dataElement.RowKey][dataElement.ColumnKey] = dataElement.Value;
				}
			}

			var dataForExport = ExportMode ? GetDataForExport(queryResult, colSortingFieldName) : null;

			// Types are trimmed to the categories, the measures and the column sort field, if
			// there is one.
			dataTypes = dataTypes
				.Where(kvp => !string.IsNullOrEmpty(colSortingFieldName)
					? kvp.Key == colSortingFieldName || _rowsNames.Concat(_columnsNames).Concat(_measures).Contains(kvp.Key)
					: _rowsNames.Concat(_columnsNames).Concat(_measures).Contains(kvp.Key)
				).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

			if (!string.IsNullOrEmpty(colSortingFieldName) && dataForExport != null)
			{
				// Single requires exactly one column sort item whose title matches the sort field
				// name before the "__sorting_cols" part.
				var sortingFieldType = DataConfigAdditional.DataSort
					.Single(item => item.Properties.Title == colSortingFieldName.Split("__sorting_cols")[0] && item.Properties.ApplyFor == RowOrColumnType.column).Properties.SortType;
				var sortingFieldNameType = dataTypes[colSortingFieldName];
				if (sortingFieldType == ConfigSortType.asc)
				{
					dataForExport = dataForExport.OrderBy(x => x[colSortingFieldName].Value is string value
						? Parser.Parse(value, sortingFieldNameType)
						: null).ToList();
				}
				else if (sortingFieldType == ConfigSortType.desc)
				{
					dataForExport = dataForExport.OrderByDescending(x => x[colSortingFieldName].Value is string value
						? Parser.Parse(value, sortingFieldNameType)
						: null).ToList();
				}
			}

			var pivotTableResult = new PivotTableResult
			{
				Columns = columnsInFinalResult,
				ColumnsKeys = columnsKeys,
				ColumnsKeysHierarchies = columnsKeysHierarchies,
				Rows = rowsInFinalResult,
				RowsKeys = rowsKeys,
				Data = data1,
				DataTypes = dataTypes,
				DataForExport = dataForExport
			};
			result.Data = pivotTableResult;
			return result;
		}

		/// <summary>
		/// Decides whether a column becomes a cell column. With subtotals disabled, parents are
		/// dropped. With measures in columns, a column is also dropped when it sits above the
		/// measure category, or when it reaches that category but carries no measure. Example:
		/// columns [Year, Quarter] with the measure at Year: {Year:2020} with no measure is a
		/// header, while {Year:2020, Quarter:Q1} with the measure Sales is a cell column.
		/// </summary>
		private bool ShouldIncludeColumn(PivotTableElement column, SubtotalsPlacement subtotalsPlacement)
		{
			if (column == null)
				throw new ArgumentNullException(nameof(column));
			var categoryWithMeasure = column.CategoryWithMeasure ?? _categoryWithMeasure;
			if (subtotalsPlacement == SubtotalsPlacement.disabled && HasChildren(column))
				return false;
			if ((_typeOfElementWithMeasure == ElementType.column && _measuresLevel > 0 && column.ElementsChain.Count > 0 && !column.ElementsChain.ContainsKey(categoryWithMeasure))
				|| (column.ElementsChain.ContainsKey(categoryWithMeasure) && column.Measure == null))
				return false;
			return true;
		}

		/// <summary>
		/// A subtotal counts as having children only while its level is below the category count of
		/// its axis.
		/// </summary>
		private bool HasChildren(PivotTableElement element)
		{
			if (element == null)
				throw new ArgumentNullException(nameof(element));
			return element.IsSubtotal && element.Level < GetMaxLevelForType(element.Type);
		}

		private int GetMaxLevelForType(ElementType elementType)
		{
			return elementType == ElementType.column ? _columnsNames.Length : _rowsNames.Length;
		}

		/// <summary>
		/// Same title rule as _measures, so the result matches the measure field names in query
		/// rows and in the data types.
		/// </summary>
		private static string GetSortItemTitle(DataConfigItem itemWithSortingKey)
		{
			return itemWithSortingKey.Properties.IsHashCodeTitle
				? itemWithSortingKey.Properties.OriginalFormula
				: itemWithSortingKey.Properties.Title;
		}

		/// <summary>
		/// For each query field alias, uses the type of the linked data-set field when the alias
		/// links to one, and otherwise the type reported with the query data.
		/// </summary>
		private async Task<Dictionary<string, DataSetFieldDataType>> GetOriginalFieldDataTypesAsync()
		{
			Dictionary<string, DataSetFieldDataType> dataTypes = [];

			var fieldIds = DataConfigs.GetAllFieldIds(DataConfigAdditional);
			var dataSetFields = await DatabaseContext.DataSetFields.Where(f => fieldIds.Contains(f.Id)).ToArrayAsync();
			var fieldsDataSetFieldLinkage = DataConfigs.GetDataSetFieldsLinkedByUniqueAlias(dataSetFields);
			foreach (var fieldValues in QueryResult.QueryData.FieldData)
			{
				dataTypes[fieldValues.ColumnAlias] = fieldsDataSetFieldLinkage.TryGetValue(fieldValues.ColumnAlias, out var dataSetField)
					? dataSetField.DataType : fieldValues.DataType;
			}
			return dataTypes;
		}

		/// <summary>
		/// Linear search through the cached values. A key that was never shortened, such as a
		/// summary key, comes back unchanged.
		/// </summary>
		private string GetRawKey(string encryptedKey)
		{
			return _keys.FirstOrDefault(x => string.Equals(x.Value, encryptedKey, StringComparison.Ordinal)).Key ?? encryptedKey;
		}

		/// <summary>
		/// Reorders columns so that each parent subtotal follows its children and grand totals come
		/// last, while keeping the original order among siblings. It does this through stable sort
		/// keys built from each column's position in a list of category values.
		/// </summary>
		private void MoveSubtotalsToTheRight(ref List<PivotTableElement> columns)
		{
			// One Element per category value of each column, holding the column's raw key, in the
			// current column order; the measures follow. Positions in this list carry the original
			// order.
			var values = new List<Element>();
			foreach (var column in columns)
			{
				foreach (var columnName in _columnsNames)
				{
					if (column.ElementsChain.TryGetValue(columnName, out string? value))
						values.Add(new Element(GetRawKey(column.Key), value));
				}
			}
			values.AddRange(_measures.Select(x => new Element(x)));

			// OrderBy is stable, so grand-total columns move to the end and all other columns keep
			// their relative order.
			var orderedColumns = columns.OrderBy(c => c.Key.StartsWith(SUMMARY_COLUMN_SYSTEM_KEY) ? 1 : 0);

			if (MeasuresInColumns && _measuresLevel == 0)
			{
				// The cast to uint turns a missing index, -1, into uint.MaxValue, which sorts
				// unmatched columns after matched ones.
				orderedColumns = orderedColumns.ThenBy(c => (uint)values.IndexOf(c.Measure != null
					? new Element(c.Measure)
					: Element.Empty));
			}

			foreach (var name in _columnsNames)
			{
				// For a column that has this category, finds the first value entry whose raw key
				// is a prefix of the column's raw key. For a column that lacks it, Element.Empty
				// is normally absent, so it sorts last. Example: {Year:2020} has no Quarter, so
				// after the Quarter pass it follows {Year:2020, Quarter:Q1}.
				orderedColumns = orderedColumns.ThenBy(c => (uint)values.FindIndex(e => c.ElementsChain.TryGetValue(name, out string? columnName)
					? GetRawKey(c.Key).StartsWith(GetRawKey(e.Key)) && e.Value == columnName
					: e.Equals(Element.Empty)));
				if (MeasuresInColumns && _measuresLevel == _columnsNames.IndexOf(name) + 1) // First level after the measures level
				{
					orderedColumns = orderedColumns.ThenBy(c => (uint)values.IndexOf(c.Measure != null
						? new Element(c.Measure)
						: Element.Empty));
				}
			}

			columns = orderedColumns.ToList();
		}

		/// <summary>
		/// Keeps the elements under the drill target: their chain must include the target chain,
		/// and the measure must match if the target names one. The target element itself is
		/// dropped, except for a measure column when the drill depth equals a non-zero measure
		/// level.
		/// </summary>
		private List<PivotTableElement> GetDrillResult(IReadOnlyList<PivotTableElement> elements, IReadOnlyList<string> categories, DrillOptionsViewModel drill)
		{
			Dictionary<string, string?> dictionary = [];
			// Assumes the target chain is no longer than categories; each value is mapped to its
			// null or empty marker, just as in the element chains.
			for (int i = 0; i < drill.Target.ElementsChain.Count; i++)
				dictionary[categories[i]] = HandleNullOrEmptyValue(drill.Target.ElementsChain[i]);
			string elementKey = PivotTableHelper.ConvertToString(dictionary, categories);

			var list = new List<PivotTableElement>();

			foreach (var element in elements)
			{
				// With an empty target chain, the ROOT-only measure elements are skipped.
				if (drill.Target.ElementsChain.Any() || element.ElementsChain.Count != 1 || element.ElementsChain.Single().Key != ROOT)
				{
					var key = PivotTableHelper.ConvertToString(element.ElementsChain, categories);
					if (PivotTableHelper.Includes(element.ElementsChain, dictionary, categories))
					{
						if (drill.Target.Measure == null || drill.Target.Measure == element.Measure)
						{
							if (key != elementKey || (drill.ElementType == ElementType.column && element.Measure != null && _measuresLevel == drill.Target.ElementsChain.Count && _measuresLevel > 0))
								list.Add(element);
						}
					}
				}
			}
			return list;
		}

		/// <summary>
		/// Adds key fields to each row. Chains stop at the first missing category, so a subtotal
		/// row with only Region gets the chain {Region}. Example with measures [Sales, Qty] in
		/// columns: a row gets ROW_KEY, "COLUMN_KEY &lt;Sales&gt;" and "COLUMN_KEY &lt;Qty&gt;".
		/// Add throws on existing keys, so this must run only once per row set.
		/// </summary>
		public void AddKeys(IReadOnlyList<Dictionary<string, GraphResultValue>> data)
		{
			foreach (var entry in data)
			{
				var columnsChain = new Dictionary<string, string?>();
				var rowsChain = new Dictionary<string, string?>();
				foreach (var columnName in _columnsNames)
				{
					if (!entry.TryGetValue(columnName, out var value))
						break;
					columnsChain.Add(columnName, HandleNullOrEmptyValue(value.Value));
				}
				foreach (var rowName in _rowsNames)
				{
					if (!entry.TryGetValue(rowName, out var value))
						break;
					rowsChain.Add(rowName, HandleNullOrEmptyValue(value.Value));
				}

				if (MeasuresInColumns)
				{
					var rowKey = GenerateKey(rowsChain, null, ElementType.row);
					entry.Add(ROW_KEY, new GraphResultValue { Value = rowKey });

					foreach (var measure in _measures)
					{
						var columnKey = GenerateKey(columnsChain, measure, ElementType.column);
						entry.Add(COLUMN_KEY + GetSuffixFromMeasure(measure), new GraphResultValue { Value = columnKey });
					}
				}
				else
				{
					var columnKey = GenerateKey(columnsChain, null, ElementType.column);
					entry.Add(COLUMN_KEY, new GraphResultValue { Value = columnKey });

					foreach (var measure in _measures)
					{
						var rowKey = GenerateKey(rowsChain, measure, ElementType.row);
						entry.Add(ROW_KEY + GetSuffixFromMeasure(measure), new GraphResultValue { Value = rowKey });
					}
				}
			}
		}

		/// <summary>
		/// For each axis, the visible keys are used when the set is given. Otherwise a drill on
		/// that axis supplies its drill keys plus the summary keys. An empty set applies no filter,
		/// and a row passes when any of its key fields for the axis is in the set.
		/// </summary>
		private List<Dictionary<string, GraphResultValue>> GetFilteredData(
			List<Dictionary<string, GraphResultValue>> data,
			HashSet<string>? visibleColumnKeys, HashSet<string>? visibleRowKeys)
		{
			var columnKeys = new HashSet<string>();
			var rowKeys = new HashSet<string>();

			var drill = ViewOptions.Drill;

			if (visibleColumnKeys != null)
			{
				columnKeys.UnionWith(visibleColumnKeys);
			}
			else if (drill?.ElementType == ElementType.column)
			{
				var drillKeys = GetDrillKeys(data, drill);
				columnKeys.UnionWith(drillKeys);
				// Summary keys carry a measure suffix only on the axis that holds the measures,
				// which matches GenerateRawKey.
				if (_typeOfElementWithMeasure == drill.ElementType)
					foreach (var measure in _measures)
						columnKeys.Add(SUMMARY_COLUMN_SYSTEM_KEY + GetSuffixFromMeasure(measure));
				else
					columnKeys.Add(SUMMARY_COLUMN_SYSTEM_KEY);
			}

			if (visibleRowKeys != null)
			{
				rowKeys.UnionWith(visibleRowKeys);
			}
			else if (drill?.ElementType == ElementType.row)
			{
				var drillKeys = GetDrillKeys(data, drill);
				rowKeys.UnionWith(drillKeys);
				if (_typeOfElementWithMeasure == drill.ElementType)
					foreach (var measure in _measures)
						rowKeys.Add(SUMMARY_ROW_SYSTEM_KEY + GetSuffixFromMeasure(measure));
				else
					rowKeys.Add(SUMMARY_ROW_SYSTEM_KEY);
			}

			var filteredData = data.AsEnumerable();

			if (columnKeys.Count > 0)
			{
				filteredData = filteredData.Where(e => e.Keys.Any(k => k.StartsWith(COLUMN_KEY) && columnKeys.Contains(e[k].Value)));
			}
			if (rowKeys.Count > 0)
			{
				filteredData = filteredData.Where(e => e.Keys.Any(k => k.StartsWith(ROW_KEY) && rowKeys.Contains(e[k].Value)));
			}

			// The Where chain is lazy; it is materialized here so callers get a stable list.
			return [.. filteredData];
		}

		/// <summary>
		/// A top-level column drill takes precedence. Otherwise, when there are column categories
		/// and no column autodrill or drill, keys are built from the value lists in
		/// DrillState.VisibleColumns, and in all other cases the result is null.
		/// </summary>
		private HashSet<string> GetVisibleColumnKeys(List<Dictionary<string, GraphResultValue>> data)
		{
			HashSet<string>? visibleColumnKeys = null;
			var topLevelColumnName = ViewOptions.Drill?.Target.TopLevelColumnName;

			if (topLevelColumnName != null)
			{
				return GetAllVisibleElementsKeys(data, [], ElementType.column, topLevelColumnName);
			}

			var useVisibleColumns = _columnsNames.Length > 0 &&
				ViewOptions.Autodrill != AutoDrillType.columns && ViewOptions.Autodrill != AutoDrillType.all &&
				ViewOptions.Drill?.ElementType != ElementType.column;
			if (useVisibleColumns)
			{
				visibleColumnKeys = [];

				// Serializing each value list removes lists with equal contents.
				var visibleColumns = DataConfigAdditional.PivotTable?.DrillState?.VisibleColumns
					?.DistinctBy(c => JsonSerializer.Serialize(c))
					.ToList();

				visibleColumns ??= [];
				foreach (var visibleColumn in visibleColumns)
				{
					string? measure = null;
					int? measureIndex = null;
					if (MeasuresInColumns)
					{
						foreach (var m in _measures)
						{
							// The first measure name found is taken out of the value list, so the
							// remaining indexes line up with _columnsNames.
							if (visibleColumn.Contains(m))
							{
								measure = m;
								measureIndex = visibleColumn.IndexOf(m);
								visibleColumn.Remove(m);
								break;
							}
						}
					}

					Dictionary<string, string?> dictionary = [];
					for (int i = 0; i < visibleColumn.Count; i++)
						dictionary[_columnsNames[i]] = HandleNullOrEmptyValue(visibleColumn[i]);

					// A measure found after some category values also yields a key in which the
					// measure attaches to the category just before it. Example:
					// ["2020","Sales","Q1"] gives Sales at index 1, the values ["2020","Q1"] and
					// the category _columnsNames[0].
					if (measureIndex is > 0)
						visibleColumnKeys.Add(GenerateKey(dictionary, measure, ElementType.column, categoryWithMeasure: _columnsNames[measureIndex.Value - 1]));

					visibleColumnKeys.Add(GenerateKey(dictionary, measure, ElementType.column));
				}

				visibleColumnKeys = GetAllVisibleElementsKeys(data, visibleColumnKeys, ElementType.column);
			}
			return visibleColumnKeys;
		}

		/// <summary>
		/// Starts from the saved visible row keys. When measures in rows sit below ROOT, it adds
		/// the per-measure row keys of every row ending exactly at the measure category, so those
		/// measure rows stay visible, and then expands the set with GetAllVisibleElementsKeys.
		/// </summary>
		private HashSet<string>? GetVisibleRowKeys(List<Dictionary<string, GraphResultValue>> data)
		{
			HashSet<string>? visibleRowKeys = null;
			var useVisibleRows = _rowsNames.Length > 0 &&
				ViewOptions.Autodrill != AutoDrillType.rows && ViewOptions.Autodrill != AutoDrillType.all &&
				ViewOptions.Drill?.ElementType != ElementType.row;
			if (useVisibleRows)
			{
				visibleRowKeys = DataConfigAdditional.PivotTable?.DrillState?.VisibleRowKeys?.ToHashSet() ?? [];

				if (MeasuresInRows && _categoryWithMeasure != ROOT)
				{
					var enumerable = data.Where(e => e.ContainsKey(_categoryWithMeasure));
					if(_measuresLevel < _rowsNames.Length)
						enumerable = enumerable.Where(e => !e.ContainsKey(_rowsNames[_measuresLevel]));
					foreach (var measure in _measures)
					{
						visibleRowKeys.AddRange(enumerable.Select(e => e[ROW_KEY + GetSuffixFromMeasure(measure)].Value));
					}
				}
				visibleRowKeys = GetAllVisibleElementsKeys(data, visibleRowKeys, ElementType.row);
			}
			return visibleRowKeys;
		}

		/// <summary>
		/// Expands visible keys into everything to show. For each visible key it adds all siblings
		/// at each level along that element's path. With no keys given, it shows the top level, and
		/// with ROOT measures it shows the root measure keys. The summary keys are always added.
		/// </summary>
		private HashSet<string> GetAllVisibleElementsKeys(List<Dictionary<string, GraphResultValue>> data, HashSet<string> visibleElementsKeys, ElementType elementType,
			string? topLevelColumnName = null)
		{
			var hashSet = new HashSet<string>();
			var categoryKeyPrefix = elementType == ElementType.column ? COLUMN_KEY : ROW_KEY;
			var categories = elementType == ElementType.column ? _columnsNames : _rowsNames;
			var autoGeneratedCategory = _typeOfElementWithMeasure == elementType ? _categoryWithMeasure : null;
			// Reads the key field names from the first row, since AddKeys gives every row the same
			// set; the callers reach this only with more than one row.
			var categoryKeys = data[0].Keys.Where(k => k.StartsWith(categoryKeyPrefix)).ToList();
			if (topLevelColumnName != null)
			{
				// Top-level drill: the keys of second-level-less rows whose first category equals
				// the given name.
				var enumerable = data.Where(e => e.ContainsKey(categories[0]) && e[categories[0]].Value == topLevelColumnName);
				if (categories.Length > 1)
					enumerable = enumerable.Where(e => !e.ContainsKey(categories[1]));
				foreach (var categoryKey in categoryKeys)
				{
					hashSet.UnionWith(enumerable.Select(e => e[categoryKey].Value));
				}
			}
			else
			{
				if (autoGeneratedCategory == ROOT)
				{
					foreach (var measure in _measures)
					{
						hashSet.Add(GenerateKeyForRoot(measure));
					}
				} else if (visibleElementsKeys.Count == 0)
				{
					// No saved keys: the rows at the first level become visible. If that level is
					// not the measure category, per-measure keys at the first category are also
					// added.
					var firstCategory = categories[0];
					var enumerable = data.Where(e => e.ContainsKey(firstCategory));
					if(categories.Length > 1)
						enumerable = enumerable.Where(e => !e.ContainsKey(categories[1]));
					foreach (var categoryKey in categoryKeys)
					{
						visibleElementsKeys.UnionWith(enumerable.Select(e => e[categoryKey].Value));
					}
					if(_typeOfElementWithMeasure == elementType && firstCategory != autoGeneratedCategory)
					{
						foreach(var element in enumerable)
						{
							var elementsChain = new Dictionary<string, string?>
							{
								[firstCategory] = HandleNullOrEmptyValue(element[firstCategory].Value)
							};
							foreach (var measure in _measures)
							{
								hashSet.Add(GenerateKey(elementsChain, measure, elementType, firstCategory));
							}
						}
					}
				}

				var systemKeys = new string[]
				{
					SUMMARY_COLUMN_SYSTEM_KEY,
					SUMMARY_ROW_SYSTEM_KEY,
					NO_COLUMNS_SYSTEM_KEY,
					NO_ROWS_SYSTEM_KEY
				};
				foreach (var key in visibleElementsKeys)
				{
					// Summary keys are added at the end, and keys already expanded need no second
					// pass.
					if (systemKeys.Any(key.StartsWith) || hashSet.Contains(key))
						continue;

					Dictionary<string, GraphResultValue>? targetElement = null;
					string? targetCategoryKey = null;
					// Finds the first row that carries the key and remembers which key field
					// matched, so the siblings are read from the same field.
					foreach (var row in data)
					{
						foreach (var rowKey in row.Keys)
						{
							if (rowKey.StartsWith(categoryKeyPrefix) && row[rowKey].Value == key)
							{
								targetCategoryKey = rowKey;
								targetElement = row;
								break;
							}
						}
						if (targetElement != null)
							break;
					}

					if (targetElement != null)
					{
						var enumerable = data.AsEnumerable();
						for (int categoryIndex = 0; categoryIndex < categories.Length; categoryIndex++)
						{
							// Copied into a fresh local so each lazy Where captures its own level
							// rather than the shared loop counter.
							int i = categoryIndex;
							if (!targetElement.ContainsKey(categories[i]))
								break;

							enumerable = enumerable.Where(e => e.ContainsKey(categories[i]));

							IEnumerable<Dictionary<string, GraphResultValue>> extractedRows;
							if (i + 1 < categories.Length)
								extractedRows = enumerable.Where(e => !e.ContainsKey(categories[i + 1]));
							else
								extractedRows = enumerable;

							if (i > 0)
								for (int j = 0; j < i; j++)
								{
									var category = categories[j];
									// Restricts to rows sharing the target's values at every outer
									// category, so only true siblings at level i remain.
									extractedRows = extractedRows.Where(e => e[category].Value == targetElement[category].Value);
								}
							extractedRows = extractedRows.DistinctBy(e => e[targetCategoryKey].Value);

							hashSet.UnionWith(extractedRows.Select(e => e[targetCategoryKey].Value));

							// At the measure category, the key of each sibling without a measure
							// is added as well, since it belongs to the header above the measure
							// elements.
							if (_typeOfElementWithMeasure == elementType && categories[i] == autoGeneratedCategory)
							{
								foreach (var row in extractedRows)
								{
									Dictionary<string, string?> dictionary = [];
									foreach (var category in categories)
									{
										if (!row.TryGetValue(category, out var value))
											break;
										dictionary.Add(category, HandleNullOrEmptyValue(value.Value));
									}

									hashSet.Add(GenerateKey(dictionary, null, elementType));
								}
							}
						}
					}
				}
			}

			hashSet.UnionWith(visibleElementsKeys);

			var summarySuffix = elementType == ElementType.column
				? (_columnsNames.Length > 0 ? SUMMARY_COLUMN_SYSTEM_KEY : NO_COLUMNS_SYSTEM_KEY)
				: (_rowsNames.Length > 0 ? SUMMARY_ROW_SYSTEM_KEY : NO_ROWS_SYSTEM_KEY);
			// Summary keys get one suffixed copy per measure on the measure axis and a single
			// plain key otherwise.
			if (_typeOfElementWithMeasure == elementType)
				foreach (var measure in _measures)
					hashSet.Add(summarySuffix + GetSuffixFromMeasure(measure));
			else
				hashSet.Add(summarySuffix);

			return hashSet;
		}

		/// <summary>
		/// Selects the rows that exactly match the drill target chain and go one level deeper, then
		/// returns their key fields. Example: rows [Region, City, Store] with the target ["East"]
		/// select the rows with Region East, a City, and no Store, and return their City-level
		/// keys.
		/// </summary>
		private HashSet<string> GetDrillKeys(IReadOnlyList<Dictionary<string, GraphResultValue>> inputData, DrillOptionsViewModel drill)
		{
			var drillKeys = new HashSet<string>();
			var prefix = drill.ElementType == ElementType.column ? COLUMN_KEY : ROW_KEY;
			var categories = drill.ElementType == ElementType.column ? _columnsNames : _rowsNames;
			var data = inputData.AsEnumerable();
			int i = 0;
			for (; i < drill.Target.ElementsChain.Count; i++)
			{
				var category = categories[i];
				int index = i;
				data = data.Where(e => e.ContainsKey(category) && e[category].Value == drill.Target.ElementsChain[index]);
			}
			// categories[i] needs the target chain to be shorter than the category list.
			data = data.Where(e => e.ContainsKey(categories[i]));
			if (drill.Target.ElementsChain.Count < categories.Length - 1)
				data = data.Where(e => !e.ContainsKey(categories[i + 1]));
			// A target measure narrows the prefix to that measure's suffixed key field.
			if (drill.Target.Measure != null)
				prefix += GetSuffixFromMeasure(drill.Target.Measure);
			foreach (var row in data)
			{
				foreach (var key in row.Keys)
				{
					if (key.StartsWith(prefix))
					{
						drillKeys.Add(row[key].Value);
						// An exact match on the plain prefix is that row's only key field of this
						// kind, so the scan stops there.
						if (key == prefix)
							break;
					}
				}
			}
			return drillKeys;
		}

		/// <summary>
		/// Builds one axis: sorted tree, then flat list in pre-order, then measure expansion and
		/// grand totals, then keys. When visible keys are given and measures are in rows, elements
		/// that are not visible are removed, and subtotals left with no visible children lose their
		/// subtotal flag.
		/// </summary>
		private List<PivotTableElement> GetElements(
			List<Dictionary<string, GraphResultValue>> totalElements,
			HashSet<string>? visibleElements,
			IReadOnlyList<string> labels,
			string? colSortingFieldName,
			ElementType elementType,
			Dictionary<string, DataSetFieldDataType> fieldDataTypes,
			DataConfigItem? sortByKey = null)
		{
			var elementsHierarchies = GetElementHierarchies(totalElements!, labels, colSortingFieldName, sortByKey, elementType, fieldDataTypes);
			var elements = FlattenElements(elementsHierarchies, elementType);

			if (_typeOfElementWithMeasure == elementType)
			{
				HandleMeasures(ref elements, elementType);

				// Per-measure grand totals have empty chains, so they get summary keys with a
				// measure suffix.
				foreach (var measure in _measures)
				{
					elements.Add(new PivotTableElement
					{
						FieldKey = measure,
						IsSubtotal = false,
						Measure = measure,
						Type = elementType
					});
				}
			}
			else
			{
				// One grand-total element with an empty chain, which gets the SUMMARY or NO_ key.
				elements.Add(new PivotTableElement
				{
					IsSubtotal = false,
					Type = elementType
				});
			}

			// Every key is recomputed here, including those HandleMeasures set, so keys always
			// follow chain, measure, type and category.
			elements.ForEach(UpdateElementKey);

			if (visibleElements?.Count > 0 && MeasuresInRows)
			{
				elements.RemoveAll(e => !visibleElements.Contains(e.Key));

				var categories = elementType == ElementType.column ? _columnsNames : _rowsNames;
				for (int i = 0; i < elements.Count; i++)
				{
					var element = elements[i];
					if (element.IsSubtotal)
					{
						if (element.ElementsChain.ContainsKey(ROOT))
						{
							// A root measure element stays a subtotal only if a later deeper
							// element of the same measure is still present.
							if (!elements.Skip(i + 1).Any(e => e.Level > 0 && e.Measure == element.Measure))
								element.IsSubtotal = false;
						}
						else if (!elements.Skip(i + 1).Any(e => PivotTableHelper.Includes(e.ElementsChain, element.ElementsChain, categories) && (element.Measure == null || e.Measure == element.Measure)))
							element.IsSubtotal = false;
					}
				}
			}

			return elements;
		}

		/// <summary>
		/// Recursive grouping. At each level, the rows with the fewest fields are the subtotals
		/// ending at this level; their order, after SortElements, gives the group values. All rows
		/// are grouped by this level's value and passed down, and the chain accumulates the path
		/// from the root.
		/// </summary>
		private List<ElementTree> GetElementHierarchies(
			List<Dictionary<string, GraphResultValue>> totalElements,
			IReadOnlyList<string> labels,
			string? colSortingFieldName,
			DataConfigItem? sortByKey,
			ElementType elementType,
			Dictionary<string, DataSetFieldDataType> fieldDataTypes,
			int nestingLevel = 0,
			Dictionary<string, string>? elementsChain = null)
		{
			var list = new List<ElementTree>();
			if (labels.Count == 0 || totalElements == null || totalElements.Count == 0)
				return list;

			elementsChain ??= [];

			if (labels.Count > nestingLevel)
			{
				string currentGroupField = labels[nestingLevel];

				if (nestingLevel > 0 && totalElements.Count > 1)
				{
					// since the order of the elements may change slightly depending on this and further steps,
					// we need to pay attention to the number of elements in the children.
					totalElements = totalElements.OrderBy(e => e.Count).ToList();
					// After the sort, a strictly smaller first row is the parent's own subtotal
					// row, which lacks the current field; removing it keeps it out of this level's
					// groups.
					if (totalElements[0].Count < totalElements[1].Count)
					{
						totalElements.RemoveAt(0);
					}
				}

				if (!totalElements.Any(e => e.ContainsKey(currentGroupField)))
					return list;

				var minCount = totalElements.Min(e => e.Count);
				var filteredElements = totalElements.Where(e => e.Count == minCount);

				if (DataConfigAdditional.DataSort?.Count > 0 && filteredElements.Count() > 1)
					filteredElements = SortElements(filteredElements, currentGroupField, colSortingFieldName, sortByKey, elementType, fieldDataTypes);

				// Distinct keeps the first occurrence, so the group order follows the sorted
				// subtotal rows.
				var groupValues = filteredElements.Select(e => e[currentGroupField].Value).Distinct().ToArray();

				var newRowElements = totalElements
					.GroupBy(e => e[currentGroupField].Value)
					.ToDictionary(g => g.Key ?? NULL, g => g.ToList());

				foreach (string groupValue in groupValues)
				{
					// The shared chain is overwritten for each sibling; the child call and the
					// tree node both get copies so they do not see later siblings.
					elementsChain[currentGroupField] = HandleNullOrEmptyValue(groupValue);

					var elements = newRowElements[groupValue ?? NULL];

					var children = GetElementHierarchies(elements, labels, colSortingFieldName, sortByKey, elementType, fieldDataTypes, nestingLevel + 1, new Dictionary<string, string>(elementsChain));
					list.Add(new ElementTree
					{
						Value = groupValue,
						ElementChain = new Dictionary<string, string>(elementsChain),
						Children = children?.Count > 0 ? children : []
					});
				}
			}

			return list;
		}

		/// <summary>
		/// Pre-order walk: each parent comes before its descendants, Level is the depth, and a node
		/// counts as a subtotal exactly when it has children.
		/// </summary>
		private List<PivotTableElement> FlattenElements(IReadOnlyList<ElementTree> elementsHierarchies, ElementType elementType, int level = 0)
		{
			var elements = new List<PivotTableElement>();
			if (elementsHierarchies != null)
			{
				foreach (var item in elementsHierarchies)
				{
					List<PivotTableElement> items = [];
					bool isSubtotal = item.Children?.Count > 0;
					items.Add(new PivotTableElement
					{
						Name = item.Value,
						IsSubtotal = isSubtotal,
						ElementsChain = item.ElementChain,
						Type = elementType,
						Level = level
					});

					if (isSubtotal)
					{
						items.AddRange(FlattenElements(item.Children!, elementType, level + 1));
					}

					elements.AddRange(items);
				}
			}
			return elements;
		}

		/// <summary>
		/// Builds the ordering keys in priority: the value copied from the sort-by-column key (rows
		/// only), then the axis sort field, and finally the grouping field itself. Values are
		/// parsed with the field's data type, null stays null, and ThenBy is used once an ordering
		/// exists.
		/// </summary>
		private IEnumerable<Dictionary<string, GraphResultValue>> SortElements(
			IEnumerable<Dictionary<string, GraphResultValue>> data,
			string fieldName,
			string? sortingFieldName,
			DataConfigItem? itemWithSortingKey,
			ElementType elementType,
			Dictionary<string, DataSetFieldDataType> fieldDataTypes)
		{
			var pivotTableData = DataConfigAdditional.DataSort;
			if (elementType == ElementType.row && itemWithSortingKey != null)
			{
				var title = GetSortItemTitle(itemWithSortingKey);
				data = itemWithSortingKey.Properties.SortType == ConfigSortType.desc ?
					data.OrderByDescending(e =>
					{
						var value = e.GetValueOrDefault(SORTING_COLUMN_VALUE)?.Value;
						return value != null ? Parser.Parse(value, fieldDataTypes[title]) : null;
					}) :
					data.OrderBy(e =>
					{
						var value = e.GetValueOrDefault(SORTING_COLUMN_VALUE)?.Value;
						return value != null ? Parser.Parse(value, fieldDataTypes[title]) : null;
					});
			}
			if (sortingFieldName != null)
			{
				string pivotTableDimensionType = (elementType == ElementType.column ? "__sorting_cols" : "__sorting_rows");
				var title = sortingFieldName.Split(pivotTableDimensionType)[0];
				var viewOptionsConfigType = elementType == ElementType.column ? RowOrColumnType.column : RowOrColumnType.row;
				// Single throws unless exactly one other DataSort item matches this title and
				// axis.
				var sortType = pivotTableData.Single(item => !ReferenceEquals(item, itemWithSortingKey) && item.Properties.Title == title && item.Properties.ApplyFor == viewOptionsConfigType).Properties.SortType;
				// The data is already ordered only when the sort-by-column step above ran.
				data = data is IOrderedEnumerable<Dictionary<string, GraphResultValue>> orderedEnumerable
					? sortType == ConfigSortType.desc
					? orderedEnumerable.ThenByDescending(entry =>
					{
						var value = entry.GetValueOrDefault(sortingFieldName)?.Value;
						return value != null ? Parser.Parse(value, fieldDataTypes[sortingFieldName]) : null;
					})
					: orderedEnumerable.ThenBy(entry =>
					{
						var value = entry.GetValueOrDefault(sortingFieldName)?.Value;
						return value != null ? Parser.Parse(value, fieldDataTypes[sortingFieldName]) : null;
					})
					: sortType == ConfigSortType.desc
					? data.OrderByDescending(entry =>
					{
						var value = entry.GetValueOrDefault(sortingFieldName)?.Value;
						return value != null ? Parser.Parse(value, fieldDataTypes[sortingFieldName]) : null;
					})
					: data.OrderBy(entry =>
					{
						var value = entry.GetValueOrDefault(sortingFieldName)?.Value;
						return value != null ? Parser.Parse(value, fieldDataTypes[sortingFieldName]) : null;
					});
			}
			return data is IOrderedEnumerable<Dictionary<string, GraphResultValue>> orderedEnumerable1
					? orderedEnumerable1.ThenBy(entry =>
					{
						var value = entry.GetValueOrDefault(fieldName)?.Value;
						return value != null ? Parser.Parse(value, fieldDataTypes[fieldName]) : null;
					})
					: data.OrderBy(entry =>
					{
						var value = entry.GetValueOrDefault(fieldName)?.Value;
						return value != null ? Parser.Parse(value, fieldDataTypes[fieldName]) : null;
					});
		}

		/// <summary>
		/// For each non-summary column, maps a position to the key of each ancestor from the
		/// outermost down to the column itself. It relies on parent-before-child order, so it runs
		/// before MoveSubtotalsToTheRight. With measures in columns, the key of the measure-less
		/// header is inserted before the first measure element, and with ROOT measures the root key
		/// comes first.
		/// </summary>
		private Dictionary<string, Dictionary<int, string?>> GetColumnsKeysHierarchies(
			IReadOnlyList<PivotTableElement> columns)
		{
			var keyHierarchies = new Dictionary<string, Dictionary<int, string?>>();
			var columnKeys = new List<PivotTableElement>();

			foreach (var column in columns)
			{
				var categoryWithMeasure = column.CategoryWithMeasure ?? _categoryWithMeasure;
				int categoryWithMeasureIndex = column.CategoryWithMeasure != null ? _columnsNames.IndexOf(categoryWithMeasure) + 1 : _measuresLevel;

				if (column.Key.StartsWith(SUMMARY_COLUMN_SYSTEM_KEY))
					continue;

				// Trims the ancestor stack to the column's depth minus one and then pushes the
				// column; a ROOT-only column is not pushed.
				columnKeys = columnKeys.Take(column.ElementsChain.Count - 1).ToList();
				if (column.ElementsChain.Count != 1 || column.ElementsChain.Single().Key != ROOT)
					columnKeys.Add(column);

				int? insertedIndex = null;
				if (MeasuresInColumns)
				{
					if (categoryWithMeasureIndex > 0)
					{
						foreach (var measure in _measures)
						{
							var element = columnKeys.FirstOrDefault(e => e.ElementsChain.ContainsKey(categoryWithMeasure) && e.Measure == measure);
							if (element != null)
							{
								var elementToInsert = new PivotTableElement
								{
									Key = GenerateKey(element.ElementsChain, null, ElementType.column),
									Type = ElementType.column
								};

								insertedIndex = columnKeys.IndexOf(element);
								columnKeys.Insert(insertedIndex.Value, elementToInsert);
								break;
							}
						}
					}
				}
				var columnKeysList = columnKeys.ToList();
				if (categoryWithMeasure == ROOT && MeasuresInColumns)
				{
					var rootKey = GenerateKeyForRoot(column.Measure);
					columnKeysList.Insert(0, new PivotTableElement
					{
						Key = rootKey,
						Type = ElementType.column
					});
				}

				var dictionary = columnKeysList.ToDictionary(columnKeysList.IndexOf, e => e.Key);
				keyHierarchies.Add(column.Key, dictionary);

				// The inserted header key belongs only to this column's path, so it is taken out
				// before the next column reuses the stack.
				if (insertedIndex.HasValue)
					columnKeys.RemoveAt(insertedIndex.Value);
			}

			return keyHierarchies;
		}

		/// <summary>
		/// With ROOT measures, emits a top element for each measure followed by a copy of the whole
		/// tree one level deeper. Otherwise, each element at or below the measure category (or each
		/// leaf column) becomes a header followed, for each measure, by copies of its subtree.
		/// Elements above the measure category pass through unchanged.
		/// </summary>
		private void HandleMeasures(ref List<PivotTableElement> elements, ElementType elementsType)
		{
			var list = new List<PivotTableElement>();
			var categories = elementsType == ElementType.column ? _columnsNames : _rowsNames;

			Dictionary<string, string>? elementsChain = null;

			if (_categoryWithMeasure == ROOT)
			{
				foreach(var measure in _measures)
				{
					list.Add(new PivotTableElement
					{
						Name = measure,
						FieldKey = measure,
						IsSubtotal = elements.Any(),
						Level = 0,
						ElementsChain = new Dictionary<string, string> { [ROOT] = measure },
						Measure = measure,
						Type = _typeOfElementWithMeasure
					});

					foreach (var element in elements)
					{
						list.Add(new PivotTableElement
						{
							Key = GenerateKey(element.ElementsChain, measure, element.Type),
							Name = element.Name,
							IsSubtotal = element.IsSubtotal,
							Level = element.Level + 1,
							ElementsChain = element.ElementsChain,
							Measure = measure,
							Type = element.Type
						});
					}
				}
			}
			else
			{
				foreach (var element in elements)
				{
					// Here measure receives the chain's value for _categoryWithMeasure. On the
					// column axis, leaves that lack that category are handled too, at their own
					// depth.
					if (element.ElementsChain.TryGetValue(_categoryWithMeasure, out var measure) || (elementsType == ElementType.column && !element.IsSubtotal))
					{
						int level = measure != null ? _measuresLevel : element.ElementsChain.Count;

						var categoryWithMeasure = categories[level - 1];

						// Elements inside the subtree of the last emitted header were already
						// copied under it, so nothing is added for them; pre-order input makes
						// this check sufficient.
						if (elementsChain == null || !PivotTableHelper.Includes(element.ElementsChain, elementsChain, categories))
						{
							list.Add(new PivotTableElement
							{
								Key = element.Key,
								Name = element.Name,
								IsSubtotal = true,
								ElementsChain = element.ElementsChain,
								Level = element.Level,
								Type = element.Type,
								CategoryWithMeasure = categoryWithMeasure
							});

							elementsChain = element.ElementsChain;
							var filteredChildren = elements.Where(e => PivotTableHelper.Includes(e.ElementsChain, elementsChain, categories)).ToList();

							foreach (string m in _measures)
							{
								foreach (var child in filteredChildren)
								{
									// Copies exactly at the header's level take the measure name
									// as Name and FieldKey, and deeper copies keep their names.
									string? newName = child.ElementsChain.Count == level ? m : null;

									list.Add(new PivotTableElement
									{
										Name = newName ?? child.Name,
										FieldKey = newName,
										IsSubtotal = child.IsSubtotal,
										ElementsChain = child.ElementsChain,
										Level = child.Level + 1,
										Measure = child.Type == _typeOfElementWithMeasure ? m : null,
										Type = child.Type,
										CategoryWithMeasure = categoryWithMeasure
									});
								}
							}
						}
					}
					else
					{
						list.Add(element);
					}
				}
			}
			elements = list;
		}

		/// <summary>
		/// Emits one cell per filtered row and measure, with a row key, a column key and the value
		/// entry[measure]; every row must therefore carry every measure field.
		/// </summary>
		private List<DataElement> GetData(IReadOnlyList<Dictionary<string, GraphResultValue>> inputData, bool showSubtotals)
		{
			var data = new List<DataElement>();

			foreach (var entry in inputData)
			{
				var rowsChain = new Dictionary<string, string?>();
				entry.Keys.Intersect(_rowsNames).ToList().ForEach(n => rowsChain.Add(n, HandleNullOrEmptyValue(entry[n].Value)));

				var columnsChain = new Dictionary<string, string?>();
				entry.Keys.Intersect(_columnsNames).ToList().ForEach(n => columnsChain.Add(n, HandleNullOrEmptyValue(entry[n].Value)));

				// With measures in columns, a column chain that stops above the measure category
				// attaches the measure to its deepest category instead. Example: columns [Year,
				// Quarter, Month] with the measure at Quarter and a row with only Year give
				// category Year.
				var category = MeasuresInColumns && columnsChain.Any() && !columnsChain.ContainsKey(_categoryWithMeasure) && _categoryWithMeasure != ROOT ? _columnsNames[columnsChain.Count - 1] : _categoryWithMeasure;
				var rootRowKey = GenerateKey(rowsChain, null, ElementType.row, category);
				// With measures in rows, rows whose chain stops above the measure category get no
				// cells, except the grand-total row.
				if (!MeasuresInRows || category == ROOT || rowsChain.ContainsKey(category) || rootRowKey == SUMMARY_ROW_SYSTEM_KEY)
				{
					foreach (var measure in _measures)
					{
						string rowKey = GenerateKey(rowsChain, measure, ElementType.row, category);
						string columnKey = GenerateKey(columnsChain, measure, ElementType.column, category);

						var value = entry[measure];

						// With ROOT measures, grand-total cells on the measure axis are also added
						// under the root measure key, so the top measure element shows the total.
						if (category == ROOT)
						{
							if (MeasuresInRows && rowKey.StartsWith(SUMMARY_ROW_SYSTEM_KEY))
							{
								data.Add(new DataElement
								{
									RowKey = GenerateKeyForRoot(measure),
									ColumnKey = columnKey,
									Value = value
								});
							}
							else if (MeasuresInColumns && columnKey.StartsWith(SUMMARY_COLUMN_SYSTEM_KEY))
							{
								data.Add(new DataElement
								{
									RowKey = rowKey,
									ColumnKey = GenerateKeyForRoot(measure),
									Value = value
								});
							}
						}

						data.Add(new DataElement
						{
							RowKey = rowKey,
							ColumnKey = columnKey,
							Value = value
						});
					}
				}
			}
			return data;
		}

		/// <summary>
		/// Export uses only the most detailed rows, those with the highest field count. It copies
		/// them and strips any field that is not a category, a measure or the column sort field,
		/// using the first row's field names for all rows.
		/// </summary>
		private List<Dictionary<string, GraphResultValue>> GetDataForExport(IReadOnlyList<Dictionary<string, GraphResultValue>> data, string? colSortingFieldName)
		{
			var maxCount = data.Max(e => e.Count);

			var dataForExport = data.Where(e => e.Count == maxCount).Select(e => new Dictionary<string, GraphResultValue>(e)).ToList();

			var columnsToRemove = dataForExport.First().Keys.Where(k => !_rowsNames.Concat(_columnsNames).Concat(_measures).Contains(k) && !string.Equals(k, colSortingFieldName)).ToList();
			foreach (var entry in dataForExport)
				columnsToRemove.ForEach(k => entry.Remove(k));

			return dataForExport;
		}

		/// <summary>
		/// Maps each measure title to its query data type as an int, ignoring query columns whose
		/// names start with "flat:".
		/// </summary>
		private Dictionary<string, int> GetDataTypes(Dictionary<string, DataConfig> dataConfigs)
		{
			var dictionary = new Dictionary<string, int>();
			var queryDataResults = QueryResult.QueryData.FieldData.Where(f => !f.ColumnName.StartsWith("flat:", StringComparison.Ordinal));
			if (dataConfigs.TryGetValue("values", out var dataConfig) && dataConfig.Data.Count > 0)
			{
				foreach (var item in dataConfig.Data)
				{
					var queryData = queryDataResults.FirstOrDefault(p => p.ColumnName == item.Properties.Title);
					if (queryData != null)
						dictionary[queryData.ColumnName] = (int)queryData.DataType;
				}
			}

			return dictionary;
		}

		/// <summary>
		/// Example: "Sales" gives " &lt;Sales&gt;", which is appended to key prefixes, summary keys
		/// and category values.
		/// </summary>
		public static string GetSuffixFromMeasure(string measure)
		{
			return " <" + measure + ">";
		}

		private static string? HandleNullOrEmptyValue(string? input) => input switch
		{
			null => NULL,
			"" => EMPTY,
			_ => input
		};

		/// <summary>
		/// Always built on the column axis with no measure, so the row root key and the column root
		/// key for a measure are the same string.
		/// </summary>
		private string GenerateKeyForRoot(string measure)
		{
			return GenerateKey(new Dictionary<string, string?> { [ROOT] = measure }, null, ElementType.column);
		}

		private void UpdateElementKey(PivotTableElement element)
		{
			element.Key = GenerateKey(element.ElementsChain, element.Measure, element.Type, element.CategoryWithMeasure);
		}

		/// <summary>
		/// The measure is dropped on the axis without measures. Summary keys come back raw; every
		/// other raw key gets a short key that is made once and then reused from _keys.
		/// </summary>
		private string GenerateKey(IReadOnlyDictionary<string, string?> elementsChain, string? measure, ElementType elementType, string? categoryWithMeasure = null)
		{
			if (_typeOfElementWithMeasure != elementType)
				measure = null;

			var categories = elementType == ElementType.column ? _columnsNames : _rowsNames;
			string rawKey = GenerateRawKey(elementsChain, categories, categoryWithMeasure ?? _categoryWithMeasure, measure, elementType, out var isSpecialKey);

			if (isSpecialKey)
				return rawKey;

			if (_keys.TryGetValue(rawKey, out var encrypted))
				return encrypted;

			encrypted = GetEncryptedKey(rawKey);
			_keys.Add(rawKey, encrypted);
			return encrypted;
		}

		/// <summary>
		/// Builds the raw key text. A measure is ignored when its category is not on this axis, and
		/// an empty chain gives a summary key. With ROOT, the chain gains a ROOT entry holding the
		/// measure. Otherwise the measure suffix is added to the value of its category, for example
		/// {Region:East, City:Rome} with Region and Sales gives "East &lt;Sales&gt;", and a chain
		/// without that category records no measure.
		/// </summary>
		public static string GenerateRawKey(IReadOnlyDictionary<string, string?> elementsChain, IReadOnlyList<string> categories, string? categoryWithMeasure, string? measure, ElementType elementType, out bool isSpecialKey)
		{
			if (categoryWithMeasure != ROOT && categories.Count > 0 && !categories.Contains(categoryWithMeasure))
				measure = null;

			if (!elementsChain.Any())
			{
				var summarySuffix = !categories.Any()
					? (elementType == ElementType.row ? NO_ROWS_SYSTEM_KEY : NO_COLUMNS_SYSTEM_KEY)
					: (elementType == ElementType.row ? SUMMARY_ROW_SYSTEM_KEY : SUMMARY_COLUMN_SYSTEM_KEY);
				if (measure != null)
					summarySuffix += GetSuffixFromMeasure(measure);
				isSpecialKey = true;
				return summarySuffix;
			}

			var dictionary = elementsChain.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

			if (measure != null)
			{
				if (categoryWithMeasure == ROOT)
				{
					if (!dictionary.ContainsKey(categoryWithMeasure))
						dictionary.Add(categoryWithMeasure, measure);
				}
				else
				{
					foreach (string key in dictionary.Keys)
					{
						if (key == categoryWithMeasure)
						{
							dictionary[key] += GetSuffixFromMeasure(measure);
							break;
						}
					}
				}
			}

			isSpecialKey = false;
			return PivotTableHelper.ConvertToString(dictionary, categories);
		}

		/// <summary>
		/// Takes the first 32 characters of the CryptographyHelper.GetHash result; only the _keys
		/// cache can map the result back.
		/// </summary>
		public static string GetEncryptedKey(string rawKey)
		{
			return CryptographyHelper.GetHash(rawKey)[..32];
		}

		/// <summary>
		/// Value equality lets IndexOf and Equals in MoveSubtotalsToTheRight match entries by
		/// content; Key holds a column's raw key, and Value holds a category value or a measure.
		/// </summary>
		private sealed record Element(string Key, string Value)
		{
			public Element(string value) : this(string.Empty, value) { }
			public static Element Empty { get; } = new(string.Empty, string.Empty);
		}
	}
}
