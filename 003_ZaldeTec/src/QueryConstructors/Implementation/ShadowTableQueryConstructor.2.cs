/*
 * Builds a ClickHouse-style SQL query for a dashboard item whose datasets are linked through
 * shadow tables. Each shadow relationship names a database, a table and a column that bridge a
 * field of a left dataset and a field of a right dataset. PrepareDataAndCheckApplicabilityAsync
 * must run first: it fills the shared state (used fields and datasets, the dataset graph, shortest
 * paths between datasets and query parameters) that ConstructCommonQueryAsync and every helper
 * read. The common query adds one CTE per measure dataset that pre-aggregates with -State
 * functions. When it needs them, it also adds dimension CTEs that join dimension datasets through
 * the shadow tables. The final SELECT merges the states, groups by dimension titles (or grouping
 * sets for pivot tables), orders and pages.
 */
using System.Linq.Expressions;
using System.Text;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.DTOs.ExpressionProperties;
using ZaldeTec.Core.DTOs.ModelRelationships;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.GardeBex;
using ZaldeTec.Core.Infrastructure.Helpers.Collections;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.DataHandlers;
using ZaldeTec.DTOs.QueryConstructorsDTOs;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;
using ZaldeTec.SerializationTypes.QueryConstruction;
using ZaldeTec.ViewModels.Dashboard.Item;

namespace ZaldeTec.QueryConstructors.Implementation;

/// <summary>
/// Query constructor for models whose datasets are related only through shadow relationship tables
/// rather than direct field-to-field joins. Instances are stateful: the private properties below
/// are written once by the preparation call and read by the construction methods.
/// </summary>
public sealed class ShadowTableQueryConstructor : AbstractCascadeFilterQueryConstructor
{
    /// <summary>
    /// Only the pager inside these options is read; it drives the OFFSET of the final query.
    /// </summary>
    private DashboardItemViewOptionsViewModel Options { get; }

    private int? Limit { get; }
    
    /// <summary>
    /// Suffix appended to the measure and dimension CTE names. It is expected to keep them distinct
    /// when several constructors contribute CTEs to one statement.
    /// </summary>
    private string CteAlias { get; }

    public ShadowTableQueryConstructor(QueryConstructorDataDTO queryConstructorData) : base(queryConstructorData)
    {
        Options = queryConstructorData.Options;
        Limit = queryConstructorData.Limit;
        // Falls back to the class name when the caller supplies no alias, so CTE names are never
        // built around a null.
        CteAlias = queryConstructorData.CteAlias ?? nameof(ShadowTableQueryConstructor);
    }

    /// <summary>
    /// Adds the "aggr_pivot_groupings" config key to the base list of group data types;
    /// GetPivotTableGroupingSets reads that key as an optional extra grouping level.
    /// </summary>
    protected override List<string> GetGroupDataTypes()
    {
        var result = base.GetGroupDataTypes();
        result.Add("aggr_pivot_groupings");
        return result;
    }
    
    /// <summary>
    /// Graph fields carrying the Order flag, in query-structure order; every one must have a
    /// matching entry in DataConfigAdditional.DataSort or the ordering code throws.
    /// </summary>
    private DataSetFieldGraphData[] OrderFields { get; set; }
    
    /// <summary>
    /// Graph fields carrying the Filter flag; their owning datasets decide which side of a shadow
    /// relationship gets filtered.
    /// </summary>
    private DataSetFieldGraphData[] FilterFields { get; set; }
    
    /// <summary>
    /// Graph nodes (datasets) that own at least one Dimension field.
    /// </summary>
    private DataSetGraphNode[] DimensionNodes { get; set; }
    
    /// <summary>
    /// Graph nodes (datasets) that own at least one Measure field.
    /// </summary>
    private DataSetGraphNode[] MeasureNodes { get; set; }
    
    /// <summary>
    /// Maps a dataset id to the joinQuery alias under which it was already joined, so a dataset
    /// reached again by a later path is reused instead of joined twice. It is emptied at the end of
    /// preparation.
    /// </summary>
    private Dictionary<int, string> DataSetQueryAliases { get; set; }
    
    /// <summary>
    /// Keyed only by datasets that own a graph field; each value holds the non-empty shortest paths
    /// from that dataset to every other used dataset, shortest first. Later code reads index 0 as
    /// the start and index 1 as the first hop, and the indexers elsewhere assume the looked-up
    /// dataset is a key.
    /// </summary>
    private Dictionary<int, List<List<int>>> PathsFromAllNodes { get; set; }
    
    /// <summary>
    /// Snapshot of every shadow relationship in the application data, not only those touching
    /// configured fields.
    /// </summary>
    private ShadowModelRelationshipDTO[] ShadowTableRelationships { get; set; }
    
    /// <summary>
    /// True when there is any Filter field or a SQL filter code; when false, no WHERE part is
    /// produced anywhere in this class.
    /// </summary>
    private bool AreFiltersPresent { get; set; }
    
    /// <summary>
    /// Dataset fields referenced directly by the item's data configs; formula placeholders in sort
    /// expressions are resolved against this set only.
    /// </summary>
    private DataSetFieldDTO[] RelatedDataSetFields { get; set; }
    
    /// <summary>
    /// Fills all the shared state for one item and always reports the constructor as applicable.
    /// Relationship fields are included even if unconfigured, so the join keys needed to walk
    /// shadow tables are available later.
    /// </summary>
    public async Task<bool> PrepareDataAndCheckApplicabilityAsync()
    {
        var fieldIds = DataConfigs.GetAllFieldIds(DataConfigAdditional);
        
        RelatedDataSetFields = ApplicationDataContainer.DataSetFields.Where(f => fieldIds.Contains(f.Id)).ToArray();
        ShadowTableRelationships = ApplicationDataContainer.ShadowModelRelationships.ToArray();

        // Both sides of every relationship are collected so that key fields are loaded even when
        // no config mentions them.
        var relationshipFields = ShadowTableRelationships.Select(x => x.LeftFieldId).ToList();
        relationshipFields.AddRange(ShadowTableRelationships.Select(x => x.RightFieldId));

        // Order here gives config fields precedence, then SQL-filter fields, then relationship
        // keys; DistinctBy keeps the first record per Id.
        UsedDataSetFields = [];
        UsedDataSetFields.AddRange(RelatedDataSetFields);
        AddSqlFilterFieldsToUsedDataSetFields();
        UsedDataSetFields.AddRange(ApplicationDataContainer.DataSetFields.Where(x => relationshipFields.Distinct().Contains(x.Id)));
        UsedDataSetFields = UsedDataSetFields.DistinctBy(x => x.Id).ToList();

        // Loads only the datasets owning a used field; AsNoTracking because these rows are only
        // read to build SQL.
        UsedDataSets = await DatabaseContext.DataSets
            .AsNoTracking()
            .Where(x => UsedDataSetFields.Select(y => y.DataSetId).Distinct().Contains(x.Id))
            .ToListAsync(CancellationToken);

        var usedDataSetIds = UsedDataSetFields.Select(x => x.DataSetId).Distinct().ToList();

        // Shadow relationships are reshaped into plain inner relationships so the base class can
        // build the dataset graph from them; the shadow table itself is only used when joins are
        // emitted.
        var relationships = ShadowTableRelationships.Select(s => new ModelRelationshipDTO
        {
            LeftFieldDataSetId = s.LeftFieldDataSetId,
            LeftFieldId = s.LeftFieldId,
            RightFieldDataSetId = s.RightFieldDataSetId,
            RightFieldId = s.RightFieldId,
            ModelRelationshipType = ModelRelationshipType.Inner,
        }).ToArray();
        
        QueryStructure = GetModelQueryStructure(relationships);
        AllEdges = QueryStructure.SelectMany(s => s.AdjacentEdges).ToArray();

        var allMeasureFields = QueryStructure.SelectMany(s => s.Fields).Where(w => (w.FieldType & FieldType.Measure) == FieldType.Measure).ToArray();
        FilterFields = QueryStructure.SelectMany(s => s.Fields).Where(w => (w.FieldType & FieldType.Filter) == FieldType.Filter).ToArray();
        // A SQL filter alone is enough to require filter parts, even with no Filter-flagged field.
        AreFiltersPresent = FilterFields.Any() || FilterBySqlCode is not null;
        OrderFields = QueryStructure.SelectMany(s => s.Fields).Where(w => (w.FieldType & FieldType.Order) == FieldType.Order).ToArray();
        var adjacencyDictionary = ShadowTableRelationships.GetDataSetsAdjacencyDictionary();
        
        // Path origins are the datasets that own a configured graph field; other datasets appear
        // only as path targets or intermediate hops.
        var initialDataSetIdsForPaths = QueryStructure.SelectMany(s => s.Fields).Select(s => s.ParentNode.DataSetId).Distinct().ToArray();
        
        PathsFromAllNodes = new Dictionary<int, List<List<int>>>();
        foreach (var dataSetId in initialDataSetIdsForPaths)
        {
            // For each origin, a shortest path is requested to every other used dataset; empty
            // results (no route) are dropped and the rest are sorted by length. For example, with
            // links 1–2 and 2–3, origin 1 gets a two-item path ending at 2 before a three-item
            // path ending at 3.
            PathsFromAllNodes[dataSetId] = usedDataSetIds
                .Where(id => id != dataSetId)
                .Select(id => GetShortestPath(adjacencyDictionary, dataSetId, id))
                .Where(path => path.Any())
                .OrderBy(path => path.Count)
                .ToList();
        }

        // Every dataset id lying on any computed path; only these get their QueryString parameters
        // loaded.
        var pathNodes = PathsFromAllNodes.Values.SelectMany(x => x).SelectMany(x => x).Distinct().ToList();
        
        MeasureNodes = QueryStructure.Where(w => w.Fields.Any(a => (a.FieldType & FieldType.Measure) == FieldType.Measure)).Distinct().ToArray();
        DimensionNodes = QueryStructure.Where(w => w.Fields.Any(a => (a.FieldType & FieldType.Dimension) == FieldType.Dimension)).Distinct().ToArray();

        // Parameters named "QueryString" are matched to datasets through EtlTableId and later
        // passed to every base dataset query.
        DataSetQueryParameters = await DatabaseContext
                                     .DataSetParameters
                                     .Where(w => w.Name == "QueryString"
                                                 && pathNodes.Contains(w.EtlTableId))
                                     .ToArrayAsync(CancellationToken);
        
        // Starting with an empty alias map means the first join walk emits joins for every dataset
        // it reaches.
        DataSetQueryAliases = [];
        
        return true;
    }

