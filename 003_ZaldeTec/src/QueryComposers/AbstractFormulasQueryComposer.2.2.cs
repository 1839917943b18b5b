/*
 * Builds the SQL pieces that formula queries are composed from, mostly as CTE builders. These
 * include a CTE for SQL-mode data configs, a main query over all dimensions, an outer query that
 * applies the hide-empty and hide-zero options, and per-formula CTEs for selected counts and field
 * selection. Most methods fill a CommonQueryDataDTO from the composer's shared state
 * (ApplicationId, Options, ColumnNames, CancellationToken) and pass it to
 * DatabaseHandler.ConstructCommonQuery. The resulting QueryBuilder is then registered on a
 * CTEBuilder under an alias. GetHideOptionsWherePart produces the condition text that
 * GetHideOptionsQueryAsync applies around an existing query.
 */
using ZaldeTec.DataHandlers;
using ZaldeTec.DTOs.QueryConstructorsDTOs;
using ZaldeTec.Models.Enums;
using ZaldeTec.SerializationTypes.Formulas;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.QueryBuilders;

namespace ZaldeTec.QueryComposers;

public partial class AbstractFormulasQueryComposer : AbstractQueryComposer
{
    /// <summary>
    /// Builds the SQL-mode query with no row limit and with FilterBySqlCode passed through, then
    /// wraps it in a builder whose single formula item groups by every dimension field.
    /// </summary>
    protected async Task<CTEBuilder> GetSqlModeCteBuilderAsync(Dictionary<string, DataConfig> sqlModeDataConfigs, DataConfigAdditional sqlModeDataConfigAdditional, string cteAlias)
    {
        CommonQueryDataDTO commonQueryData = new()
        {
            ApplicationId = ApplicationId,
            GraphType = UsedGraphType,
            DataConfigs = sqlModeDataConfigs,
            DataConfigAdditional = sqlModeDataConfigAdditional,  
            Options = Options,
            Limit = null,
            QueryConstructorOptions = new()
            {
                FilterBySqlCode = FilterBySqlCode
            },
            ColumnNames = ColumnNames,
            CteAlias = cteAlias,
            CancellationToken = CancellationToken,
        };
        QueryBuilder sqlQuery = await DatabaseHandler.ConstructCommonQuery(commonQueryData);

        CTEBuilder sqlModeCteBuilder = new(DatabaseQueryHandler)
        {
            CteAlias = cteAlias,
            FormulaItemList = new List<FormulaItem>
            {
                new()
                {
                    // Maps each dimension field id to its title; a field id repeated across
                    // dimension configs makes ToDictionary throw, unlike the DistinctBy used for
                    // the main query below.
                    GroupByIdArray = sqlModeDataConfigs.Values
                        .Where(w => w.Type == GraphDataConfigSchemaType.dimensions)
                        .SelectMany(s => s.Data)
                        .ToDictionary(k => k.Properties.Id, v => v.Properties.Title)
                }
            }
        };
        // The query is registered under the same alias as the builder's CteAlias, so both names
        // refer to one CTE.
        sqlModeCteBuilder.AddCte(cteAlias, sqlQuery);

        return sqlModeCteBuilder;
    }


