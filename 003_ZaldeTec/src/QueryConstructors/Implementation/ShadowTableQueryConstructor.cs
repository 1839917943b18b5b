/*
 * Builds one SQL query for a dashboard item whose data sets are linked through shadow tables,
 * which are separate tables holding one shared key column, instead of being joined to each other
 * directly. PrepareDataAndCheckApplicabilityAsync has to run first. It fills the fields, data
 * sets, relationship graph, shortest paths and query parameters that every later method reads from
 * the properties. ConstructCommonQueryAsync then adds one pre-aggregating CTE per measure data set
 * and the dimension CTEs, which are joined hop by hop through shadow-table subqueries. The outer
 * query combines them and adds grouping, ordering and paging. Each measure formula is rewritten
 * twice: into -State aggregate functions inside its CTE, and into matching -Merge or SUM forms in
 * the outer query, so partial aggregates are combined once at the end.
 */
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.DTOs.ExpressionProperties;
using ZaldeTec.Core.DTOs.ModelRelationships;
using ZaldeTec.Core.Enums;
using ZaldeTec.ViewModels.Dashboard.Item;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.DataHandlers;
using ZaldeTec.DTOs.QueryConstructorsDTOs;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryBuilders;
using ZaldeTec.QueryConstructors.Implementation;
using ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;
using ZaldeTec.SerializationTypes.QueryConstruction;
using System.Text;
using System.Text.RegularExpressions;
using ZaldeTec.Core.Infrastructure.Helpers.Collections;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Models.Enums;
using Microsoft.EntityFrameworkCore;

namespace ZaldeTec.QueryConstructors.Implementation;

public sealed class ShadowTableQueryConstructor : AbstractCascadeFilterQueryConstructor
{
    /// <summary>
    /// When the caller gives no CteAlias, the class name is used. The alias is appended to every
    /// CTE name created here, e.g. PreparingMeasure_1_ShadowTableQueryConstructor, so callers that
    /// pass different aliases get different CTE names.
    /// </summary>
    public ShadowTableQueryConstructor(QueryConstructorDataDTO queryConstructorData) : base(queryConstructorData)
    {
        Options = queryConstructorData.Options;
        Limit = queryConstructorData.Limit;
        CteAlias = queryConstructorData.CteAlias ?? nameof(ShadowTableQueryConstructor);
    }

    private ViewModels.Dashboard.Item.DashboardItemViewOptionsViewModel Options { get; }
    private int? Limit { get; }
    private string CteAlias { get; }

    /// <summary>
    /// Fields whose FieldType has the Order flag. GetFinalQueryOrderExpressions and the measure CTE
    /// builder read them to emit ORDER BY terms and the extra columns that those terms need.
    /// </summary>
    private DataSetFieldGraphData[] OrderFields { get; set; }
    /// <summary>
    /// Fields whose FieldType has the Filter flag. GetShadowTableQueryAsync reads only their data
    /// set ids, to decide which side of a shadow relationship the filter is pushed through.
    /// </summary>
    private DataSetFieldGraphData[] FilterFields { get; set; }
    /// <summary>
    /// Query-structure nodes that own at least one Dimension field. A node can also appear in
    /// MeasureNodes when its data set holds both kinds of field.
    /// </summary>
    private DataSetGraphNode[] DimensionNodes { get; set; }
    private DataSetGraphNode[] MeasureNodes { get; set; }
    /// <summary>
    /// Maps a data set id to the alias of the join subquery that already brings it into the
    /// dimension FROM part, so a data set reached by two paths is joined only once. It is emptied
    /// only by PrepareDataAndCheckApplicabilityAsync, so entries stay until the next prepare call.
    /// </summary>
    private Dictionary<int, string> DataSetQueryAliases { get; set; }
    /// <summary>
    /// For each data set that owns a query field, this holds its shortest paths to every other used
    /// data set, shortest first. Each path is a list of data set ids that begins with that data
    /// set, so path[1] is always the first hop. Lookups use the indexer, so an id missing here
    /// throws.
    /// </summary>
    private Dictionary<int, List<List<int>>> PathsFromAllNodes { get; set; }
    /// <summary>
    /// Every shadow relationship known to ApplicationDataContainer, not only the ones touching this
    /// query. Joins look up the relationship between two adjacent data sets here in either
    /// orientation.
    /// </summary>
    private ShadowModelRelationshipDTO[] ShadowTableRelationships { get; set; }
    /// <summary>
    /// True when any field is flagged Filter or a SQL filter is set. Each measure, dimension, join
    /// and shadow-table subquery checks it before building its own WHERE part.
    /// </summary>
    private bool AreFiltersPresent { get; set; }

    /// <summary>
    /// Fields referenced directly by the item's configs. GetOrderByFormula resolves formula field
    /// ids against this array, and GetFromPartWithJoinedDimensionTablesAsync uses its data set ids
    /// to pick an optimal path.
    /// </summary>
    private DataSetFieldDTO[] RelatedDataSetFields { get; set; }

    /// <summary>
    /// Loads and derives all state that the Construct methods read, in order: fields,
    /// relationships, data sets, graph, paths, node groups and parameters. It always returns true,
    /// so the constructor is always considered applicable once preparation finishes without
    /// throwing.
    /// </summary>
    public override async Task<bool> PrepareDataAndCheckApplicabilityAsync()
    {
        // data used
        var fieldIds = DataConfigs.GetAllFieldIds(DataConfigAdditional, true);

        // The in-memory container is tried first. The database is queried only when it matched
        // none of the ids; a partial match from the container is kept as it is.
        RelatedDataSetFields = ApplicationDataContainer
            .DataSetFields
            .Where(w => fieldIds.Contains(w.Id)).ToArray();
        if (RelatedDataSetFields?.Length == 0)
            // GetAllFieldIds wasn't enough
            RelatedDataSetFields = await DatabaseContext
                .DataSetFields
                .Where(field => fieldIds.Contains(field.Id))
                .Select(field => new DataSetFieldDTO
                {
                    Id = field.Id,
                    ColumnName = field.ColumnName,
                    ColumnAlias = field.ColumnAlias,
                    DataSetId = field.EtlTableId,
                    DataType = field.DataType,
                    DataSetName = field.DataSet.Name,
                    EtlTableType = field.DataSet.Type,
                    DataSourceId = field.DataSet.DataSourceId
                })
                .ToArrayAsync(CancellationToken);

        // Both endpoint field ids of each relationship are collected. Those fields are added to
        // UsedDataSetFields below so that join columns can later be resolved by id with First().
        ShadowTableRelationships = ApplicationDataContainer.ShadowModelRelationships.ToArray();
        var shadowTableRelationshipFields = ShadowTableRelationships.Select(x => x.LeftFieldId).ToList();
        shadowTableRelationshipFields.AddRange(ShadowTableRelationships.Select(x => x.RightFieldId));

        // UsedDataSetFields is rebuilt from three sources: config fields, SQL filter fields and
        // relationship endpoint fields. DistinctBy keeps the first entry for each Id, so config
        // fields win over container copies.
        UsedDataSetFields = [];
        UsedDataSetFields.AddRange(RelatedDataSetFields);
        AddSqlFilterFieldsToUsedDataSetFields();
        UsedDataSetFields.AddRange(ApplicationDataContainer.DataSetFields.Where(
            w => shadowTableRelationshipFields.Distinct().Contains(w.Id)));
        UsedDataSetFields = UsedDataSetFields.DistinctBy(x => x.Id).ToList();
        // These ids cover the data sets of relationship-only fields too, so intermediate hops on a
        // path have a loaded DataSet row for GetDataSetBaseQueryAsync.
        var usedDataSetIds = UsedDataSetFields.Select(x => x.DataSetId).Distinct().ToList();
        // AsNoTracking because the rows are only read to build SQL and are never saved.
        UsedDataSets = await DatabaseContext
            .DataSets
            .AsNoTracking()
            .Where(x => usedDataSetIds.Contains(x.Id))
            .ToListAsync(CancellationToken);

        // Each shadow relationship is recast as a OneToMany model relationship that keeps its
        // left/right orientation, so the base class graph builder can produce nodes and edges from
        // it.
        ModelRelationshipDTO[] modelRelationships = ShadowTableRelationships.Select(s => new ModelRelationshipDTO
        {
            LeftFieldDataSetId = s.LeftFieldDataSetId,
            LeftFieldId = s.LeftFieldId,
            RightFieldDataSetId = s.RightFieldDataSetId,
            RightFieldId = s.RightFieldId,
            ModelRelationshipType = ModelRelationshipType.OneToMany
        }).ToArray();

        // QueryStructure holds one node per data set with its fields and adjacent edges. AllEdges
        // flattens those edges for lookups by data set pair.
        QueryStructure = GetModelQueryStructure(modelRelationships);
        AllEdges = QueryStructure.SelectMany(s => s.AdjacentEdges).ToArray();
        // FieldType is a flag set, so one field can be filter, order, dimension and measure at
        // once; each group is selected with a bitwise test.
        FilterFields = QueryStructure.SelectMany(s => s.Fields).Where(w => (w.FieldType & FieldType.Filter) == FieldType.Filter).ToArray();
        AreFiltersPresent = FilterFields.Any() || FilterBySqlCode != null;

        OrderFields = QueryStructure.SelectMany(s => s.Fields).Where(w => (w.FieldType & FieldType.Order) == FieldType.Order)
            .ToArray();

        // The adjacency dictionary is built from the shadow relationships themselves, so paths
        // follow the same links that the joins later use.
        var adjacencyDictionary = ModelRelationshipExtensions.GetDataSetsAdjacencyDictionary(ShadowTableRelationships);

        // Paths are computed only from data sets that own query fields, but towards every used
        // data set, including relationship-only ones.
        var dataSetIds = QueryStructure.SelectMany(s => s.Fields).Select(s => s.ParentNode.DataSetId).Distinct()
            .ToArray();
        PathsFromAllNodes = [];

        // Example: if data set 1 links to 2 and 2 links to 3, PathsFromAllNodes[1] becomes
        // [[1,2],[1,2,3]]. Targets with no path return an empty list and are dropped, and ordering
        // by Count keeps the shortest first.
        foreach (var dataSetId in dataSetIds)
            PathsFromAllNodes[dataSetId] = usedDataSetIds.Where(id => id != dataSetId).Select(id =>
                    GetShortestPath(adjacencyDictionary, startNode: dataSetId, endNode: id))
                .Where(path => path.Any()).OrderBy(path => path.Count).ToList();

        // This is every data set id that appears on any path, start nodes included. Only these get
        // their QueryString parameter loaded below.
        var pathNodes = PathsFromAllNodes.Values.SelectMany(x => x).SelectMany(x => x).Distinct().ToList();

        // Distinct is applied to nodes, so a data set appears once in MeasureNodes however many
        // measure fields it has. The same holds for DimensionNodes.
        MeasureNodes = QueryStructure.Where(w => w.Fields.Any(a => (a.FieldType & FieldType.Measure) == FieldType.Measure))
            .Distinct()
            .ToArray();
        DimensionNodes = QueryStructure.Where(w => w.Fields.Any(a => (a.FieldType & FieldType.Dimension) == FieldType.Dimension))
            .Distinct()
            .ToArray();

        // Only the parameter named QueryString is loaded. GetDataSetBaseQueryAsync receives the
        // whole array for every data set query built here.
        DataSetQueryParameters = await DatabaseContext
            .DataSetParameters
            .Where(w =>
                w.Name == "QueryString" &&
                pathNodes.Contains(w.EtlTableId))
            .ToArrayAsync(CancellationToken);

        // tables we need to query
        DataSetQueryAliases = [];
        return true;
    }