    /// <summary>
    /// Assembles the final statement from the prepared state; calling it before
    /// PrepareDataAndCheckApplicabilityAsync leaves the node arrays null. The FROM part is built
    /// here or in the dimension step depending on how dimensions and measures share datasets.
    /// </summary>
    public async Task<QueryBuilder> ConstructCommonQueryAsync()
    {
        var finalQuery = new QueryBuilder(DatabaseHandler);
        var finalQuerySelectArguments = new Dictionary<string, string>();

        var measureQueryNames = new List<string>();
        // Measure CTEs are added first, so they precede the dimension CTEs in the statement.
        await AddMeasureCteQueriesToFinalQueryAsync(finalQuery, measureQueryNames, finalQuerySelectArguments);

        if (GraphTypeHandlerHelper.NeedDummyField(UsedGraphType, DatabaseHandler.Type))
        {
            // TryAdd leaves an existing select item with the same key untouched.
            finalQuerySelectArguments.TryAdd("dummy_field__6c7e9265", "COUNT(NULL)");
        }

        var finalQueryFromPartStringBuilder = new StringBuilder();
        string? mainMeasureQueryAlias = null;

        // Monodimensional means exactly one dimension dataset that also holds measures; its
        // dimension columns are then already grouped inside the measure CTE and can be selected
        // from it without any join.
        var isMonodimensional = DimensionNodes.Length == 1 && MeasureNodes.Any(a => a.DataSetId == DimensionNodes.First().DataSetId);
        
        // With measures, the final query reads from one measure CTE directly or from the cross
        // join of all of them.
        if (measureQueryNames.Count > 0)
        {
            if (measureQueryNames.Count == 1)
            {
                mainMeasureQueryAlias = DatabaseHandler.QuoteIdentifier(measureQueryNames.First());

                // With dimensions spread over other datasets, the FROM part is left empty here
                // because the dimension step writes it with a LEFT JOIN onto the measure alias.
                if ((!DimensionNodes.Any()) || isMonodimensional)
                    finalQueryFromPartStringBuilder.Append(mainMeasureQueryAlias);
            }
            else
            {
                mainMeasureQueryAlias = DatabaseHandler.QuoteIdentifier("JoinedMeasuresQuery");
                // Example: two measure CTEs give (m1 CROSS JOIN m2) AS JoinedMeasuresQuery, each
                // name quoted by the database handler; each measure CTE is expected to yield one
                // row per group, so the cross join pairs them.
                var fromPart = string.Join(" CROSS JOIN ", measureQueryNames.Select(DatabaseHandler.QuoteIdentifier));
                
                if ((!DimensionNodes.Any()) || isMonodimensional)
                    finalQueryFromPartStringBuilder.Append($"({fromPart}) AS {mainMeasureQueryAlias}");
            }

            // In the monodimensional case each dimension title is mapped to the matching column of
            // the measure CTE, overwriting any earlier select item with the same title.
            if (isMonodimensional)
            {
                var dimensionFields = DimensionNodes.SelectMany(s => s.Fields)
                    .Where(w => (w.FieldType & FieldType.Dimension) == FieldType.Dimension)
                    .ToArray();
                foreach (var field in dimensionFields)
                {
                    foreach (var dataConfig in field.DataConfigItems.Where(w => w.Type == ConfigValueType.Data))
                    {
                        finalQuerySelectArguments[dataConfig.Properties.Title!] = mainMeasureQueryAlias + "." + DatabaseHandler.QuoteIdentifier(field.ColumnAlias);
                    }
                }
            }
        }

        // Dimension work is skipped entirely when no dataset owns a dimension field.
        if (DimensionNodes.Length != 0)
            await AddDimensionCteQueriesToFinalQueryAsync(finalQuery, mainMeasureQueryAlias, finalQuerySelectArguments, finalQueryFromPartStringBuilder);

        finalQuery.AddSelectElements(finalQuerySelectArguments);
        finalQuery.FromPart = finalQueryFromPartStringBuilder.ToString();

        // Pivot tables group by grouping sets so subtotals for column, row and extra groupings
        // come out of one query; each set is a parenthesised list of quoted titles.
        if (UsedGraphType is GraphType.pivot_table)
        {
            var groupingSets = GetPivotTableGroupingSets();
            var groupingSetsString = $" GROUP BY GROUPING SETS ({string.Join(", ", groupingSets)})";
            finalQuery.GroupByPart = groupingSetsString;
        }
        else
        {
            // Other graph types group by the quoted titles of every Data config item on dimension
            // fields; these titles are the output aliases given to dimensions in the select list.
            // With no dimensions the result is an empty string.
            var groupByPart = string
                .Join(", ",
                    DimensionNodes
                        .SelectMany(s => s.Fields)
                        .Where(w => (w.FieldType & FieldType.Dimension) == FieldType.Dimension)
                        .ToArray()
                        .SelectMany(s => s.DataConfigItems)
                        .Where(w => w.Type == ConfigValueType.Data)
                        .Select(s => DatabaseHandler.QuoteIdentifier(s.Properties.Title!))
                        .ToArray());
            finalQuery.GroupByPart = groupByPart;
        }

        // ORDER BY is set only when at least one order expression exists.
        var orderExpressions = GetFinalQueryOrderExpressions();
        if (orderExpressions.Count > 0)
        {
            var orderExpressionsString = string.Join(", ", orderExpressions);
            finalQuery.OrderByPart = orderExpressionsString;
        }
        
        int? offset = null;

        // Offset is pages skipped times page size: size 50 on page 3 gives 100, page 1 gives 0;
        // without a positive page size it stays null.
        if (Options is {Pager.Size: > 0})
        {
            offset = Options.Pager.Size * (Options.Pager.Page - 1);
        }

        finalQuery.AddLimitOffset(Limit, offset);

        return finalQuery;
    }