    /// <summary>
    /// Produces the "MainQuery" CTE over the main data configs. Filter groups are reshaped only
    /// when set analysis with dimensions applies; otherwise the caller's dataFilterGroups and RLS
    /// groups are used as given.
    /// </summary>
    protected async Task<CTEBuilder> ConstructAllDimensionsQueryAsync(
        Dictionary<string, DataConfig> mainDataConfigs,
        Dictionary<string, DataConfig> originalDataConfigs,
        List<DataFilterGroup> dataFilterGroups,
        List<DataFilterGroup> dataRlsFilterGroups, 
        List<CTEBuilder> cteBuilders, 
        bool isDataTop, 
        GraphType? graphType,
        string cteAliasPostfix = null
       )
    {
        if (IsSetAnalysisWithDimensions(mainDataConfigs, cteBuilders))
        {
            List<CTEBuilder> cteBuildersWithoutMainQuery = cteBuilders.Where(x => !x.IgnoreMainQuery()).ToList();
            bool isFullScan = IsFullScan(mainDataConfigs, originalDataConfigs, cteBuilders);
            // True when some builder other than the main query has a GROUP BY part and a non-empty
            // set of filters that all have NotNullSwitch set.
            bool isDimensionModeWithFilters = cteBuildersWithoutMainQuery.Any(x => x.GetDataFilterGroups()?.SelectMany(y => y.DataFilters) is { } dataFilters && dataFilters.Any() && dataFilters.All(y => y.Properties.NotNullSwitch == true) && !string.IsNullOrEmpty(x.GroupByPart));

            if (!isFullScan && !isDimensionModeWithFilters)
            {
                // The caller's filter groups are replaced by the groups collected from every
                // grouping builder, keeping only groups that contain at least one filter not
                // marked deleted.
                dataFilterGroups = new();
                foreach (CTEBuilder cteBuilder in cteBuildersWithoutMainQuery.Where(x => x.GetGroupByIdArray().Count != 0))
                {
                    if (cteBuilder.GetDataFilterGroups()?.Count > 0)
                    {
                        List<DataFilterGroup> notEmptyBuilderDataFilterGroups = cteBuilder.GetDataFilterGroups().Where(x => x.DataFilters.Any(y => y.Properties.IsDeleted != true)).ToList();
                        if (notEmptyBuilderDataFilterGroups.Any())
                        {
                            // The first kept group of each builder is forced to AND, so that
                            // builder's filters are ANDed onto those of earlier builders. For
                            // example, A with [a1 OR, a2 OR] and B with [b1 OR] yields a1 (null),
                            // a2 (OR), b1 (AND).
                            notEmptyBuilderDataFilterGroups.First().JoinType = JoinType.AND;
                            foreach (DataFilterGroup group in notEmptyBuilderDataFilterGroups)
                            {
                                dataFilterGroups!.Add(new()
                                {
                                    DataFilters = group.DataFilters,
                                    JoinType = dataFilterGroups!.Count == 0 ? null : group.JoinType
                                });
                            }
                        }
                    }
                }
            }

            // A full scan discards all filter groups, both the caller's and any collected ones;
            // the collecting branch above is skipped in that case anyway.
            if (isFullScan)
            {
                dataFilterGroups = new List<DataFilterGroup>();
            }

            if (isDimensionModeWithFilters)
            {
                // Keeps only groups whose filters all carry NotNullSwitch; a null list stays null
                // through the null-conditional call.
                dataFilterGroups = dataFilterGroups?.Where(x => x.DataFilters.All(y => y.Properties.NotNullSwitch == true)).ToList();
            }
        }

        // DataTop and QueryConstructorOptions are cleared. With a null postfix the alias is just
        // "MainQuery".
        CommonQueryDataDTO commonQueryData = new()
        {
            ApplicationId = ApplicationId,
            GraphType = graphType,
            DataConfigs = mainDataConfigs,
            DataConfigAdditional = new()
            {
                DataFilterGroups = dataFilterGroups,
                RlsFilters = dataRlsFilterGroups,
                DataTop = null
            },
            Options = Options,
            Limit = null,
            QueryConstructorOptions = null,
            ColumnNames = ColumnNames,
            CteAlias = "MainQuery" + cteAliasPostfix,
            CancellationToken = CancellationToken,
        };

        CTEBuilder mainCteBuilder = new(await DatabaseHandler.ConstructCommonQuery(commonQueryData), DatabaseQueryHandler)
        {
            DataFilterGroupsCTE = dataFilterGroups,
            RlsDataFilterGroupsCTE = dataRlsFilterGroups,
            GroupByIdArrayCTE = mainDataConfigs.Values
                .SelectMany(s => s.Data)
                .DistinctBy(d => d.Properties.Id)
                .ToDictionary(key => key.Properties.Id, value => value.Properties.Title)
        };

        return mainCteBuilder;
    }