    /// <summary>
    /// Measure CTEs are added first because their combined alias decides how the dimension part
    /// joins to them. Grouping, ordering and paging are then applied to the outer query.
    /// finalQuerySelectArguments maps each output title to its SQL expression and is shared by both
    /// helper methods.
    /// </summary>
    public override async Task<QueryBuilder> ConstructCommonQueryAsync()
    {
        // building query
        var finalQuery = new QueryBuilder(DatabaseQueryHandler);
        var finalQuerySelectArguments = new Dictionary<string, string>();

        var measureQueryNames = new List<string>();
        // This fills measureQueryNames with the CTE names in MeasureNodes order and adds one outer
        // select expression per measure title.
        await AddMeasureCteQueriesToFinalQueryAsync(finalQuery, measureQueryNames, finalQuerySelectArguments);

        if (Infrastructure.Helpers.GraphTypeHandlerHelper.NeedDummyField(UsedGraphType, DatabaseQueryHandler.Type))
        {
            // TryAdd keeps any existing column of the same key; the constant COUNT(NULL) column is
            // added only for graph type and database combinations that the helper reports.
            finalQuerySelectArguments.TryAdd("dummy_field__6c7e9265", "COUNT(NULL)");
        }

        // FROM parts
        var finalQueryFromPartStringBuilder = new StringBuilder();

        string mainMeasureQueryAlias = null;
        // Example: with one dimension node on data set 4 that also owns a measure, the dimension
        // values are already grouped inside the measure CTE. The outer query can then read them
        // from that CTE without any dimension CTE.
        bool allGroupingFromMeasureQuery = (DimensionNodes.Length == 1 && MeasureNodes.Any(a=>a.DataSetId == DimensionNodes.First().DataSetId));
        if (measureQueryNames.Count > 0)
        {
            // One measure CTE is used by name. Several are CROSS JOINed in parentheses under the
            // alias JoinedMeasuresQuery, which is valid because each of those CTEs yields one row
            // per its own grouping.
            if (measureQueryNames.Count == 1)
            {
                mainMeasureQueryAlias = DatabaseQueryHandler.QuoteIdentifier(measureQueryNames.First());
                // The measure source goes into FROM here only when no dimension join will be
                // built. In the other cases AddDimensionCteQueriesToFinalQueryAsync writes the
                // FROM part and joins the measure alias itself.
                if (DimensionNodes.Length == 0 || allGroupingFromMeasureQuery)
                    finalQueryFromPartStringBuilder.Append(mainMeasureQueryAlias);
            }
            else
            {
                mainMeasureQueryAlias = DatabaseQueryHandler.QuoteIdentifier("JoinedMeasuresQuery");
                string joinedMeasuresQueryFromPart = string.Join(" CROSS JOIN ", measureQueryNames.Select(DatabaseQueryHandler.QuoteIdentifier));
                if (DimensionNodes.Length == 0 || allGroupingFromMeasureQuery)
                    finalQueryFromPartStringBuilder.Append($"({joinedMeasuresQueryFromPart}) AS {mainMeasureQueryAlias}");
            }
            // This branch matches the case in which AddDimensionCteQueriesToFinalQueryAsync
            // returns early, so these dimension columns come from the measure CTE, which groups by
            // its own dimension fields.
            if (allGroupingFromMeasureQuery)
            {
                var fieldsFromMeasureQuery = DimensionNodes
                    .SelectMany(s => s.Fields)
                    .Where(w => (w.FieldType & FieldType.Dimension) == FieldType.Dimension)
                    .ToArray();
                foreach (var measureQueryGroupField in fieldsFromMeasureQuery)
                {
                    foreach (var dashboardItemConfigItem in measureQueryGroupField.DataConfigItems.Where(w=>w.Type == ConfigValueType.field))
                    {
                        // The indexer overwrites any earlier value for the title. The column is
                        // read by ColumnAlias because that is the name the measure CTE selects it
                        // under.
                        finalQuerySelectArguments[dashboardItemConfigItem.Properties.Title] = mainMeasureQueryAlias + "." + DatabaseQueryHandler.QuoteIdentifier(measureQueryGroupField.ColumnAlias);
                    }
                }
               
            }
        }

        // With no dimensions, the outer query is pure aggregation over the measure CTEs.
        if (DimensionNodes.Length>0)
        {
            await AddDimensionCteQueriesToFinalQueryAsync(finalQuery, mainMeasureQueryAlias, finalQuerySelectArguments, finalQueryFromPartStringBuilder);
        }
        

        // select finalQuery, parameters of columns in query
        finalQuery.AddSelectElements(finalQuerySelectArguments);
        // The FROM part is taken only after both helper methods have appended to the shared
        // builder.
        finalQuery.FromPart = finalQueryFromPartStringBuilder.ToString();

        // grouping part
        if (UsedGraphType == GraphType.pivot_table)
        {
            // Pivot tables use GROUPING SETS so that subtotals for each row and column combination
            // come out of one query.
            var listOfGroupingSets = GetPivotTableGroupingSets();
            string pivotTableGroupByExpression = $" GROUP BY GROUPING SETS ({string.Join(", ", listOfGroupingSets)})";
            finalQuery.GroupByPart = pivotTableGroupByExpression;
        }
        else
        {
            // GROUP BY uses the quoted output titles, the same keys set in
            // finalQuerySelectArguments, rather than source columns. With no dimension nodes this
            // is an empty string.
            string groupByPart = string.Join(", ",
                DimensionNodes.SelectMany(s => s.Fields).Where(w => (w.FieldType & FieldType.Dimension) == FieldType.Dimension)
                    .SelectMany(s => s.DataConfigItems).Where(w => w.Type == ConfigValueType.field)
                    .Select(s => DatabaseQueryHandler.QuoteIdentifier(s.Properties.Title)));
            finalQuery.GroupByPart = groupByPart;
        }


        // order part
        var finalQueryOrderExpressions = GetFinalQueryOrderExpressions();
        // The ORDER BY part is set only when at least one sort is configured, which leaves it
        // unset otherwise.
        if (finalQueryOrderExpressions.Count > 0)
            finalQuery.OrderByPart = string.Join(", ", finalQueryOrderExpressions);

        // output query, added as subquery later
        finalQuery.AddLimitOffset(Limit, GetPagerOffset(Limit, Options), false, false);

        // The returned builder carries the CTEs added along the way, so callers get a single
        // self-contained statement.
        return finalQuery;
    }

