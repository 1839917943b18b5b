using System;
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Infrastructure.Helpers.Collections;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.SerializationTypes.GraphResults.Concrete;
using ZaldeTec.ViewModels.Dashboard.Item;

namespace ZaldeTec.GraphTypeHandlers.Implementation;

public sealed class PivotTableGraphTypeHandler : BaseTableGraphTypeHandler
{
    /// <summary>
    /// Suffix shared by the sentinel values and synthetic field names declared below.
    /// </summary>
    private const string SOME_ID = "b035d6f1";

    /// <summary>
    /// Suffix of the summary and no-axis keys; GenerateRawKey returns these keys unhashed, and
    /// later code finds them by prefix with StartsWith.
    /// </summary>
    private const string SYSTEM_KEY = "system_key";
    /// <summary>
    /// Upper bound on rows per page. A requested limit above it is clamped (250 becomes 100), and a
    /// missing or non-positive limit falls back to it.
    /// </summary>
    private const int DisplayRowsLimit = 100;
    /// <summary>
    /// Once at least this many keys are requested as visible, GetAllVisibleElementsKeys indexes all
    /// key values in one pass instead of scanning every entry for each key.
    /// </summary>
    private const int ExplicitVisibleElementsIndexThreshold = 100;

    /// <summary>
    /// Pseudo-category used in element chains when measures sit above all categories (measures
    /// level 0); such a chain is {ROOT: measureName}.
    /// </summary>
    public const string ROOT = "<root>__" + SOME_ID;
    /// <summary>
    /// Stands in for a null category value inside element chains; GetElementHierarchies also groups
    /// entries that have no value for a label under it.
    /// </summary>
    public const string NULL = "<null>__" + SOME_ID;
    /// <summary>
    /// Stands in for an empty-string category value inside element chains, produced by
    /// HandleNullOrEmptyValue.
    /// </summary>
    public const string EMPTY = "<empty>__" + SOME_ID;

    /// <summary>
    /// Name of the field AddKeys writes into each entry. When measures are in columns there is one
    /// field per measure, named with GetSuffixFromMeasure appended.
    /// </summary>
    public const string COLUMN_KEY = "column_key" + "__" + SOME_ID;
    /// <summary>
    /// Row counterpart of COLUMN_KEY; it has per-measure variants when measures are in rows.
    /// </summary>
    public const string ROW_KEY = "row_key" + "__" + SOME_ID;
    /// <summary>
    /// Temporary field added to total-row entries and holding the value used for key-based row
    /// sorting; it is removed again once the row elements are built.
    /// </summary>
    public const string SORTING_COLUMN_VALUE = "sorting_column_value__" + SOME_ID;
    /// <summary>
    /// Raw key of the grand-total column (empty chain); a measure suffix is appended when measures
    /// are in columns.
    /// </summary>
    public const string SUMMARY_COLUMN_SYSTEM_KEY = "summary_column_" + SYSTEM_KEY;
    /// <summary>
    /// Raw key of the grand-total row (empty chain); a measure suffix is appended when measures are
    /// in rows.
    /// </summary>
    public const string SUMMARY_ROW_SYSTEM_KEY = "summary_row_" + SYSTEM_KEY;

    /// <summary>
    /// Key used for the total column when there are no column categories at all.
    /// </summary>
    public const string NO_COLUMNS_SYSTEM_KEY = "no_columns_" + SYSTEM_KEY;
    /// <summary>
    /// Key used for the total row when there are no row categories at all.
    /// </summary>
    public const string NO_ROWS_SYSTEM_KEY = "no_rows_" + SYSTEM_KEY;
    /// <summary>
    /// Name of the single placeholder element created for an axis that has neither categories nor
    /// measures.
    /// </summary>
    public const string NO_LABEL_VALUES = "no_label_values__" + SOME_ID;

    /// <summary>
    /// Number of categories that come before the measures on their axis. 0 means the measures sit
    /// at ROOT, and the category count means the measures sit below the last category.
    /// </summary>
    private int _measuresLevel;
    /// <summary>
    /// Axis (row or column) that carries the measures; GenerateKey drops the measure for keys on
    /// the other axis.
    /// </summary>
    private ElementType _typeOfElementWithMeasure;

    /// <summary>
    /// Row category titles in configured order; the index in this array is the nesting level.
    /// </summary>
    private ImmutableArray<string> _rowsNames;
    private ImmutableArray<string> _columnsNames;
    /// <summary>
    /// Measure names as they appear as entry fields; items with a hash-code title use their
    /// original formula instead.
    /// </summary>
    private ImmutableArray<string> _measures;

    /// <summary>
    /// Entry field names that hold row keys: the single ROW_KEY field, or one suffixed field per
    /// measure when measures are in rows (see GetSystemKeys).
    /// </summary>
    private ImmutableArray<string> _rowKeys;
    private ImmutableArray<string> _columnKeys;

    #region Global element parameters

    private bool MeasuresInRows => _typeOfElementWithMeasure == ElementType.row;
    private bool MeasuresInColumns => _typeOfElementWithMeasure == ElementType.column;

    #endregion

    /// <summary>
    /// Identifies this handler as the pivot-table graph type.
    /// </summary>
    public override GraphType GraphType => GraphType.pivot_table;

    /// <summary>
    /// Returns null rather than a row count; rows are paged in memory inside GetResultAsync
    /// instead.
    /// </summary>
    public override int? QueryLimit => null;

    public override IBaseGraphData GetEmptyGraphData()
    {
        return new PivotTableResult();
    }

    /// <summary>
    /// Cache from raw key to hashed key, filled by GenerateKey. GetRawKey searches it in reverse,
    /// and it is passed to PivotTableHelper.GetKeysWithData. Summary keys are never stored here.
    /// </summary>
    private readonly Dictionary<string, string> _keys = new();
    /// <summary>
    /// Title of the category directly above the measures on their axis, or ROOT when the measures
    /// level is 0.
    /// </summary>
    private string _categoryWithMeasure = string.Empty;
    /// <summary>
    /// Measure name mapped to its first position in _measures. It is used to pick the
    /// earliest-configured measure when a tuple or chain contains several measure names.
    /// </summary>
    private Dictionary<string, int> _measureIndexes = [];

    public PivotTableGraphTypeHandler(ZaldeTecDatabaseContext db, Dictionary<string, DataConfig> dataConfigs,
        DataConfigAdditional dataConfigAdditional,
        DashboardItemViewOptionsViewModel viewOptions, QueryResult queryResult, bool exportMode) : base(db, dataConfigs,
        dataConfigAdditional, viewOptions, queryResult, exportMode)
    {
        // Caches names and measure placement from the configs as they stand after the base
        // constructor, because the key and element builders read these fields.
        Initialize();
    }

    /// <summary>
    /// Leaves every configuration-derived field at its default. On an instance built this way only
    /// members that do not read those fields work, such as GetEmptyGraphData and the static
    /// helpers.
    /// </summary>
    public PivotTableGraphTypeHandler()
    {
    }

    /// <summary>
    /// Outside export mode, trims the row and column lists to the drill depth and drops field sorts
    /// that no longer match any dimension. It adds default sorts when none remain, then
    /// re-initializes the cached state in every mode.
    /// </summary>
    protected override void PrepareDataConfigs(bool exportMode)
    {
        base.PrepareDataConfigs(exportMode);

        if (!exportMode)
        {
            // Fields referenced by formulas are collected so that trimming keeps every level up to
            // the deepest such field.
            var formulaDimensionFieldIds = GetFormulaDimensionFieldIds();

            RemoveExtraElements("columns", formulaDimensionFieldIds);
            RemoveExtraElements("rows", formulaDimensionFieldIds);

            // Drops a field sort whose id is not the id of any item in a dimensions-type config;
            // sorts of other kinds are left untouched.
            DataConfigAdditional.DataSort?.RemoveAll(sort => Equals(sort.Properties.Type, ConfigValueType.field) &&
                                                             DataConfigs.Values
                                                                 .Where(config =>
                                                                     config.Type == GraphDataConfigSchemaType.dimensions)
                                                                 .SelectMany(config => config.Data).All(item =>
                                                                     item.Properties.Id != sort.Properties.Id));
            // Runs after the removal, so a sort list that became empty is refilled with defaults.
            GetDefaultSorting();
        }

        //Initialize all required parameters
        Initialize();
    }

    /// <summary>
    /// Must run after the configs reach their final form, since every key and element builder
    /// depends on what it caches.
    /// </summary>
    private void Initialize()
    {
        _rowsNames = [.. DataConfigs["rows"].Data.Select(i => i.Properties.Title)];
        _columnsNames = [.. DataConfigs["columns"].Data.Select(i => i.Properties.Title)];
        // Measure names must match the entry field names that BuildData reads the values from.
        _measures = [.. DataConfigs["values"].Data.Select(i => i.Properties.IsHashCodeTitle ? i.Properties.OriginalFormula : i.Properties.Title)];

        // TryAdd keeps the first index when two measures share a name.
        _measureIndexes = new Dictionary<string, int>(_measures.Length);
        for (var i = 0; i < _measures.Length; i++)
        {
            _measureIndexes.TryAdd(_measures[i], i);
        }

        // The measures index counts within whichever axis holds the measures.
        var measuresPosition = DataConfigAdditional.PivotTable.MeasuresPosition;
        var anyElements = measuresPosition.MeasuresInRows ? _rowsNames : _columnsNames;

        // An index of -1 or past the end places the measures below the last category. With three
        // row categories, -1 gives 3, 5 gives 3, and 1 gives 1.
        _measuresLevel = measuresPosition.Index == -1 || measuresPosition.Index > anyElements.Length
            ? anyElements.Length
            : measuresPosition.Index;

        _typeOfElementWithMeasure = measuresPosition.MeasuresInRows ? ElementType.row : ElementType.column;
        // Level 2 means the measures hang under the second category, anyElements[1]; level 0 uses
        // ROOT.
        _categoryWithMeasure = _measuresLevel == 0 ? ROOT : anyElements[_measuresLevel - 1];
        // Depends on _measures and the measure axis, so it has to come after both are set.
        _rowKeys = GetSystemKeys(ROW_KEY, MeasuresInRows);
        _columnKeys = GetSystemKeys(COLUMN_KEY, MeasuresInColumns);
    }

    /// <summary>
    /// Only fills DataSort when it is null or empty. It adds an ascending field sort on the first
    /// row category and on the first column category, each tagged with the axis it applies to.
    /// </summary>
    protected override void GetDefaultSorting()
    {
        if (DataConfigAdditional.DataSort is not null && DataConfigAdditional.DataSort.Count != 0)
        {
            return;
        }

        // The anonymous wrapper gives the local function below a list to append to.
        var dataConfigs = new
        {
            dimensionItems = new List<DataConfigItem>()
        };

        DataConfigs.TryGetValue("rows", out var rowConfig);
        DataConfigs.TryGetValue("columns", out var colConfig);

        void ProcessDataConfig(DataConfig? dataConfig, RowOrColumnType? rowOrColumnType)
        {
            // Skips an axis whose config is missing or has no items, so the result may hold zero,
            // one or two sorts.
            if (dataConfig is not { Data.Count: > 0 })
            {
                return;
            }

            var item = dataConfig.Data[0];
            dataConfigs.dimensionItems.Add(new DataConfigItem(ConfigValueType.sort, new DataConfigItemProperties
            {
                Id = item.Properties.Id,
                Title = item.Properties.Title,
                SortType = ConfigSortType.Asc,
                Type = ConfigValueType.field,
                ApplyFor = rowOrColumnType
            }));
        }

        ProcessDataConfig(rowConfig, RowOrColumnType.rows);
        ProcessDataConfig(colConfig, RowOrColumnType.columns);

        // Replaces the list even when nothing was added, so a null DataSort becomes an empty list.
        DataConfigAdditional.DataSort = dataConfigs.dimensionItems;
    }