    /// <summary>
    /// Adds one pre-aggregating CTE per measure dataset, numbered from 1 in MeasureNodes order (for
    /// example PreparingMeasure_2_X for the second), and registers the final-query expressions that
    /// merge each CTE's columns.
    /// </summary>
    private async Task AddMeasureCteQueriesToFinalQueryAsync(QueryBuilder finalQuery,
        List<string> measureQueryNames, Dictionary<string, string> finalQuerySelectArguments)
    {
        var measureQueryNumber = 1;
        foreach (var node in MeasureNodes)
        {
            var measureQuery = await ConstructPreparingMeasureQueryAsync(node);
            var measureQueryAlias = $"PreparingMeasure_{measureQueryNumber}_{CteAlias}";
            finalQuery.AddCte(measureQueryAlias, measureQuery);
            measureQueryNames.Add(measureQueryAlias);

            var measureQueryFieldAliases = new Dictionary<string, string>();
            var measureFields = node.Fields.Where(w => (w.FieldType & FieldType.Measure) == FieldType.Measure).ToArray();

            // The aliases computed there match the ones ConstructPreparingMeasureQueryAsync gave
            // the CTE columns, which is how the final SELECT finds them.
            AppendMeasureAliasesToMeasureQuery(measureQueryFieldAliases, measureFields);

            finalQuerySelectArguments.AddRange(measureQueryFieldAliases);
            measureQueryNumber++;
        }
    }

    /// <summary>
    /// Builds one ORDER BY item per Order field, in OrderFields order.
    /// </summary>
    private List<string> GetFinalQueryOrderExpressions()
    {
        var orderExpressions = new List<string>();
        foreach (var orderNode in OrderFields)
        {
            // The sort config is matched by its Properties.Id equal to the field's dataset field
            // id; First throws when no sort entry exists for an order field.
            var orderField = DataConfigAdditional.DataSort.First(f => f.Properties.Id == orderNode.DataSetFieldId)!;
            // Descending sorts put NULLs last and every other sort type puts them first; the sort
            // type's enum text is written directly before NULLS.
            var direction = orderField.Properties.SortType == ConfigSortType.Descending ? "LAST" : "FIRST";

            // A sort with a formula is ordered by the formula with field placeholders replaced by
            // column aliases; otherwise it orders by the quoted title, which is an output alias of
            // the final select.
            if (!string.IsNullOrEmpty(orderField.Properties.Formula))
            {
                var formula = GetOrderByFormula(orderNode);
                orderExpressions.Add($"{formula} {orderField.Properties.SortType} NULLS {direction}");
            }
            else
            {
                orderExpressions.Add(
                    $"{DatabaseHandler.QuoteIdentifier(orderField.Properties.Title!)} {orderField.Properties.SortType} NULLS {direction}");
            }
        }

        return orderExpressions;
    }

    /// <summary>
    /// Builds the base query for one dataset, selecting its dimension columns under their column
    /// aliases and, unless disabled, grouping by them so the CTE has one row per distinct dimension
    /// combination.
    /// </summary>
    private async Task<QueryBuilder> ConstructDimensionQueryAsync(DataSetGraphNode dimensionNode)
    {
        var dataSet = UsedDataSets.First(f => f.Id == dimensionNode.DataSetId);
        var fields = dimensionNode.Fields
            .Where(w => (w.FieldType & FieldType.Dimension) == FieldType.Dimension)
            .ToList();

        var fieldAliases = new Dictionary<string, string>();
        var dimensionGroupingAliases = new List<string>();

        foreach (var field in fields)
        {
            foreach (var dataConfigItem in field.DataConfigItems.Where(w => w.Type == ConfigValueType.Data))
            {
                // TryAdd keeps a single select entry per column alias, while the grouping list
                // gets one entry per Data config item.
                var fieldNameFromConfigProperties = DatabaseHandler.QuoteIdentifier(field.ColumnAlias);
                fieldAliases.TryAdd(field.ColumnAlias, fieldNameFromConfigProperties);
                dimensionGroupingAliases.Add(DatabaseHandler.QuoteIdentifier(field.ColumnAlias));
            }
        }
        
        // With several dimension datasets, this dataset must also expose the key fields that lead
        // toward the others, so the join chain can attach to it.
        if (DimensionNodes.Length > 1)
        {
            var otherDimensionDataSetIds = DimensionNodes
                .Where(w => w.DataSetId != dimensionNode.DataSetId)
                .Select(s => s.DataSetId)
                .ToArray();
            // s[1] is the first hop on each path that ends at another dimension dataset. For
            // example, a path [1,2,3] from dataset 1 to dimension dataset 3 yields hop 2.
            var rightDataSetIds = PathsFromAllNodes[dimensionNode.DataSetId]
                .Where(w => otherDimensionDataSetIds.Any(a => w.Last() == a))
                .Select(s => s[1])
                .ToArray();
            // Only edges where this dataset is the left side are matched, and a key field is added
            // only if it is one of this node's graph fields.
            var leftFieldIds = dimensionNode
                .AdjacentEdges
                .Where(w => rightDataSetIds.Contains(w.RightDataSetId))
                .Select(s => s.LeftFieldId)
                .ToArray();

            var additionalDimensionFields = dimensionNode
                .Fields
                .Where(w => leftFieldIds.Contains(w.DataSetFieldId))
                .ToList();

            foreach (var field in additionalDimensionFields)
            {
                var fieldNameFromConfigProperties = DatabaseHandler.QuoteIdentifier(field.ColumnAlias);
                // Keys already selected as dimensions are not added a second time to either the
                // select or the group list.
                if (!fieldAliases.ContainsKey(field.ColumnAlias))
                {
                    fieldAliases.Add(field.ColumnAlias, fieldNameFromConfigProperties);
                    dimensionGroupingAliases.Add(fieldNameFromConfigProperties);
                }
            }
        }

        var dimensionQuery = await GetDataSetBaseQueryAsync(dataSet, DataSetQueryParameters, fieldAliases);

        // Grouping stays on when QueryConstructorOptions is null; only an explicit true disables
        // it.
        if (QueryConstructorOptions?.DisableGroupingInDimensionQuery != true)
        {
            var groupByPart = string.Join(", ", dimensionGroupingAliases);
            dimensionQuery.GroupByPart = groupByPart;
        }

        if (AreFiltersPresent)
        {
            // The filter part is computed relative to this dataset using its paths, so filters on
            // other datasets can be applied through them.
            var filterPart =
                await GetQueryNodeFilterPartAsync(DataConfigAdditional.DataFilterGroups, DataConfigAdditional.RlsFilters, dimensionNode.DataSetId,
                    PathsFromAllNodes[dimensionNode.DataSetId]);
            dimensionQuery.WherePart = filterPart;
        }
        
        return dimensionQuery;
    }
    