    /// <summary>
    /// Builds one CTE per measure node, numbered from 1 in MeasureNodes order, e.g.
    /// PreparingMeasure_1_X and PreparingMeasure_2_X, and records the outer select expression for
    /// each measure title.
    /// </summary>
    private async Task AddMeasureCteQueriesToFinalQueryAsync(QueryBuilder finalQuery, List<string> measureQueryNames, Dictionary<string, string> finalQuerySelectArguments)
    {
        int measureQueryNumber = 1;
        foreach (var node in MeasureNodes)
        {
            // The preparing query aggregates this node's measures grouped by its join keys and own
            // dimensions.
            var preparingMeasureQuery = await ConstructPreparingMeasureQueryAsync(node);
            string cteName = $"PreparingMeasure_{measureQueryNumber}_{CteAlias}";
            finalQuery.AddCte(cteName, preparingMeasureQuery);

            measureQueryNames.Add(cteName);

            var measureQueryAliasArguments = new Dictionary<string, string>();

            var measureFields = node.Fields.Where(w => (w.FieldType & FieldType.Measure) == FieldType.Measure).ToArray();
            // The outer expressions use the same Measure_{fieldId}_{formula} aliases that
            // ConstructPreparingMeasureQueryAsync gave the CTE columns, so the two methods must
            // build identical alias strings.
            AppendMeasureAliasesToMeasureQuery(measureQueryAliasArguments, measureFields);
            // add to global list
            finalQuerySelectArguments.AddRange(measureQueryAliasArguments, DuplicateKeyBehavior.Skip);
            measureQueryNumber++;
        }
    }

    /// <summary>
    /// Produces one ORDER BY term per order field. The matching sort config is found by
    /// Properties.Id equal to the field id; First throws when none exists.
    /// </summary>
    private List<string> GetFinalQueryOrderExpressions()
    {
        var finalQueryElements = new List<string>();

        foreach (var orderNode in OrderFields)
        {
            // order asc/desc
            DataConfigItem sorting = DataConfigAdditional
                .DataSort.First(f => f.Properties.Id == orderNode.DataSetFieldId);
            // Asc gets NULLS LAST and Desc gets NULLS FIRST, so in both directions nulls sort as
            // if they were greater than every value.
            var nullsAreExpectedFirst =
                sorting.Properties.SortType == ConfigSortType.Asc ? "LAST" : "FIRST";

            // A sort with a formula orders by that expression with field aliases substituted.
            // Otherwise it orders by the quoted output title, which must match a select key in the
            // outer query.
            if (!string.IsNullOrEmpty(sorting.Properties.Formula))
            {
                // replacing field IDs with their aliases in formula
                string orderByExpression = GetOrderByFormula(orderNode);

                finalQueryElements.Add(
                    $"{orderByExpression} {sorting.Properties.SortType} NULLS {nullsAreExpectedFirst}");
            }
            else
            {
                finalQueryElements.Add(
                    $"{DatabaseQueryHandler.QuoteIdentifier(sorting.Properties.Title)} {sorting.Properties.SortType} NULLS {nullsAreExpectedFirst}");
            }
        }

        return finalQueryElements;
    }

    /// <summary>
    /// Builds one data set's dimension subquery: it selects the dimension columns plus the keys
    /// that join it towards other dimension data sets, groups by them unless disabled, and applies
    /// this data set's filters.
    /// </summary>
    private async Task<QueryBuilder> ConstructDimensionQueryAsync(DataSetGraphNode dimensionNode)
    {
        var dataSet = UsedDataSets.First(f => f.Id == dimensionNode.DataSetId);

        var selectArguments = new Dictionary<string, string>();

        var dimensionGroupingAliases = new List<string>();

        var dimensionFields = dimensionNode.Fields
            .Where(w => (w.FieldType & FieldType.Dimension) == FieldType.Dimension).ToList();

        foreach (var f in dimensionFields)
        {
            foreach (var dataConfigItem in f.DataConfigItems.Where(w => w.Type == ConfigValueType.field))
            {
                // Key and value are both the column alias. TryAdd keeps one select entry per field
                // even when a field has several field-type config items.
                selectArguments.TryAdd(
                    f.ColumnAlias,
                    DatabaseQueryHandler.QuoteIdentifier(f.ColumnAlias));

                dimensionGroupingAliases.Add(DatabaseQueryHandler.QuoteIdentifier(f.ColumnAlias));
            }
        }

        // Only paths from this data set that end at another dimension data set matter here. Their
        // second element is the neighbour that the join will go through.
        var otherDimensionDataSetIds = DimensionNodes.Where(w=>w.DataSetId != dimensionNode.DataSetId).Select(s => s.DataSetId).ToArray();
        var relevantDimensionPaths = PathsFromAllNodes[dimensionNode.DataSetId]
            .Where(w => otherDimensionDataSetIds.Any(a => w.Last() == a)).ToList();

        if (relevantDimensionPaths.Count > 0)
        {
            int[] rightDataSetIds = relevantDimensionPaths.Select(s => s[1]).ToArray();
            // Only edges where this node is the left side and the neighbour is the right side
            // supply key fields. Example: with path [2,6] and edge 2→6 on left field 11, field 11
            // is added as a select and group column.
            int[] leftFieldIds = dimensionNode.AdjacentEdges.Where(w => rightDataSetIds.Contains(w.RightDataSetId))
                .Select(s => s.LeftFieldId).ToArray();

            foreach (var f in dimensionNode.Fields.Where(w => leftFieldIds.Contains(w.DataSetFieldId)).ToList())
            {
                // The key column is skipped when it already is a dimension column, so it is
                // neither selected nor grouped twice.
                if (!selectArguments.ContainsKey(f.ColumnAlias))
                {
                    selectArguments.Add(f.ColumnAlias, DatabaseQueryHandler.QuoteIdentifier(f.ColumnAlias));
                    dimensionGroupingAliases.Add(DatabaseQueryHandler.QuoteIdentifier(f.ColumnAlias));
                }
            }
        }


        // The base query comes from the data set's own definition and receives the loaded
        // QueryString parameters along with the columns collected above.
        var dimensionQuery = await GetDataSetBaseQueryAsync(dataSet, DataSetQueryParameters, selectArguments);

        var disableGroupingInDimensionQuery = false;
        
        if (QueryConstructorOptions != null)
        {
            disableGroupingInDimensionQuery = QueryConstructorOptions.DisableGroupingInDimensionQuery;
        }
        
        // Without grouping, the subquery returns one row per source row instead of one per
        // distinct combination of key and dimension.
        if (!disableGroupingInDimensionQuery)
        {
            string groupingPart = string.Join(", ", dimensionGroupingAliases);
            dimensionQuery.GroupByPart = groupingPart;    
        }
        
        if (AreFiltersPresent)
        {
            // The filter part is built for this data set using its paths, so filters on other data
            // sets can be applied through those paths.
            string wherePart = await GetQueryNodeFilterPartAsync(DataConfigAdditional.DataFilterGroups, DataConfigAdditional.RlsFilters, dimensionNode.DataSetId, PathsFromAllNodes[dimensionNode.DataSetId]);
            dimensionQuery.WherePart = wherePart;
        }

        return dimensionQuery;
    }