    /// <summary>
    /// Wraps the given query as a CTE and returns an outer query that selects the same columns from
    /// it, applying resultWherePart and the CTE ordering. For example, with FilterBySqlCode set and
    /// SubQueriesPostfix "p", the CTE is named "intermediateQueryAlias_TOP_Other_p".
    /// </summary>
    protected async Task<QueryBuilder> GetHideOptionsQueryAsync(QueryBuilder query, List<CTEBuilder> cteBuilders, string resultWherePart, bool withoutMainQuery)
    {
        // Each column maps to its own quoted name, so the outer query reads the already computed
        // columns from the CTE instead of re-evaluating their expressions.
        Dictionary<string, string> originalSelectElements = query.SelectElements.ToDictionary(k => k.Key, v => DatabaseQueryHandler.QuoteIdentifier(v.Key));

        QueryBuilder intermediateQuery = query;
        string intermediateQueryAlias = "intermediateQueryAlias";
        if (FilterBySqlCode != null)
        {
            intermediateQueryAlias += "_TOP_Other";
        }

        if (!string.IsNullOrEmpty(SubQueriesPostfix))
        {
            intermediateQueryAlias = intermediateQueryAlias + "_" + SubQueriesPostfix;
        }
        // The ORDER BY refers to the main query name unless withoutMainQuery is set.
        string orderByPart = await GetCteOrderPartAsync(isRoot: true, useMainQueryName: !withoutMainQuery, cteBuilders);
        query = new(DatabaseQueryHandler)
        {
            FromPart = " FROM " + DatabaseQueryHandler.QuoteIdentifier(intermediateQueryAlias),
            WherePart = resultWherePart,
            OrderByPart = orderByPart,
        };
        query.AddSelectElements(originalSelectElements);
        query.AddCte(intermediateQueryAlias, intermediateQuery);

        return query;
    }

    /// <summary>
    /// Returns the WHERE condition for the hide options, or an empty string when neither option
    /// applies. The shape is "d1 AND d2 AND (m1 OR m2)", or "m1 OR m2" when no dimension filters
    /// exist.
    /// </summary>
    protected string GetHideOptionsWherePart()
    {
        List<string> dimensionFilters = new();

        // Pivot tables never get not-null filters on dimensions.
        if (Options.HideEmptyDimensions is true && UsedGraphType is not GraphType.pivot_table)
        {
            int[] dimensionFieldIds = DataConfigs.Values
                .Where(w => w.Type == GraphDataConfigSchemaType.dimensions)
                .ToArray()
                .SelectMany(s => s.Data)
                .Select(s => s.Properties.Id)
                .ToArray();

            // This sequence is lazily evaluated, so each First call below searches the data set
            // fields again.
            IEnumerable<DataSetFieldDTO> dataSetFields = ApplicationDataContainer.DataSetFields.Where(w => dimensionFieldIds.Contains(w.Id));
            foreach (DataConfigItem item in DataConfigs.Values.Where(w => w.Type == GraphDataConfigSchemaType.dimensions).SelectMany(s => s.Data))
            {
                // First throws if a dimension field id has no entry in DataSetFields.
                DataSetFieldDTO dataSetField = dataSetFields.First(f => f.Id == item.Properties.Id);
                // Builds a not-null test on the dimension's title column, using the data type from
                // the data set field rather than the config item.
                string dimensionFilter = DatabaseQueryHandler.GetFilterExpression(0, FilterType.@notnull, new(), item.Properties.Title, dataSetField.DataType, 0, QueryConstructionMode.ModelTablePreview);
                dimensionFilters.Add(dimensionFilter);
            }
        }

        List<string> measureFilters = new();
        if (Options.HideZeroMeasures is true)
        {
            // Only Numeric and Decimal measures are filtered; measures of other types never hide
            // rows.
            foreach (DataConfigItem item in DataConfigs.Values
                .Where(w => w.Type == GraphDataConfigSchemaType.measures)
                .ToArray()
                .SelectMany(s => s.Data).Where(w => w.Properties.DataType is DataSetFieldDataType.Numeric or DataSetFieldDataType.Decimal))
            {
                // The type pattern above ensures DataType has a value, so .Value cannot throw
                // here.
                string measureFilter = DatabaseQueryHandler.GetFilterExpression(0, FilterType.neq, new() { "0" }, item.Properties.Title, item.Properties.DataType.Value, 0, QueryConstructionMode.ModelTablePreview);
                measureFilters.Add(measureFilter);
            }
        }

        StringBuilder resultWherePart = new StringBuilder();

        if (dimensionFilters.Count > 0)
        {
            resultWherePart.Append(dimensionFilters[0]);

            foreach (string dimensionFilter in dimensionFilters.Skip(1))
            {
                resultWherePart.Append($" AND {dimensionFilter}");
            }
        }

        if (measureFilters.Count > 0)
        {
            if (dimensionFilters.Count > 0)
            {
                // The measure chain is parenthesized so its ORs do not escape the ANDed dimension
                // conditions.
                resultWherePart.Append($" AND (");
            }

            resultWherePart.Append(measureFilters[0]);
            foreach (string measureFilter in measureFilters.Skip(1))
            {
                // Bubble charts require every measure to be nonzero; other graph types keep a row
                // if any measure is nonzero.
                if (UsedGraphType is GraphType.bubble)
                {
                    resultWherePart.Append($" AND {measureFilter}");
                }
                else
                {
                    resultWherePart.Append($" OR {measureFilter}");
                }
            }
            
            if (dimensionFilters.Count > 0)
            {
                resultWherePart.Append($")");
            }
        }

        string result = resultWherePart.ToString();
        return result;
    }