    /// <summary>
    /// Keeps only the top levels of one axis when auto-drill does not cover it. The number of
    /// levels kept comes from the stored drill state (default 0), raised for rows so that the
    /// measure level is kept when measures are in rows. Example: 4 column items, Autodrill rows,
    /// stored column level 1, no formula fields, keeps 2 items.
    /// </summary>
    private void RemoveExtraElements(string dataType, HashSet<int> formulaDimensionFieldIds)
    {
        var autoDrillState = DataConfigAdditional.PivotTable.DrillState?.CurrentMaxDrillLevel;
        var measuresPosition = DataConfigAdditional.PivotTable.MeasuresPosition;

        int currentMaxLevel;
        AutoDrillType localAutoDrillType;

        if (dataType == "columns")
        {
            currentMaxLevel = autoDrillState?.Columns ?? 0;
            localAutoDrillType = AutoDrillType.columns;
        }
        else
        {
            currentMaxLevel = autoDrillState?.Rows ?? 0;
            localAutoDrillType = AutoDrillType.rows;

            // With measures in rows, the levels down to the measure position must survive, or the
            // measure rows would lose their parent category.
            if (measuresPosition.MeasuresInRows)
            {
                var rowCount = DataConfigs["rows"].Data.Count;
                var measureIndexInRows = measuresPosition.Index == -1 || measuresPosition.Index > rowCount
                    ? rowCount
                    : measuresPosition.Index;
                currentMaxLevel = Math.Max(currentMaxLevel, measureIndexInRows);
            }
        }

        //If autodrill type is not 'all' and doesn't equal drill type, we should show only top-level of grid
        if (ViewOptions.Autodrill != AutoDrillType.all &&
            ViewOptions.Autodrill != localAutoDrillType &&
            DataConfigs.TryGetValue(dataType, out var dataConfig) && dataConfig.Data?.Count > currentMaxLevel + 1)
        {
            var dataConfigData = dataConfig.Data;
            var requiredDrillLevel = GetRequiredDrillLevel(dataConfigData, formulaDimensionFieldIds, currentMaxLevel);
            // Keeps items 0 through the required level; for example a required level of 1 keeps
            // two items.
            dataConfig.Data = dataConfigData.Take(requiredDrillLevel + 1).ToList();
        }
    }

    /// <summary>
    /// Returns the larger of the drill level and the deepest index of an item used by a formula.
    /// With no match, DefaultIfEmpty yields -1, so the drill level wins.
    /// </summary>
    private static int GetRequiredDrillLevel(IReadOnlyList<DataConfigItem> data, HashSet<int> formulaDimensionFieldIds, int maxDrillLevel)
    {
        if (formulaDimensionFieldIds.Count == 0)
        {
            return maxDrillLevel;
        }

        var maxIndex = data
            .Select((item, index) => new { item, index })
            .Where(x => formulaDimensionFieldIds.Contains(x.item.Properties.Id))
            .Select(x => x.index)
            .DefaultIfEmpty(-1)
            .Max();

        return Math.Max(maxDrillLevel, maxIndex);
    }

    /// <summary>
    /// Collects the ids of fields that formulas reference as dimension expressions.
    /// </summary>
    private HashSet<int> GetFormulaDimensionFieldIds()
    {
        return DataConfigs.GetFormulas(DataConfigAdditional)
            .SelectMany(item => item.Properties.FormulaExpressionPropertiesList)
            .OfType<DimensionExpressionProperties>()
            .Select(p => p.Id).ToHashSet();
    }