    /// <summary>
    /// Writes the dimension side of the outer FROM. With several dimension nodes, or one that is
    /// not a measure node, it builds a JoinedDimensionsQuery CTE from shadow-table joins and LEFT
    /// JOINs the measure alias onto it. With a single dimension and no measures, FROM is just that
    /// dimension CTE.
    /// </summary>
    private async Task AddDimensionCteQueriesToFinalQueryAsync(QueryBuilder finalQuery, string mainMeasureQueryAlias, Dictionary<string, string> finalQuerySelectArguments, StringBuilder finalQueryFromPartStringBuilder)
    {
        bool joinedDimensions = DimensionNodes.Length > 1 ||
            (DimensionNodes.Length == 1 && MeasureNodes.All(a=>a.DataSetId != DimensionNodes[0].DataSetId));
        
        bool singleDimensionOnly = DimensionNodes.Length == 1 && string.IsNullOrEmpty(mainMeasureQueryAlias);
        
        // This returns early in the remaining case, one dimension node that is also a measure
        // node, which ConstructCommonQueryAsync already handled by reading dimensions from the
        // measure CTE.
        if (!(joinedDimensions || singleDimensionOnly))
            return;

        // The starting node is the measure node with the lowest DataSetId when measures exist,
        // otherwise the lowest dimension node. Example: measures on data sets 5 and 3 start from
        // 3, even when 3 owns no dimension field.
        var firstDimensionNode = MeasureNodes.Length > 0
            ? MeasureNodes.OrderBy(o => o.DataSetId).First()
            : DimensionNodes.OrderBy(o => o.DataSetId).First();

        var firstDimensionQuery = await ConstructDimensionQueryAsync(firstDimensionNode);
        // This CTE is the left edge of every join chain built below, so all paths start from its
        // data set.
        string firstDimensionQueryAlias = "DimensionQuery1_" + CteAlias;
        finalQuery.AddCte(firstDimensionQueryAlias, firstDimensionQuery);
            
        // Maps each data set id to the alias that its columns are read from inside
        // JoinedDimensionsQuery. GetFromPartWithJoinedDimensionTablesAsync adds every joined data
        // set to it.
        var dimensionQueryNames = new Dictionary<int, string>();
        dimensionQueryNames[firstDimensionNode.DataSetId] = firstDimensionQueryAlias;

        if (joinedDimensions)
        {
            
            string joinedDimensionsQueryAlias = "JoinedDimensionsQuery_" + CteAlias;
            // This has to run before the select loop, because it fills dimensionQueryNames for
            // every data set the loop looks up.
            string dimensionsFromPart = await GetFromPartWithJoinedDimensionTablesAsync(dimensionQueryNames, firstDimensionQueryAlias, firstDimensionNode.DataSetId);

            DataSetFieldGraphData[] fieldsFromDimensionQuery = DimensionNodes.SelectMany(s => s.Fields).Where(w=>(w.FieldType & FieldType.Dimension)==FieldType.Dimension).ToArray();
            var joinedDimensionsQuerySelectArguments = new Dictionary<string, string>();
            var joinedDimensionsQueryGroupingAliases = new List<string>();

            foreach (var fieldFromDimensionQuery in fieldsFromDimensionQuery)
            {
                foreach (var dashboardItemConfigItem in fieldFromDimensionQuery.DataConfigItems.Where(w=>w.Type == ConfigValueType.field))
                {
                    // The outer query reads each dimension by title from JoinedDimensionsQuery,
                    // while the inner select maps that title to the column alias in the subquery
                    // holding the field's data set.
                    string selectElement = DatabaseHandler.QuoteIdentifier(joinedDimensionsQueryAlias) + "." + DatabaseHandler.QuoteIdentifier(dashboardItemConfigItem.Properties.Title);
                    if (UsedGraphType == GraphType.pivot_table && !dashboardItemConfigItem.Properties.SkipPivotTableCategoryStringCast)
                    {
                        // Pivot categories are cast through the expression builder unless the
                        // config item opts out.
                        selectElement = ExpressionBuilder.GetSelectElementForPivotTableCategory(selectElement);
                    }
                    finalQuerySelectArguments[dashboardItemConfigItem.Properties.Title] = selectElement;
                    joinedDimensionsQuerySelectArguments[dashboardItemConfigItem.Properties.Title] =
                        DatabaseHandler.QuoteIdentifier(dimensionQueryNames[fieldFromDimensionQuery.ParentNode.DataSetId]) + "." + DatabaseHandler.QuoteIdentifier(fieldFromDimensionQuery.ColumnAlias);
                    joinedDimensionsQueryGroupingAliases.Add(
                        DatabaseHandler.QuoteIdentifier(dimensionQueryNames[fieldFromDimensionQuery.ParentNode.DataSetId]) + "." +
                        DatabaseHandler.QuoteIdentifier(fieldFromDimensionQuery.ColumnAlias));
                }
            }

            string finalQueryFromPart;
            if (!string.IsNullOrEmpty(mainMeasureQueryAlias))
            {
                List<string> mainMeasureQueryJoinConditions = [];
                
                // For each measure node with a path to a dimension data set, the edges towards the
                // first hop supply the columns that the measure CTE grouped by (see
                // ConstructPreparingMeasureQueryAsync). Those columns become the LEFT JOIN keys.
                foreach (DataSetGraphNode node in MeasureNodes)
                {
                    // check if node needed
                    var dimensionPaths = PathsFromAllNodes[node.DataSetId].Where(w => DimensionNodes.Any(a => a.DataSetId == w.Last())).ToList();
                    if (dimensionPaths.Count == 0)
                        continue;
                    
                    // An edge qualifies in either orientation, as long as one end is this measure
                    // node and the other end is the first hop of one of its dimension paths.
                    var edgesForFinalQueryFromCondition = node.AdjacentEdges
                        .Where(w => w.LeftDataSetId == node.DataSetId && dimensionPaths.Any(a => a[1] == w.RightDataSetId) ||
                                    dimensionPaths.Any(a => a[1] == w.LeftDataSetId) && w.RightDataSetId == node.DataSetId)
                        .ToArray();
                    
                    foreach (DataSetGraphEdge e in edgesForFinalQueryFromCondition)
                    {
                        int measureNodeForeignKeyFieldId;
                        // The key is the field on the measure node's side of the edge, whichever
                        // side that is.
                        if (e.LeftDataSetId == node.DataSetId)
                        {
                            measureNodeForeignKeyFieldId = e.LeftFieldId;
                        }
                        else
                        {
                            measureNodeForeignKeyFieldId = e.RightFieldId;
                        }
                        
                        DataSetFieldDTO measureNodeForeignKeyField = UsedDataSetFields.First(f => f.Id == measureNodeForeignKeyFieldId);

                        // A key column missing from the joined select is taken from the first
                        // dimension CTE and also added to its grouping, so the join has the column
                        // on both sides.
                        if(!joinedDimensionsQuerySelectArguments.ContainsKey(measureNodeForeignKeyField.ColumnAlias))
                        {
                            joinedDimensionsQuerySelectArguments[measureNodeForeignKeyField.ColumnAlias] = DatabaseQueryHandler.QuoteIdentifier(firstDimensionQueryAlias) + "." + DatabaseQueryHandler.QuoteIdentifier(measureNodeForeignKeyField.ColumnAlias);
                            joinedDimensionsQueryGroupingAliases.Add(DatabaseQueryHandler.QuoteIdentifier(measureNodeForeignKeyField.ColumnAlias));
                        }

                        string measureQueryJoinConditionColumn = mainMeasureQueryAlias + "." + DatabaseQueryHandler.QuoteIdentifier(measureNodeForeignKeyField.ColumnAlias);
                        string joinedDimensionsQueryJoinConditionColumn = DatabaseQueryHandler.QuoteIdentifier(joinedDimensionsQueryAlias) + "." + DatabaseQueryHandler.QuoteIdentifier(measureNodeForeignKeyField.ColumnAlias);
                        
                        // isNotDistinctFrom is a null-safe equality, so rows whose key is NULL on
                        // both sides still match.
                        mainMeasureQueryJoinConditions.Add($"isNotDistinctFrom({measureQueryJoinConditionColumn},{joinedDimensionsQueryJoinConditionColumn})");
                        
                    }
                }
                
                // LEFT JOIN keeps every dimension combination; measure columns are NULL where the
                // measure CTE has no row for those keys.
                finalQueryFromPart = $"{DatabaseQueryHandler.QuoteIdentifier(joinedDimensionsQueryAlias)} " +
                                            $"LEFT JOIN {mainMeasureQueryAlias} " +
                                            $"ON {string.Join(" AND ", mainMeasureQueryJoinConditions)}";
            }
            else
            {
                finalQueryFromPart = DatabaseQueryHandler.QuoteIdentifier(joinedDimensionsQueryAlias);
            }
            
            finalQueryFromPartStringBuilder.Append(finalQueryFromPart);
            
            // The joined-dimension query uses the chained FROM part and the selects collected
            // above. It is added as a CTE after DimensionQuery1, whose name it references.
            var joinedDimensionsQuery = new QueryBuilder(DatabaseQueryHandler) { FromPart = dimensionsFromPart};
            
            joinedDimensionsQuery.AddSelectElements(joinedDimensionsQuerySelectArguments);
            
            var disableGroupingInDimensionQuery = false;
            
            if (QueryConstructorOptions != null)
            {
                disableGroupingInDimensionQuery = QueryConstructorOptions.DisableGroupingInDimensionQuery;
            }
            
            if (!disableGroupingInDimensionQuery)
            {
                joinedDimensionsQuery.GroupByPart = string.Join(", ", joinedDimensionsQueryGroupingAliases);
            }

            finalQuery.AddCte(joinedDimensionsQueryAlias, joinedDimensionsQuery);
        }
        else if (singleDimensionOnly)
        {
            // A single dimension with no measure CTE needs no join, so the outer query reads
            // straight from the dimension CTE.
            finalQueryFromPartStringBuilder.Append(DatabaseQueryHandler.QuoteIdentifier(firstDimensionQueryAlias));
        }
    }