    /// <summary>
    /// Resolves a field by column alias within the named data set, then within the calendar data
    /// set name derived from ApplicationId and dsName, and throws FieldNotFoundException if neither
    /// matches.
    /// </summary>
    private DataSetFieldDTO GetField(string fieldAlias, string dsName)
    {
        DataSetFieldDTO field = ApplicationDataContainer.DataSetFields.FirstOrDefault(x => x.ColumnAlias == fieldAlias && x.DataSetName == dsName);
        if (field != default)
        {
            return field;
        }

        field = ApplicationDataContainer.DataSetFields.FirstOrDefault(x => x.ColumnAlias == fieldAlias && x.DataSetName == NamingHelper.GetFullCalendarName(ApplicationId, dsName));
        if (field != default)
        {
            return field;
        }

        throw new FieldNotFoundException($"Field '{dsName}'[{fieldAlias}]", $"'{dsName}'[{fieldAlias}]");
    }

    /// <summary>
    /// Returns null, not an empty list, when CalculateSelectedCount is false. Otherwise it returns
    /// one COUNT builder per formula item. For alias "F" at index 0, the names are "F_ddd_0"
    /// (value), "F_ddx_0" (access alias) and "F_NONE_SELECTED_ddd_0" (CTE).
    /// </summary>
    private async Task<List<CTEBuilder>> ConstructGetSelectedCount(List<FormulaItem> formulaItemList)
    {
        if (CalculateSelectedCount is false)
        {
            return null;
        }

        List<CTEBuilder> cteBuilders = new();

        // The same dictionary object is passed to every builder created in the loop, and each
        // iteration adds one entry to it.
        Dictionary<string, string> aliasMapping = new();
        int index = 0;
        foreach (FormulaItem formulaItem in formulaItemList)
        {
            // Throws FieldNotFoundException when the formula item's field cannot be resolved.
            int entityFieldId = GetField(formulaItem.FieldAlias, formulaItem.DataSetName).Id;
            string methodAlias = $"{formulaItem.Alias}_ddd_{index}";
            QueryBuilder selectedCountQuery = await GetCountDistinctQueryAsync(methodAlias, entityFieldId, formulaItem.RlsDataFilterGroups);
            string methodAccessAlias = $"{formulaItem.Alias}_ddx_{index}";
            string cteAlias = $"{formulaItem.Alias}_NONE_SELECTED_ddd_{index}";

            // Maps the CTE alias to the item alias joined with the TotalCountSelected column name
            // by a pipe.
            aliasMapping[cteAlias] = $"{formulaItem.GetAlias()}|{ColumnNames.TotalCountSelected}";
            // Groups by the item's selected-counter field, titled with the bracketed index, and
            // exposes the distinct count under the access alias.
            CTEBuilder cteBuilder = new(DatabaseQueryHandler)
            {
                EntityFieldId = entityFieldId,
                FieldIdSelectedCounter = formulaItem.SelectedCounterFieldId,
                IsNoneSelectedFix = formulaItem.IsNoneSelectedFix,
                DataSetNames = formulaItem.DataSetNames,
                DoUseFieldTitleAliasForEntity = formulaItem.DoUseFieldTitleAliasForEntity,
                DoUseFieldAliasForEntity = formulaItem.DoUseFieldAliasForEntity,
                GroupByIdArray = new() { { formulaItem.SelectedCounterFieldId, $"[{index}]" } },
                CalculatedValues = new() { { methodAccessAlias, methodAlias } },
                CalculationMethod = CalculationType.COUNT,
                CteAlias = cteAlias,
                AliasMapping = aliasMapping
            };
            cteBuilder.AddCte(cteAlias, selectedCountQuery);
            // Each builder holds its own clone of the formula item rather than the item from the
            // caller's list.
            cteBuilder.FormulaItemList = new() { formulaItem.Clone(true) };
            cteBuilders.Add(cteBuilder);
            index++;
        }

        return cteBuilders;
    }