    /// <summary>
    /// Writes the dimension side of the final query: a first CTE, optionally a joined-dimensions
    /// CTE, and the FROM part. It also remaps dimension titles in the final select to the joined
    /// CTE's columns.
    /// </summary>
    private async Task AddDimensionCteQueriesToFinalQueryAsync(QueryBuilder finalQuery, string? mainMeasureQueryAlias, 
        Dictionary<string, string> finalQuerySelectArguments, StringBuilder finalQueryFromPartStringBuilder)
    {
        // Joining is needed when there are several dimension datasets, or one dimension dataset
        // that holds no measures and so must be joined to the measure CTE.
        var joinedDimensions = DimensionNodes.Length > 1 ||
                               ((DimensionNodes.Length == 1) &&
                                MeasureNodes.All(a => a.DataSetId != DimensionNodes[0].DataSetId));

        // A single dimension with no measure CTE is read directly from its own dimension query.
        var singleDimensionOnly = DimensionNodes.Length == 1 && string.IsNullOrEmpty(mainMeasureQueryAlias);
        
        // The remaining case is one dimension dataset that also holds measures;
        // ConstructCommonQueryAsync has already served it from the measure CTE.
        if (!joinedDimensions && !singleDimensionOnly)
            return;

        // The chain starts from the lowest-id measure dataset when measures exist, otherwise from
        // the lowest-id dimension dataset, so the starting node can be a measure dataset.
        var firstDimensionNode = (MeasureNodes.Length > 0
            ? MeasureNodes.OrderBy(o => o.DataSetId).First()
            : DimensionNodes.OrderBy(o => o.DataSetId).First());
        
        var firstDimensionQuery = await ConstructDimensionQueryAsync(firstDimensionNode);
        var firstDimensionQueryAlias = $"DimensionQuery1_{CteAlias}";

        // This CTE is added before the joined-dimensions CTE because the joined query's FROM part
        // references it by name.
        finalQuery.AddCte(firstDimensionQueryAlias, firstDimensionQuery);

        var dimensionQueryNames = new Dictionary<int, string>();
        // dimensionQueryNames tells, for each dataset, under which alias its columns are visible
        // inside the joined FROM part; the join walk fills in the others.
        dimensionQueryNames[firstDimensionNode.DataSetId] = firstDimensionQueryAlias;

        if (joinedDimensions)
        {
            var joinedDimensionsQueryAlias = $"JoinedDimensionsQuery_{CteAlias}";
            var joinedDimensionsFromPart =
                await GetFromPartWithJoinedDimensionTablesAsync(dimensionQueryNames, firstDimensionQueryAlias,
                    firstDimensionNode.DataSetId);

            var dimensionFields = DimensionNodes
                .SelectMany(s => s.Fields)
                .Where(w => (w.FieldType & FieldType.Dimension) == FieldType.Dimension)
                .ToArray();
            
            var finalQueryDimensionAliases = new Dictionary<string, string>();
            var joinedDimensionsGroupingAliases = new List<string>();
            
            // Each dimension title is selected in the final query from the joined CTE, while
            // inside that CTE the column is taken from whichever alias its dataset was joined
            // under.
            foreach (var field in dimensionFields)
            {
                foreach (var dataConfigItem in field.DataConfigItems.Where(w => w.Type == ConfigValueType.Data))
                {
                    finalQuerySelectArguments[dataConfigItem.Properties.Title!] = DatabaseHandler.QuoteIdentifier(joinedDimensionsQueryAlias) + "." + DatabaseHandler.QuoteIdentifier(field.ColumnAlias);
                    finalQueryDimensionAliases[field.ColumnAlias] = DatabaseHandler.QuoteIdentifier(dimensionQueryNames[field.ParentNode.DataSetId]) + "." + DatabaseHandler.QuoteIdentifier(field.ColumnAlias);
                    joinedDimensionsGroupingAliases.Add(DatabaseHandler.QuoteIdentifier(dimensionQueryNames[field.ParentNode.DataSetId]) + "." + DatabaseHandler.QuoteIdentifier(field.ColumnAlias));
                }
            }
            
            // When a measure CTE exists, the joined dimensions become the left side of a LEFT
            // JOIN. Dimension combinations with no measure row are kept, with NULL measures.
            if (!string.IsNullOrEmpty(mainMeasureQueryAlias))
            {
                var joinConditions = new List<string>();

                foreach (var node in MeasureNodes)
                {
                    // Uses the same edge rule as ConstructPreparingMeasureQueryAsync (edges from
                    // the measure dataset to the first hop of a path toward a dimension dataset),
                    // so every key joined on here was grouped and selected in the measure CTE.
                    var dimensionPaths = PathsFromAllNodes[node.DataSetId].Where(w => DimensionNodes.Any(a => a.DataSetId == w.Last()));
                    
                    foreach (var edge in node.AdjacentEdges.Where(w => w.LeftDataSetId == node.DataSetId && dimensionPaths.Any(a => a[1] == w.RightDataSetId) || 
                                                                       (dimensionPaths.Any(a => a[1] == w.LeftDataSetId) && w.RightDataSetId == node.DataSetId)))
                    {
                        // The key is taken from whichever side of the edge belongs to the measure
                        // dataset.
                        var measureNodeForeignKeyFieldId = edge.LeftDataSetId == node.DataSetId ? edge.LeftFieldId : edge.RightFieldId;
                        var measureNodeForeignKeyField =
                            UsedDataSetFields.First(f => f.Id == measureNodeForeignKeyFieldId);

                        // A key not yet exposed by the joined-dimensions CTE is added to it, read
                        // from the first dimension query, so the join condition can reference it.
                        if (!finalQueryDimensionAliases.ContainsKey(measureNodeForeignKeyField.ColumnAlias))
                        {
                            finalQueryDimensionAliases[measureNodeForeignKeyField.ColumnAlias] = $"{DatabaseHandler.QuoteIdentifier(firstDimensionQueryAlias)}.{DatabaseHandler.QuoteIdentifier(measureNodeForeignKeyField.ColumnAlias)}";
                            joinedDimensionsGroupingAliases.Add(DatabaseHandler.QuoteIdentifier(measureNodeForeignKeyField.ColumnAlias));
                        }

                        var left = $"{mainMeasureQueryAlias}.{DatabaseHandler.QuoteIdentifier(measureNodeForeignKeyField.ColumnAlias)}";
                        var right = DatabaseHandler.QuoteIdentifier(joinedDimensionsQueryAlias)
                                    + "." + DatabaseHandler.QuoteIdentifier(measureNodeForeignKeyField.ColumnAlias);
                        // isNotDistinctFrom makes NULL keys match each other, which a plain
                        // equality would not.
                        joinConditions.Add($"isNotDistinctFrom({left},{right})");
                    }
                }
                finalQueryFromPartStringBuilder.Append($"{DatabaseHandler.QuoteIdentifier(joinedDimensionsQueryAlias)} LEFT JOIN {mainMeasureQueryAlias} ON {string.Join(" AND ", joinConditions)}");
            }
            else
            {
                finalQueryFromPartStringBuilder.Append(DatabaseHandler.QuoteIdentifier(joinedDimensionsQueryAlias));
            }
            
            // The joined-dimensions CTE reads from the shadow-table join chain built above and
            // selects every dimension and join-key column under its plain column alias.
            var finalDimensionsQuery = new QueryBuilder(DatabaseHandler)
            {
                FromPart = joinedDimensionsFromPart
            };
            
            finalDimensionsQuery.AddSelectElements(finalQueryDimensionAliases);
            
            if (QueryConstructorOptions?.DisableGroupingInDimensionQuery != true)
            {
                finalDimensionsQuery.GroupByPart = string.Join(", ", joinedDimensionsGroupingAliases);
            }
            
            finalQuery.AddCte(joinedDimensionsQueryAlias, finalDimensionsQuery);
        }
        else if (singleDimensionOnly)
        {
            // The FROM part is the lone dimension CTE; no joined CTE is created.
            finalQueryFromPartStringBuilder.Append(DatabaseHandler.QuoteIdentifier(firstDimensionQueryAlias));
        }
    }