   /// <summary>
   /// Builds the pivot GROUPING SETS from the quoted titles in the "columns" and "rows" configs,
   /// which both have to exist, plus "aggr_pivot_groupings" when present. Each combination is
   /// rendered as "(a, b)", and an empty combination becomes "()".
   /// </summary>
   private List<string> GetPivotTableGroupingSets()
    {
        var columnSets = DataConfigs["columns"].Data.Select(s => DatabaseQueryHandler.QuoteIdentifier(s.Properties.Title)).ToList();
        var rowSets = DataConfigs["rows"].Data.Select(s => DatabaseQueryHandler.QuoteIdentifier(s.Properties.Title)).ToList();
        var aggrSets = DataConfigs.ContainsKey("aggr_pivot_groupings")
            ? DataConfigs["aggr_pivot_groupings"].Data.Select(s => DatabaseQueryHandler.QuoteIdentifier(s.Properties.Title)).ToList()
            : [];
        // The handler decides which subsets of columns, rows and aggregation groupings become
        // grouping sets.
        List<List<string>> combinations = DatabaseQueryHandler.GetPivotTableGroupingCombinations(columnSets, rowSets, aggrSets);
        var returnedSets = new List<string>();
        foreach (var combination in combinations)
        {
            returnedSets.Add("(" + string.Join(", ", combination) + ")");
        }
        return returnedSets;
    }

    /// <summary>
    /// Turns a sort formula into SQL by replacing each field id placeholder with that field's
    /// quoted column alias. Single throws unless the field has exactly one sort config item, and
    /// each id must be in RelatedDataSetFields.
    /// </summary>
    private string GetOrderByFormula(DataSetFieldGraphData orderField)
    {
        DataConfigItemProperties orderItemProperties =
            orderField.DataConfigItems.Single(i => i.Type == ConfigValueType.sort).Properties;
        string orderFormula = orderItemProperties.Formula;
        int[] fieldIds = orderItemProperties.FieldIds;

        foreach (var fieldId in fieldIds)
        {
            DataSetFieldDTO orderItemAssociatedField = RelatedDataSetFields.First(f => f.Id == fieldId);
            string orderElementFieldAlias = DatabaseQueryHandler.QuoteIdentifier(orderItemAssociatedField.ColumnAlias);

            // Replace changes every occurrence of the placeholder, so a field used twice in the
            // formula is substituted both times.
            orderFormula = orderFormula.Replace(NamingHelper.GetFieldIdInFormulaPattern(fieldId), orderElementFieldAlias);
        }

        return orderFormula;
    }

    /// <summary>
    /// Builds one measure data set's CTE. It selects each measure formula rewritten to a -State
    /// aggregate, the columns the outer query joins on or groups by, and the columns that order
    /// fields need. It groups by the non-measure columns and applies this data set's filters.
    /// </summary>
    private async Task<QueryBuilder> ConstructPreparingMeasureQueryAsync(DataSetGraphNode measureNode)
    {
        List<KeyValuePair<string, string>> selectElementParts = [];

        var measureDataSet = UsedDataSets.First(f => f.Id == measureNode.DataSetId);

        int[] measureOrderFieldIds = OrderFields.Where(w => w.DataConfigItems.Any(a => a.Properties.Type == ConfigValueType.formula))
            .Select(s => s.ParentNode.DataSetId).Distinct().ToArray();
        // Besides fields flagged Measure, fields whose id is in the order list are kept, so their
        // formula config items are also evaluated here.
        var measureFields = measureNode.Fields.Where(w =>
                (w.FieldType & FieldType.Measure) == FieldType.Measure ||
                measureOrderFieldIds.Contains(w.DataSetFieldId))
            .ToArray();
        foreach (DataSetFieldGraphData field in measureFields)
        {
            foreach (DataConfigItem dataConfigItem in field.DataConfigItems.Where(w => w.Type == ConfigValueType.formula))
            {
                // For a plain COUNT, the argument is wrapped in ifNULL first, so the partial
                // counts here match what the final SUM will add up.
                var formula = FixCountNullBehavior(dataConfigItem.Properties.Formula,
                    dataConfigItem.Properties.FormulaExpressionPropertiesList);
                
                string columnExpression = formula;
                string columnAlias = String.Empty;

                // Multi-operand formulas, such as one field divided by another, are emitted once,
                // on the field equal to FieldIds[0]. Each operand must be a field of this same
                // node, or First throws.
                if (dataConfigItem.Properties.FormulaExpressionPropertiesList.OfType<SimpleExpressionProperties>().Any(a => a.OperandCount > 1))
                {
                    if (dataConfigItem.Properties.FieldIds != null && dataConfigItem.Properties.FieldIds.Length > 0 && dataConfigItem.Properties.FieldIds[0]==field.DataSetFieldId)
                    {
                        foreach (var fieldId in dataConfigItem.Properties.FieldIds)
                        {
                            string operandColumnAlias = measureFields.First(f => f.DataSetFieldId == fieldId).ColumnAlias;
                            // Example: FieldIds [7,9] with formula F give the alias
                            // Measure_7_FMeasure_9_F. AppendMeasureAliasesToMeasureQuery builds
                            // the same string to read the column back.
                            columnAlias += $"Measure_{fieldId}_{dataConfigItem.Properties.Formula}";
                            columnExpression = columnExpression.Replace(
                                NamingHelper.GetFieldIdInFormulaPattern(fieldId),
                                DatabaseQueryHandler.QuoteIdentifier(operandColumnAlias) ?? "");
                        }
                        // Functions are rewritten after the operands are substituted, so the
                        // regexes see final column names.
                        columnExpression = ReplaceFunctionsForPreparingMeasureQuery(columnExpression);
                        selectElementParts.Add(new KeyValuePair<string, string>(columnAlias, columnExpression));
                    }
                }
                else
                {
                    // Single-operand example: field 7 with COUNT({7}) becomes the column
                    // Measure_7_COUNT({7}). Its expression is COUNT("alias of 7") with functions
                    // rewritten; COUNT stays COUNT here and becomes SUM in the outer query.
                    columnAlias = $"Measure_{field.DataSetFieldId}_{dataConfigItem.Properties.Formula}";
                    columnExpression = ReplaceFunctionsForPreparingMeasureQuery(formula).Replace(
                        NamingHelper.GetFieldIdInFormulaPattern(field.DataSetFieldId),
                        DatabaseQueryHandler.QuoteIdentifier(field.ColumnAlias) ?? "");
                    selectElementParts.Add(new KeyValuePair<string, string>(columnAlias, columnExpression));
                }
            }
        }

        // Paths from this data set that reach a dimension data set decide which edge keys this CTE
        // must group by, so the outer LEFT JOIN can match them.
        var dimensionPaths = PathsFromAllNodes[measureNode.DataSetId].Where(w => DimensionNodes.Any(a => a.DataSetId == w.Last()));
        var edgesForMeasureNode = AllEdges
            .Where(w => w.LeftDataSetId == measureNode.DataSetId && dimensionPaths.Any(a => a[1] == w.RightDataSetId) ||
                        dimensionPaths.Any(a => a[1] == w.LeftDataSetId) && w.RightDataSetId == measureNode.DataSetId);

        var measureQueryGroupFields = new List<int>();
        
        // The key field is taken from this node's side of each edge, once for edges where it is
        // left and once for edges where it is right.
        measureQueryGroupFields.AddRange(
            edgesForMeasureNode.Where(w=>w.LeftDataSetId == measureNode.DataSetId).Select(s => s.LeftFieldId)
        );
        
        measureQueryGroupFields.AddRange(
            edgesForMeasureNode.Where(w => w.RightDataSetId == measureNode.DataSetId)
                .Select(s => s.RightFieldId)
        );
        
        // The node's own dimension fields are grouped too, which lets the outer query read them
        // from this CTE when all grouping comes from it.
        measureQueryGroupFields.AddRange(
            measureNode.Fields
                .Where(w => (w.FieldType & FieldType.Dimension) == FieldType.Dimension).Select(s => s.DataSetFieldId)
        );
        
        // These columns are quoted with literal double quotes, and the quoted text is used as both
        // key and value.
        string[] selectedFields = UsedDataSetFields
            .Where(w => measureQueryGroupFields.Contains(w.Id))
            .Where(w => w.DataSetId == measureNode.DataSetId)
            .Select(s => $"\"{s.ColumnAlias}\"")
            .ToArray();
        
        selectElementParts.AddRange(selectedFields.Select(s=>new KeyValuePair<string,string>(s,s))); //avoid clash with evaluated measures.

        List<string> measureQueryGroupingAliases = selectedFields.ToList();

        // add order
        foreach (var orderField in OrderFields)
            if (orderField.ParentNode.DataSetId == measureNode.DataSetId)
            {
                // An order field on this data set is selected as orderField_{id} only when it is
                // neither a measure column nor a grouping column already.
                if (!measureFields.Any(a => a.DataSetFieldId == orderField.DataSetFieldId) &&
                    !measureQueryGroupFields.Any(a => a == orderField.DataSetFieldId))
                {
                    DataConfigItem sorting = DataConfigAdditional
                        .DataSort.First(f => f.Properties.Id == orderField.DataSetFieldId);

                    string columnExpression = GetOrderByFormula(orderField);
                    selectElementParts.Add(new KeyValuePair<string, string>(DatabaseQueryHandler.QuoteIdentifier($"orderField_{orderField.DataSetFieldId}"), columnExpression));
                }
            }
            else
            {
                // An order field on another data set needs the key on this data set that leads
                // towards it. The edge must run from this node (left) to the next hop (right), or
                // First throws.
                var orderPath = PathsFromAllNodes[measureNode.DataSetId].First(f =>
                    f.First() == measureNode.DataSetId && f.Last() == orderField.ParentNode.DataSetId);
                var edge = AllEdges.First(f => f.LeftDataSetId == orderPath[0] && f.RightDataSetId == orderPath[1]);
                var referenceField = UsedDataSetFields.First(f => f.Id == edge.LeftFieldId);
                
                selectElementParts.Add(new KeyValuePair<string,string>(DatabaseQueryHandler.QuoteIdentifier(referenceField.ColumnAlias), DatabaseQueryHandler.QuoteIdentifier(referenceField.ColumnAlias)));
                measureQueryGroupingAliases.Add($"\"{referenceField.ColumnAlias}\"");
            }
        
        // DistinctBy keeps the first entry per key, so the ToDictionary below does not throw on
        // duplicate aliases.
        selectElementParts = selectElementParts.DistinctBy(d => d.Key).ToList();
        measureQueryGroupingAliases = measureQueryGroupingAliases.Distinct().ToList();
        
        var measureQuery = await GetDataSetBaseQueryAsync(measureDataSet, DataSetQueryParameters, selectElementParts.ToDictionary((k)=>k.Key,(v)=>v.Value));
        
        if (AreFiltersPresent)
        {
            string nodeFilterPart = await GetQueryNodeFilterPartAsync(DataConfigAdditional.DataFilterGroups, DataConfigAdditional.RlsFilters, measureNode.DataSetId, PathsFromAllNodes[measureNode.DataSetId]);
            measureQuery.WherePart = nodeFilterPart;
        }
        
        // With no grouping columns, the CTE aggregates its whole filtered data set into one row,
        // which the outer CROSS JOIN relies on.
        if (measureQueryGroupingAliases.Count > 0)
        {
            measureQuery.GroupByPart = string.Join(", ", measureQueryGroupingAliases);
        }
        
        return measureQuery;
    }