    /// <summary>
    /// Builds a single-measure query computing COUNT(DISTINCT) of the given field, titled with the
    /// given name. Only RLS filters apply; no graph type, options or column names are set.
    /// </summary>
    private async Task<QueryBuilder> GetCountDistinctQueryAsync(string title, int entityFieldId, List<DataFilterGroup> rlsDataFilterGroups)
    {
        Dictionary<string, DataConfig> selectedCountDataConfigs = new()
        {
            {
                "values",
                new DataConfig(GraphDataConfigSchemaType.measures,
                new()
                {
                    new(ConfigValueType.Formula, new()
                    {
                            Title = title,
                            Formula = $"COUNT(DISTINCT {NamingHelper.GetFieldIdInFormulaPattern(entityFieldId)} )",
                            FieldIds = new[] {entityFieldId}
                    })
                })
            }
        };

        CommonQueryDataDTO commonQueryData = new()
        {
            ApplicationId = ApplicationId,
            DataConfigs = selectedCountDataConfigs,
            DataConfigAdditional = new()
            {
                RlsFilters = rlsDataFilterGroups
            },
            CancellationToken = CancellationToken
        };
        QueryBuilder query = await DatabaseHandler.ConstructCommonQuery(commonQueryData);
        return query;
    }

    /// <summary>
    /// Returns one builder whose CTE counts rows per FieldId in "Filters" under a fixed column
    /// alias. Only the first formula item is read, so an empty list throws.
    /// </summary>
    private async Task<List<CTEBuilder>> ConstructGetFieldSelectionAsync(List<FormulaItem> formulaItemList)
    {
        Dictionary<string, string> aliasMapping = new();
        QueryBuilder selectedFieldsSelectedQuery;

        string cteAlias = "SelectedFieldsSelectedQuery";
        // The CTE alias maps to an empty string, unlike the selected-count builders.
        aliasMapping[cteAlias] = "";
        selectedFieldsSelectedQuery = new(DatabaseQueryHandler)
        {
            FromPart = $" FROM {DatabaseQueryHandler.QuoteIdentifier("Filters")}",
            GroupByPart = $" GROUP BY {DatabaseQueryHandler.QuoteIdentifier("FieldId")}",
            SelectPart = $" {DatabaseQueryHandler.QuoteIdentifier("FieldId")}, COUNT({DatabaseQueryHandler.QuoteIdentifier("FieldId")}) AS {DatabaseQueryHandler.QuoteIdentifier("SelectedCount_8F534C5801A44E3ABD09978EA567851C")}"
        };

        // The builder's CteAlias differs from the name under which the query itself is registered
        // below.
        CTEBuilder cteBuilder = new(DatabaseQueryHandler)
        {
            CalculationMethod = CalculationType.COUNT,
            CteAlias = "FieldSelectedFinal",
            AliasMapping = aliasMapping
        };
        cteBuilder.AddCte(cteAlias, selectedFieldsSelectedQuery);
        // Uses only the first item's selected-counter field id for the total selected count.
        cteBuilder.SetTotalSelectedCountCte(formulaItemList[0].SelectedCounterFieldId);

        return new() { cteBuilder };
    }

    
}