    /// <summary>
    /// Turns the pivot config into GROUPING SETS entries. The "columns" and "rows" configs must
    /// exist, while "aggr_pivot_groupings" is optional and treated as empty when absent.
    /// </summary>
    private List<string> GetPivotTableGroupingSets()
    {
        var columnsAliases = DataConfigs["columns"].Data.Select(s => DatabaseHandler.QuoteIdentifier(s.Properties.Title!)).ToList();
        var rowsAliases = DataConfigs["rows"].Data.Select(s => DatabaseHandler.QuoteIdentifier(s.Properties.Title!)).ToList();
        var aggrGroupingsAliases = DataConfigs.ContainsKey("aggr_pivot_groupings")
            ? DataConfigs["aggr_pivot_groupings"].Data.Select(s => DatabaseHandler.QuoteIdentifier(s.Properties.Title!)).ToList()
            : [];
        // The database handler decides which combinations of column, row and extra aliases form
        // sets; each combination is emitted as "(a, b)", and an empty combination as "()".
        var columnCombinations = DatabaseHandler.GetPivotTableGroupingCombinations(columnsAliases, rowsAliases, aggrGroupingsAliases);

        var result = new List<string>();
        foreach (var columnCombination in columnCombinations)
        {
            result.Add("(" + string.Join(", ", columnCombination) + ")");
        }

        return result;
    }

    /// <summary>
    /// Requires exactly one Sort config item on the field (Single throws otherwise) and a non-null
    /// field-id list. Each field-id placeholder is replaced by the quoted column alias of that
    /// field from RelatedDataSetFields.
    /// </summary>
    private string GetOrderByFormula(DataSetFieldGraphData orderField)
    {
        var dataConfigItemProperties = orderField.DataConfigItems.Single(i => i.Type == ConfigValueType.Sort)
            .Properties;
        var result = dataConfigItemProperties.Formula;

        foreach (var fieldId in dataConfigItemProperties.FieldIds!)
        {
            var field = RelatedDataSetFields.First(f => f.Id == fieldId);
            var columnAlias = DatabaseHandler.QuoteIdentifier(field.ColumnAlias);
            result = result!.Replace(NamingHelper.GetFieldIdInFormulaPattern(fieldId), columnAlias);
        }

        return result!;
    }

    /// <summary>
    /// Builds one measure dataset's pre-aggregating query: state-function measure expressions, key
    /// columns toward dimension datasets, this dataset's own dimensions, and the columns needed for
    /// ordering. Everything except measures and formula order fields is grouped.
    /// </summary>
    private async Task<QueryBuilder> ConstructPreparingMeasureQueryAsync(DataSetGraphNode measureNode)
    {
        var measureNodeExpressions = new List<KeyValuePair<string, string>>();
        var dataSet = UsedDataSets.First(f => f.Id == measureNode.DataSetId);

        // Holds the parent dataset ids of order fields with a calculated config; a node field is
        // kept below if it is a measure or its field id appears in this set.
        var measureOrderFieldIds = OrderFields.Where(w => w.DataConfigItems.Any(a => a.Properties.Type is ConfigValueType.Calculated))
            .Select(s => s.ParentNode.DataSetId).Distinct().ToArray();
        
        var measureFields = measureNode.Fields
            .Where(w => (w.FieldType & FieldType.Measure) == FieldType.Measure || measureOrderFieldIds.Contains(w.DataSetFieldId))
            .ToArray();

        foreach (var field in measureFields)
        {
            foreach (var dataConfigItem in field.DataConfigItems.Where(w => w.Type == ConfigValueType.Calculated))
            {
                // Single-operand COUNT formulas are rewritten first so NULL values are counted as
                // well.
                var formula = FixCountNullBehavior(dataConfigItem.Properties.Formula, dataConfigItem.Properties.FormulaExpressionPropertiesList);
                var formulaString = formula;
                var aliasForQuery = string.Empty;
                // A formula spanning several fields is emitted only while processing the first
                // field in its FieldIds. This keeps it from being added once per participating
                // field.
                if (dataConfigItem.Properties.FormulaExpressionPropertiesList!.OfType<SimpleExpressionProperties>().Any(a => a.OperandCount > 1))
                {
                    if (dataConfigItem.Properties.FieldIds is { Length: > 0 } && dataConfigItem.Properties.FieldIds[0] == field.DataSetFieldId)
                    {
                        foreach (var fieldId in dataConfigItem.Properties.FieldIds)
                        {
                            var columnAlias = measureFields.First(f => f.DataSetFieldId == fieldId).ColumnAlias;
                            // The alias concatenates one segment per field: FieldIds [5,7] with
                            // formula F give "Measure_5_FMeasure_7_F", the same alias
                            // AppendMeasureAliasesToMeasureQuery builds.
                            aliasForQuery += $"Measure_{fieldId}_{dataConfigItem.Properties.Formula}";
                            
                            // Every participating field must be a measure field of this same node,
                            // or First throws.
                            formulaString = formulaString.Replace(NamingHelper.GetFieldIdInFormulaPattern(fieldId), DatabaseHandler.QuoteIdentifier(columnAlias)!);
                        }
                        
                            formulaString = ReplaceFunctionsForPreparingMeasureQuery(formulaString);    
                        measureNodeExpressions.Add(new KeyValuePair<string, string>(aliasForQuery, formulaString));
                    }
                }
                else
                {
                    // Single-field alias: field 5 with formula F gives "Measure_5_F"; the final
                    // query rebuilds the same name to merge it.
                    aliasForQuery = $"Measure_{field.DataSetFieldId}_{dataConfigItem.Properties.Formula}";
                    
                    formulaString = ReplaceFunctionsForPreparingMeasureQuery(formula!).Replace(NamingHelper.GetFieldIdInFormulaPattern(field.DataSetFieldId), DatabaseHandler.QuoteIdentifier(field.ColumnAlias)!);
                    measureNodeExpressions.Add(new KeyValuePair<string, string>(aliasForQuery, formulaString));
                }
            }
        }
        
        // Paths from this measure dataset that end at a dimension dataset; their second item is
        // the neighbour the measure rows must be keyed by.
        var dimensionPaths = PathsFromAllNodes[measureNode.DataSetId].Where(w => DimensionNodes.Any(a => a.DataSetId == w.Last()));

        var usedEdges = AllEdges.Where(w 
            => w.LeftDataSetId == measureNode.DataSetId && dimensionPaths.Any(a => a[1] == w.RightDataSetId) 
               || (dimensionPaths.Any(a => a[1] == w.LeftDataSetId) && w.RightDataSetId == measureNode.DataSetId));
        
        var groupFieldIds = new List<int>();
        // Keys are collected from whichever side of each edge belongs to this dataset, then this
        // dataset's own dimension fields are added.
        groupFieldIds.AddRange(usedEdges.Where(w => w.LeftDataSetId == measureNode.DataSetId).Select(s => s.LeftFieldId));
        groupFieldIds.AddRange(usedEdges.Where(w => w.RightDataSetId == measureNode.DataSetId).Select(s => s.RightFieldId));
        groupFieldIds.AddRange(measureNode.Fields.Where(w => (w.FieldType & FieldType.Dimension) == FieldType.Dimension).Select(s => s.DataSetFieldId));

        // Only fields of this dataset are grouped; the aliases are wrapped in literal double
        // quotes here rather than via the handler.
        var groupingFieldAliases = UsedDataSetFields
            .Where(w => groupFieldIds.Contains(w.Id))
            .Where(w => w.DataSetId == measureNode.DataSetId)
            .Select(s => $"\"{s.ColumnAlias}\"")
            .ToArray();
        
        // Grouping columns are selected under their own quoted name, so the key and expression are
        // identical.
        measureNodeExpressions.AddRange(groupingFieldAliases.Select(s => new KeyValuePair<string, string>(s, s)));

        var measureQueryGroupFields = groupingFieldAliases.ToList();
        
        foreach (var orderField in OrderFields)
        {
            // An order field in another dataset is reached through the first edge of the path
            // toward it. That edge's left key is selected and grouped, so ordering can follow the
            // join.
            if (orderField.ParentNode.DataSetId != measureNode.DataSetId)
            {
                var orderPath = PathsFromAllNodes[measureNode.DataSetId].First(f => f.First() == measureNode.DataSetId && f.Last() == orderField.ParentNode.DataSetId);
                // Only an edge with this dataset on the left and the first hop on the right is
                // accepted.
                var edge = AllEdges.First(f => f.LeftDataSetId == orderPath[0] && f.RightDataSetId == orderPath[1]);
                
                var orderFieldData = UsedDataSetFields.First(f => f.Id == edge.LeftFieldId);
                measureNodeExpressions.Add(new KeyValuePair<string, string>(DatabaseHandler.QuoteIdentifier(orderFieldData.ColumnAlias), DatabaseHandler.QuoteIdentifier(orderFieldData.ColumnAlias)));
                measureQueryGroupFields.Add($"\"{orderFieldData.ColumnAlias}\"");
            }
            else if (!measureFields.Any(a => a.DataSetFieldId == orderField.DataSetFieldId) && !groupFieldIds.Any(a => a == orderField.DataSetFieldId))
            {
                var orderNodeSortingData = DataConfigAdditional.DataSort.First(f => f.Properties.Id == orderField.DataSetFieldId)!;
                var orderFieldExpression = GetOrderByFormula(orderField);
                measureNodeExpressions.Add(new KeyValuePair<string, string>(DatabaseHandler.QuoteIdentifier($"orderField_{orderField.DataSetFieldId}"), orderFieldExpression));
            }
        }
        
        // When aliases collide the first expression wins, and duplicate group columns are dropped
        // before the query is built.
        measureNodeExpressions = measureNodeExpressions.DistinctBy(d => d.Key).ToList();
        measureQueryGroupFields = measureQueryGroupFields.Distinct().ToList();
        var measureQuery = await GetDataSetBaseQueryAsync(dataSet, DataSetQueryParameters,
            measureNodeExpressions.ToDictionary(k => k.Key, v => v.Value));

        // Filters are applied inside the measure CTE, so aggregation only sees filtered rows.
        if (AreFiltersPresent)
        {
            var filterPart =
                await GetQueryNodeFilterPartAsync(DataConfigAdditional.DataFilterGroups, DataConfigAdditional.RlsFilters, measureNode.DataSetId, PathsFromAllNodes[measureNode.DataSetId]);
            measureQuery.WherePart = filterPart;
        }

        if (measureQueryGroupFields.Count > 0)
        {
            measureQuery.GroupByPart = string.Join(", ", measureQueryGroupFields);
        }
        
        return measureQuery;
    }