    /// <summary>
    /// Produces the final pivot result: normalizing entries, stamping keys, filtering by
    /// visibility, building headers for both axes, then building the value matrix with optional
    /// paging and zero hiding.
    /// </summary>
    public override async Task<BaseGraphResult> GetResultAsync()
    {
        // The query string is returned even on the early exits below.
        var result = new BaseGraphResult
        {
            QueryStrings = [QueryString]
        };

        var autoDrill = ViewOptions.Autodrill;
        var drill = ViewOptions.Drill;

        // With neither auto-drill nor an explicit drill there is nothing to lay out, so no Data is
        // set.
        if (!autoDrill.HasValue && drill == null)
        {
            return result;
        }

        var subtotalsPlacement = ViewOptions.Subtotals.SubtotalColumnsPlacement;

        var queryResult = GetQueryResultRepresentation();

        // A single entry returns early just like no entries.
        if (queryResult.Count <= 1)
        {
            // no data to prepare, result is empty
            return result;
        }

        //Remove empty values from rows and columns groups and replace empty custom strings
        foreach (var entry in queryResult)
        {
            foreach (var category in _rowsNames.Concat(_columnsNames))
            {
                // The indexer requires every entry to still carry every row and column field here;
                // a missing field would throw.
                var value = entry[category].Value;

                switch (value)
                {
                    case "":
                    case null:
                        // Removing the field makes the entry look like a total at that level to
                        // the code that follows.
                        entry.Remove(category);
                        break;
                    // The two marker strings map back to null and to the empty string;
                    // HandleNullOrEmptyValue later turns these into NULL and EMPTY in chains.
                    case "NULL__d3fc09ce":
                        entry[category].Value = null;
                        break;
                    case "EMPTY__d3fc09ce":
                        entry[category].Value = string.Empty;
                        break;
                }
            }

            //Remove dummy field from query data
            if (entry.ContainsKey("dummy_field__6c7e9265"))
            {
                entry.Remove("dummy_field__6c7e9265");
            }
        }

        // Must run before the visibility lookups, which read the key fields it adds; it also
        // mutates the entries in place.
        AddKeys(queryResult);

        // Either set may be null when auto-drill does not cover that axis; GetFilteredData then
        // falls back to drill keys or no filter.
        var visibleRowKeys = GetVisibleRowKeys(queryResult);

        var visibleColumnKeys = GetVisibleColumnKeys(queryResult);

        var filteredData = GetFilteredData(queryResult, visibleColumnKeys, visibleRowKeys);

        // A query field ending in the column sorting suffix takes precedence, found from the first
        // entry's keys; more than one such field would make SingleOrDefault throw.
        var sortingCategoryName = queryResult.First().Keys.
                    SingleOrDefault(k => k.EndsWith("__sorting_cols"));
        if (sortingCategoryName is null)
        {
            sortingCategoryName = DataConfigAdditional.DataSort?.
                        SingleOrDefault(item => item.Properties.ApplyFor == RowOrColumnType.columns)?.
                        Properties.Title;
        }
        // Key-based sorts are excluded here because they are handled separately through
        // SORTING_COLUMN_VALUE.
        var rowSortingFieldTitle = DataConfigAdditional.DataSort?.
                    SingleOrDefault(item => item.Properties.ApplyFor == RowOrColumnType.rows && item.Properties.Key == null)?.
                    Properties.Title;
        // Prefers a query field named title plus the row sorting suffix, for example a title
        // Region and a field Region__sorting_rows. Otherwise the plain title is used.
        var rowSortingFieldName = rowSortingFieldTitle is not null ?
            queryResult.First().Keys.
                SingleOrDefault(k => k.EndsWith("__sorting_rows") &&
                                     k.Split("__sorting_rows")[0] == rowSortingFieldTitle) : null;
        if (rowSortingFieldName is null)
        {
            rowSortingFieldName = rowSortingFieldTitle;
        }
        var columns = new List<PivotTableElement>();
        var rows = new List<PivotTableElement>();
        var columnsKeysHierarchies = new Dictionary<string, Dictionary<int, string>>();
        var totalColumns = new List<Dictionary<string, GraphResultValue>>();
        var totalRows = new List<Dictionary<string, GraphResultValue>>();

        // Entries with only column categories describe column headers, and entries with only row
        // categories describe row headers. Entries with both or neither go to neither list.
        foreach (var entry in filteredData)
        {
            var hasColumnCategories = ContainsAnyCategory(entry, _columnsNames);
            var hasRowCategories = ContainsAnyCategory(entry, _rowsNames);

            //column total
            if (hasColumnCategories && !hasRowCategories)
            {
                totalColumns.Add(entry);
            }
            //row total
            else if (hasRowCategories && !hasColumnCategories)
            {
                totalRows.Add(entry);
            }
        }

        // Field types drive value parsing in SortElements and the DataTypes map of the result.
        var fieldDataTypes = await GetOriginalFieldDataTypesAsync();

        if (_columnsNames.Length > 0)
        {
            columns = GetElements(totalColumns, visibleColumnKeys, _columnsNames, sortingCategoryName,
                ElementType.column, fieldDataTypes);

            columnsKeysHierarchies = GetColumnsKeysHierarchies(columns);

            if (subtotalsPlacement == SubtotalsPlacement.right)
            {
                // Done after the hierarchies are computed, because reordering does not change
                // ancestry.
                MoveSubtotalsToTheRight(ref columns);
            }
        }
        else if (MeasuresInColumns)
        {
            foreach (var measure in _measures)
            {
                var e = new PivotTableElement
                {
                    Name = measure,
                    FieldKey = measure,
                    Measure = measure,
                    Type = ElementType.column
                };

                UpdateElementKey(e);
                columns.Add(e);
            }
        }
        else
        {
            // No categories and no measures on this axis: a single placeholder column, keyed
            // through the empty-chain path of GenerateRawKey.
            var e = new PivotTableElement
            {
                Name = NO_LABEL_VALUES,
                Type = ElementType.column
            };

            UpdateElementKey(e);
            columns.Add(e);
        }

        // A sort with a Key orders rows by the values in one specific column; more than one such
        // sort would make SingleOrDefault throw.
        var itemWithSortingKey = DataConfigAdditional.DataSort?.SingleOrDefault(item => item.Properties.Key is not null);

        Dictionary<string, GraphResultValue>? element;
        if (itemWithSortingKey is not null)
        {
           // Entries that carry the sort key in any of their column key fields, grouped by their
           // ROW_KEY value.
           var sortedQueryResult =  filteredData.Where(e => ContainsKeyValue(e, _columnKeys, itemWithSortingKey.Properties.Key))
                    .ToLookup(e => e[ROW_KEY].Value);
            var sortItemTitle = GetSortItemTitle(itemWithSortingKey);
            //add the value to the total rows
            if (sortedQueryResult.Count > 0)
            {
                foreach (var totalRow in totalRows)
                {
                    // SingleOrDefault throws if two matching entries share a row key; a row with
                    // no entry in the sort column gets a null value.
                    element = sortedQueryResult[totalRow[ROW_KEY].Value].SingleOrDefault();
                    if (element is not null)
                    {
                        totalRow.Add(SORTING_COLUMN_VALUE, new GraphResultValue { Value = element[sortItemTitle].Value });
                    }
                    else
                    {
                        totalRow.Add(SORTING_COLUMN_VALUE, new GraphResultValue { Value = null }); //empty row
                    }
                    
                }
            }
            
        }

        if (_rowsNames.Length > 0)
        {
            rows = GetElements(totalRows, visibleRowKeys, _rowsNames, rowSortingFieldName, ElementType.row,
                fieldDataTypes, itemWithSortingKey);
            // totalRows holds the same dictionary instances as queryResult, so this strips the
            // temporary sort value before export and data building read the entries.
            queryResult.ForEach(e => e.Remove(SORTING_COLUMN_VALUE));
        }
        else if (MeasuresInRows)
        {
            foreach (var measure in _measures)
            {
                var e = new PivotTableElement
                {
                    Name = measure,
                    FieldKey = measure,
                    Measure = measure,
                    Type = ElementType.row
                };

                UpdateElementKey(e);
                rows.Add(e);
            }
        }
        else
        {
            var e = new PivotTableElement
            {
                Name = NO_LABEL_VALUES,
                Type = ElementType.row
            };

            UpdateElementKey(e);
            rows.Add(e);
        }

        if (drill?.ElementType == ElementType.row)
        {
            rows = GetDrillResult(rows, _rowsNames, drill);
        }

        // A drill that names a top-level column was already applied through GetVisibleColumnKeys,
        // so no element filtering is needed for it.
        if (drill?.ElementType == ElementType.column && drill.Target.TopLevelColumnName == null)
        {
            columns = GetDrillResult(columns, _columnsNames, drill);
        }

        var columnsDictionary = new Dictionary<string, PivotTableElement>();
        var columnKeys = new List<string>();

        foreach (var c in columns)
        {
            var key = c.Key;

            // With a top-level column drill the grand-total columns are left out entirely.
            if (drill?.Target.TopLevelColumnName != null && key.StartsWith(SUMMARY_COLUMN_SYSTEM_KEY))
            {
                continue;
            }

            // Every other column is kept for lookup, but only those passing ShouldIncludeColumn
            // become data columns; a duplicate key would throw here.
            columnsDictionary.Add(key, c);
            if (ShouldIncludeColumn(c, subtotalsPlacement))
            {
                columnKeys.Add(key);
            }
        }

        // Keeps ColumnsKeysHierarchies limited to columns that exist in the dictionary.
        foreach (var k in columnsKeysHierarchies.Keys)
        {
            if (!columnsDictionary.ContainsKey(k))
            {
                columnsKeysHierarchies.Remove(k);
            }
        }

        var rowsDictionary = new Dictionary<string, PivotTableElement>();
        var rowKeys = new List<string>();

        foreach (var r in rows)
        {
            var key = r.Key;

            // With measures at ROOT in rows, the grand-total rows are dropped.
            if (MeasuresInRows && _categoryWithMeasure == ROOT && key.StartsWith(SUMMARY_ROW_SYSTEM_KEY))
            {
                continue;
            }

            rowKeys.Add(key);
            rowsDictionary.Add(key, r);
        }

        // Paging counts only regular rows; summary rows are carried separately so totals stay
        // available on every page.
        var regularRowKeys = rowKeys.Where(key => !key.StartsWith(SUMMARY_ROW_SYSTEM_KEY)).ToList();
        var summaryRowKeys = rowKeys.Where(key => key.StartsWith(SUMMARY_ROW_SYSTEM_KEY)).ToList();

        var rowPaginationOptions = ViewOptions?.RowPagination;
        var usePagination = rowPaginationOptions is not null;
        // A negative offset is treated as 0.
        var rowOffset = usePagination ? Math.Max(rowPaginationOptions.Offset, 0) : 0;
        var rowLimit = rowPaginationOptions?.Limit is > 0 and var requestedLimit
            ? Math.Min(requestedLimit, DisplayRowsLimit)
            : DisplayRowsLimit;
        // Example: 80 regular rows, limit 100, offset 0 gives no paging, and the paging fields of
        // the result stay null.
        var shouldPaginate = !ExportMode && usePagination &&
                              (regularRowKeys.Count > rowLimit || rowOffset > 0);
        bool? isRowsLimitReached = null;

        if (shouldPaginate)
        {
            if (ViewOptions is { HideZeroMeasures: true })
            {
                var resultColumnKeysSet = columnKeys.ToFrozenSet();
                var resultRowKeysSet = rowKeys.ToFrozenSet();
                var hideCountData = BuildData(filteredData, resultColumnKeysSet, resultRowKeysSet);
                _ = new List<string>(rowKeys)
                    .Where(r => hideCountData.Keys.Contains(r) ||
                        hideCountData.Keys.Any(key => key.StartsWith(r)))
                    .ToList().Count;
            }

            // Example: 250 regular rows, offset 100, limit 100 gives rows 100 to 199 and a reached
            // flag of true (200 < 250); offset 200 gives 50 rows and false.
            var pagedRegularRowKeys = regularRowKeys.Skip(rowOffset).Take(rowLimit).ToList();
            isRowsLimitReached = rowOffset + pagedRegularRowKeys.Count < regularRowKeys.Count;
            rowKeys = pagedRegularRowKeys;
            var displayedRowsKeys = rowKeys.ToHashSet();
            rowsDictionary = rowsDictionary
                .Where(kvp => displayedRowsKeys.Contains(kvp.Key))
                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
        }

        var resultColumnKeysForData = columnKeys.ToFrozenSet();
        var resultRowKeysForData = rowKeys.ToFrozenSet();
        // When paging, summary row keys are added to the build set so their totals are still
        // computed even though they are outside the page.
        var dataRowKeysForSummary = shouldPaginate && summaryRowKeys.Count > 0
            ? summaryRowKeys.ToFrozenSet()
            : FrozenSet<string>.Empty;
        var dataRowKeysForBuild = shouldPaginate && dataRowKeysForSummary.Count > 0
            ? resultRowKeysForData.Concat(dataRowKeysForSummary).ToFrozenSet()
            : resultRowKeysForData;

        // An empty page skips BuildData, which would otherwise treat an empty key set as no filter
        // and return every row.
        Dictionary<string, Dictionary<string, GraphResultValue>> builtData =
            shouldPaginate && dataRowKeysForBuild.Count == 0
                ? []
                : BuildData(filteredData, resultColumnKeysForData, dataRowKeysForBuild);

        var data = builtData;

        Dictionary<string, Dictionary<string, GraphResultValue>>? summaryData = null;

        // Splits the built matrix back into the page rows and the summary rows.
        if (shouldPaginate && dataRowKeysForSummary.Count > 0)
        {
            data = new Dictionary<string, Dictionary<string, GraphResultValue>>(builtData.Count);
            summaryData = new Dictionary<string, Dictionary<string, GraphResultValue>>(dataRowKeysForSummary.Count);

            foreach (var dataEntry in builtData)
            {
                var rowKey = dataEntry.Key;
                var rowData = dataEntry.Value;

                if (dataRowKeysForSummary.Contains(rowKey))
                {
                    summaryData.Add(rowKey, rowData);
                }
                else
                {
                    data.Add(rowKey, rowData);
                }
            }
        }

        var summaryRows = shouldPaginate && summaryRowKeys.Count > 0
            ? rows.Where(row => dataRowKeysForSummary.Contains(row.Key)).ToDictionary(row => row.Key, row => row)
            : null;

        // Data types are limited to categories, measures and the column sorting field.
        var columnFields = (!string.IsNullOrEmpty(sortingCategoryName)
                ? fieldDataTypes.Where(kvp => kvp.Key == sortingCategoryName ||
                                              _rowsNames.Concat(_columnsNames).Concat(_measures).Contains(kvp.Key))
                : fieldDataTypes.Where(kvp => _rowsNames.Concat(_columnsNames).Concat(_measures).Contains(kvp.Key)))
            .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

        // Export data is taken from the full query result, not the visibility-filtered entries.
        var dataForExport = ExportMode ? GetDataForExport(queryResult, sortingCategoryName, rows, columnsDictionary) : null;

        // Removes header entries whose rows or columns have no values left after BuildData pruned
        // zeros.
        if (ViewOptions is { HideZeroMeasures: true })
        {
            var dataColumnKeys = data.Values.SelectMany(v => v.Keys).Distinct().ToFrozenSet();

            if (MeasuresInRows)
            {
                // With measures in rows, row keys carry measure suffixes, so matching is delegated
                // to PivotTableHelper.GetKeysWithData with the raw-to-hashed key cache.
                var rowsKeysWithData = PivotTableHelper.GetKeysWithData(rowKeys, data.Keys, _keys);

                rowsDictionary = rowsDictionary
                    .Where(r => rowsKeysWithData.Contains(r.Key))
                    .ToDictionary(k => k.Key, v => v.Value);
                rowKeys = [.. rowKeys.Where(r => rowsKeysWithData.Contains(r))];
                columnsDictionary = columnsDictionary
                    .Where(r => dataColumnKeys.Contains(r.Key))
                    .ToDictionary(k => k.Key, v => v.Value);
                columnsKeysHierarchies = columnsKeysHierarchies
                    .Where(r => dataColumnKeys.Contains(r.Key))
                    .ToDictionary(k => k.Key, v => v.Value);
                columnKeys = [.. columnKeys.Where(r => dataColumnKeys.Contains(r))];
            }
            else
            {
                rowsDictionary = rowsDictionary
                    .Where(r => data.Keys.Contains(r.Key))
                    .ToDictionary(k => k.Key, v => v.Value);
                rowKeys = [.. rowKeys.Where(r => data.Keys.Contains(r))];

                // Ancestors of every column that has data are kept too, so parent headers survive
                // even without cells of their own.
                var dataColumnKeysWithParents = dataColumnKeys.SelectMany(columnKey =>
                        columnsKeysHierarchies.GetValueOrDefault(columnKey)?.Values ?? Enumerable.Empty<string>())
                    .Concat(dataColumnKeys)
                    .ToFrozenSet();

                columnsDictionary = columnsDictionary
                    .Where(r => dataColumnKeysWithParents.Contains(r.Key))
                    .ToDictionary(k => k.Key, v => v.Value);
                columnsKeysHierarchies = columnsKeysHierarchies
                    .Where(r => dataColumnKeysWithParents.Contains(r.Key))
                    .ToDictionary(k => k.Key, v => v.Value);
                columnKeys = [.. columnKeys.Where(r => dataColumnKeysWithParents.Contains(r))];
            }
        }

        result.Data = new PivotTableResult
        {
            Columns = columnsDictionary,
            ColumnsKeys = columnKeys,
            ColumnsKeysHierarchies = columnsKeysHierarchies,
            Rows = rowsDictionary,
            RowsKeys = rowKeys,
            SummaryRows = summaryRows,
            SummaryRowsKeys = shouldPaginate && summaryRowKeys.Count > 0 ? summaryRowKeys : null,
            Data = data,
            SummaryData = summaryData,
            DataTypes = columnFields,
            DataForExport = dataForExport,
            RowLimit = shouldPaginate ? rowLimit : null,
            RowOffset = shouldPaginate ? rowOffset : null,
            TotalRows = shouldPaginate ? regularRowKeys.Count : null,
            IsRowsLimitReached = isRowsLimitReached
        };

        return result;
    }