    /// <summary>
    /// Chains the dimension data sets onto the starting CTE. Each hop joins left side → shadow
    /// table → right data set subquery, and dimensionQueryNames records where each data set's
    /// columns can be read. Example: path [3,5,8] adds joinQuery1_3 and joinQuery2_3, each reached
    /// through its own shadow table subquery.
    /// </summary>
    private async Task<string> GetFromPartWithJoinedDimensionTablesAsync(Dictionary<int, string> dimensionQueryNames,
        string startingQueryName, int startingDataSetId)
    {
        string fromPart = DatabaseQueryHandler.QuoteIdentifier(startingQueryName);
        int joinQueryIndex = 1;

        int[] configDataSetIds = RelatedDataSetFields.Select(s => s.DataSetId).Distinct().ToArray();
        int[] dimensionDataSetIds = DimensionNodes.Select(s => s.DataSetId).ToArray();

        // Only paths that end at a dimension data set are joined, shortest first.
        var relevantPaths = PathsFromAllNodes[startingDataSetId]
            .Where(w => dimensionDataSetIds.Contains(w.Last()))
            .OrderBy(o => o.Count)
            .ToList();

        // if optimization SQL then not all dimension paths should be processed!
        // the most optimal dimension is the one that contains every queried dataset for the chart
        List<int> optimalDimensionPath =
            relevantPaths
                .Where(w => configDataSetIds.All(w.Contains))
                .OrderBy(o => o.Count)
                .FirstOrDefault();
        // When a single path already passes through every data set that the configs reference,
        // only that shortest such path is joined instead of all paths.
        if (optimalDimensionPath != null)
        {
            relevantPaths = new List<List<int>>() { optimalDimensionPath };
        }

        foreach (var dimensionPath in relevantPaths)
        {
            // Each path starts from the starting CTE and moves its left side forward one hop at a
            // time.
            string leftPartTableName = startingQueryName;
            for (int i = 0; i < dimensionPath.Count - 1; i++)
            {
                // The edge between adjacent ids is matched in either orientation, because paths
                // can cross a relationship against its left/right direction.
                var edge = AllEdges.First(f =>
                    (f.LeftDataSetId == dimensionPath[i] && f.RightDataSetId == dimensionPath[i + 1]) ||
                    (f.LeftDataSetId == dimensionPath[i + 1] && f.RightDataSetId == dimensionPath[i])
                );
                // if node has been joined then use that in joins from now on
                if (DataSetQueryAliases.TryGetValue(dimensionPath[i + 1], out string existingPartAlias))
                {
                    // An already joined data set is not joined again. Later hops continue from its
                    // existing alias, and joinQueryIndex is not advanced.
                    leftPartTableName = existingPartAlias;
                    continue;
                }

                var rightNode = QueryStructure.First(f => f.DataSetId == dimensionPath[i + 1]);

                DataSetFieldDTO leftField;
                DataSetFieldDTO rightField;
                // leftField is always the field on the path's current data set and rightField the
                // one on the next data set, whatever the edge orientation.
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

                bool isDimensionPresentInDataSet = rightNode.Fields.Any(a => (a.FieldType & FieldType.Dimension) == FieldType.Dimension);
                // The right subquery groups by this data set's join keys on every relevant path,
                // plus its dimensions when it has any.
                var rightPartQuery = await GetRightPartQueryAsync(rightNode, relevantPaths, isDimensionPresentInDataSet);
                var shadowTableRelationship = ShadowTableRelationships.First(f =>
                    (f.LeftFieldDataSetId == dimensionPath[i] && f.RightFieldDataSetId == dimensionPath[i + 1]) ||
                    (f.LeftFieldDataSetId == dimensionPath[i + 1] && f.RightFieldDataSetId == dimensionPath[i]));

                var shadowTableQuery = await GetShadowTableQueryAsync(shadowTableRelationship);

                // Example: a relationship from data set 3 to data set 5 gives the alias
                // shadowTable_3_5. The alias follows the relationship's orientation, not the
                // path's.
                string shadowTableAlias =
                    $"shadowTable_{shadowTableRelationship.LeftFieldDataSetId}_{shadowTableRelationship.RightFieldDataSetId}";
                string queryPartAlias = $"joinQuery{joinQueryIndex}_{startingDataSetId}";

                dimensionQueryNames[rightNode.DataSetId] = queryPartAlias;

                string leftColumnAlias = leftField.ColumnAlias;
                // The shadow table has a single key column, and the same column is compared with
                // both the left and the right field.
                string shadowTableColumnAlias = shadowTableRelationship.ColumnName;
                string rightColumnAlias = rightField.ColumnAlias;

                string leftColumnName = DatabaseQueryHandler.QuoteIdentifier(leftPartTableName) + "." +
                                 DatabaseQueryHandler.QuoteIdentifier(leftColumnAlias);
                string shadowTableColumnName = DatabaseQueryHandler.QuoteIdentifier(shadowTableAlias) + "." +
                                        DatabaseQueryHandler.QuoteIdentifier(shadowTableColumnAlias);
                string rightColumnName = DatabaseQueryHandler.QuoteIdentifier(queryPartAlias) + "." +
                                  DatabaseQueryHandler.QuoteIdentifier(rightColumnAlias);

                // Fields of different data types are both cast to string, so the equality in the
                // join compares like types.
                if (leftField.DataType != rightField.DataType)
                {
                    leftColumnName = (string)ExpressionBuilder.CastToString(leftColumnName, false);
                    rightColumnName = (string)ExpressionBuilder.CastToString(rightColumnName, false);
                }

                // The first hop uses RIGHT JOIN onto the shadow table and later hops use FULL
                // JOIN. Each right subquery is then LEFT JOINed onto the shadow column.
                var joinType = joinQueryIndex > 1 ? "FULL JOIN" : "RIGHT JOIN";
                fromPart += $" {joinType} ({shadowTableQuery.StringRepresentation}) AS {DatabaseQueryHandler.QuoteIdentifier(shadowTableAlias)} ON isNotDistinctFrom({leftColumnName}, {shadowTableColumnName})";
                fromPart +=
                    $" LEFT JOIN ({rightPartQuery.StringRepresentation}) AS {DatabaseQueryHandler.QuoteIdentifier(queryPartAlias)} ON isNotDistinctFrom({shadowTableColumnName}, {rightColumnName})";

                DataSetQueryAliases[rightNode.DataSetId] = queryPartAlias;
                leftPartTableName = queryPartAlias;
                joinQueryIndex++;
            }

            // The last data set on the path maps to the alias of the last hop that was joined or
            // reused.
            dimensionQueryNames[dimensionPath.Last()] = leftPartTableName;
        }

        return fromPart;
    }