    /// <summary>
    /// Builds the FROM clause that joins the starting query to every dimension dataset through
    /// shadow tables. It records in dimensionQueryNames and DataSetQueryAliases the alias each
    /// reached dataset got.
    /// </summary>
    private async Task<string> GetFromPartWithJoinedDimensionTablesAsync(Dictionary<int, string> dimensionQueryNames,
        string startingQueryName, int startingDataSetId)
    {
        var fromPart = DatabaseHandler.QuoteIdentifier(startingQueryName);

        var joinQueryIndex = 1;

        var configDataSetIds = RelatedDataSetFields.Select(s => s.DataSetId).Distinct().ToArray();
        var dimensionDataSetIds = DimensionNodes.Select(s => s.DataSetId).ToArray();
        
        // Only paths ending at a dimension dataset matter, shortest first.
        var relevantPaths = PathsFromAllNodes[startingDataSetId]
            .Where(w => dimensionDataSetIds.Contains(w.Last()))
            .OrderBy(o => o.Count)
            .ToList();

        // If one path passes through every dataset that owns a configured field, that single path
        // replaces all others.
        var relevantSinglePath = relevantPaths
            .Where(w => configDataSetIds.All(c => w.Contains(c)))
            .OrderBy(o => o.Count).FirstOrDefault();
        
        if (relevantSinglePath != null)
            relevantPaths = [relevantSinglePath];
        
        foreach (var dimensionPath in relevantPaths)
        {
            // Each path restarts from the starting query; hops already joined are skipped by alias
            // lookup.
            var leftPartTableName = startingQueryName;
            for (var i = 0; i < dimensionPath.Count - 1; i++)
            {
                // The edge may be stored in either direction between the two consecutive datasets.
                var edge = AllEdges.First
                    (a => (a.LeftDataSetId == dimensionPath[i] && a.RightDataSetId == dimensionPath[i + 1]) ||
                          (a.LeftDataSetId == dimensionPath[i + 1] && a.RightDataSetId == dimensionPath[i]));

                // A dataset already in DataSetQueryAliases, from this walk or an earlier call on
                // the same instance, is not joined again; the walk continues from its alias.
                if (!DataSetQueryAliases.ContainsKey(dimensionPath[i + 1]))
                {
                    var rightNode = QueryStructure.First(f => f.DataSetId == dimensionPath[i + 1]);
                    DataSetFieldDTO leftField;
                    DataSetFieldDTO rightField;
                    // Fields are oriented so leftField always belongs to the current dataset and
                    // rightField to the next one on the path.
                    if (edge.LeftDataSetId == dimensionPath[i])
                    {
                        leftField = UsedDataSetFields.First(f => f.Id == edge.LeftFieldId);
                        rightField = UsedDataSetFields.First(f => f.Id == edge.RightFieldId);
                    }
                    else
                    {
                        leftField = UsedDataSetFields.First(f => f.Id == edge.RightFieldId);
                        rightField = UsedDataSetFields.First(f => f.Id == edge.LeftFieldId);
                    }
                
                    var isDimensionPresentInDataSet = rightNode.Fields.Any(a => (a.FieldType & FieldType.Dimension) == FieldType.Dimension);

                    var rightPartQuery = await GetRightPartQueryAsync(rightNode, relevantPaths, isDimensionPresentInDataSet);

                    var shadowTableRelationship = ShadowTableRelationships.First(f =>
                        (f.LeftFieldDataSetId == dimensionPath[i] && f.RightFieldDataSetId == dimensionPath[i + 1]) ||
                        (f.LeftFieldDataSetId == dimensionPath[i + 1] && f.RightFieldDataSetId == dimensionPath[i]));
                
                    var shadowTableQuery = await GetShadowTableQueryAsync(shadowTableRelationship);
                    
                    // Example: relationship from dataset 1 to 2 gives "shadowTable_1_2"; the third
                    // new join from start 4 gets "joinQuery3_4".
                    var shadowTableQueryCte = $"shadowTable_{shadowTableRelationship.LeftFieldDataSetId}_{shadowTableRelationship.RightFieldDataSetId}";
                    var joinTableAlias = $"joinQuery{joinQueryIndex}_{startingDataSetId}";
                    dimensionQueryNames[rightNode.DataSetId] = joinTableAlias;

                    var leftFieldColumnAlias = leftField.ColumnAlias;
                    var shadowTableColumnAlias = shadowTableRelationship.ColumnName;
                    var rightFieldColumnAlias = rightField.ColumnAlias;

                    var leftFieldFieldString = DatabaseHandler.QuoteIdentifier(leftPartTableName) + "." + DatabaseHandler.QuoteIdentifier(leftFieldColumnAlias);
                    var shadowTableFieldString = DatabaseHandler.QuoteIdentifier(shadowTableQueryCte) + "." + DatabaseHandler.QuoteIdentifier(shadowTableColumnAlias);
                    var rightShadowTableFieldString = DatabaseHandler.QuoteIdentifier(joinTableAlias) + "." + DatabaseHandler.QuoteIdentifier(rightFieldColumnAlias);

                    // Keys of different data types are both cast to string for comparison; the
                    // shadow column itself is left as is.
                    if (leftField.DataType != rightField.DataType)
                    {
                        leftFieldFieldString = ExpressionBuilder.GetCastToStringRepresentation(leftFieldFieldString);
                        rightShadowTableFieldString = ExpressionBuilder.GetCastToStringRepresentation(rightShadowTableFieldString);
                    }
                    
                    // The shadow table is RIGHT JOINed on the current key, then the next dataset
                    // is LEFT JOINed on the shadow column. Both comparisons use isNotDistinctFrom
                    // so NULLs match.
                    fromPart += $" RIGHT JOIN ({shadowTableQuery.StringRepresentation}) AS {DatabaseHandler.QuoteIdentifier(shadowTableQueryCte)} ON isNotDistinctFrom({leftFieldFieldString}, {shadowTableFieldString})";
                    fromPart += $" LEFT JOIN ({rightPartQuery.StringRepresentation}) AS {DatabaseHandler.QuoteIdentifier(joinTableAlias)} ON isNotDistinctFrom({shadowTableFieldString}, {rightShadowTableFieldString})";
                    

                    DataSetQueryAliases[rightNode.DataSetId] = joinTableAlias;
                    leftPartTableName = joinTableAlias;
                    joinQueryIndex++;
                }
                else
                {
                    leftPartTableName = DataSetQueryAliases[dimensionPath[i + 1]];
                }
            }
            // The path's end dataset is mapped to whichever alias the walk ended on, including a
            // reused one.
            dimensionQueryNames[dimensionPath.Last()] = leftPartTableName;
        }

        return fromPart;
    }
    
