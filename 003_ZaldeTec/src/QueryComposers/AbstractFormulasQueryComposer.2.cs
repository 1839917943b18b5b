/*
 * Builds SQL fragments and sub-queries for formula-based dashboard queries. The query is wrapped
 * in a CTE so that hide-empty-dimension and hide-zero-measure filters can act on its output
 * aliases. It also composes the WHERE text for those filters, resolves data set fields by alias,
 * builds a COUNT(DISTINCT) query through the dashboard query service, and shapes group-by data
 * configs. GetHideOptionsWherePart produces the condition string that GetHideOptionsQueryAsync
 * accepts as resultWherePart. Group-by configs split pivot-table groupings into columns and rows,
 * while other graph types put every grouping under categories.
 */
using System.Linq.Expressions;
using System.Text;
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DatabaseQueryHandlers;
using ZaldeTec.DataHandlers;
using ZaldeTec.DTOs;
using ZaldeTec.DTOs.QueryConstructorsDTOs;
using ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes.Constants;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.SerializationTypes.Formulas;
using ZaldeTec.SerializationTypes.DashboardItem;
namespace ZaldeTec.QueryComposers;

public partial class AbstractFormulasQueryComposer : AbstractQueryComposer
{
    /// <summary>
    /// Returns a new outer query that selects from the given query, which is held as a CTE.
    /// resultWherePart and the order part can then refer to output column aliases instead of source
    /// expressions. The CTE name changes with the settings: when FilterBySqlCode is set and
    /// SubQueriesPostfix is "p1", the name becomes "intermediateQueryAlias_TOP_Other_p1".
    /// </summary>
    protected async Task<QueryBuilder> GetHideOptionsQueryAsync(QueryBuilder query, List<CTEBuilder> cteBuilders, string resultWherePart, bool withoutMainQuery)
    {
        // Captured before query is reassigned. Each select key maps to its own quoted identifier,
        // so the outer query projects the CTE columns under the same aliases.
        var originalSelectElements = query.SelectElements.ToDictionary(k => k.Key, v => DatabaseQueryHandler.QuoteIdentifier(v.Key));
        var intermediateQuery = query;
        var intermediateQueryAlias = "intermediateQueryAlias";

        if (FilterBySqlCode != null)
        {
            intermediateQueryAlias += "_TOP_Other";
        }
        if (!string.IsNullOrEmpty(SubQueriesPostfix))
        {
            intermediateQueryAlias += "_" + SubQueriesPostfix;
        }
        // Only aliases are used in the order part, because the outer query sees just the CTE's
        // output columns.
        var orderByPart = await GetCteOrderPartAsync(selectWithOnlyAlias: true, mainQueryExists: !withoutMainQuery, cteBuilders);
        query = new QueryBuilder(DatabaseQueryHandler)
        {
            FromPart = " FROM " + DatabaseQueryHandler.QuoteIdentifier(intermediateQueryAlias),
            WherePart = resultWherePart,
            OrderByPart = orderByPart
        };
        query.AddSelectElements(originalSelectElements);
        // The original query becomes the CTE body, under the same name that FromPart quotes.
        query.AddCte(intermediateQueryAlias, intermediateQuery);
        return query;
    }