    /// <summary>
    /// Decides whether a column header also becomes a data column. Example with measures in columns
    /// under Year (level 1): {Year:2020} without a measure is excluded; {Year:2020, Quarter:Q1}
    /// with a measure is kept; the empty-chain summary column is kept.
    /// </summary>
    private bool ShouldIncludeColumn(PivotTableElement column, SubtotalsPlacement subtotalsPlacement)
    {
        ArgumentNullException.ThrowIfNull(column);

        var categoryWithMeasure = column.CategoryWithMeasure ?? _categoryWithMeasure;

        // With subtotals disabled, a subtotal that has deeper levels gets no data column.
        if (subtotalsPlacement == SubtotalsPlacement.disabled && HasChildren(column))
        {
            return false;
        }

        // && binds tighter than ||: the first clause drops a non-empty column chain that lacks the
        // measure category, and the second drops a chain that has it but carries no measure.
        if (_typeOfElementWithMeasure == ElementType.column && _measuresLevel > 0 &&
            column.ElementsChain.Count > 0 && !column.ElementsChain.ContainsKey(categoryWithMeasure) ||
            column.ElementsChain.ContainsKey(categoryWithMeasure) && column.Measure == null)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// An element has children when it is a subtotal above the deepest level of its axis.
    /// </summary>
    private bool HasChildren(PivotTableElement element)
    {
        ArgumentNullException.ThrowIfNull(element);

        return element.IsSubtotal &&
               element.Level < GetMaxLevelForType(element.Type);
    }

    private int GetMaxLevelForType(ElementType elementType)
    {
        return elementType switch
        {
            ElementType.column => _columnsNames.Length,
            _ => _rowsNames.Length
        };
    }

    /// <summary>
    /// Chooses the name under which the sort item's values appear in entries and in field data
    /// types.
    /// </summary>
    private static string GetSortItemTitle(DataConfigItem itemWithSortingKey)
    {
       return itemWithSortingKey.Properties.IsHashCodeTitle ?
            itemWithSortingKey.Properties.OriginalFormula :
            itemWithSortingKey.Properties.Title;
    }

    /// <summary>
    /// Maps each query column alias to a data type. It uses the linked data set field's ETL type
    /// when there is one, otherwise the type reported with the query data; later aliases overwrite
    /// earlier ones.
    /// </summary>
    private async Task<Dictionary<string, DataSetFieldDataType>> GetOriginalFieldDataTypesAsync()
    {
        var result = new Dictionary<string, DataSetFieldDataType>();

        var fieldIds = DataConfigs.GetAllFieldIds(DataConfigAdditional, false);

        var dataSetFields = await DatabaseContext.DataSetFields
            .Where(f => fieldIds.Contains(f.Id))
            .ToArrayAsync();

        var localDataSetFields = DataConfigs.GetDataSetFieldsLinkedByUniqueAlias(dataSetFields);

        foreach (var fieldData in QueryResult.QueryData.FieldData)
        {
            result[fieldData.ColumnAlias] = localDataSetFields.TryGetValue(fieldData.ColumnAlias, out var dsField)
                ? ((EtlTableField)dsField).DataType
                : fieldData.DataType;
        }

        return result;
    }

    /// <summary>
    /// Reverses GenerateKey by a linear search over the cache. Unknown keys, including unhashed
    /// summary keys, come back unchanged.
    /// </summary>
    private string GetRawKey(string encryptedKey)
    {
        return _keys.FirstOrDefault(x => string.Equals(x.Value, encryptedKey, StringComparison.Ordinal)).Key ??
               encryptedKey;
    }

    /// <summary>
    /// Reorders columns so subtotals follow their children. Sorting is stable: non-summary columns
    /// first, then for each category by the position of the matching (raw key, value) pair in the
    /// order of appearance. Measures are ordered at their level.
    /// </summary>
    private void MoveSubtotalsToTheRight(ref List<PivotTableElement> columns)
    {
        var values = new List<Element>();
        foreach (var element in columns)
        {
            foreach (var category in _columnsNames)
            {
                if (element.ElementsChain.TryGetValue(category, out var value))
                {
                    values.Add(new Element(GetRawKey(element.Key), value));
                }
            }
        }

        values.AddRange(_measures.Select(x => new Element(x)));

        // Grand-total columns sort last.
        var sortedObjects = columns.OrderBy(c => c.Key.StartsWith(SUMMARY_COLUMN_SYSTEM_KEY) ? 1 : 0);

        if (MeasuresInColumns && _measuresLevel == 0)
        {
            // Measures at level 0 group all columns by measure first.
            sortedObjects = sortedObjects.ThenBy(c =>
                (uint)values.IndexOf(c.Measure != null ? new Element(c.Measure) : Element.Empty));
        }

        foreach (var name in _columnsNames)
        {
            // A matching pair needs an equal value whose raw key is a prefix of the column's raw
            // key. When no element matches, FindIndex or IndexOf returns -1, and the uint cast
            // turns it into 4294967295, so columns lacking this category sort after their
            // children.
            sortedObjects = sortedObjects.ThenBy(c =>
                    (uint)values.FindIndex(e => c.ElementsChain.TryGetValue(name, out var t)
                        ? GetRawKey(c.Key).StartsWith(GetRawKey(e.Key)) && e.Value == t
                        : e.Equals(Element.Empty)));

            // Measures placed under this category order the columns by measure right after this
            // level.
            if (MeasuresInColumns && _measuresLevel == _columnsNames.IndexOf(name) + 1)
            {
                sortedObjects = sortedObjects.ThenBy(c =>
                    (uint)values.IndexOf(c.Measure != null ? new Element(c.Measure) : Element.Empty));
            }
        }

        columns = sortedObjects.ToList();
    }

    /// <summary>
    /// Keeps the elements below a drill target, matching its chain as decided by
    /// PivotTableHelper.Includes and its measure if it names one. The drilled element itself is
    /// dropped unless it is a measure-bearing column at the measures level.
    /// </summary>
    private List<PivotTableElement> GetDrillResult(IReadOnlyList<PivotTableElement> elements,
        IReadOnlyList<string> categories, DrillOptionsViewModel drill)
    {
        var elementsChain = new Dictionary<string, string>();

        for (var i = 0; i < drill.Target.ElementsChain.Count; i++)
        {
            // The target chain must not be longer than the category list, or this indexing throws.
            elementsChain[categories[i]] = HandleNullOrEmptyValue(drill.Target.ElementsChain[i]);
        }

        string drillElement = PivotTableHelper.ConvertToString(elementsChain, categories);

        var result = new List<PivotTableElement>();

        foreach (var element in elements)
        {
            // When drilling from the top, the ROOT measure headers are skipped.
            if (!drill.Target.ElementsChain.Any() && element.ElementsChain.Count == 1 &&
                element.ElementsChain.Single().Key == ROOT)
            {
                continue;
            }

            string currentElement = PivotTableHelper.ConvertToString(element.ElementsChain, categories);

            if (!PivotTableHelper.Includes(element.ElementsChain, elementsChain))
            {
                continue;
            }

            if (drill.Target.Measure != null && drill.Target.Measure != element.Measure)
            {
                continue;
            }

            // The drilled element itself is dropped, except when it is a column carrying a measure
            // exactly at a positive measures level.
            if (currentElement == drillElement && (drill.ElementType != ElementType.column ||
                                                   element.Measure == null || _measuresLevel != drill.Target.ElementsChain.Count ||
                                                   _measuresLevel <= 0))
            {
                continue;
            }

            result.Add(element);
        }

        return result;
    }

    /// <summary>
    /// Stamps each entry with row and column keys. Each chain stops at the first missing category,
    /// so a total entry gets a shorter chain. Example: columns [Year, Quarter], measures [Sales,
    /// Cost] in columns, entry with Year 2020 only: the column chain is {Year:2020} and it gets one
    /// ROW_KEY plus COLUMN_KEY suffixed with Sales and with Cost. Calling it twice on an entry
    /// throws because Add finds the field.
    /// </summary>
    public void AddKeys(IReadOnlyList<Dictionary<string, GraphResultValue>> data)
    {
        foreach (var entry in data)
        {
            var columnChain = new Dictionary<string, string>();
            var rowChain = new Dictionary<string, string>();

            // Key for columns: pivot all categories
            foreach (var category in _columnsNames)
            {
                if (!entry.TryGetValue(category, out var value))
                {
                    break;
                }

                columnChain.Add(category, HandleNullOrEmptyValue(value.Value));
            }

            // Key for rows: pivot all categories
            foreach (var category in _rowsNames)
            {
                if (!entry.TryGetValue(category, out var value))
                {
                    break;
                }

                rowChain.Add(category, HandleNullOrEmptyValue(value.Value));
            }

            if (MeasuresInColumns)
            {
                string rowKey = GenerateKey(rowChain, null, ElementType.row);

                entry.Add(ROW_KEY, new GraphResultValue { Value = rowKey });

                foreach (var measure in _measures)
                {
                    string columnKey = GenerateKey(columnChain, measure, ElementType.column);

                    entry.Add(COLUMN_KEY + GetSuffixFromMeasure(measure),
                        new GraphResultValue { Value = columnKey });
                }
            }
            else
            {
                string columnKey = GenerateKey(columnChain, null, ElementType.column);
                entry.Add(COLUMN_KEY, new GraphResultValue { Value = columnKey });

                foreach (var measure in _measures)
                {
                    string rowKey = GenerateKey(rowChain, measure, ElementType.row);

                    entry.Add(ROW_KEY + GetSuffixFromMeasure(measure),
                        new GraphResultValue { Value = rowKey });
                }
            }
        }
    }

    /// <summary>
    /// Keeps entries whose key fields match the visible or drilled key sets; an axis with an empty
    /// set is not filtered. Export mode returns every entry unfiltered.
    /// </summary>
    private List<Dictionary<string, GraphResultValue>> GetFilteredData(
        List<Dictionary<string, GraphResultValue>> data, HashSet<string> visibleColumnKeys,
        HashSet<string> visibleRowKeys)
    {
        var columnKeys = new HashSet<string>();
        var rowKeys = new HashSet<string>();

        if (ExportMode)
        {
            return data.ToList();
        }

        var drill = ViewOptions.Drill;
        if (visibleColumnKeys != null)
        {
            // An explicit visible set takes precedence over drill keys.
            columnKeys.UnionWith(visibleColumnKeys);
        }
        else if (drill?.ElementType == ElementType.column)
        {
            // Drill keys plus the grand-total keys, per measure when measures are on this axis.
            var drillKeys = GetDrillKeys(data, drill);

            columnKeys.UnionWith(drillKeys);

            if (_typeOfElementWithMeasure == drill.ElementType)
            {
                foreach (var measure in _measures)
                {
                    columnKeys.Add(SUMMARY_COLUMN_SYSTEM_KEY + GetSuffixFromMeasure(measure));
                }
            }
            else
            {
                columnKeys.Add(SUMMARY_COLUMN_SYSTEM_KEY);
            }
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
            {
                foreach (var measure in _measures)
                {
                    rowKeys.Add(SUMMARY_ROW_SYSTEM_KEY + GetSuffixFromMeasure(measure));
                }
            }
            else
            {
                rowKeys.Add(SUMMARY_ROW_SYSTEM_KEY);
            }
        }

        IEnumerable<Dictionary<string, GraphResultValue>> result = data;
        if (columnKeys.Count > 0)
        {
            // An entry passes when any of its column key fields holds a wanted key, which covers
            // each per-measure field.
            result = result.Where(e => ContainsAnyKeyValue(e, _columnKeys, columnKeys));
        }

        if (rowKeys.Count > 0)
        {
            result = result.Where(e => ContainsAnyKeyValue(e, _rowKeys, rowKeys));
        }

        return result.ToList();
    }

    /// <summary>
    /// Returns the visible column keys, or null when neither a top-level column drill nor column
    /// auto-drill applies.
    /// </summary>
    private HashSet<string> GetVisibleColumnKeys(List<Dictionary<string, GraphResultValue>> data)
    {
        HashSet<string>? columnKeys = null;

        var topLevelColumnName = ViewOptions.Drill?.Target.TopLevelColumnName;
        if (topLevelColumnName != null)
        {
            return GetAllVisibleElementsKeys(data, [], ElementType.column, topLevelColumnName);
        }

        if (_columnsNames.Length > 0 && ViewOptions.Autodrill is AutoDrillType.columns or AutoDrillType.all &&
            ViewOptions.Drill?.ElementType != ElementType.column)
        {
            columnKeys = [];

            // Stored visible column tuples are deduplicated by ordinal sequence equality first.
            var visibleColumnSet =
                DataConfigAdditional.PivotTable?.DrillState?.VisibleColumns?
                    .Distinct(VisibleColumnComparer.Instance)
                    .ToList()
                ?? new List<List<string>>();

            foreach (var tuple in visibleColumnSet)
            {
                string? measure = null;
                int? measureIndex = null;
                if (MeasuresInColumns)
                {
                    // A tuple may mix category values and a measure name. The measure with the
                    // lowest configured index wins, for example with measures [Sales, Cost] the
                    // tuple [2020, Cost, Q1] gives Cost at position 1.
                    var min = int.MaxValue;
                    for (var i = 0; i < tuple.Count; i++)
                    {
                        var value = tuple[i];
                        if (value == null || !_measureIndexes.TryGetValue(value, out var index)) continue;

                        if (index >= min) continue;

                        measure = value;
                        measureIndex = i;
                        min = index;

                        if (min == 0)
                        {
                            break;
                        }
                    }
                }

                var elementsChain = new Dictionary<string, string>();

                // The remaining values fill the categories in order: [2020, Cost, Q1] becomes
                // {Year:2020, Quarter:Q1}.
                for (int i = 0, chainIndex = 0; i < tuple.Count && chainIndex < _columnsNames.Length; i++)
                {
                    if (i != measureIndex)
                    {
                        elementsChain[_columnsNames[chainIndex++]] = HandleNullOrEmptyValue(tuple[i]);
                    }
                }

                // When the measure is not first, a key is also generated with the measure placed
                // on the category just before it, alongside the default placement.
                if (measureIndex is > 0)
                {
                    columnKeys.Add(GenerateKey(elementsChain, measure, ElementType.column,
                        _columnsNames[measureIndex.Value - 1]));
                }

                columnKeys.Add(GenerateKey(elementsChain, measure, ElementType.column));
            }

            columnKeys = GetAllVisibleElementsKeys(data, columnKeys, ElementType.column);
        }

        return columnKeys;
    }

    /// <summary>
    /// Returns the visible row keys, or null when row auto-drill does not apply or a row drill is
    /// active.
    /// </summary>
    private HashSet<string> GetVisibleRowKeys(List<Dictionary<string, GraphResultValue>> data)
    {
        HashSet<string>? rowKeys = null;

        if (_rowsNames.Length > 0 &&
            ViewOptions.Autodrill is AutoDrillType.rows or AutoDrillType.all &&
            ViewOptions.Drill?.ElementType != ElementType.row)
        {
            rowKeys = DataConfigAdditional.PivotTable?.DrillState?.VisibleRowKeys?.ToHashSet() ?? [];

            // For measures below ROOT in rows, the per-measure keys of entries exactly at the
            // measure category level (they have it and lack the next category) are added, so those
            // measure rows show.
            if (MeasuresInRows && _categoryWithMeasure != ROOT)
            {
                var dataWithCategory = data.Where(e => e.ContainsKey(_categoryWithMeasure));

                if (_measuresLevel < _rowsNames.Length)
                {
                    dataWithCategory = dataWithCategory.Where(e => !e.ContainsKey(_rowsNames[_measuresLevel]));
                }

                foreach (var measure in _measures)
                {
                    rowKeys.AddRange(dataWithCategory.Select(e => e[ROW_KEY + GetSuffixFromMeasure(measure)].Value));
                }
            }

            rowKeys = GetAllVisibleElementsKeys(data, rowKeys, ElementType.row);
        }

        return rowKeys;
    }

    /// <summary>
    /// Expands requested visible keys into all keys needed to show them: siblings along each key's
    /// path, per-measure keys and the grand-total keys. A top-level column name instead selects the
    /// entries under that column.
    /// </summary>
    private HashSet<string> GetAllVisibleElementsKeys(List<Dictionary<string, GraphResultValue>> data,
        HashSet<string> visibleElementsKeys, ElementType elementType, string? topLevelColumnName = null)
    {
        var result = new HashSet<string>();

        var categoryKeyPrefix = elementType == ElementType.column ? COLUMN_KEY : ROW_KEY;
        var categories = elementType == ElementType.column ? _columnsNames : _rowsNames;
        var withMeasure = _typeOfElementWithMeasure == elementType ? _categoryWithMeasure : null;

        // Reads the key field names from the first entry, so data must be non-empty; the caller
        // guarantees at least two entries.
        var categoryKeys = data[0].Keys.Where(k => k.StartsWith(categoryKeyPrefix)).ToList();

        if (topLevelColumnName != null)
        {
            // Compares the raw entry value, not the NULL or EMPTY sentinel.
            var targetGroup = data.Where(e =>
                e.ContainsKey(categories[0]) && e[categories[0]].Value == topLevelColumnName);
            if (categories.Length > 1)
            {
                targetGroup = targetGroup.Where(e => !e.ContainsKey(categories[1]));
            }

            foreach (var categoryKey in categoryKeys)
            {
                result.UnionWith(targetGroup.Select(e => e[categoryKey].Value));
            }
        }
        else
        {
            var showAllRowsOrCols = visibleElementsKeys.Count >= ExplicitVisibleElementsIndexThreshold;

            // With measures at ROOT on this axis, each measure's root key is always visible.
            if (withMeasure == ROOT)
            {
                foreach (var measure in _measures)
                {
                    result.Add(GenerateKeyForRoot(measure));
                }
            }
            else if (visibleElementsKeys.Count == 0)
            {
                // With nothing requested, the top-level entries (first category present, second
                // absent) seed the set; the caller's set is extended in place.
                var firstCategory = categories[0];
                var groups = data.Where(e => e.ContainsKey(firstCategory));
                if (categories.Length > 1)
                {
                    groups = groups.Where(e => !e.ContainsKey(categories[1]));
                }

                foreach (var categoryKey in categoryKeys)
                {
                    visibleElementsKeys.UnionWith(groups.Select(e => e[categoryKey].Value));
                }

                // When measures are on this axis but not under the first category, per-measure
                // keys are added with the measure placed on the first category.
                if (_typeOfElementWithMeasure == elementType && firstCategory != withMeasure)
                {
                    foreach (var group in groups)
                    {
                        var element = new Dictionary<string, string>
                        {
                            [firstCategory] = HandleNullOrEmptyValue(group[firstCategory].Value)
                        };
                        foreach (var measure in _measures)
                        {
                            result.Add(GenerateKey(element, measure, elementType, firstCategory));
                        }
                    }
                }
            }

            string[] summarySystemKeys = [
                SUMMARY_COLUMN_SYSTEM_KEY, SUMMARY_ROW_SYSTEM_KEY, NO_COLUMNS_SYSTEM_KEY, NO_ROWS_SYSTEM_KEY
            ];

            Dictionary<string, (Dictionary<string, GraphResultValue> Entry, string Key)>? indexedData = null;
            if (showAllRowsOrCols)
            {
                // TryAdd keeps the first entry for each key value, matching the first-match order
                // of the scan below.
                indexedData = new Dictionary<string, (Dictionary<string, GraphResultValue>, string)>();
                foreach (var entry in data)
                {
                    foreach (var k in entry.Keys)
                    {
                        if (!k.StartsWith(categoryKeyPrefix))
                        {
                            continue;
                        }

                        var val = entry[k].Value;
                        if (val != null)
                        {
                            indexedData.TryAdd(val, (entry, k));
                        }
                    }
                }
            }

            foreach (var key in visibleElementsKeys)
            {
                // Summary keys need no expansion, and keys already produced are skipped.
                if (summarySystemKeys.Any(key.StartsWith) || result.Contains(key))
                {
                    continue;
                }

                Dictionary<string, GraphResultValue>? targetElement = null;
                string? categoryKey = null;

                if (indexedData != null)
                {
                    if (indexedData.TryGetValue(key, out var match))
                    {
                        targetElement = match.Entry;
                        categoryKey = match.Key;
                    }
                }
                else
                {
                    foreach (var entry in data)
                    {
                        foreach (var k in entry.Keys)
                        {
                            if (!k.StartsWith(categoryKeyPrefix) || entry[k].Value != key)
                            {
                                continue;
                            }

                            categoryKey = k;
                            targetElement = entry;
                            break;
                        }

                        if (targetElement != null)
                        {
                            break;
                        }
                    }
                }

                if (targetElement == null)
                {
                    continue;
                }

                IEnumerable<Dictionary<string, GraphResultValue>> selectedRows = data;

                // For each level along the target's path, adds the key values of the sibling
                // entries at exactly that level that share the target's ancestor values. Example:
                // target {Year:2020, Quarter:Q2} yields all years, then all quarters of 2020.
                for (var categoryIndex = 0; categoryIndex < categories.Length; categoryIndex++)
                {
                    var i = categoryIndex;

                    if (!targetElement.ContainsKey(categories[i]))
                    {
                        break;
                    }

                    selectedRows = selectedRows.Where(e => e.ContainsKey(categories[i]));

                    var mask = i + 1 >= categories.Length ? selectedRows : selectedRows.Where(e => !e.ContainsKey(categories[i + 1]));

                    for (var j = 0; j < i; j++)
                    {
                        var category = categories[j];
                        mask = mask.Where(e => e[category].Value == targetElement[category].Value);
                    }

                    // Uses the same key field in which the target's key was found.
                    mask = mask.DistinctBy(e => e[categoryKey].Value);
                    result.UnionWith(mask.Select(e => e[categoryKey].Value));

                    // At the measure category on the measure axis, the measure-less header key of
                    // each matched entry is also added.
                    if (_typeOfElementWithMeasure != elementType || categories[i] != withMeasure)
                    {
                        continue;
                    }

                    foreach (var activeRow in mask)
                    {
                        var element = new Dictionary<string, string>();
                        foreach (var category in categories)
                        {
                            if (!activeRow.TryGetValue(category, out var val))
                            {
                                break;
                            }

                            element.Add(category, HandleNullOrEmptyValue(val.Value));
                        }

                        result.Add(GenerateKey(element, null, elementType));
                    }
                }
            }
        }

        // Requested keys are always kept, including those no entry carries.
        result.UnionWith(visibleElementsKeys);

        var summarySystemKey = elementType == ElementType.column
            ? _columnsNames.Length > 0 ? SUMMARY_COLUMN_SYSTEM_KEY : NO_COLUMNS_SYSTEM_KEY
            : _rowsNames.Length > 0 ? SUMMARY_ROW_SYSTEM_KEY : NO_ROWS_SYSTEM_KEY;

        // Grand-total keys for this axis, per measure when measures are on it.
        if (_typeOfElementWithMeasure == elementType)
        {
            foreach (var measure in _measures)
            {
                result.Add(summarySystemKey + GetSuffixFromMeasure(measure));
            }
        }
        else
        {
            result.Add(summarySystemKey);
        }

        return result;
    }

    /// <summary>
    /// Returns key values of the direct children of a drill target: entries matching the target
    /// values level by level that have the next category but not the one after it. Example: rows
    /// [Country, City, Street], target [France] selects France entries that have a City and no
    /// Street.
    /// </summary>
    private HashSet<string> GetDrillKeys(IReadOnlyList<Dictionary<string, GraphResultValue>> inputData,
        DrillOptionsViewModel drill)
    {
        var result = new HashSet<string>();

        var categories = drill.ElementType == ElementType.column ? _columnsNames : _rowsNames;
        var itemKeys = drill.ElementType == ElementType.column ? _columnKeys : _rowKeys;

        IEnumerable<Dictionary<string, GraphResultValue>> newData = inputData;
        for (var i = 0; i < drill.Target.ElementsChain.Count; i++)
        {
            var category = categories[i];
            var index = i;
            newData = newData.Where(e =>
                e.ContainsKey(category) && e[category].Value == drill.Target.ElementsChain[index]);
        }

        // The target chain must be shorter than the category list, or this indexing throws.
        newData = newData.Where(e => e.ContainsKey(categories[drill.Target.ElementsChain.Count]));

        if (drill.Target.ElementsChain.Count < categories.Length - 1)
        {
            newData = newData.Where(e => !e.ContainsKey(categories[drill.Target.ElementsChain.Count + 1]));
        }

        // A drilled measure restricts the result to that measure's key field only.
        if (drill.Target.Measure != null)
        {
            var localKey = drill.ElementType == ElementType.column
                ? COLUMN_KEY + GetSuffixFromMeasure(drill.Target.Measure)
                : ROW_KEY + GetSuffixFromMeasure(drill.Target.Measure);
            itemKeys = [localKey];
        }

        foreach (var entry in newData)
        {
            foreach (var k in itemKeys)
            {
                if (entry.TryGetValue(k, out var value))
                {
                    result.Add(value.Value);
                }
            }
        }

        return result;
    }

    private static bool ContainsAnyCategory(Dictionary<string, GraphResultValue> entry, IEnumerable<string> categories)
    {
        foreach (var category in categories)
        {
            if (entry.ContainsKey(category))
            {
                return true;
            }
        }

        return false;
    }

    private static bool ContainsAnyKeyValue(Dictionary<string, GraphResultValue> entry, IReadOnlyList<string> keys,
        HashSet<string> values)
    {
        foreach (var key in keys)
        {
            if (entry.TryGetValue(key, out var entryValue) && values.Contains(entryValue.Value))
            {
                return true;
            }
        }

        return false;
    }

    private static bool ContainsKeyValue(Dictionary<string, GraphResultValue> entry, IReadOnlyList<string> keys,
        string targetValue)
    {
        foreach (var key in keys)
        {
            if (entry.TryGetValue(key, out var entryValue) && entryValue.Value == targetValue)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Example: measures [Sales, Cost] with measures on this axis give the prefix suffixed with
    /// Sales and with Cost; otherwise only the bare prefix.
    /// </summary>
    private ImmutableArray<string> GetSystemKeys(string keyPrefix, bool withMeasures)
    {
        if (!withMeasures)
        {
            return [keyPrefix];
        }

        var keys = new List<string>();

        keys.AddRange(_measures.Select(measure => keyPrefix + GetSuffixFromMeasure(measure)));

        return [.. keys];
    }

    /// <summary>
    /// Builds the ordered header list for one axis: a category tree flattened depth-first, measure
    /// copies on the measure axis and trailing grand-total elements, with keys assigned at the end.
    /// </summary>
    private List<PivotTableElement> GetElements(List<Dictionary<string, GraphResultValue>> totalElements,
        HashSet<string> visibleElements, IReadOnlyList<string> labels, string? sortingFieldName,
        ElementType elementType,
        Dictionary<string, DataSetFieldDataType> fieldDataTypes, DataConfigItem? itemWithSortingKey = null)
    {
        var elements = FlattenElements(GetElementHierarchies(totalElements,
                labels, sortingFieldName, itemWithSortingKey, elementType, fieldDataTypes), elementType);

        if (_typeOfElementWithMeasure == elementType)
        {
            HandleMeasures(ref elements, elementType);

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
            elements.Add(new PivotTableElement
            {
                IsSubtotal = false,
                Type = elementType
            });
        }

        // Recomputes every element's key, including those HandleMeasures already set.
        elements.ForEach(UpdateElementKey);

        if (visibleElements is { Count: > 0 } && MeasuresInRows)
        {
            // With measures in rows and a visible set, invisible rows are removed first. A
            // subtotal with no later visible descendant is then demoted so it is no longer shown
            // as expandable.
            elements.RemoveAll(e => !visibleElements.Contains(e.Key));

            for (var i = 0; i < elements.Count; i++)
            {
                var element = elements[i];

                if (!element.IsSubtotal)
                {
                    continue;
                }

                if (element.ElementsChain.ContainsKey(ROOT))
                {
                    // A ROOT measure header stays a subtotal only while some deeper element with
                    // the same measure follows it.
                    if (!elements.Skip(i + 1).Any(e => e.Level > 0 && e.Measure == element.Measure))
                    {
                        element.IsSubtotal = false;
                    }
                }
                else
                {
                    if (!elements.Skip(i + 1).Any(e => PivotTableHelper.Includes(e.ElementsChain, element.ElementsChain)
                                                      && (element.Measure == null || e.Measure == element.Measure)))
                    {
                        element.IsSubtotal = false;
                    }
                }
            }
        }

        return elements;
    }

    /// <summary>
    /// Builds the category tree recursively. At each level the entries with the fewest fields
    /// define the children, their distinct values in sort order become nodes, and each node
    /// recurses into the entries grouped under its value. Example: {FR}, {FR,Paris}, {FR,Lyon},
    /// {DE}: level 0 gives FR and DE, and the FR group then yields Paris and Lyon.
    /// </summary>
    private List<ElementTree> GetElementHierarchies(
        List<Dictionary<string, GraphResultValue>> totalElements, IReadOnlyList<string> labels, string? colSortingFieldName, DataConfigItem? itemWithSortingKey,
        ElementType elementType,
        Dictionary<string, DataSetFieldDataType> fieldDataTypes, int nestingLevel = 0,
        Dictionary<string, string>? elementsChain = null)
    {
        var result = new List<ElementTree>();
        if (labels.Count == 0 || totalElements == null || totalElements.Count == 0)
        {
            return result;
        }

        elementsChain ??= [];

        if (labels.Count > nestingLevel)
        {
            var fieldName = labels[nestingLevel];

            // Check if there is an element without label at current nesting level.
            // It must be removed, so tree won't become broken later.
            int indexOfBrokenElement = -1;
            // In a group passed down from a parent, the parent's own entry lacks this label and is
            // the only one with the fewest fields, as {FR} in the FR group. Skipping it keeps it
            // from being taken as the sole child.
            if (nestingLevel > 0 && totalElements.Count > 1)
            {
                int minCount = int.MaxValue;
                int minCountElementsNumber = 0;
                int minCountElementIndex = -1;
                for (var i = 0; i < totalElements.Count; i++)
                {
                    var count = totalElements[i].Count;
                    if (count < minCount)
                    {
                        minCount = count;
                        minCountElementsNumber = 1;
                        minCountElementIndex = i;
                    }
                    else if (count == minCount)
                    {
                        minCountElementsNumber++;
                    }
                }

                // Check number of elements with minimum number of fields.
                // If only one has so, we can assume that this is broken element which must be removed.
                if (minCountElementsNumber == 1)
                {
                    indexOfBrokenElement = minCountElementIndex;
                }
            }

            var containsFieldName = false;
            var minFieldsCount = int.MaxValue;
            var totalElementsWithMinCount = new List<Dictionary<string, GraphResultValue>>();
            var dataGroupedByLabelValue = new Dictionary<string, List<Dictionary<string, GraphResultValue>>>();

            // Count minimum number of fields in order to categorize totalElemnt as subtotal or as total
            for (var i = 0; i < totalElements.Count; i++)
            {
                if (i == indexOfBrokenElement)
                {
                    continue;
                }

                Dictionary<string, GraphResultValue> element = totalElements[i];

                //there are still some elements to split by
                containsFieldName |= element.ContainsKey(fieldName);

                // Only entries at the shallowest remaining depth name the children; deeper entries
                // just go into the groups.
                if (element.Count < minFieldsCount)
                {
                    minFieldsCount = element.Count;
                    totalElementsWithMinCount.Clear();
                    totalElementsWithMinCount.Add(element);
                }
                else if (element.Count == minFieldsCount)
                {
                    totalElementsWithMinCount.Add(element);
                }

                string categoryValue;

                if (element.TryGetValue(fieldName, out var labelValue))
                {
                    // Entries without the label, or with a null value, group under NULL.
                    categoryValue = labelValue.Value ?? NULL;
                }
                else
                {
                    categoryValue = NULL;
                }

                if (!dataGroupedByLabelValue.TryGetValue(categoryValue, out var entries))
                {
                    entries = [];
                    dataGroupedByLabelValue.Add(categoryValue, entries);
                }

                entries.Add(element);
            }

            // No entry has this label any more, so the node is a leaf.
            if (!containsFieldName)
            {
                return result;
            }

            IEnumerable<Dictionary<string, GraphResultValue>> localTotalElements = totalElementsWithMinCount;

            // Sorting needs configured sorts and at least two candidates.
            if (DataConfigAdditional.DataSort?.Count > 0 && totalElementsWithMinCount.Count > 1)
            {
                localTotalElements = SortElements(localTotalElements, fieldName, colSortingFieldName, itemWithSortingKey, elementType, fieldDataTypes);
            }

            var localCategoriesList = new List<string>();
            var categoriesSet = new HashSet<string>();

            foreach (var element in localTotalElements)
            {
                var category = element.TryGetValue(fieldName, out var value) ? value.Value : null;
                // The first occurrence of each value fixes its position.
                if (categoriesSet.Add(category))
                {
                    localCategoriesList.Add(category);
                }
            }

            foreach (var category in localCategoriesList)
            {
                elementsChain[fieldName] = HandleNullOrEmptyValue(category);

                var data = dataGroupedByLabelValue[category ?? NULL];
                // Each child gets its own chain copy so siblings do not share the dictionary
                // mutated above.
                var dataItem = GetElementHierarchies(data, labels, colSortingFieldName, itemWithSortingKey, elementType, fieldDataTypes,
                    nestingLevel + 1, new Dictionary<string, string>(elementsChain));

                result.Add(new ElementTree
                {
                    Value = category,
                    ElementChain = new Dictionary<string, string>(elementsChain),
                    Children = dataItem
                });
            }
        }

        return result;
    }

    private static List<PivotTableElement> FlattenElements(IReadOnlyList<ElementTree> elementsHierarchies,
        ElementType elementType)
    {
        var result = new List<PivotTableElement>();

        FlattenElements(elementsHierarchies, elementType, result, 0);

        return result;
    }

    /// <summary>
    /// Depth-first pre-order: each node comes before its descendants, is a subtotal when it has
    /// children, and its level is its depth.
    /// </summary>
    private static void FlattenElements(IReadOnlyList<ElementTree> elementsHierarchies, ElementType elementType,
        List<PivotTableElement> result, int level)
    {
        if (elementsHierarchies == null)
        {
            return;
        }

        foreach (var eh in elementsHierarchies)
        {
            bool isSubtotal = eh.Children.Count > 0;

            result.Add(new PivotTableElement
            {
                Name = eh.Value,
                IsSubtotal = isSubtotal,
                ElementsChain = eh.ElementChain,
                Type = elementType,
                Level = level
            });

            if (isSubtotal)
            {
                FlattenElements(eh.Children, elementType, result, level + 1);
            }
        }
    }


    /// <summary>
    /// Orders candidate entries by up to three keys: the key-based row sort value, then the axis
    /// sort field with its configured direction, then the category's own value ascending. Values
    /// are parsed with their field type and nulls sort first ascending; a missing field type
    /// throws.
    /// </summary>
    private IEnumerable<Dictionary<string, GraphResultValue>> SortElements(IEnumerable<Dictionary<string, GraphResultValue>> data,
        string fieldName, string? sortingFieldName, DataConfigItem? itemWithSortingKey, ElementType elementType,
        Dictionary<string, DataSetFieldDataType> fieldDataTypes)
    {
        if (elementType == ElementType.row && itemWithSortingKey is not null)
        {
            var title = GetSortItemTitle(itemWithSortingKey);
            object? SortingSelector(Dictionary<string, GraphResultValue> entry)
            {
                var result = entry.GetValueOrDefault(SORTING_COLUMN_VALUE);
                if(result is null)
                {
                    return null;
                }
                var value = result.Value;
                if(value is null)
                {
                    return null;
                }
                return Parser.Parse(value, fieldDataTypes[title]);
            }
            data = itemWithSortingKey.Properties.SortType == ConfigSortType.Desc ? data.OrderByDescending(SortingSelector) : data.OrderBy(SortingSelector);
        }

     
        if (sortingFieldName != null)
        {
            var rowOrColumn = elementType == ElementType.column ? "__sorting_cols" : "__sorting_rows";
            var title = sortingFieldName.Split(rowOrColumn)[0];
            var type = elementType == ElementType.column ? RowOrColumnType.columns : RowOrColumnType.rows;
            // Single throws unless exactly one sort, other than the key-based one, matches this
            // title and axis.
            var realSortType = DataConfigAdditional.DataSort!.Single(item =>
                !ReferenceEquals(item, itemWithSortingKey) && item.Properties.Title == title &&
                item.Properties.ApplyFor == type).Properties.SortType;
            object? SecondSortingSelector(Dictionary<string, GraphResultValue> entry)
            {
                var result = entry.GetValueOrDefault(sortingFieldName);
                if(result is null)
                {
                    return null;
                }
                var value = result.Value;
                if(value is null)
                {
                    return null;
                }
                return Parser.Parse(value, fieldDataTypes[sortingFieldName]);
            }
           
            // If an earlier key already ordered the data it is extended with ThenBy, otherwise
            // ordering starts here.
            data = data switch
            {
                IOrderedEnumerable<Dictionary<string, GraphResultValue>> orderedData => realSortType is ConfigSortType.Desc ? orderedData.ThenByDescending(SecondSortingSelector) : orderedData.ThenBy(SecondSortingSelector),
                _ => realSortType is ConfigSortType.Desc ? data.OrderByDescending(SecondSortingSelector) : data.OrderBy(SecondSortingSelector)
            };
        }

        object? ThirdSortingSelector(Dictionary<string, GraphResultValue> entry)
        {
            var result = entry.GetValueOrDefault(fieldName);
            if(result is null)
            {
                return null;
            }
            var value = result.Value;
            if(value is null)
            {
                return null;
            }
            return Parser.Parse(value, fieldDataTypes[fieldName]);
        }

        return data switch
        {
            IOrderedEnumerable<Dictionary<string, GraphResultValue>> orderedData => orderedData.ThenBy(ThirdSortingSelector),
            _ => data.OrderBy(ThirdSortingSelector)
        };
    }

    /// <summary>
    /// Maps each non-summary column key to its ancestor keys by position, itself last, by keeping a
    /// stack of ancestors in flattened order. Example: {Year:2020, Quarter:Q1} trims the stack to
    /// [2020] and yields {0: key of 2020, 1: key of Q1}. A measure header key is inserted where a
    /// measure applies.
    /// </summary>
    private Dictionary<string, Dictionary<int, string>> GetColumnsKeysHierarchies(
        IReadOnlyList<PivotTableElement> columns)
    {
        var result = new Dictionary<string, Dictionary<int, string>>(columns.Count);
        var elementsChain = new List<PivotTableElement>();
        foreach (var column in columns)
        {
            string? tempCategory = column.CategoryWithMeasure ?? _categoryWithMeasure;
            int measuresIndex = column.CategoryWithMeasure != null
                ? _columnsNames.IndexOf(tempCategory) + 1
                : _measuresLevel;
            if (column.Key.StartsWith(SUMMARY_COLUMN_SYSTEM_KEY))
            {
                continue;
            }

            // The stack is cut to the column's depth minus one, so a column never inherits a
            // sibling or a deeper branch.
            var clIndex = Math.Max(0, column.ElementsChain.Count - 1);
            if (elementsChain.Count > clIndex)
            {
                elementsChain.RemoveRange(clIndex, elementsChain.Count - clIndex);
            }

            // ROOT measure headers are not pushed as ancestors.
            if (column.ElementsChain.Count != 1 || column.ElementsChain.Single().Key != ROOT)
            {
                elementsChain.Add(column);
            }

            int? measuresPositionIndex = null;
            string? measuresParentKey = null;

            // Among ancestors at the measure category that carry a measure, picks the one whose
            // measure comes first in the configuration; its measure-less key is inserted just
            // before it.
            if (MeasuresInColumns && measuresIndex > 0)
            {
                var min = int.MaxValue;
                for (var i = 0; i < elementsChain.Count; i++)
                {
                    PivotTableElement c = elementsChain[i];
                    if (!c.ElementsChain.ContainsKey(tempCategory) || c.Measure == null ||
                        !_measureIndexes.TryGetValue(c.Measure, out int index))
                    {
                        continue;
                    }

                    if (index >= min) continue;
                    measuresPositionIndex = i;
                    min = index;

                    if (min == 0)
                    {
                        break;
                    }
                }

                if (measuresPositionIndex != null)
                {
                    measuresParentKey = GenerateKey(elementsChain[measuresPositionIndex.Value].ElementsChain, null,
                        ElementType.column);
                }
            }

            int elementsCount = elementsChain.Count + (measuresPositionIndex != null ? 1 : 0);
            if (tempCategory == ROOT && MeasuresInColumns)
            {
                elementsCount++;
            }

            var columnsKeys = new Dictionary<int, string>(elementsCount);

            int index2 = 0;

            // Measures at ROOT in columns put the measure's root key first.
            if (tempCategory == ROOT && MeasuresInColumns)
            {
                columnsKeys.Add(index2++, GenerateKeyForRoot(column.Measure!));
            }

            for (var i = 0; i < elementsChain.Count; i++)
            {
                if (i == measuresPositionIndex)
                {
                    columnsKeys.Add(index2++, measuresParentKey!);
                }

                columnsKeys.Add(index2++, elementsChain[i].Key);
            }

            result.Add(column.Key, columnsKeys);
        }

        return result;
    }

    /// <summary>
    /// Inserts measure elements into a flattened header list. At ROOT each measure gets a header
    /// followed by copies of every element one level deeper. Otherwise each block at the measure
    /// category gets one header, then a copy of the block per measure. Example: columns [Year,
    /// Quarter], measures [Sales, Cost] under Year: 2020, then Sales, Q1, Q2, then Cost, Q1, Q2.
    /// </summary>
    private void HandleMeasures(ref List<PivotTableElement> elements, ElementType elementsType)
    {
        var result = new List<PivotTableElement>();
        var anyElements = elementsType == ElementType.column ? _columnsNames : _rowsNames;

        Dictionary<string, string>? lastSecondLevelElement = null;

        if (_categoryWithMeasure == ROOT)
        {
            foreach (var measure in _measures)
            {
                result.Add(new PivotTableElement
                {
                    Name = measure,
                    FieldKey = measure,
                    IsSubtotal = elements.Any(),
                    Level = 0,
                    ElementsChain = new Dictionary<string, string>
                    {
                        [ROOT] = measure
                    },
                    Measure = measure,
                    Type = _typeOfElementWithMeasure
                });

                foreach (var first in elements)
                {
                    result.Add(new PivotTableElement
                    {
                        Name = first.Name,
                        Key = GenerateKey(first.ElementsChain, measure, first.Type),
                        IsSubtotal = first.IsSubtotal,
                        Level = first.Level + 1,
                        ElementsChain = first.ElementsChain,
                        Measure = measure,
                        Type = first.Type
                    });
                }
            }
        }
        else
        {
            for (var i = 0; i < elements.Count; i++)
            {
                var element = elements[i];

                // Leaf columns that lack the measure category also take measures, at their own
                // depth.
                if (element.ElementsChain.TryGetValue(_categoryWithMeasure, out var categoryWithMeasureValue) ||
                    elementsType == ElementType.column && !element.IsSubtotal)
                {
                    var localLevel = (categoryWithMeasureValue != null) ? _measuresLevel : element.ElementsChain.Count;
                    var categoryWithMeasure = anyElements[localLevel - 1];

                    // Elements inside the block just handled also reach this check, but they fall
                    // under lastSecondLevelElement and are not emitted again.
                    if (lastSecondLevelElement == null ||
                        !PivotTableHelper.Includes(element.ElementsChain, lastSecondLevelElement))
                    {
                        result.Add(new PivotTableElement
                        {
                            Key = element.Key,
                            Name = element.Name,
                            IsSubtotal = true,
                            ElementsChain = element.ElementsChain,
                            Level = element.Level,
                            Type = element.Type,
                            CategoryWithMeasure = categoryWithMeasure
                        });

                        lastSecondLevelElement = element.ElementsChain;

                        var j = i + 1;

                        // The block runs to the first element whose chain falls outside the
                        // header's chain.
                        while (j < elements.Count)
                        {
                            if (!PivotTableHelper.Includes(elements[j].ElementsChain, lastSecondLevelElement))
                            {
                                break;
                            }

                            j++;
                        }

                        foreach (var m in _measures)
                        {
                            for (var z = i; z < j; z++)
                            {
                                var ran = elements[z];
                                // Only elements at the measure level are renamed to the measure;
                                // deeper ones keep their names.
                                string? measure = ran.ElementsChain.Count == localLevel ? m : null;

                                result.Add(new PivotTableElement
                                {
                                    Name = measure ?? ran.Name,
                                    FieldKey = measure,
                                    IsSubtotal = ran.IsSubtotal,
                                    ElementsChain = ran.ElementsChain,
                                    Level = ran.Level + 1,
                                    Measure = ran.Type == _typeOfElementWithMeasure ? m : null,
                                    Type = ran.Type,
                                    CategoryWithMeasure = categoryWithMeasure
                                });
                            }
                        }
                    }
                }
                else
                {
                    result.Add(element);
                }
            }
        }

        elements = result;
    }

    /// <summary>
    /// Fills the matrix from row key to column key to value. For each entry and measure it computes
    /// both keys, places the measure per the axis rules, skips cells outside the key sets (an empty
    /// set means no filter) and tracks non-zero rows and columns. Later entries for the same cell
    /// overwrite earlier ones.
    /// </summary>
    private Dictionary<string, Dictionary<string, GraphResultValue>> BuildData(
        IReadOnlyList<Dictionary<string, GraphResultValue>> inputData,
        IReadOnlySet<string> columnsKeysSet, IReadOnlySet<string> rowsKeysSet)
    {
        var data = new Dictionary<string, Dictionary<string, GraphResultValue>>(rowsKeysSet.Count);
        var hasColumnsKeys = columnsKeysSet.Count > 0;
        var hasRowsKeys = rowsKeysSet.Count > 0;

        var rowKeysWithNonZeroValues = new HashSet<string>();
        var columnKeysWithNonZeroValues = new HashSet<string>();
        var resultKeyToKeyWithoutMeasureDictionary = new Dictionary<string, string>();

        foreach (var entry in inputData)
        {
            var rowChain = new Dictionary<string, string>();

            foreach (var category in _rowsNames)
            {
                if (entry.TryGetValue(category, out var value))
                {
                    rowChain.Add(category, HandleNullOrEmptyValue(value.Value));
                }
            }

            var withMeasureCategoryRow = _categoryWithMeasure;

            var keyWithoutMeasureRow = GenerateKey(rowChain, null, ElementType.row, withMeasureCategoryRow);

            // With measures below ROOT in rows, entries lacking the measure category are skipped
            // unless they are the grand total.
            if (MeasuresInRows && withMeasureCategoryRow != ROOT &&
                !rowChain.ContainsKey(withMeasureCategoryRow) && keyWithoutMeasureRow != SUMMARY_ROW_SYSTEM_KEY)
            {
                continue;
            }

            if (hasRowsKeys && !MeasuresInRows && !rowsKeysSet.Contains(keyWithoutMeasureRow))
            {
                continue;
            }

            var columnChain = new Dictionary<string, string>();

            foreach (var category in _columnsNames)
            {
                if (entry.TryGetValue(category, out var value))
                {
                    columnChain.Add(category, HandleNullOrEmptyValue(value.Value));
                }
            }

            // For a column total shallower than the measure category, the measure goes on its
            // deepest present category; this variable then serves both the row and the column
            // keys.
            if (MeasuresInColumns && columnChain.Count != 0)
            {
                if (!columnChain.ContainsKey(_categoryWithMeasure) && _categoryWithMeasure != ROOT)
                {
                    withMeasureCategoryRow = _columnsNames[columnChain.Count - 1];
                }
            }

            var rootCase = withMeasureCategoryRow == ROOT;

            foreach (var measure in _measures)
            {
                var key = GenerateKey(rowChain, measure, ElementType.row, withMeasureCategoryRow);
                // With measures at ROOT in rows, the grand-total row is also stored under the
                // measure's root key.
                var rootKey = rootCase && MeasuresInRows && key.StartsWith(SUMMARY_ROW_SYSTEM_KEY)
                    ? GenerateKeyForRoot(measure)
                    : null;

                if (hasRowsKeys && !rowsKeysSet.Contains(key) && (rootKey == null || !rowsKeysSet.Contains(rootKey)))
                {
                    continue;
                }

                var resultColumnKey = GenerateKey(columnChain, measure, ElementType.column, withMeasureCategoryRow);
                var resultColumnKeyWithoutMeasure =
                    GenerateKey(columnChain, null, ElementType.column, withMeasureCategoryRow);

                var measureValue = entry[measure];

                if (withMeasureCategoryRow == ROOT)
                {
                    if (MeasuresInRows && key.StartsWith(SUMMARY_ROW_SYSTEM_KEY))
                    {
                        AddDataValue(data, rootKey!, resultColumnKey, measureValue, columnsKeysSet, rowsKeysSet,
                            hasColumnsKeys, hasRowsKeys);
                    }
                    else if (MeasuresInColumns && resultColumnKey.StartsWith(SUMMARY_COLUMN_SYSTEM_KEY))
                    {
                        AddDataValue(data, key, GenerateKeyForRoot(measure), measureValue, columnsKeysSet,
                            rowsKeysSet, hasColumnsKeys, hasRowsKeys);
                    }
                }

                AddDataValue(data, key, resultColumnKey, measureValue, columnsKeysSet, rowsKeysSet,
                    hasColumnsKeys,
                    hasRowsKeys);

                var dataType = measureValue.DataType;
                var isNumeric = dataType is "Decimal" or "Numeric";
                // For Decimal or Numeric values only the exact string "0" counts as zero; other
                // types count as zero only when null.
                var isNonZeroValue = isNumeric ? measureValue.Value != "0" : measureValue.Value != null;

                if (!rowKeysWithNonZeroValues.Contains(keyWithoutMeasureRow) & isNonZeroValue)
                {
                    rowKeysWithNonZeroValues.Add(keyWithoutMeasureRow);
                }

                if (!columnKeysWithNonZeroValues.Contains(resultColumnKeyWithoutMeasure) & isNonZeroValue)
                {
                    columnKeysWithNonZeroValues.Add(resultColumnKeyWithoutMeasure);
                }

                if (!resultKeyToKeyWithoutMeasureDictionary.ContainsKey(key))
                {
                    resultKeyToKeyWithoutMeasureDictionary[key] = keyWithoutMeasureRow;
                }

                if (!resultKeyToKeyWithoutMeasureDictionary.ContainsKey(resultColumnKey))
                {
                    resultKeyToKeyWithoutMeasureDictionary[resultColumnKey] = resultColumnKeyWithoutMeasure;
                }
            }
        }

        // Keeps rows and columns with at least one non-zero value plus all summary keys. If only
        // summary rows remain, the matrix is emptied.
        if (ViewOptions is { HideZeroMeasures: true })
        {
            data = data
                .Where(resultPair => rowKeysWithNonZeroValues.Any(prefix =>
                                         prefix == resultKeyToKeyWithoutMeasureDictionary[resultPair.Key]) ||
                                     resultPair.Key.StartsWith(SUMMARY_ROW_SYSTEM_KEY))
                .ToDictionary(k => k.Key, v => v.Value);
            foreach (var rowKey in data.Keys)
            {
                data[rowKey] = data[rowKey]
                    .Where(resultPair => columnKeysWithNonZeroValues.Any(prefix =>
                                             prefix == resultKeyToKeyWithoutMeasureDictionary[resultPair.Key]) ||
                                         resultPair.Key.StartsWith(SUMMARY_COLUMN_SYSTEM_KEY))
                    .ToDictionary(k => k.Key, v => v.Value);
            }

            if (data.Keys.All(key => key.StartsWith(SUMMARY_ROW_SYSTEM_KEY)))
            {
                data = [];
            }
        }

        return data;
    }

    /// <summary>
    /// Stores one cell when both keys pass their sets. The ref from CollectionsMarshal creates a
    /// missing row dictionary with a single lookup.
    /// </summary>
    private static void AddDataValue(Dictionary<string, Dictionary<string, GraphResultValue>> data, string rowKey,
        string columnKey,
        GraphResultValue value, IReadOnlySet<string> columnsKeysSet, IReadOnlySet<string> rowsKeysSet,
        bool hasColumnsKeys, bool hasRowsKeys)
    {
        if (hasColumnsKeys && !columnsKeysSet.Contains(columnKey) || hasRowsKeys && !rowsKeysSet.Contains(rowKey))
        {
            return;
        }

        ref var rowData = ref CollectionsMarshal.GetValueRefOrAddDefault(data, rowKey, out var exists);

        if (!exists)
        {
            rowData = new Dictionary<string, GraphResultValue>();
        }

        rowData![columnKey] = value;
    }

    /// <summary>
    /// Export rows: only entries with the most fields (the most detailed level) are copied. Fields
    /// other than categories, measures and the column sort field are stripped, then entries are
    /// ordered by their position in the row headers and then the column headers.
    /// </summary>
    private List<Dictionary<string, GraphResultValue>> GetDataForExport(
        IReadOnlyList<Dictionary<string, GraphResultValue>> data, string? colSortingFieldName,
        List<PivotTableElement> rows, Dictionary<string, PivotTableElement> columnsWithKeys)
    {
        int maxCount = data.Max(e => e.Count);

        var filteredData = data.Where(e => e.Count == maxCount).Select(e => new Dictionary<string, GraphResultValue>(e)).ToList();
        // The fields to strip are taken from the first kept entry.
        var unnecessaryFields = filteredData.First().Keys.Where(k => !_rowsNames.Concat(_columnsNames).Concat(_measures).Contains(k) && !k.Equals(colSortingFieldName)).ToList();

        foreach (var entry in filteredData)
        {
            unnecessaryFields.ForEach(k => entry.Remove(k));
        }

        var rowOrder = BuildOrderIndexes(rows, _rowsNames);
        var colOrder = BuildOrderIndexes(columnsWithKeys.Values, _columnsNames);

        filteredData = filteredData
                    .OrderBy(x => GetOrderKey(x, _rowsNames, rowOrder), new IntArrayComparer())
                    .ThenBy(x => GetOrderKey(x, _columnsNames, colOrder), new IntArrayComparer())
                    .ToList();

        return filteredData;
    }

    /// <summary>
    /// Numbers each value by first appearance among siblings, keyed by level, parent number and
    /// value; missing levels use an empty string. Example: 2020, 2020/Q1, 2020/Q2 give
    /// (0,-1,2020)=0, (1,0,"")=0, (1,0,Q1)=1, (1,0,Q2)=2.
    /// </summary>
    private static Dictionary<(int Index, int ParentIndex, string Value), int> BuildOrderIndexes(
        IEnumerable<PivotTableElement> elements,
        IReadOnlyList<string> fieldNames)
    {
        var result = new Dictionary<(int, int, string), int>();

        foreach (var element in elements)
        {
            var chain = element.ElementsChain.ToArray();
            var parentIndex = -1;

            for (var i = 0; i < fieldNames.Count; i++)
            {
                string value;

                if (i < chain.Length)
                {
                    value = chain[i].Value?.ToString() ?? string.Empty;
                }
                else
                {
                    value = string.Empty;
                }

                var key = (i, parentIndex, value);

                if (!result.ContainsKey(key))
                {
                    // Counting existing siblings gives the next number; this scans the whole
                    // dictionary each time.
                    result[key] = result.Count(kv => kv.Key.Item1 == i && kv.Key.Item2 == parentIndex);
                }

                parentIndex = result[key];
            }
        }

        return result;
    }

    /// <summary>
    /// Builds the per-level sort vector of an entry. A value not found gets int.MaxValue, and so
    /// does every deeper level because the parent becomes int.MaxValue, so unknown paths sort last.
    /// </summary>
    private static int[] GetOrderKey(Dictionary<string, GraphResultValue> entry, ImmutableArray<string> fieldNames,
        Dictionary<(int Index, int ParentIndex, string Value), int> order)
    {
        var result = new int[fieldNames.Length];
        var parentIndex = -1;

        for (var i = 0; i < fieldNames.Length; i++)
        {
            var currentValue = entry[fieldNames[i]].Value?.ToString() ?? string.Empty;
            var currentKey = (i, parentIndex, currentValue);

            if (order.TryGetValue(currentKey, out var index))
            {
                result[i] = index;
                parentIndex = index;
            }
            else
            {
                result[i] = int.MaxValue;
                parentIndex = int.MaxValue;
            }
        }

        return result;
    }

    private Dictionary<string, int> GetDataTypes(Dictionary<string, DataConfig> dataConfigs)
    {
        var result = new Dictionary<string, int>();
        var fields = QueryResult.QueryData.FieldData.Where(f => !f.ColumnName.StartsWith("flat:", StringComparison.Ordinal));

        if (dataConfigs.TryGetValue("values", out var config) && config.Data.Count > 0)
        {
            foreach (var item in config.Data)
            {
                var measure = fields.FirstOrDefault(f => f.ColumnName == item.Properties.Title);

                if (measure != null)
                {
                    result[measure.ColumnName] = (int)measure.DataType;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Example: Sales gives " &lt;Sales&gt;"; used both in key field names and inside raw keys.
    /// </summary>
    public static string GetSuffixFromMeasure(string measure)
    {
        return " <" + measure + ">";
    }

    /// <summary>
    /// Maps null to NULL and "" to EMPTY so chain values are never null or empty.
    /// </summary>
    private static string HandleNullOrEmptyValue(string? input)
    {
        return input switch
        {
            null => NULL,
            "" => EMPTY,
            _ => input
        };
    }

    /// <summary>
    /// Always built on the column axis without a measure, so one key identifies a measure's root
    /// element for rows and columns alike; the chain is non-empty, so the key is hashed.
    /// </summary>
    private string GenerateKeyForRoot(string measure)
    {
        return GenerateKey(new Dictionary<string, string> { [ROOT] = measure },
            null, ElementType.column);
    }

    private void UpdateElementKey(PivotTableElement element)
    {
        element.Key = GenerateKey(element.ElementsChain, element.Measure, element.Type, element.CategoryWithMeasure);
    }

    /// <summary>
    /// Ignores the measure off the measure axis. Empty chains return the raw summary key; any other
    /// raw key is hashed once and cached, so repeated calls return the same string.
    /// </summary>
    private string GenerateKey(
        IReadOnlyDictionary<string, string> elementsChain,
        string? measure,
        ElementType elementType,
        string? categoryWithMeasure = null)
    {
        if (_typeOfElementWithMeasure != elementType)
        {
            measure = null;
        }

        var categories = elementType == ElementType.column ? _columnsNames : _rowsNames;

        var rawKey = GenerateRawKey(elementsChain, categories, categoryWithMeasure ?? _categoryWithMeasure,
            measure, elementType, out var isSpecialKey);

        if (isSpecialKey)
        {
            return rawKey;
        }

        if (_keys.TryGetValue(rawKey, out var result))
        {
            return result;
        }

        result = GetEncryptedKey(rawKey);

        _keys.Add(rawKey, result);

        return result;
    }

    /// <summary>
    /// Example: {Year:2020, Quarter:Q1}, measure category Year, measure Sales gives a chain whose
    /// Year value is 2020 followed by the Sales suffix. A chain without the measure category, or
    /// with no measure, converts unchanged.
    /// </summary>
    public static string GenerateRawKey(IReadOnlyDictionary<string, string> elementsChain,
        IReadOnlyList<string> categories, string? categoryWithMeasure, string? measure,
        ElementType elementType, out bool isSpecialKey)
    {
        // A measure category that is not one of these categories, and not ROOT, drops the measure.
        if (categoryWithMeasure != ROOT && categories.Count > 0 && !categories.Contains(categoryWithMeasure))
        {
            measure = null;
        }

        // An empty chain is a grand total: the summary key, or the no-axis key when the axis has
        // no categories, plus a measure suffix when given.
        if (elementsChain.Count == 0)
        {
            var result = categories.Count == 0
                ? elementType == ElementType.row ? NO_ROWS_SYSTEM_KEY : NO_COLUMNS_SYSTEM_KEY
                : elementType == ElementType.row
                    ? SUMMARY_ROW_SYSTEM_KEY
                    : SUMMARY_COLUMN_SYSTEM_KEY;

            if (measure != null)
            {
                result += GetSuffixFromMeasure(measure);
            }

            isSpecialKey = true;
            return result;
        }

        isSpecialKey = false;

        if (measure == null)
        {
            return PivotTableHelper.ConvertToString(elementsChain, categories);
        }

        // At ROOT the measure becomes a pseudo-category entry unless the chain already has one.
        if (categoryWithMeasure == ROOT)
        {
            if (elementsChain.ContainsKey(categoryWithMeasure))
            {
                return PivotTableHelper.ConvertToString(elementsChain, categories);
            }

            var elementChain = elementsChain.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
            elementChain.Add(categoryWithMeasure, measure);

            return PivotTableHelper.ConvertToString(elementChain, categories);
        }

        if (!elementsChain.TryGetValue(categoryWithMeasure, out var item))
        {
            return PivotTableHelper.ConvertToString(elementsChain, categories);
        }

        var elementChain2 = elementsChain.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

        elementChain2[categoryWithMeasure] = item + GetSuffixFromMeasure(measure);

        return PivotTableHelper.ConvertToString(elementChain2,
            categories);
    }

    /// <summary>
    /// Takes the first 32 characters of CryptographyHelper.GetHash for the raw key, so equal raw
    /// keys always give equal keys.
    /// </summary>
    public static string GetEncryptedKey(string rawKey)
    {
        return CryptographyHelper.GetHash(rawKey).Substring(0, 32);
    }

    /// <summary>
    /// Value-equality pair of raw key and category value used to rank columns in
    /// MoveSubtotalsToTheRight; measures use an empty key.
    /// </summary>
    private sealed record Element(string Key, string Value)
    {
        public static Element Empty { get; } = new(string.Empty, string.Empty);

        public Element(string value) : this(string.Empty, value)
        {
        }
    }

    /// <summary>
    /// Ordinal, element-by-element equality for visible column tuples, so repeated tuples are
    /// handled once.
    /// </summary>
    private sealed class VisibleColumnComparer : IEqualityComparer<List<string>>
    {
        public static readonly VisibleColumnComparer Instance = new();

        public bool Equals(List<string>? x, List<string>? y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (x is null || y is null) return false;
            return x.SequenceEqual(y, StringComparer.Ordinal);
        }

        public int GetHashCode(List<string> obj)
        {
            var hc = new HashCode();
            foreach (var s in obj)
                hc.Add(s, StringComparer.Ordinal);

            return hc.ToHashCode();
        }
    }
}