    /// <summary>
    /// Selects the relationship's column from database.table. With filters present, it keeps only
    /// values whose matching keys pass the filters on one side of the relationship.
    /// </summary>
    private async Task<QueryBuilder> GetShadowTableQueryAsync(ShadowModelRelationshipDTO shadowTableRelationship)
    {
        var shadowTableQuery = new QueryBuilder(DatabaseHandler)
        {
            SelectPart = DatabaseHandler.QuoteIdentifier(shadowTableRelationship.ColumnName),
            FromPart = DatabaseHandler.QuoteIdentifier(shadowTableRelationship.DatabaseName) + "." + DatabaseHandler.QuoteIdentifier(shadowTableRelationship.TableName),
        };

        if (AreFiltersPresent)
        {
            var filterDataSetIds = FilterFields.Select(s => s.ParentNode.DataSetId).Distinct().ToArray();

            var leftNodePaths = PathsFromAllNodes[shadowTableRelationship.LeftFieldDataSetId].Where(w => filterDataSetIds.Contains(w.Last())).ToArray();
            var rightNodePaths = PathsFromAllNodes[shadowTableRelationship.RightFieldDataSetId].Where(w => filterDataSetIds.Contains(w.Last())).ToArray();

            // Each side is weighted by the total length of its paths to filtered datasets, and the
            // lighter side is filtered. For example, left path lengths 2 and 3 (weight 5) against
            // a right length 2 (weight 2) choose the right side; ties also choose the right side.
            var leftNodeWeight = leftNodePaths.Sum(s => s.Count);
            var rightNodeWeight = rightNodePaths.Sum(s => s.Count);

            var usedDataSetId = 0;
            var usedFieldId = 0;

            if (leftNodeWeight < rightNodeWeight)
            {       
                usedDataSetId = shadowTableRelationship.LeftFieldDataSetId;
                usedFieldId = shadowTableRelationship.LeftFieldId;
            }
            else
            {
                usedDataSetId = shadowTableRelationship.RightFieldDataSetId;
                usedFieldId = shadowTableRelationship.RightFieldId;
            }

            var adjacentNodeFilterPart = await GetQueryNodeFilterPartAsync(DataConfigAdditional.DataFilterGroups, DataConfigAdditional.RlsFilters,
                usedDataSetId, PathsFromAllNodes[usedDataSetId]);

            var adjacentDataSet = UsedDataSets.First(f => f.Id == usedDataSetId);
            
            // The key column of the chosen side is looked up among graph fields; First throws if
            // that key field is not part of the query structure.
            var intermediateFields = QueryStructure.SelectMany(s => s.Fields).First(f => f.DataSetFieldId == usedFieldId);

            var shadowTableFilterQuery = await GetDataSetBaseQueryAsync(adjacentDataSet, DataSetQueryParameters,
                new Dictionary<string, string>()
                {
                    {DatabaseHandler.QuoteIdentifier(intermediateFields.ColumnAlias), DatabaseHandler.QuoteIdentifier(intermediateFields.ColumnAlias)}
                });

            shadowTableFilterQuery.WherePart = adjacentNodeFilterPart;

            // The shadow column is restricted to key values returned by the filtered dataset
            // query.
            var wherePart = $"{DatabaseHandler.QuoteIdentifier(shadowTableRelationship.ColumnName)} IN ({shadowTableFilterQuery})";
            
            shadowTableQuery.WherePart = wherePart;
        }

        return shadowTableQuery;
    }

    /// <summary>
    /// Builds the derived query for a dataset joined on a path. It selects and groups by the keys
    /// toward its neighbours on every relevant path, and by its own dimensions when it has any.
    /// </summary>
    private async Task<QueryBuilder> GetRightPartQueryAsync(DataSetGraphNode currentNode, List<List<int>> relevantPaths, bool isDimensionPresentInDataSet)
    {
        var currentDataSet = UsedDataSets.First(f => f.Id == currentNode.DataSetId);

        var groupFieldAliases = new List<string>();
        foreach (var path in relevantPaths)
        {
            // Example: on path [1,2,3] dataset 2 sits at index 1, so the key edges toward 1 and
            // toward 3 are used; the first and last items only add one neighbour.
            var nodeIndex = path.IndexOf(currentNode.DataSetId);
            if (nodeIndex != -1)
            {
                if (nodeIndex > 0)
                {
                    var leftDataSetId = path[nodeIndex - 1];
                    // Only edges with this dataset on the left side are searched, and First throws
                    // when none exists.
                    var edge = currentNode.AdjacentEdges.First(f =>
                        f.LeftDataSetId == currentNode.DataSetId && f.RightDataSetId == leftDataSetId);
                    var leftField = UsedDataSetFields.First(f => f.Id == edge.LeftFieldId);
                    groupFieldAliases.Add(leftField.ColumnAlias);
                }

                if (nodeIndex < path.Count - 1)
                {
                    var rightDataSetId = path[nodeIndex + 1];
                    var edge = currentNode.AdjacentEdges.First(f =>
                        f.LeftDataSetId == currentNode.DataSetId && f.RightDataSetId == rightDataSetId);
                    var leftField = UsedDataSetFields.First(f => f.Id == edge.LeftFieldId);
                    groupFieldAliases.Add(leftField.ColumnAlias);
                }
            }
        }

        groupFieldAliases = groupFieldAliases.Distinct().Select(DatabaseHandler.QuoteIdentifier).ToList();

        string? filterPart = null;

        // Dimension columns and the filter part are added only for datasets that own dimensions;
        // pure pass-through datasets stay unfiltered here.
        if (isDimensionPresentInDataSet)
        {
            groupFieldAliases.AddRange(currentNode.Fields
                .Where(w => (w.FieldType & FieldType.Dimension) == FieldType.Dimension)
                .Select(s => DatabaseHandler.QuoteIdentifier(s.ColumnAlias))
                .ToList());
            groupFieldAliases = groupFieldAliases.Distinct().ToList();
            if (AreFiltersPresent)
            {
                filterPart = await GetQueryNodeFilterPartAsync(DataConfigAdditional.DataFilterGroups, DataConfigAdditional.RlsFilters, currentNode.DataSetId, PathsFromAllNodes[currentNode.DataSetId]);
            }
        }

        var joinQuery = await GetDataSetBaseQueryAsync(currentDataSet, DataSetQueryParameters,
            groupFieldAliases.ToDictionary(k => k, v => v));
        
        joinQuery.GroupByPart = string.Join(", ", groupFieldAliases);
        // WherePart stays null when the dataset has no dimensions or no filters are present.
        joinQuery.WherePart = filterPart;

        return joinQuery;
    }