    /// <summary>
    /// Selects the shadow table's key column from DatabaseName.TableName. When filters exist, the
    /// keys are restricted to values found in one endpoint data set after that data set's filters
    /// are applied.
    /// </summary>
    private async Task<QueryBuilder> GetShadowTableQueryAsync(ShadowModelRelationshipDTO shadowTableRelationship)
    {
        var shadowTableQuery = new QueryBuilder(DatabaseQueryHandler)
        {
            SelectPart = DatabaseQueryHandler.QuoteIdentifier(shadowTableRelationship.ColumnName),
            FromPart = DatabaseQueryHandler.QuoteIdentifier(shadowTableRelationship.DatabaseName) + "." +
                           DatabaseQueryHandler.QuoteIdentifier(shadowTableRelationship.TableName)
        };
        
        if (AreFiltersPresent)
        {
            int usedDataSetId; //left and right fields has to have the same column names
            int usedFieldId; //left and right fields has to have the same column names

            int[] filterDataSetIds = FilterFields.Select(s => s.ParentNode.DataSetId).Distinct().ToArray();
            var leftFieldPaths = PathsFromAllNodes[shadowTableRelationship.LeftFieldDataSetId];
            var rightFieldPaths = PathsFromAllNodes[shadowTableRelationship.RightFieldDataSetId];
            // Each side is scored by the total length of its paths to filtered data sets. Example:
            // left sum 2, right sum 5 picks the left side; a tie picks the right.
            int leftFilterCount =
                leftFieldPaths.Where(w => filterDataSetIds.Contains(w.Last())).Sum(s => s.Count);
            int rightFilterCount =
                rightFieldPaths.Where(w => filterDataSetIds.Contains(w.Last())).Sum(s => s.Count);

            if (leftFilterCount < rightFilterCount)
            {
                usedDataSetId = shadowTableRelationship.LeftFieldDataSetId;
                usedFieldId = shadowTableRelationship.LeftFieldId;
            }
            else
            {
                usedDataSetId = shadowTableRelationship.RightFieldDataSetId;
                usedFieldId = shadowTableRelationship.RightFieldId;
            }

            string adjacentNodeFilterPart = await GetQueryNodeFilterPartAsync(DataConfigAdditional.DataFilterGroups, DataConfigAdditional.RlsFilters, usedDataSetId, PathsFromAllNodes[usedDataSetId]);
            var dataSet = UsedDataSets.First(f => f.Id == usedDataSetId);
            var usedField = QueryStructure
                .SelectMany(s => s.Fields)
                .First(f => f.DataSetFieldId == usedFieldId);
            
            // The subquery selects only the chosen endpoint field, under its quoted alias, from
            // the data set's base query.
            var joinedDataSetsQuery = await GetDataSetBaseQueryAsync(dataSet, DataSetQueryParameters, new Dictionary<string, string>{{DatabaseQueryHandler.QuoteIdentifier(usedField.ColumnAlias), DatabaseQueryHandler.QuoteIdentifier(usedField.ColumnAlias)}});
            joinedDataSetsQuery.WherePart = adjacentNodeFilterPart;
            
            // IN keeps only shadow rows whose key also survives the endpoint's filters, so filters
            // reach the join without filtering the shadow table itself.
            string shadowTableFilterPart = $"{DatabaseQueryHandler.QuoteIdentifier(shadowTableRelationship.ColumnName)} IN ({joinedDataSetsQuery})";
            
            shadowTableQuery.WherePart = shadowTableFilterPart;
        }

        return shadowTableQuery;
        
    }

    /// <summary>
    /// Builds the subquery for a data set joined in the middle or at the end of a chain. It selects
    /// and groups by the keys towards its neighbours on every relevant path that contains it, adds
    /// its dimension columns when present, and applies its filters.
    /// </summary>
    private async Task<QueryBuilder> GetRightPartQueryAsync(DataSetGraphNode currentNode,
        List<List<int>> relevantPaths, bool isDimensionPresentInDataSet)
    {
        var currentDataSet = UsedDataSets.First(f => f.Id == currentNode.DataSetId);
        List<string> groupFieldAliases = new List<string>();

        foreach (var path in relevantPaths)
        {
            var index = path.IndexOf(currentNode.DataSetId);
            // Paths that do not pass through this data set add no keys.
            if (index == -1)
            {
                continue;
            }
            
            // Add field from the left dataset if it's not the first dataset in the path
            if (index > 0)
            {
                var leftDataSetId = path[index - 1];
                // Both neighbour lookups use edges where this node is the left side, and take
                // LeftFieldId, which is the field on this data set.
                var edge = currentNode.AdjacentEdges.First(f => f.LeftDataSetId == currentNode.DataSetId && f.RightDataSetId == leftDataSetId);
                var leftField = UsedDataSetFields.First(f => f.Id == edge.LeftFieldId);
                groupFieldAliases.Add(leftField.ColumnAlias);
            }

            // Add field from the right dataset if it's not the last dataset in the path
            if (index < path.Count - 1)
            {
                var rightDataSetId = path[index + 1];
                var edge = currentNode.AdjacentEdges.First(f => f.LeftDataSetId == currentNode.DataSetId && f.RightDataSetId == rightDataSetId);
                var rightField = UsedDataSetFields.First(f => f.Id == edge.LeftFieldId);
                groupFieldAliases.Add(rightField.ColumnAlias);
            }
        }

        // Duplicate keys from several paths are removed before quoting, so each column is grouped
        // once.
        groupFieldAliases = groupFieldAliases.Distinct().Select(DatabaseQueryHandler.QuoteIdentifier).ToList();

        string filterPart = null;
        if (isDimensionPresentInDataSet)
        {
            groupFieldAliases.AddRange(currentNode.Fields
                .Where(w=>(w.FieldType & FieldType.Dimension) == FieldType.Dimension)
                .Select(s=> DatabaseQueryHandler.QuoteIdentifier(s.ColumnAlias))
                .ToList());
            
            groupFieldAliases = groupFieldAliases.Distinct().ToList();
        }

        if (AreFiltersPresent)
        {
            filterPart = await GetQueryNodeFilterPartAsync(DataConfigAdditional.DataFilterGroups, DataConfigAdditional.RlsFilters, currentNode.DataSetId, PathsFromAllNodes[currentNode.DataSetId]);
        }

        // The select and group lists are the same aliases, so the subquery returns distinct key
        // and dimension combinations.
        var rightPartQuery = await GetDataSetBaseQueryAsync(currentDataSet, DataSetQueryParameters, groupFieldAliases.ToDictionary(k => k, v => v));
        rightPartQuery.GroupByPart = string.Join(", ", groupFieldAliases);
        rightPartQuery.WherePart = filterPart;
        return rightPartQuery;
    }

    /// <summary>
    /// Builds the outer-query expression for each measure title, reading the CTE columns created by
    /// ConstructPreparingMeasureQueryAsync. The first expression stored for a title is kept.
    /// </summary>
    private void AppendMeasureAliasesToMeasureQuery(Dictionary<string, string> finalQueryFieldAliases,
        IEnumerable<DataSetFieldGraphData> measureFieldDataRecords)
    {
        foreach (var measureFieldDataRecord in measureFieldDataRecords)
        foreach (var dashboardItemConfigItem in measureFieldDataRecord.DataConfigItems.Where(w =>
                     w.Type == ConfigValueType.formula))
            if (dashboardItemConfigItem.Properties.FormulaExpressionPropertiesList
                .OfType<SimpleExpressionProperties>().Any(a => a.OperandCount > 1))
            {
                if (dashboardItemConfigItem.Properties.FieldIds != null &&
                    dashboardItemConfigItem.Properties.FieldIds.Length > 0 &&
                    dashboardItemConfigItem.Properties.FieldIds[0] == measureFieldDataRecord.DataSetFieldId)
                {
                    // This concatenates the same per-operand aliases as the CTE, e.g.
                    // Measure_7_FMeasure_9_F, so the column name matches.
                    string measureArgument = string.Empty;
                    foreach (var fieldId in dashboardItemConfigItem.Properties.FieldIds)
                    {
                        measureArgument += $"Measure_{fieldId}_{dashboardItemConfigItem.Properties.Formula}";
                    }

                    // The whole multi-operand column is wrapped in one merge or re-aggregate
                    // function chosen from the formula text.
                    string measureFormula =
                        GetFormulaMeasureArgumentForFinalQuery(dashboardItemConfigItem.Properties.Formula, measureArgument);
                    finalQueryFieldAliases.TryAdd(dashboardItemConfigItem.Properties.Title, measureFormula);
                }
            }
            else
            {
                if (!finalQueryFieldAliases.ContainsKey(dashboardItemConfigItem.Properties.Title))
                {
                    string columnAlias =
                        $"Measure_{measureFieldDataRecord.DataSetFieldId}_{dashboardItemConfigItem.Properties.Formula}";

                    // Functions are rewritten to their merge forms before the placeholder is
                    // replaced by the quoted CTE column alias. Example: AVG({7}) becomes
                    // avgMerge("Measure_7_AVG({7})").
                    string columnExpression = ReplaceFunctionsForFinalQuery(dashboardItemConfigItem.Properties.Formula).Replace(
                        NamingHelper.GetFieldIdInFormulaPattern(measureFieldDataRecord.DataSetFieldId),
                        DatabaseQueryHandler.QuoteIdentifier(columnAlias) ?? "");

                    finalQueryFieldAliases.TryAdd(dashboardItemConfigItem.Properties.Title, columnExpression);
                }
            }
    }