    /// <summary>
    /// Dimension conditions are joined with AND. Measure conditions are joined with AND for table
    /// graphs and with OR otherwise, and they are wrapped in parentheses when dimension conditions
    /// come first. For example, dimensions D1 and D2 with measures M1 and M2 on a non-table chart
    /// give "D1 AND D2 AND (M1 OR M2)". The result is an empty string for pivot tables or when both
    /// options are off.
    /// </summary>
    protected string GetHideOptionsWherePart()
    {
        var resultExpressions = new List<string>();
        // The options are nullable, so a null value counts as off.
        if (Options.HideEmptyDimensions == true && UsedGraphType != GraphType.pivot_table)
        {
            // The Data items of every dimensions config are flattened into one sequence.
            var valueDimensions = DataConfigs.Values
                .Where(w => w.Type == GraphDataConfigSchemaType.dimensions)
                .ToArray()
                .SelectMany(s => s.Data);

            var dimensionFieldIds = valueDimensions.Select(s => s.Properties.Id).ToArray();
            // Left lazy, so each First call re-enumerates the filtered fields. First throws if a
            // dimension id has no matching data set field.
            var dimensionFields = ApplicationDataContainer.DataSetFields
                .Where(w => dimensionFieldIds.Contains(w.Id));
            foreach (var item in valueDimensions)
            {
                var field = dimensionFields.First(f => f.Id == item.Properties.Id);
                // Builds a not-null filter on the dimension's output alias, its Title. The data
                // type is taken from the data set field, not from the config item.
                var exp = DatabaseQueryHandler
                    .GetFilterExpression(
                        fieldId: 0,
                        filterType: FilterType.@notnull,
                        values: [],
                        columnAlias: item.Properties.Title,
                        dataType: field.DataType,
                        dsId: 0,
                        filterMode: QueryConstructionMode.ModelTablePreview);
                resultExpressions.Add(exp);
            }
        }
        var measureExpressions = new List<string>();
        if (Options.HideZeroMeasures == true && UsedGraphType != GraphType.pivot_table)
        {
            var aggregationItems = DataConfigs.Values
                .Where(w => w.Type == GraphDataConfigSchemaType.measures)
                .ToArray()
                .SelectMany(s => s.Data);
            foreach (var item in aggregationItems)
            {
                string exp;
                // String and boolean measures get an IN filter with the single value "0". Here
                // .Value cannot fail, because the pattern only matches a non-null type. Other
                // measures get a not-null filter, using the enum default when no data type is set.
                if (item.Properties.DataType is DataSetFieldDataType.String or DataSetFieldDataType.Boolean)
                {
                    exp = DatabaseQueryHandler
                        .GetFilterExpression(
                            fieldId: 0,
                            filterType: FilterType.@in,
                            values: ["0"],
                            columnAlias: item.Properties.Title,
                            dataType: item.Properties.DataType.Value,
                            dsId: 0,
                            filterMode: QueryConstructionMode.ModelTablePreview);
                }
                else
                {
                    exp = DatabaseQueryHandler
                        .GetFilterExpression(
                            fieldId: 0,
                            filterType: FilterType.@notnull,
                            values: [],
                            columnAlias: item.Properties.Title,
                            dataType: item.Properties.DataType ?? default,
                            dsId: 0,
                            filterMode: QueryConstructionMode.ModelTablePreview);
                }
                measureExpressions.Add(exp);
            }
        }

        // When there are no dimension expressions, the measure expressions are appended without an
        // AND prefix or parentheses.
        var sb = new StringBuilder();
        if (resultExpressions.Count > 0)
        {
            sb.Append(resultExpressions[0]);
            foreach (var item in resultExpressions.Skip(1))
            {
                sb.Append(" AND ").Append(item);
            }
        }
        if (measureExpressions.Count > 0)
        {
            if (resultExpressions.Count > 0)
            {
                sb.Append(" AND (");
            }

            sb.Append(measureExpressions[0]);
            foreach (var item in measureExpressions.Skip(1))
            {
                // On table graphs a row must meet every measure condition; on other graphs meeting
                // any one condition keeps the row.
                if (UsedGraphType == GraphType.table)
                {
                    sb.Append($" {SqlConstants.AND} {item}");
                }
                else
                {
                    sb.Append($" {SqlConstants.OR} {item}");
                }
            }
            if (resultExpressions.Count > 0)
            {
                sb.Append(")");
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Matches on both the column alias and the data set name. If nothing matches, it retries with
    /// the full calendar name derived from ApplicationId and dsName. It throws
    /// FieldNotFoundException when neither lookup finds a field.
    /// </summary>
    private DataSetFieldDTO GetField(string fieldAlias, string dsName)
    {
        var result = ApplicationDataContainer.DataSetFields
            .FirstOrDefault(x => x.ColumnAlias == fieldAlias && x.DataSetName == dsName);
        if (result != default)
        {
            return result;
        }

        result = ApplicationDataContainer.DataSetFields
            .FirstOrDefault(x => x.ColumnAlias == fieldAlias && x.DataSetName == NamingHelper.GetFullCalendarName(ApplicationId, dsName));
        if (result != default)
        {
            return result;
        }

        throw new FieldNotFoundException($"Field '{dsName}'[{fieldAlias}]", $"'{dsName}'[{fieldAlias}]");
    }

    /// <summary>
    /// Builds a config with a single measure whose formula counts distinct values of entityFieldId,
    /// named by title. It passes the RLS filter groups and the cancellation token, and lets
    /// DashboardQueryService construct the query.
    /// </summary>
    private async Task<QueryBuilder> GetCountDistinctQueryAsync(string title, int entityFieldId, List<DataFilterGroup> rlsDataFilterGroups)
    {
        var dataConfigWithFilter = new Dictionary<string, DataConfig>
        {
            {
                "values", new DataConfig(
                    GraphDataConfigSchemaType.measures,
                    new List<DataConfigItem>(1)
                    {
                        new(ConfigValueType.formula, new DataConfigItemProperties
                        {
                            Title = title,
                            Formula = "COUNT(DISTINCT " + NamingHelper.GetFieldIdInFormulaPattern(entityFieldId) + " )",
                            FieldIds = [entityFieldId]
                        })
                    }
                )
            }
        };
        var commonQueryData = new CommonQueryDataDTO
        {
            ApplicationId = ApplicationId,
            DataConfigs = dataConfigWithFilter,
            DataConfigAdditional = new DataConfigAdditional { RlsFilters = rlsDataFilterGroups },
            CancellationToken = CancellationToken
        };
        return await DashboardQueryService.ConstructCommonQueryAsync(commonQueryData);
    }

    /// <summary>
    /// For pivot tables, a grouping goes to COLUMNS if the columns config holds its id, otherwise
    /// to ROWS if the rows config does. A grouping found in neither is dropped. dataConfigs must
    /// contain both keys, or the indexer throws KeyNotFoundException. Other graph types use the
    /// default categories layout.
    /// </summary>
    private Dictionary<string, DataConfig> GetGroupByDataConfig(IReadOnlyDictionary<string, DataConfig> dataConfigs, Dictionary<int,
        string> groupByIdArray, List<DataConfigItem>? pivotAggrDataConfigItems = null)
    {
        var groupByDataConfigs = new Dictionary<string, DataConfig>();
        if (UsedGraphType == GraphType.pivot_table)
        {
            var columnsDataConfigItems = new List<DataConfigItem>();
            var rowsDataConfigItems = new List<DataConfigItem>();

            foreach (var grouping in groupByIdArray)
            {
                var dataConfigItem = new DataConfigItem(ConfigValueType.field, new DataConfigItemProperties { Id = grouping.Key, Title = grouping.Value });
                if (dataConfigs[DataConfigConstants.COLUMNS].Data.Exists(d => d.Properties.Id == grouping.Key))
                {
                    columnsDataConfigItems.Add(dataConfigItem);
                }
                else if (dataConfigs[DataConfigConstants.ROWS].Data.Exists(d => d.Properties.Id == grouping.Key))
                {
                    rowsDataConfigItems.Add(dataConfigItem);
                }
            }

            groupByDataConfigs.Add(DataConfigConstants.COLUMNS, new DataConfig(GraphDataConfigSchemaType.dimensions, columnsDataConfigItems));
            groupByDataConfigs.Add(DataConfigConstants.ROWS, new DataConfig(GraphDataConfigSchemaType.dimensions, rowsDataConfigItems));

            // вызывается только для матричного конфигуратора при запросе не по конкретному графику, а ко всему дашборду 
            // в этом случае необходимо добавить в таблицу измерения, которые используются в графиках (отсутствуют в начальной таблице)
            if (pivotAggrDataConfigItems != null && ApplicationDataContainer.UsedRelationshipType != RelationshipTypeUsedInModel.None)
            {
                // Ids already placed in columns or rows seed the set used for deduplication below.
                var existingDimensionIds = columnsDataConfigItems.Concat(rowsDataConfigItems).Select(item => item.Properties.Id).ToHashSet();

                // HashSet.Add returns false for an id already present. This filter therefore
                // admits an aggregation item only when its id is new, which also drops duplicates
                // within pivotAggrDataConfigItems.
                foreach (var item in pivotAggrDataConfigItems
                    .Where(item => existingDimensionIds.Add(item.Properties.Id)))
                {
                    rowsDataConfigItems.Add(item);
                }
            }
        }
        else
        {
            groupByDataConfigs = GetDefaultGroupByDataConfig(groupByIdArray);
        }

        return groupByDataConfigs;
    }
    /// <summary>
    /// Produces a single CATEGORIES config that starts with one field item per groupBy entry. It
    /// then adds the graph dimensions whose id occurs more than once across the dimensions configs
    /// and whose title is not already a groupBy title.
    /// </summary>
    private Dictionary<string, DataConfig> GetDefaultGroupByDataConfig(Dictionary<int, string> groupByIdArray)
    {
        var groupByDataConfigs = new Dictionary<string, DataConfig>();
        List<DataConfigItem> categoriesItems = [.. groupByIdArray
            .Select(pair => new DataConfigItem(ConfigValueType.field, new DataConfigItemProperties
            {
                Id = pair.Key,
                Title = pair.Value
            }))];
        // Example: groupBy {5: "Region"} with dimensions id 5 "Region" and id 5 "Area". The id-5
        // group has count 2, so both pass the count filter. "Region" is dropped because it is
        // already a groupBy title, leaving "Area" to be appended after "Region".
        DataConfigItem[] items = DataConfigs.Values
            .Where(conf => conf.Type == GraphDataConfigSchemaType.dimensions)
            .SelectMany(conf => conf.Data)
            .Where(item => groupByIdArray.ContainsKey(item.Properties.Id))
            .GroupBy(gr => gr.Properties.Id)
            .Where(gr => gr.Count() > 1)
            .SelectMany(gr => gr)
            .Where(item => !groupByIdArray.Values.Contains(item.Properties.Title))
            .Select(item => new DataConfigItem(ConfigValueType.field, new DataConfigItemProperties
            {
                Id = item.Properties.Id,
                Title = item.Properties.Title
            }))
            .ToArray();
        categoriesItems.AddRange(items);
        groupByDataConfigs.Add(DataConfigConstants.CATEGORIES, new DataConfig(GraphDataConfigSchemaType.dimensions, categoriesItems));
        return groupByDataConfigs;
    }
}