    /// <summary>
    /// Maps each measure title to its final-query expression, which merges or re-aggregates the
    /// column the measure CTE produced. An existing title is never overwritten.
    /// </summary>
    private void AppendMeasureAliasesToMeasureQuery(Dictionary<string, string> finalQueryFieldAliases, IEnumerable<DataSetFieldGraphData> measureFieldDataRecords)
    {
        foreach (var field in measureFieldDataRecords)
        {
            foreach (var dataConfigItem in field.DataConfigItems.Where(w => w.Type == ConfigValueType.Calculated))
            {
                // Multi-field formulas are handled once, on their first field, mirroring the CTE
                // side so the concatenated alias matches.
                if (dataConfigItem.Properties.FormulaExpressionPropertiesList!.OfType<SimpleExpressionProperties>().Any(a => a.OperandCount > 1))
                {
                    if (dataConfigItem.Properties.FieldIds is { Length: > 0 } && dataConfigItem.Properties.FieldIds[0] == field.DataSetFieldId)
                    {
                        var columnAlias = string.Empty;
                        foreach (var fieldId in dataConfigItem.Properties.FieldIds)
                        {
                            columnAlias += $"Measure_{fieldId}_{dataConfigItem.Properties.Formula}";
                        }
                        // The merge function is chosen from keywords in the formula, not rebuilt
                        // from it.
                        var actualFormula = GetFormulaMeasureArgumentForFinalQuery(dataConfigItem.Properties.Formula!, columnAlias);
                        finalQueryFieldAliases.TryAdd(dataConfigItem.Properties.Title!, actualFormula);
                    }
                }
                else if (!finalQueryFieldAliases.ContainsKey(dataConfigItem.Properties.Title!))
                {
                    var columnAlias = $"Measure_{field.DataSetFieldId}_{dataConfigItem.Properties.Formula}";
                    // The final form of the formula is applied and its field placeholder replaced
                    // by the quoted CTE column alias, e.g. "Measure_5_F".
                    var actualFormula = ReplaceFunctionsForFinalQuery(dataConfigItem.Properties.Formula!).Replace(NamingHelper.GetFieldIdInFormulaPattern(field.DataSetFieldId), DatabaseHandler.QuoteIdentifier(columnAlias)!);
                    finalQueryFieldAliases.TryAdd(dataConfigItem.Properties.Title!, actualFormula);
                }
            }
        }
    }

    /// <summary>
    /// Turns plain aggregates into ClickHouse -State functions for the measure CTE, so averages,
    /// distinct counts and medians can be combined correctly across groups. Plain COUNT and SUM are
    /// left as partial values.
    /// </summary>
    private string ReplaceFunctionsForPreparingMeasureQuery(string formula)
    {
        var formulaString = formula;
        // Only the first COUNT(DISTINCT(...)) match is rewritten; the greedy group takes
        // everything up to the last closing pair, e.g. COUNT(DISTINCT(x)) becomes
        // uniqExactState(x).
        var regex = System.Text.RegularExpressions.Regex.Match(formula, @"COUNT\s*\(DISTINCT\s*\((.+)\)\s*\)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (regex.Success)
        {
            formulaString = formulaString.Replace(regex.Value, $"uniqExactState(" + regex.Groups[1].Value.Trim() + ")");
        }
        formulaString = System.Text.RegularExpressions.Regex.Replace(formulaString, @"AVG\s*\(", "avgState(", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        formulaString = System.Text.RegularExpressions.Regex.Replace(formulaString, @"medianExact\s*\(", "medianExactState(", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return formulaString;
    }

    /// <summary>
    /// Final-query counterpart of the preparing rewrite: -State becomes -Merge, and COUNT becomes
    /// SUM because the CTE already holds per-group counts to be added up.
    /// </summary>
    private string ReplaceFunctionsForFinalQuery(string formula)
    {
        var formulaString = formula;
        var regex = System.Text.RegularExpressions.Regex.Match(formula, @"COUNT\s*\(DISTINCT\s*\((.+)\)\s*\)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (regex.Success)
        {
            // The distinct count is rewritten before the COUNT-to-SUM step so that step does not
            // touch it.
            formulaString = formulaString.Replace(regex.Value, $"uniqExactMerge(" + regex.Groups[1].Value.Trim() + ")");
        }
        formulaString = System.Text.RegularExpressions.Regex.Replace(formulaString, @"AVG\s*\(", "avgMerge(", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        formulaString = System.Text.RegularExpressions.Regex.Replace(formulaString, @"medianExact\s*\(", "medianExactMerge(", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        formulaString = System.Text.RegularExpressions.Regex.Replace(formulaString, @"COUNT\s*\(", "SUM(", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return formulaString;
    }
    
    /// <summary>
    /// Picks the final-query combinator for a multi-field measure column by the first matching
    /// keyword; order matters, e.g. "COUNTD" is tested before "COUNT" so it gets uniqExactMerge
    /// rather than SUM.
    /// </summary>
    private string GetFormulaMeasureArgumentForFinalQuery(string formula, string alias)
    {
        var uppercaseFormula = formula.ToUpper();
        var formulaFieldArg = alias;
        if (uppercaseFormula.Contains("AVG"))
        {
            formulaFieldArg = "avgMerge(" + DatabaseHandler.QuoteIdentifier(alias) + ")";
        }
        else if (uppercaseFormula.Contains("COUNTD"))
        {
            formulaFieldArg = "uniqExactMerge(" + DatabaseHandler.QuoteIdentifier(alias) + ")";
        }
        else if (uppercaseFormula.Contains("COUNT") || uppercaseFormula.Contains("SUM"))
        {
            formulaFieldArg = "SUM(" + DatabaseHandler.QuoteIdentifier(alias) + ")";
        }
        else if (uppercaseFormula.Contains("MAX"))
        {
            formulaFieldArg = "MAX(" + DatabaseHandler.QuoteIdentifier(alias) + ")";
        }
        else if (uppercaseFormula.Contains("MIN"))
        {
            formulaFieldArg = "MIN(" + DatabaseHandler.QuoteIdentifier(alias) + ")";
        }
        else if (uppercaseFormula.Contains("medianExact", StringComparison.OrdinalIgnoreCase))
        {
            formulaFieldArg = "medianExactMerge(" + DatabaseHandler.QuoteIdentifier(alias) + ")";
        }

        // When no keyword matches, the bare, unquoted alias is returned.
        return formulaFieldArg;
    }

    /// <summary>
    /// Wraps the field of a single, single-operand COUNT in ifNULL so rows with NULL are still
    /// counted, since COUNT(expr) skips NULLs. Any other formula is returned unchanged.
    /// </summary>
    private string FixCountNullBehavior(string formula, ICollection<IBaseExpressionProperties> expressionProperties)
    {
        if (expressionProperties == null || expressionProperties.Count != 1)
            return formula;

        if (expressionProperties.First() is not SimpleExpressionPropertiesBase simpleExpressionProperties)
            return formula;
        
        if (simpleExpressionProperties.AggregateFunctionType != AggregateFunctionType.COUNT)
            return formula;

        if (simpleExpressionProperties is SimpleExpressionProperties { OperandCount: > 1 })
            return formula;

        var aggregateExpression = simpleExpressionProperties.AggregateExpression;
        // Formulas that already use ifNULL, checked case-insensitively, are left alone.
        if (aggregateExpression.FieldExpression.Contains("ifNULL", StringComparison.InvariantCultureIgnoreCase))
            return formula;

        var dataTypes = simpleExpressionProperties.EntityFields.Select(s => s.DataType).ToList();

        // Default value by field types: 0 if all are Double or in the Int32 to Int64 range,
        // today() if all are in the Date to DateTime64_3 range, otherwise ''. With no entity
        // fields the first test holds and 0 is used.
        var replaceValue = dataTypes.TrueForAll(a => a == DataSetFieldDataType.Double || a is >= DataSetFieldDataType.Int32 and <= DataSetFieldDataType.Int64)
            ? "0"
            : dataTypes.TrueForAll(a => a is >= DataSetFieldDataType.Date and <= DataSetFieldDataType.DateTime64_3) ? "today()" : "''";

        // The new aggregate expression is assigned back onto the config item's own expression
        // properties, and the regenerated Expression is returned.
        simpleExpressionProperties.AggregateExpression = aggregateExpression with {FieldExpression = $"ifNULL({simpleExpressionProperties.AggregateExpression.FieldExpression}, {replaceValue})"};

        return simpleExpressionProperties.Expression;
    }
}