    /// <summary>
    /// Rewrites a formula for the measure CTE so that it yields intermediate aggregate states.
    /// COUNT and SUM stay unchanged and are added up by the outer query.
    /// </summary>
    private string ReplaceFunctionsForPreparingMeasureQuery(string formula)
    {
        string handledFormula = formula;

        // COUNT(DISTINCT ([some field])) => uniqExactState([some field])
        Match distinctCountMatchResult = Regex.Match(formula, @"COUNT\s*\(DISTINCT\s*\((.+)\)\s*\)",
            RegexOptions.IgnoreCase);
        // Match finds only the first occurrence, and the greedy group reaches the last ") )" in
        // the formula. Example: COUNT(DISTINCT ({3})) becomes uniqExactState({3}).
        if (distinctCountMatchResult.Success)
        {
            handledFormula = handledFormula.Replace(distinctCountMatchResult.Value,
                $"uniqExactState({distinctCountMatchResult.Groups[1].Value.Trim()})");
        }

        // AVG( => avgState(
        handledFormula = Regex.Replace(handledFormula, @"AVG\s*\(", "avgState(", RegexOptions.IgnoreCase);
        // Median, * => Median, *State
        handledFormula = ClickHouseMedianSqlHelper.ToState(handledFormula);
        
        // The result has to be paired with ReplaceFunctionsForFinalQuery, which turns each state
        // function into its merge form.
        return handledFormula;
    }

    /// <summary>
    /// Rewrites a formula for the outer query so that it combines the CTE's partial results: states
    /// are merged, and counts are added up with SUM.
    /// </summary>
    private string ReplaceFunctionsForFinalQuery(string formula)
    {
        string handledFormula = formula;

        // COUNT(DISTINCT ([some field])) => uniqExactMerge([some field])
        Match distinctCountMatchResult = Regex.Match(formula, @"COUNT\s*\(DISTINCT\s*\((.+)\)\s*\)",
            RegexOptions.IgnoreCase);
        // COUNT(DISTINCT is handled before the general COUNT( rewrite below; in the reverse order
        // the distinct pattern would no longer match.
        if (distinctCountMatchResult.Success)
        {
            handledFormula = handledFormula.Replace(distinctCountMatchResult.Value,
                $"uniqExactMerge({distinctCountMatchResult.Groups[1].Value.Trim()})");
        }

        // AVG( => avgMerge(
        handledFormula = Regex.Replace(handledFormula, @"AVG\s*\(", "avgMerge(", RegexOptions.IgnoreCase);
        // Median( => MedianMerge( OR Median(, * => Median, *Merge
        handledFormula = ClickHouseMedianSqlHelper.ToMerge(handledFormula);

        // COUNT( => SUM(
        handledFormula = Regex.Replace(handledFormula, @"COUNT\s*\(", "SUM(", RegexOptions.IgnoreCase);
        
        // Example: COUNT({3}) becomes SUM({3}), which adds the per-group counts the CTE produced.
        return handledFormula;
    }

    /// <summary>
    /// Picks how a multi-operand measure column is combined in the outer query, from keywords in
    /// the formula. The checks run in order and the first hit wins; with no hit, the bare alias is
    /// returned.
    /// </summary>
    private string GetFormulaMeasureArgumentForFinalQuery(string formula, string alias)
    {
        // Upper-casing makes the keyword checks case-insensitive. The last check uses
        // OrdinalIgnoreCase because its literal is mixed case.
        string upperFormula = formula.ToUpper();
        string measureArgument = alias;
        
        if(upperFormula.Contains("AVG"))
        {
            measureArgument = $"avgMerge({DatabaseQueryHandler.QuoteIdentifier(alias)})";
        }
        else if (upperFormula.Contains("COUNTD"))
        {
            // COUNTD is checked before COUNT because COUNT is a substring of it. Example:
            // "SUM({1})/COUNT({2})" hits the COUNT/SUM branch and gives SUM("alias").
            measureArgument = $"uniqExactMerge({DatabaseQueryHandler.QuoteIdentifier(alias)})";
        }
        else if (upperFormula.Contains("COUNT") || upperFormula.Contains("SUM"))
        {
            measureArgument = $"SUM({DatabaseQueryHandler.QuoteIdentifier(alias)})";
        }
        else if(upperFormula.Contains("MAX"))
        {
            measureArgument = $"MAX({DatabaseQueryHandler.QuoteIdentifier(alias)})";
        }
        else if(upperFormula.Contains("MIN"))
        {
            measureArgument = $"MIN({DatabaseQueryHandler.QuoteIdentifier(alias)})";
        }
        else if (upperFormula.Contains("quantileExactInclusive", StringComparison.OrdinalIgnoreCase))
        {
            // The helper turns the median function name into its merge form, which is then applied
            // to the quoted alias.
            measureArgument =
                $"{ClickHouseMedianSqlHelper.ToMerge("quantileExactInclusive(0.5)")}({DatabaseQueryHandler.QuoteIdentifier(alias)})";
        }
        
        return measureArgument;
    }

    /// <summary>
    /// For a formula made of exactly one simple COUNT expression, the counted field is wrapped in
    /// ifNULL(field, default) so that NULL rows are counted. Any other formula is returned
    /// unchanged.
    /// </summary>
    private string FixCountNullBehavior(string formula, ICollection<IBaseExpressionProperties> expressionProperties)
    {
        if (expressionProperties == null || expressionProperties.Count != 1)
        {
            return formula;
        }

        if (expressionProperties.First() is SimpleExpressionPropertiesBase expression &&
            expression.AggregateFunctionType == ZaldeTec.Core.Enums.GardeBex.AggregateFunctionType.Count)
        {
            // COUNT(x) is only counting if x is not null;
            // so COUNT(NULL) hat always 0 value but not null;
            // we need to make sure we always have not-null value we pass to COUNT() function;

            // use operand count, aggregate function name, fields type to make sure
            if (expression is SimpleExpressionProperties simpleExpression && simpleExpression.OperandCount > 1)
            {
                // Multi-operand counts are left as they are.
                return formula;
            }

            var aggregateExpression = expression.AggregateExpression;

            // if count already has some ifnull expression inside
            if (aggregateExpression.FieldExpression.Contains("ifNULL", StringComparison.InvariantCultureIgnoreCase))
            {
                // An argument that already contains ifNULL is not wrapped again.
                return formula;
            }

            var dataTypes = expression.EntityFields.Select(s => s.DataType).ToList();

            // Example: all numeric or boolean fields give 0, all date or time fields give today(),
            // and mixed or text fields give ''. An empty type list satisfies TrueForAll and gives
            // 0.
            string defaultValue =
                dataTypes.TrueForAll(a => a is DataSetFieldDataType.Boolean or DataSetFieldDataType.Numeric or DataSetFieldDataType.Decimal) ? "0"
                : dataTypes.TrueForAll(a => a is DataSetFieldDataType.Date or DataSetFieldDataType.DateTime or DataSetFieldDataType.Time) ? "today()"
                : "''";

            // The deep copy keeps the stored config unchanged; only the clone gets the ifNULL
            // wrapper.
            var simpleExpressionPropertiesClone = expression.DeepCopy() as SimpleExpressionPropertiesBase;
            aggregateExpression = simpleExpressionPropertiesClone!.AggregateExpression;

            aggregateExpression.FieldExpression =
                $"ifNULL({simpleExpressionPropertiesClone.AggregateExpression.FieldExpression}, {defaultValue})";
            simpleExpressionPropertiesClone!.AggregateExpression = aggregateExpression;
            // The clone's Expression is returned instead of the input formula string, so the
            // result reflects the modified aggregate expression.
            return simpleExpressionPropertiesClone.Expression;
        }

        return formula;
    }
}
